// Stand-in for Jotunn, the Valheim library (it runs only inside the game): the managers keep what a plugin registers and
// hand it to the game's ObjectDB, ZNetScene and ZoneSystem, as Jotunn does when the game's prefabs become available.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
	public static class Main
	{
		public const string ModGuid = "com.jotunn.jotunn";
	}

	public static class Logger
	{
		public static void LogMessage(object data) => Console.WriteLine("[Jotunn] " + data);
	}
}

namespace Jotunn.Extensions
{
	public static class GameObjectExtensions { }
}

namespace Jotunn.Utils
{
	public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
	public enum VersionStrictness { None, Major, Minor, Patch }

	[AttributeUsage(AttributeTargets.Class)]
	public class NetworkCompatibilityAttribute : Attribute
	{
		/// <summary>
		/// Both arguments are ignored here. Jotunn keeps them and checks the mod and its version on
		/// each peer when a client connects.
		/// </summary>
		public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
	}

	public static class AssetUtils
	{
		public static AssetBundle LoadAssetBundleFromResources(string bundleName)
		{
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
			{
				// Every loaded assembly is searched in this stub, whereas Jotunn looks only in the
				// resources of the calling assembly.
				string resource = asm.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(bundleName));
				if (resource != null)
				{
					using Stream stream = asm.GetManifestResourceStream(resource);
					return AssetBundle.LoadFromStream(stream);
				}
			}
			return null;
		}

		/// <summary>
		/// The file's contents are never read here: an existing file gives a blank sprite named
		/// after it. Jotunn loads the image into a texture and builds the sprite from it.
		/// </summary>
		public static Sprite LoadSpriteFromFile(string spritePath) => File.Exists(spritePath) ? new Sprite { name = Path.GetFileNameWithoutExtension(spritePath) } : null;
	}
}

namespace Jotunn.Configs
{
	public class ConfigurationManagerAttributes
	{
		public bool? IsAdminOnly;
	}

	public class RequirementConfig
	{
		public string Item;
		public int Amount = 1;
		public int AmountPerLevel;
		public bool Recover;
		public RequirementConfig() { }
		public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
		public override string ToString() => $"{Amount} {Item}";
	}

	public class PieceConfig
	{
		public string PieceTable, CraftingStation, ExtendStation, Category;
		public RequirementConfig[] Requirements = new RequirementConfig[0];
		public Sprite Icon;
	}

	public class RecipeConfig
	{
		public string Item, CraftingStation;
		public List<RequirementConfig> Requirements = new List<RequirementConfig>();
		public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
	}

	public class SmelterConversionConfig
	{
		public string Station = "smelter", FromItem, ToItem;
	}

	public class DropConfig
	{
		public string Item;
		public float Chance;
		public bool LevelMultiplier;
		public int MinAmount, MaxAmount;
	}

	public class SpawnConfig
	{
		public string Name;
		public float SpawnChance, SpawnInterval, SpawnDistance, MinAltitude;
		public int MaxSpawned;
		public Heightmap.Biome Biome;
	}

	public class CreatureConfig
	{
		public string Name;
		public Character.Faction? Faction;
		public List<DropConfig> Drops = new List<DropConfig>();
		public List<SpawnConfig> Spawns = new List<SpawnConfig>();
		public void AddDropConfig(DropConfig drop) => Drops.Add(drop);
		public void AddSpawnConfig(SpawnConfig spawn) => Spawns.Add(spawn);
	}

	public class LocationConfig
	{
		public Heightmap.Biome Biome;
		public int Quantity;
		public bool Priotized, ClearArea, SlopeRotation;
		public float ExteriorRadius, MaxTerrainDelta, MinAltitude, MinDistanceFromSimilar;
		public string Group;
	}
}

namespace Jotunn.Entities
{
	public class CustomItem
	{
		public GameObject ItemPrefab { get; }
		public ItemDrop ItemDrop { get; }
		/// <summary>
		/// The second argument is ignored in this stub. Jotunn uses it to replace mock references
		/// inside the prefab with the matching vanilla objects.
		/// </summary>
		public CustomItem(GameObject itemPrefab, bool fixReference) { ItemPrefab = itemPrefab; ItemDrop = itemPrefab.GetComponent<ItemDrop>(); }
	}

