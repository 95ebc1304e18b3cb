using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Christianity.Tests
{
	// The host's part, as the game has it: vanilla prefabs, the plugin loaded once, the game started, a player.
	public static class World
	{
		public static readonly BaseUnityPlugin Plugin;

		/// <summary>
		/// Runs once before World is first used, so the plugin loads and the game starts a single
		/// time for the whole run.
		/// </summary>
		static World()
		{
			var prefabs = new[] { "Coins", "Hammer", "Torch", "KnifeButcher", "Lantern", "Ruby", "AmberPearl", "Wood", "Raspberry", "Honey" }
				.Select(n => Prefab(n, typeof(ItemDrop), typeof(Rigidbody))).ToList();
			// Gives items the "$item_" names the plugin and tests look up, such as "$item_coins".
			prefabs.ForEach(p => p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + p.name.ToLower());
			prefabs.AddRange(new[] { "Wolf", "Hatchling", "Greydwarf" }.Select(n => Prefab(n, typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(Collider))));
			prefabs.AddRange(new[] { "Boar", "Neck" }.Select(n => Prefab(n, typeof(ZNetView), typeof(Character), typeof(AnimalAI), typeof(Procreation), typeof(Collider))));
			prefabs.Find(p => p.name == "Greydwarf").GetComponent<Character>().m_faction = Character.Faction.ForestMonsters;
			prefabs.AddRange(new[] { "vfx_offering", "sfx_offering" }.Select(n => Prefab(n)));
			foreach (string station in new[] { "piece_workbench", "forge" })
			{
				prefabs.Add(Prefab(station, typeof(CraftingStation)));
				prefabs.Last().GetComponent<CraftingStation>().m_name = "$" + station;
			}
			GameObject smelter = Prefab("smelter", typeof(Smelter));
			// The smelter gets a child output point as the place its products appear.
			smelter.GetComponent<Smelter>().m_outputPoint = new GameObject("output").transform;
			smelter.GetComponent<Smelter>().m_outputPoint.SetParent(smelter.transform);
			prefabs.Add(smelter);
			Directory.CreateDirectory(Paths.ConfigPath);
			// Removing the config file makes the plugin start from its defaults.
			File.Delete(Path.Combine(Paths.ConfigPath, Christianity.PluginGUID + ".cfg"));
			Plugin = Chainloader.LoadPlugin(typeof(Christianity).Assembly);
			Game.StartGame(prefabs);
			Time.Advance(100f);
		}

		private static GameObject holder;

		// a prefab, as the game's are: active, never awake (it lies under an inactive holder)
		public static GameObject Prefab(string name, params Type[] components)
		{
			// The holder is inactive, so prefabs under it stay unawakened until they are
			// instantiated or moved out.
			if (holder == null)
			{
				holder = new GameObject("Prefabs");
				holder.SetActive(false);
			}
			GameObject go = new GameObject(name);
			go.transform.SetParent(holder.transform);
			foreach (Type t in components)
			{
				go.AddComponent(t);
			}
			// Any object carrying a Character goes on the "character" layer, all others on
			// "Default".
			go.layer = LayerMask.NameToLayer(go.GetComponent<Character>() ? "character" : "Default");
			return go;
		}

		// a fresh world: what earlier tests placed is gone, the options are at their defaults
		public static Player Reset()
		{
			// Keeps only the game host, the plugin and the prefab holder; everything tests placed
			// at the root is destroyed.
			foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t.name != "_GameMain" && t.name != "Christianity" && t.name != "Prefabs"))
			{
				UnityEngine.Object.Destroy(t.gameObject);
			}
			ZoneSystem.instance.m_locationInstances.Clear();
			// Finds every public static ConfigEntryBase field of the plugin class by reflection
			// and restores its default value.
			foreach (var entry in typeof(Christianity).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(f => f.GetValue(null)).OfType<BepInEx.Configuration.ConfigEntryBase>())
			{
				entry.BoxedValue = entry.DefaultValue;
			}
			// Moves the clock 100 seconds on, well past the five- and six-second waits the tests
			// use.
			Time.Advance(100f);
			GameObject go = Prefab("Player", typeof(ZNetView), typeof(Player), typeof(Skills), typeof(VisEquipment), typeof(Collider));
			go.layer = LayerMask.NameToLayer("character");
			// The player is built with all components while inactive, then detached and activated
			// so Awake runs with every component in place.
			go.transform.SetParent(null);
			go.SetActive(true);
			return go.GetComponent<Player>();
		}

		public static GameObject Spawn(string prefab, float x = 0f, float z = 0f) => UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);

		public static ItemDrop.ItemData Item(string prefab, int stack = 1)
		{
			// The new item shares the prefab's shared data but has its own stack, and it is
			// appended to the list without merging into existing stacks, so tests can change that
			// one item.
			ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
			ItemDrop.ItemData item = new ItemDrop.ItemData { m_shared = data.m_shared, m_stack = stack, m_dropPrefab = data.m_dropPrefab };
			Player.m_localPlayer.GetInventory().m_inventory.Add(item);
			return item;
		}

		public static string Output(Action action)
		{
			TextWriter old = Console.Out;
			StringWriter writer = new StringWriter();
			Console.SetOut(writer);
			try
			{
				action();
			}
			finally
			{
				// Restoring the previous writer in finally keeps console output working even when
				// the action throws, such as a failed assertion.
				Console.SetOut(old);
			}
			return writer.ToString();
		}

		public static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();
	}
}
