/*
 * Checks that loading the plugin through World registers its creatures, items, pieces, locations
 * and status effects with the game's managers. It also checks that destroying the plugin's object
 * removes its Harmony patches. That test then patches again, because every later test shares the
 * same loaded plugin.
 */
using System.Linq;
using Jotunn.Managers;
using Object = UnityEngine.Object;
using UnityEngine;
using Xunit;

namespace Christianity.Tests
{
	public class StartTests
	{
		[Fact]
		public void LoadingThePluginRegistersItsContent()
		{
			// The static World constructor loads the plugin once, and Reset gives the checks a
			// clean world.
			World.Reset();
			Assert.NotNull(PrefabManager.Instance.GetPrefab("monk").GetComponent<Monk>());
			Assert.Equal("$creature_monk", PrefabManager.Instance.GetPrefab("monk").GetComponent<Monk>().m_name);
			Assert.NotNull(ObjectDB.instance.GetItemPrefab("item_holycross"));
			Assert.NotNull(ObjectDB.instance.GetItemPrefab("cross_handheld"));
			for (int i = 1; i <= 10; i++)
			{
				Assert.Equal("Commandment " + i, ObjectDB.instance.GetItemPrefab("item_commandment" + i).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
				Assert.Equal(i, PieceManager.Instance.GetPiece("piece_commandment" + i).PiecePrefab.GetComponent<Commandment>().m_number);
			}
			foreach (string piece in new[] { "marterl", "standingcross", "chaltar", "altar_piece_ghent", "bell", "bell_church" })
			{
				Assert.NotNull(PieceManager.Instance.GetPiece(piece));
			}
			// The third requirement of the bell is the holy cross.
			Assert.Equal("item_holycross", PieceManager.Instance.GetPiece("bell").Config.Requirements[2].Item);
			var locations = ZoneSystem.instance.m_locations.Select(l => l.m_prefabName).ToList();
			// Fifteen locations are expected in total, among them the church, chapel, marterl and
			// ten commandment locations.
			Assert.Equal(15, locations.Count);
			Assert.Contains("locChurchMist", locations);
			Assert.Contains("locCommandments10", locations);
			Assert.NotNull(ZoneSystem.instance.m_locations.Single(l => l.m_prefabName == "locChapelMeadows").m_location.GetComponentInChildren<BidSpawner>());
			Assert.Equal(new[] { "BlessedStatusEffect", "BlessedStatusEffectFall" }, ItemManager.Instance.StatusEffects.Select(s => s.StatusEffect.name));
		}

		[Fact]
		public void DestroyingThePluginRemovesItsPatches()
		{
			World.Reset();
			var updateAI = typeof(AnimalAI).GetMethod("UpdateAI");
			Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(updateAI));
			Object.Destroy(World.Plugin.gameObject);
			// Once the plugin object is destroyed, AnimalAI.UpdateAI keeps its patch info but has
			// no prefixes left.
			Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(updateAI).Prefixes);
			// Re-applies the assembly's patches so later tests, which share this process and
			// plugin, still run patched code.
			new HarmonyLib.Harmony(Christianity.PluginGUID).PatchAll(typeof(Christianity).Assembly);
		}
	}
}