	public class CustomPiece
	{
		public GameObject PiecePrefab { get; }
		public Piece Piece { get; }
		public PieceConfig Config { get; }

		public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
		{
			PiecePrefab = piecePrefab;
			Piece = piecePrefab.GetComponent<Piece>();
			Config = pieceConfig;
			Piece.m_icon = pieceConfig.Icon ?? Piece.m_icon;
		}
	}

	public class CustomStatusEffect
	{
		public StatusEffect StatusEffect { get; }
		public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
	}

	public class CustomItemConversion
	{
		public SmelterConversionConfig Config { get; }
		public CustomItemConversion(SmelterConversionConfig config) { Config = config; }
	}

	public class CustomRecipe
	{
		public RecipeConfig Config { get; }
		public CustomRecipe(RecipeConfig config) { Config = config; }
	}

	public class CustomCreature
	{
		public GameObject Prefab { get; }
		public CreatureConfig Config { get; }

		public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
		{
			Prefab = creaturePrefab;
			Config = creatureConfig;
			Character character = creaturePrefab.GetComponent<Character>();
			// Only name and faction reach the prefab here. Jotunn also turns the configured drops
			// into a CharacterDrop component and registers the spawn configs with the game's spawn
			// system.
			character.m_name = creatureConfig.Name ?? character.m_name;
			character.m_faction = creatureConfig.Faction ?? character.m_faction;
		}
	}

	public class CustomLocation
	{
		public GameObject Prefab { get; }
		public Location Location { get; }
		public LocationConfig Config { get; }
		public ZoneSystem.ZoneLocation ZoneLocation { get; }

		public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
		{
			Prefab = exteriorPrefab;
			Config = locationConfig;
			Location = exteriorPrefab.GetComponent<Location>() ?? exteriorPrefab.AddComponent<Location>();
			Location.m_exteriorRadius = locationConfig.ExteriorRadius;
			ZoneLocation = new ZoneSystem.ZoneLocation { m_prefabName = exteriorPrefab.name, m_location = Location, m_biome = locationConfig.Biome, m_quantity = locationConfig.Quantity };
		}
	}
}

namespace Jotunn.Managers
{
	public class ConfigurationSynchronizationEventArgs : EventArgs
	{
		public bool InitialSynchronization { get; set; }
	}

	public class SynchronizationManager
	{
		public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

		// the server's configuration has arrived and been applied
		public static void Synchronize(bool initial) => OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
	}

