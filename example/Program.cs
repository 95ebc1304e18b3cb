// The shortest host: loads the plugin as BepInEx does, starts the game with a few vanilla prefabs and prints what the
// plugin registered.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

public static class Program
{
	/// <summary>
	/// Builds an inactive object named after a game prefab and carrying the one component by which
	/// the managers and the plugin look it up.
	/// </summary>
	private static GameObject Vanilla(string name, Type component)
	{
		GameObject prefab = new GameObject(name);
		prefab.SetActive(false);
		prefab.AddComponent(component);
		return prefab;
	}

	public static void Main()
	{
		// The plugin is loaded before the game starts: LoadPlugin runs the loaders registered for
		// its dependencies, one of which registers the bells, and reads the translations.
		// StartGame later hands everything registered to ZNetScene, ObjectDB and ZoneSystem.
		BaseUnityPlugin plugin = Chainloader.LoadPlugin(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Christianity.dll")));
		// Select is deferred, so these prefabs are created only when StartGame enumerates the
		// joined sequence, after the plugin is loaded.
		var items = new[] { "Coins", "Wood", "FineWood", "Iron", "Tin", "BlackMarble", "Ruby", "AmberPearl", "Hammer" }.Select(n => Vanilla(n, typeof(ItemDrop)));
		var creatures = new[] { "Boar", "Neck", "Greydwarf", "Greydwarf_Shaman", "Wolf", "Hatchling", "Seeker", "Tick" }.Select(n => Vanilla(n, typeof(Character)));
		var stations = new[] { "piece_workbench", "forge" }.Select(n => Vanilla(n, typeof(CraftingStation)));
		// StartGame puts these into ZNetScene, and the ones with an ItemDrop into ObjectDB, before
		// it calls VanillaPrefabsAvailable. That way the crafting stations, the smelter and the
		// items named in the plugin's configs can be found by name in that step.
		Game.StartGame(items.Concat(creatures).Concat(stations).Append(Vanilla("smelter", typeof(Smelter))));

		Console.WriteLine("Items:");
		foreach (var item in ItemManager.Instance.Items)
		{
			Console.WriteLine($"  {item.ItemPrefab.name} {item.ItemDrop.m_itemData.m_shared.m_name}");
		}
		Console.WriteLine("Pieces:");
		foreach (var piece in PieceManager.Instance.Pieces.Values)
		{
			// When neither station is set, the parentheses print empty.
			Console.WriteLine($"  {piece.PiecePrefab.name} ({piece.Config.CraftingStation ?? piece.Config.ExtendStation}): {string.Join(", ", piece.Config.Requirements.Select(r => r.ToString()))}");
		}
		foreach (var creature in CreatureManager.Instance.Creatures)
		{
			Console.WriteLine($"Creature: {creature.Prefab.name} {creature.Config.Name} {creature.Config.Faction}");
			// Drops and spawns are printed from the creature's config as the plugin set them.
			creature.Config.Drops.ForEach(d => Console.WriteLine($"  drops {d.MinAmount}-{d.MaxAmount} {d.Item} ({d.Chance}%)"));
			creature.Config.Spawns.ForEach(s => Console.WriteLine($"  spawns {s.Name} in {s.Biome} ({s.SpawnChance}%, max {s.MaxSpawned})"));
		}
		Console.WriteLine("Recipes:");
		foreach (var recipe in ItemManager.Instance.Recipes)
		{
			Console.WriteLine($"  {recipe.Config.Item} at {recipe.Config.CraftingStation}: {string.Join(", ", recipe.Config.Requirements.Select(r => r.ToString()))}");
		}
		foreach (var conversion in ItemManager.Instance.ItemConversions)
		{
			Console.WriteLine($"Conversion at {conversion.Config.Station}: {conversion.Config.FromItem} -> {conversion.Config.ToItem}");
		}
		Console.WriteLine("Locations:");
		foreach (var location in ZoneManager.Instance.Locations)
		{
			Console.WriteLine($"  {location.Prefab.name} in {location.Config.Biome} x{location.Config.Quantity}, radius {location.Config.ExteriorRadius}");
		}
		Console.WriteLine("Status effects: " + string.Join(", ", ItemManager.Instance.StatusEffects.Select(s => s.StatusEffect.name)));
		Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
	}
}
