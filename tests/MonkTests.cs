/*
 * Exercises the monk and the commandment stones through the plugin's game-facing calls: blessings
 * bought with coins or other items, cost cuts from nearby pieces, quest hints told at chapels,
 * tools handed to a tamed monk, the two blessing status effects and the recording of found
 * commandments. Each test begins from a fresh world made by World.Reset in the player field. It
 * then spawns prefabs at chosen x positions and reads results from the inventory, status effects,
 * the player's custom data or console output captured by World.Output. Time.Advance spaces out
 * repeated requests, which a monk refuses within about five seconds.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Christianity.Tests
{
	public class MonkTests
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so this initializer resets the world before
		/// each one and keeps the player it creates.
		/// </summary>
		private readonly Player player = World.Reset();

		private static Monk NewMonk(bool tamed = false, float x = 2f, float z = 0f)
		{
			Monk monk = World.Spawn("monk", x, z).GetComponent<Monk>();
			monk.SetTamed(tamed);
			return monk;
		}

		/// <summary>
		/// Counts coins by the shared name World gives every test item ("$item_" plus the
		/// lowercased prefab name), summing stacks across all inventory slots.
		/// </summary>
		private static int Coins() => Player.m_localPlayer.GetInventory().m_inventory.Where(i => i.m_shared.m_name == "$item_coins").Sum(i => i.m_stack);

		[Fact]
		public void BlessingForCoinsTamesTheMonkWhoPraysAndBlesses()
		{
			World.Item("Coins", 300);
			Monk monk = NewMonk();
			// The assertion runs inside the captured action so the console lines printed during
			// the interaction land in output.
			string output = World.Output(() => Assert.True(monk.Interact(player, false, false)));
			// 300 coins less the 250 a blessing costs leaves 50.
			Assert.Equal(50, Coins());
			Assert.True(monk.IsTamed());
			Assert.Equal("pray", monk.GetComponent<Animator>().m_lastTrigger);
			Assert.True(monk.GetComponent<MonkAI>().m_nomove);
			AudioSource sound = World.All<AudioSource>().Single();
			// The blessing sound plays at the player's position, not the monk's.
			Assert.Equal(("blessing.mp3", player.transform.position), (sound.clip.name, sound.transform.position));
			Assert.Contains("You are blessed: your skills are safe", output);
			Assert.Contains("[Talker Shout]", output);
			Assert.NotNull(player.m_seman.GetStatusEffect("BlessedStatusEffect".GetStableHashCode()));
			// After five seconds the monk is free to move again.
			Time.Advance(5f);
			Assert.False(monk.GetComponent<MonkAI>().m_nomove);
		}

		[Fact]
		public void BlessingIsRefusedWithoutEnoughCoinsAndWithinFiveSeconds()
		{
			World.Item("Coins", 100);
			Monk monk = NewMonk();
			// The refused attempt still starts the wait, so the next try fails even with 300 coins
			// at hand.
			Assert.Contains("You have not enough coins for a blessing", World.Output(() => monk.Interact(player, false, false)));
			Assert.Equal(100, Coins());
			World.Item("Coins", 200);
			Assert.False(monk.Interact(player, false, false));
			Time.Advance(5.1f);
			Assert.True(monk.Interact(player, false, false));
			// 100 + 200 = 300 coins, less 250, gives 50.
			Assert.Equal(50, Coins());
		}

		[Fact]
		public void CommandmentPiecesNearTheMonkLowerTheCostByATenthEach()
		{
			World.Spawn("piece_commandment1", 5f);
			World.Spawn("piece_commandment1", 6f);
			World.Spawn("piece_commandment2", -5f);
			World.Spawn("piece_commandment3", 200f);
			// Three pieces lie a few metres from the monk at x=2 and one is far off; the expected
			// 200 is 250 less two tenths (2 × 25), so only two of the placed pieces count.
			Assert.Equal(200, NewMonk().getBlessingCost(250));
		}

		private static void PlaceCommandments(int count, float distance)
		{
			// Commandment i is placed at z = distance × i, so all lie due north of the origin,
			// each in its own zone key.
			for (int i = 1; i <= count; i++)
			{
				ZoneSystem.ZoneLocation location = ZoneSystem.instance.m_locations.Single(l => l.m_prefabName == "locCommandments" + i);
				ZoneSystem.instance.m_locationInstances[new Vector2i(i, 0)] = new ZoneSystem.LocationInstance { m_location = location, m_position = new Vector3(0f, 0f, distance * i) };
			}
		}

		private static string BlessAtChapel(Player player)
		{
			// A chapel at the origin makes the monk's blessing carry a quest hint.
			Object.Instantiate(ZoneSystem.instance.m_locations.Single(l => l.m_prefabName == "locChapelMeadows").m_location.gameObject, Vector3.zero, Quaternion.identity);
			World.Item("Coins", 250);
			Monk monk = NewMonk();
			return World.Output(() => monk.Interact(player, false, false));
		}

		[Fact]
		public void MonkAtAChapelTellsTheWayToTheNearestCommandmentNotFound()
		{
			PlaceCommandments(10, 400f);
			// The key holds a bit per found commandment; "1" marks only the first as found.
			player.m_customData[Commandment.COMMANDMENTS_KEY] = "1";
			string output = BlessAtChapel(player);
			Assert.Single(output.Split('\n').Where(l => l.Contains("[Talker Shout]")));
			Assert.Contains("A commandment lies to the north. About 1000 metres from here.", output);
		}

		[Fact]
		public void QuestHintsDependOnTheWorldAndTheProgress()
		{
			PlaceCommandments(9, 400f);
			Assert.Contains("The ten commandments are not all in this world", BlessAtChapel(player));
			// Reset destroys the previous player, so later steps use Player.m_localPlayer instead
			// of the field.
			World.Reset();
			PlaceCommandments(10, 4000f);
			string far = BlessAtChapel(Player.m_localPlayer);
			// At 4000 m spacing any of the localized far-hint texts is accepted.
			Assert.Contains(Localization.instance.m_words.Where(w => w.Key.StartsWith("commandment_hintfar_")), w => far.Contains(w.Value));
			World.Reset();
			PlaceCommandments(10, 400f);
			// 1023 has all ten low bits set, so every commandment counts as found and the monk
			// gives no hint.
			Player.m_localPlayer.m_customData[Commandment.COMMANDMENTS_KEY] = "1023";
			Assert.DoesNotContain("[Talker", BlessAtChapel(Player.m_localPlayer));
			World.Reset();
			World.Item("Coins", 500);
			Monk monk = NewMonk();
			Assert.Contains("[Talker Shout]", World.Output(() => monk.Interact(Player.m_localPlayer, false, false)));
			// Six seconds clears the wait; the second blessing is expected to carry no shout.
			Time.Advance(6f);
			Assert.DoesNotContain("[Talker", World.Output(() => monk.Interact(Player.m_localPlayer, false, false)));
		}

		[Fact]
		public void AdditionalBlessingsTakeTheirItemAndSkipMalformedEntries()
		{
			// Entries are separated by semicolons as item:amount:type; "bad" has no fields and
			// type 5 lies outside 0 to 1, so both are expected to be rejected with a message.
			Christianity.AdditionalBlessingConfig.Value = "Wood:10:1;bad;Ruby:2:5";
			Monk monk = NewMonk(tamed: true);
			ItemDrop.ItemData wood = World.Item("Wood", 5);
			Assert.Contains("You have not enough to offer", World.Output(() => monk.UseItem(player, wood)));
			Time.Advance(6f);
			// 15 wood covers the 10 asked; the offering then takes exactly 10, leaving 5, and type
			// 1 gives the fall blessing.
			wood.m_stack = 15;
			Assert.True(monk.UseItem(player, wood));
			Assert.Equal(5, wood.m_stack);
			Assert.NotNull(player.m_seman.GetStatusEffect("BlessedStatusEffectFall".GetStableHashCode()));
			Time.Advance(6f);
			string output = World.Output(() => Assert.False(monk.UseItem(player, World.Item("Ruby", 5))));
			Assert.Contains("invalid format of additional blessings: bad", output);
			Assert.Contains("invalid blessing type [0,1]", output);
		}

		[Fact]
		public void MonkHoldsAGivenToolKeepsItWhenLoadedAndDropsItWithItsData()
		{
			Monk monk = NewMonk(tamed: true);
			// Wood is not one of the tools a monk takes, so it is refused.
			Assert.False(monk.UseItem(player, World.Item("Wood")));
			ItemDrop.ItemData hammer = World.Item("Hammer");
			hammer.m_durability = 42f;
			Assert.True(monk.UseItem(player, hammer));
			Assert.DoesNotContain(hammer, player.GetInventory().m_inventory);
			Assert.Equal("Hammer", monk.m_visequip.m_rightItem);
			ZDO zdo = monk.GetComponent<ZNetView>().GetZDO();
			Object.Destroy(monk.gameObject);
			// Handing the saved ZDO to the next spawn makes the new monk load the destroyed one's
			// data, including the held hammer.
			ZNetView.m_initZDO = zdo;
			Monk loaded = NewMonk(tamed: true);
			Assert.Equal("Hammer", loaded.m_visequip.m_rightItem);
			// Using a tamed monk that holds a tool drops it; the dropped hammer keeps its
			// durability of 42.
			Assert.True(loaded.Interact(player, false, false));
			Assert.True(string.IsNullOrEmpty(loaded.m_visequip.m_rightItem));
			Assert.Equal(42f, World.All<ItemDrop>().Single(i => i.name == "Hammer(Clone)").m_itemData.m_durability);
			Assert.True(loaded.UseItem(player, World.Item("Torch")));
			Assert.Equal("torch", loaded.GetComponent<Animator>().m_lastTrigger);
		}

		[Fact]
		public void TamedMonkIsRenamedAndOffersItsServices()
		{
			Monk monk = NewMonk();
			Assert.Equal("Monk\n[<color=yellow><b>$KEY_Use</b></color>] Ask for a blessing for 250 coins", monk.GetHoverText());
			monk.SetTamed(true);
			Christianity.AdditionalBlessingConfig.Value = "Wood:10:0";
			// The alternate use on a tamed monk opens the rename prompt, answered by the next
			// line.
			Assert.True(monk.Interact(player, false, true));
			TextInput.instance.OnEnter("Brother Tuck");
			Assert.Equal("Brother Tuck", monk.GetHoverName());
			string text = monk.GetHoverText();
			foreach (string offer in new[] { "250 coins", "Give a hammer", "Give a torch", "Give a lantern", "Give a butcher knife", "Make another offering", "$hud_rename" })
			{
				Assert.Contains(offer, text);
			}
			monk.UseItem(player, World.Item("Lantern"));
			Assert.Contains("Take back the item", monk.GetHoverText());
		}

		[Fact]
		public void BlessingsKeepSkillsAtDeathAndStopFallDamage()
		{
			player.m_skills.m_skillData[Skills.SkillType.Swords] = new Skills.Skill { m_level = 40f };
			player.m_skills.OnDeath();
			// Without a blessing, death lowers the level from 40 to 30; with one, the next death
			// leaves 30 unchanged.
			Assert.Equal(30f, player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
			StatusEffect blessing = player.m_seman.AddStatusEffect(Christianity.BlessedEffect.StatusEffect);
			player.m_skills.OnDeath();
			Assert.Equal(30f, player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
			float damage = 50f;
			// With no fall blessing, the 50 damage passes through untouched; once it is added, the
			// same call zeroes it.
			player.m_seman.ModifyFallDamage(50f, ref damage);
			Assert.Equal(50f, damage);
			StatusEffect fall = player.m_seman.AddStatusEffect(Christianity.BlessedEffectFall.StatusEffect);
			player.m_seman.ModifyFallDamage(50f, ref damage);
			Assert.Equal(0f, damage);
			player.m_seman.Update(1f);
			Assert.Equal(1200f, blessing.m_ttl);
			Assert.Equal(1200f, fall.m_ttl);
			Assert.Equal("You keep your skills when you die", blessing.GetTooltipString());
			Assert.Equal("Falling does you no harm", fall.GetTooltipString());
		}

		[Fact]
		public void ReadingTheStonesRecordsTheCommandmentsFound()
		{
			Commandment piece = World.Spawn("piece_commandment3").GetComponent<Commandment>();
			// A built piece shows its text but records nothing; only stones from a location do.
			Assert.Contains("[TextViewer Rune] The Sabbath: <size=24>Remember the sabbath day", World.Output(() => piece.Interact(player, false, false)));
			Assert.False(player.m_customData.ContainsKey(Commandment.COMMANDMENTS_KEY));

			player.m_seman.AddStatusEffect(Christianity.BlessedEffect.StatusEffect);
			GameObject location = World.Spawn("locCommandments4", 50f);
			Commandment stone = location.transform.GetChild(0).GetChild(1).GetComponent<Commandment>();
			stone.Interact(player, false, false);
			// Commandment 4 sets bit 3, so the key reads 8.
			Assert.Equal("8", player.m_customData[Commandment.COMMANDMENTS_KEY]);
			Assert.False(stone.gameObject.activeSelf);
			Assert.Single(World.All<ItemDrop>(), i => i.name == "item_commandment4(Clone)");
			Assert.Single(World.All<Transform>(), t => t.name == "vfx_offering(Clone)");
			Assert.Single(World.All<Transform>(), t => t.name == "sfx_offering(Clone)");
			// Reading the stone while blessed replaces the skill blessing with the fall blessing.
			Assert.Null(player.m_seman.GetStatusEffect("BlessedStatusEffect".GetStableHashCode()));
			Assert.NotNull(player.m_seman.GetStatusEffect("BlessedStatusEffectFall".GetStableHashCode()));
			Assert.True(location.transform.Find("Blueprint/standingcross/Visual/jesus").gameObject.activeSelf);
			Assert.True(location.transform.Find("Blueprint/standingcross/Visual/jesuslight").gameObject.activeSelf);

			World.Spawn("locCommandments10", 90f).transform.GetChild(0).GetChild(1).GetComponent<Commandment>().Interact(player, false, false);
			// Bits 3 and 9 give 8 + 512 = 520.
			Assert.Equal(520, Commandment.GetCommandmentProgress());
			Assert.True(Commandment.HasFoundCommandment(10) && Commandment.HasFoundCommandment(4) && !Commandment.HasFoundCommandment(3));

			player.m_knownTexts["Valkyrie"] = "A text";
			TextsDialog dialog = new GameObject("dialog").AddComponent<TextsDialog>();
			dialog.UpdateTextsList();
			Assert.Equal(new[] { "The Ten Commandments", "Valkyrie" }, dialog.m_texts.Select(t => t.m_topic));
			Assert.Contains("Honour thy father", dialog.m_texts[0].m_text);
			// Commandment 3 was only read from a built piece, so its text stays out of the
			// collected texts.
			Assert.DoesNotContain("Remember the sabbath", dialog.m_texts[0].m_text);
		}

		[Fact]
		public void ConfigSyncShowsTheCorpseAndRegistersJesusOnce()
		{
			Christianity.JesusConfig.Value = true;
			// Synchronizing twice checks that a repeated sync still leaves one Jesus prefab
			// registered.
			SynchronizationManager.Synchronize(true);
			SynchronizationManager.Synchronize(false);
			Assert.True(PieceManager.Instance.GetPiece("standingcross").PiecePrefab.transform.Find("Visual/jesus").gameObject.activeSelf);
			Assert.True(PieceManager.Instance.GetPiece("Jesus").PiecePrefab.transform.Find("Visual/jesus").gameObject.activeSelf);
			Assert.Equal(1, ZNetScene.instance.m_prefabs.Count(p => p.name == "Jesus"));
		}
	}
}