	public static class LocalizationManager
	{
		// Jotunn reads a plugin's Translations/<Language>/*.json, keys without '$'
		internal static void LoadFolder(string pluginFolder)
		{
			// Only the English folder is read here, into the game's single word table, while
			// Jotunn loads every language folder it finds.
			string folder = Path.Combine(pluginFolder, "Translations", "English");
			foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : new string[0])
			{
				foreach (var word in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)))
				{
					Localization.instance.AddWord(word.Key, word.Value);
				}
			}
		}
	}

	public class PrefabManager
	{
		public static PrefabManager Instance { get; } = new PrefabManager();
		public static event Action OnVanillaPrefabsAvailable;
		private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

		public void AddPrefab(GameObject prefab)
		{
			// A second prefab with the same name replaces the first here. Jotunn logs a warning
			// and keeps the prefab it already has.
			m_prefabs[prefab.name] = prefab;
			if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs.Contains(prefab))
			{
				return;
			}
			ZNetScene.instance.m_prefabs.Add(prefab);
			if (prefab.GetComponent<ItemDrop>() != null)
			{
				ObjectDB.instance.Add(prefab);
			}
		}

		public void RemovePrefab(string name)
		{
			m_prefabs.Remove(name);
			ZNetScene.instance?.m_prefabs.RemoveAll(p => p.name == name);
		}

		public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out GameObject p) ? p : ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);

		public GameObject CreateClonedPrefab(string name, GameObject baseObject)
		{
			GameObject clone = UnityEngine.Object.CloneTree(baseObject, name, true, new Dictionary<UnityEngine.Object, UnityEngine.Object>());
			AddPrefab(clone);
			return clone;
		}

		// the game's prefabs are loaded: hand over what was registered, fix references, then tell the plugins
		internal void VanillaPrefabsAvailable()
		{
			foreach (GameObject prefab in m_prefabs.Values.ToList())
			{
				AddPrefab(prefab);
			}
			foreach (CustomPiece piece in PieceManager.Instance.Pieces.Values)
			{
				piece.Piece.m_craftingStation = GetPrefab(piece.Config.CraftingStation ?? "")?.GetComponent<CraftingStation>();
			}
			foreach (CustomItemConversion conversion in ItemManager.Instance.ItemConversions)
			{
				GetPrefab(conversion.Config.Station)?.GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = GetPrefab(conversion.Config.FromItem).GetComponent<ItemDrop>(), m_to = GetPrefab(conversion.Config.ToItem).GetComponent<ItemDrop>() });
			}
			foreach (CustomLocation location in ZoneManager.Instance.Locations)
			{
				ZoneSystem.instance.m_locations.Add(location.ZoneLocation);
			}
			OnVanillaPrefabsAvailable?.Invoke();
			PieceManager.OnPiecesRegistered?.Invoke();
		}
	}

	public class PieceManager
	{
		public static PieceManager Instance { get; } = new PieceManager();
		public static Action OnPiecesRegistered;
		public readonly Dictionary<string, CustomPiece> Pieces = new Dictionary<string, CustomPiece>();

		public bool AddPiece(CustomPiece customPiece)
		{
			// A duplicate name overwrites the registered piece here and still returns true. Jotunn
			// logs a warning and returns false.
			Pieces[customPiece.PiecePrefab.name] = customPiece;
			PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
			return true;
		}

		public CustomPiece GetPiece(string pieceName) => Pieces.TryGetValue(pieceName, out CustomPiece p) ? p : null;
		public void RemovePiece(string pieceName) => Pieces.Remove(pieceName);
	}

	public class ItemManager
	{
		public static ItemManager Instance { get; } = new ItemManager();
		public readonly List<CustomItem> Items = new List<CustomItem>();
		public readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
		public readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();
		public readonly List<CustomItemConversion> ItemConversions = new List<CustomItemConversion>();

		public bool AddItem(CustomItem customItem)
		{
			Items.Add(customItem);
			PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
			return true;
		}

		public bool AddRecipe(CustomRecipe customRecipe) { Recipes.Add(customRecipe); return true; }
		public bool AddStatusEffect(CustomStatusEffect customStatusEffect) { StatusEffects.Add(customStatusEffect); return true; }
		public bool AddItemConversion(CustomItemConversion itemConversion) { ItemConversions.Add(itemConversion); return true; }
	}

	public class CreatureManager
	{
		public static CreatureManager Instance { get; } = new CreatureManager();
		public readonly List<CustomCreature> Creatures = new List<CustomCreature>();

		public bool AddCreature(CustomCreature customCreature)
		{
			Creatures.Add(customCreature);
			PrefabManager.Instance.AddPrefab(customCreature.Prefab);
			return true;
		}
	}

	public class ZoneManager
	{
		public static ZoneManager Instance { get; } = new ZoneManager();
		public readonly List<CustomLocation> Locations = new List<CustomLocation>();

		public static Heightmap.Biome AnyBiomeOf(params Heightmap.Biome[] biomes) => biomes.Aggregate(Heightmap.Biome.None, (a, b) => a | b);

		public GameObject CreateLocationContainer(string name) => GameObject.Prefab(name);

		public bool AddCustomLocation(CustomLocation customLocation)
		{
			Locations.Add(customLocation);
			ZoneSystem.instance?.m_locations.Add(customLocation.ZoneLocation);
			return true;
		}
	}

	public class RenderManager
	{
		public static RenderManager Instance { get; } = new RenderManager();
		public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

		public class RenderRequest
		{
			public GameObject Target;
			public int Width = 128, Height = 128;
			public Quaternion Rotation = Quaternion.identity;
			public RenderRequest(GameObject target) { Target = target; }
		}

		// no renderer here: the icon is a blank sprite named after what it shows
		public Sprite Render(RenderRequest renderRequest) => new Sprite { name = renderRequest.Target.name };
		public Sprite Render(GameObject target, Quaternion rotation) => Render(new RenderRequest(target) { Rotation = rotation });
	}
}
