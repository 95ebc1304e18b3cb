/*
 * Drives the monk AI through the stub world with xUnit: each test spawns monks, creatures and
 * pieces at chosen x and z, then steps the clock and the AI together in 0.1 s frames until a
 * condition holds or time runs out. The assertions cover shepherding, teleporting, alarm, repair,
 * slaughter, picking food, wandering and who counts as an enemy.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Christianity.Tests
{
	public class MonkAITests
	{
		/// <summary>
		/// xUnit creates a fresh instance for every test, so World.Reset runs before each one.
		/// </summary>
		private readonly Player player = World.Reset();

		private static MonkAI NewMonk(float x, float z = 0f, string tool = null, bool tamed = true)
		{
			// Taming is on while UseItem hands over the tool and only then set as requested, so
			// wild monks also start out holding it.
			Monk monk = World.Spawn("monk", x, z).GetComponent<Monk>();
			monk.SetTamed(true);
			if (tool != null)
			{
				monk.UseItem(Player.m_localPlayer, World.Item(tool));
			}
			monk.SetTamed(tamed);
			return monk.GetComponent<MonkAI>();
		}

		// the game's frames: the clock moves and the AI step runs, until the condition holds
		private static bool Run(MonkAI ai, float seconds, Func<bool> until = null)
		{
			// Runs about seconds / 0.1 frames, e.g. 150 for 15 s; returns true at the first frame
			// where until holds and false when time runs out.
			for (float t = 0f; t < seconds; t += 0.1f)
			{
				Time.Advance(0.1f);
				((AnimalAI)ai).UpdateAI(0.1f);
				if (until != null && until())
				{
					return true;
				}
			}
			return false;
		}

		private static float Distance(Component a, Component b) => Vector3.Distance(a.transform.position, b.transform.position);

		[Fact]
		public void TamedMonkFollowsTheShepherdUntilTheCrossIsPutAway()
		{
			MonkAI monk = NewMonk(20f);
			ItemDrop.ItemData cross = World.Item("cross_handheld");
			player.EquipItem(cross);
			Run(monk, 15f);
			Assert.Equal(player, monk.m_shepherd);
			Assert.InRange(Distance(monk, player), 1f, 3f);
			player.UnequipItem(cross);
			Run(monk, 0.1f);
			Assert.Null(monk.m_shepherd);
		}

		[Fact]
		public void MonksTeleportWithTheirShepherd()
		{
			MonkAI monk = NewMonk(5f);
			player.EquipItem(World.Item("cross_handheld"));
			Run(monk, 0.1f);
			player.TeleportTo(new Vector3(500f, 0f, 500f), Quaternion.identity, true);
			player.UpdateTeleport(1f);
			// After 1 s the monk is still near its spawn at x = 5; 1.5 s later it must be 0.5 to
			// 2.5 m from the destination.
			Assert.InRange(monk.transform.position.x, 4f, 5f);
			player.UpdateTeleport(1.5f);
			Assert.InRange(Vector3.Distance(monk.transform.position, new Vector3(500f, 0f, 500f)), 0.5f, 2.5f);
			Assert.Equal(0.5f, monk.transform.position.y, 3);
		}

		[Fact]
		public void AlarmedMonkRingsTheNearestBell()
		{
			GameObject bell = World.Spawn("bell", 20f);
			World.Spawn("Greydwarf", 10f, 5f);
			MonkAI monk = NewMonk(0f, tamed: false);
			// The greydwarf at (10, 5) is about 11.2 m from the monk; the bell at x = 20 must
			// sound within 30 s.
			Assert.True(Run(monk, 30f, () => bell.GetComponentInChildren<AudioSource>().isPlaying));
			Assert.InRange(Distance(monk, bell.transform), 0f, 0.8f);
			Assert.Equal("ring", bell.GetComponent<Animator>().m_lastTrigger);
		}

		[Fact]
		public void AlarmedMonkHoldingSomethingOrWithoutBellRunsToACrossAndWithALanternStays()
		{
			GameObject marterl = World.Spawn("marterl", 60f);
			World.Spawn("bell", 10f);
			World.Spawn("Greydwarf", -10f);
			MonkAI monk = NewMonk(0f, tool: "Torch", tamed: false);
			Run(monk, 0.1f);
			Assert.True(monk.IsAlerted());
			// Holding a torch, the monk passes over the nearer bell and targets a point 14 to 20 m
			// from the marterl.
			Assert.InRange(Vector3.Distance(monk.m_randomMoveTarget, marterl.transform.position), 13.9f, 20.1f);

			MonkAI withLantern = NewMonk(0f, 5f, "Lantern", tamed: false);
			Run(withLantern, 10f);
			Assert.False(withLantern.IsAlerted());
			// The lantern holder, about 11.2 m from the greydwarf, must stay unalerted and
			// unmoved.
			Assert.Equal(new Vector3(0f, 0f, 5f), withLantern.transform.position);
		}

		[Fact]
		public void BellRingsOnUseAtMostOnceInTenSeconds()
		{
			Bell bell = World.Spawn("bell").GetComponent<Bell>();
			AudioSource audio = bell.GetComponentInChildren<AudioSource>();
			Assert.Contains("Ring the bell", bell.GetHoverText());
			Assert.True(bell.Interact(player, false, false));
			Assert.True(audio.isPlaying);
			Assert.Equal(10f, audio.minDistance);
			Assert.Equal(200f, audio.maxDistance);
			// The stub never clears isPlaying, so it is reset here; a ring 9 s later is refused,
			// one 10.5 s later accepted.
			audio.isPlaying = false;
			Time.Advance(9f);
			Assert.False(bell.Interact());
			Assert.False(audio.isPlaying);
			Time.Advance(1.5f);
			Assert.True(bell.Interact());
			Assert.True(audio.isPlaying);
		}

		private static WearNTear Damaged(string piece, float x, float health)
		{
			WearNTear wnt = World.Spawn(piece, x).GetComponent<WearNTear>();
			// Health goes straight into the piece's ZDO; the assertions read 80 as 0.8 and 10 as
			// 0.1.
			wnt.m_nview.GetZDO().Set("health", health);
			return wnt;
		}

		[Fact]
		public void MonkWithAHammerRepairsDamagedPiecesNearTheirStation()
		{
			World.Spawn("piece_workbench", 20f);
			// The damaged marterl is 5 m from the workbench, the other 35 m, and that one must
			// keep 0.8.
			WearNTear damaged = Damaged("marterl", 15f, 75f);
			WearNTear healthy = Damaged("marterl", -15f, 80f);
			MonkAI monk = NewMonk(0f, tool: "Hammer");
			Assert.True(Run(monk, 20f, () => damaged.GetHealthPercentage() == 1f));
			Assert.InRange(Distance(monk, damaged), 0f, 6.6f);
			Assert.Equal("repair", monk.GetComponent<Animator>().m_lastTrigger);
			Assert.Equal(0.8f, healthy.GetHealthPercentage());
		}

		[Fact]
		public void PiecesWithoutTheirStationInRangeAreNotRepaired()
		{
			World.Spawn("piece_workbench", 40f);
			// The workbench is 25 m from the marterl and 55 m from the standing cross.
			WearNTear farFromStation = Damaged("marterl", 15f, 10f);
			WearNTear otherStation = Damaged("standingcross", -15f, 10f);
			MonkAI monk = NewMonk(0f, tool: "Hammer");
			Run(monk, 10f);
			Assert.Equal(0.1f, farFromStation.GetHealthPercentage());
			Assert.Equal(0.1f, otherStation.GetHealthPercentage());
		}

		private static Character[] Herd(string kind, int count, float x)
		{
			return Enumerable.Range(0, count).Select(i =>
			{
				// Places tamed creatures in a row at z = 3, one metre apart starting at x.
				Character c = World.Spawn(kind, x + i, 3f).GetComponent<Character>();
				c.SetTamed(true);
				return c;
			}).ToArray();
		}

		[Fact]
		public void MonkWithAKnifeSlaughtersTheNearestOfAHerdTooLarge()
		{
			Character[] boars = Herd("Boar", 6, 5f);
			Herd("Neck", 5, -10f);
			MonkAI monk = NewMonk(0f, tool: "KnifeButcher");
			// Of six boars the nearest, boars[0] at x = 5, must die; afterwards five boars and
			// five necks remain.
			Assert.True(Run(monk, 10f, () => boars[0].IsDead()));
			Assert.Equal("butcher", monk.GetComponent<Animator>().m_lastTrigger);
			Run(monk, 10f);
			Assert.Equal(5, Character.s_characters.Count(c => c.name == "Boar(Clone)"));
			Assert.Equal(5, Character.s_characters.Count(c => c.name == "Neck(Clone)"));
		}

		[Fact]
		public void SlaughterFollowsTheDetailedConfigAndSparesWhenTheCountDrops()
		{
			// 'Neck:2' caps necks at two and 'bad' is reported as invalid; three necks make
			// necks[0] the target, and destroying one so that two remain spares it.
			Christianity.AdditionalSlaughterConfig.Value = "Neck:2;bad";
			Character[] boars = Herd("Boar", 6, 5f);
			Character[] necks = Herd("Neck", 3, 5f);
			MonkAI monk = NewMonk(-2f, tool: "KnifeButcher");
			Assert.Contains("invalid format of additional slaughter config: bad", World.Output(() => Run(monk, 0.1f)));
			Assert.Equal(necks[0], monk.m_slaughterTarget);
			Object.Destroy(necks[2].gameObject);
			Run(monk, 10f);
			Assert.False(necks[0].IsDead());
			Assert.DoesNotContain(boars, b => b.IsDead());
		}

		[Fact]
		public void MonkPicksFoodForHungryTamedCreatures()
		{
			GameObject bush = new GameObject("RaspberryBush") { layer = LayerMask.NameToLayer("piece_nonsolid") };
			// The bush is built inactive so AddComponent does not wake its components; the prefab
			// is set on Pickable before SetActive(true) runs Awake over the tree, ZNetView first.
			bush.SetActive(false);
			bush.transform.position = new Vector3(8f, 0f, 0f);
			bush.AddComponent<ZNetView>();
			bush.AddComponent<Pickable>().m_itemPrefab = ObjectDB.instance.GetItemPrefab("Raspberry");
			bush.AddComponent<Collider>();
			bush.SetActive(true);
			GameObject wolf = World.Spawn("Wolf", -5f);
			wolf.GetComponent<Character>().SetTamed(true);
			wolf.GetComponent<MonsterAI>().m_consumeItems.Add(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>());
			MonkAI monk = NewMonk(0f);
			Assert.True(Run(monk, 20f, () => bush.GetComponent<Pickable>().m_picked));
			Assert.Equal("pick", monk.GetComponent<Animator>().m_lastTrigger);
			Assert.InRange(Vector3.Distance(monk.transform.position, bush.transform.position), 0f, 1f);
			Assert.Single(World.All<ItemDrop>(), i => i.name == "Raspberry(Clone)");
			Assert.False(monk.m_nomove);
		}

		[Fact]
		public void IdleMonkWandersToTheCrosses()
		{
			GameObject marterl = World.Spawn("marterl", 70f);
			MonkAI monk = NewMonk(0f, tamed: false);
			// Allows up to 120 s for the wander target to come within 20.1 m of the marterl, then
			// up to 60 s for the monk to come within 21 m.
			Assert.True(Run(monk, 120f, () => Vector3.Distance(monk.m_randomMoveTarget, marterl.transform.position) <= 20.1f));
			Assert.True(Run(monk, 60f, () => Vector3.Distance(monk.transform.position, marterl.transform.position) <= 21f));
		}

		[Fact]
		public void MonksAreFoesOnlyAsTheirTamingSays()
		{
			Character wild = NewMonk(0f, tamed: false).m_character;
			Character tame = NewMonk(3f).m_character;
			Character greydwarf = World.Spawn("Greydwarf", 10f).GetComponent<Character>();
			Character boar = World.Spawn("Boar", -10f).GetComponent<Character>();
			// IsEnemy is one-sided here: true for (player, wild) and (wild, greydwarf) but false
			// for the reverse pairs; the tamed monk counts greydwarfs, not the player, as enemies.
			Assert.False(BaseAI.IsEnemy(wild, tame));
			Assert.True(BaseAI.IsEnemy(player, wild));
			Assert.False(BaseAI.IsEnemy(greydwarf, wild));
			Assert.False(BaseAI.IsEnemy(wild, player));
			Assert.True(BaseAI.IsEnemy(wild, greydwarf));
			Assert.False(BaseAI.IsEnemy(wild, boar));
			Assert.True(BaseAI.IsEnemy(tame, greydwarf));
			Assert.False(BaseAI.IsEnemy(tame, player));
			wild.Damage(new HitData { m_damage = new DamageTypes { m_damage = 5f } });
			Assert.Equal("stagger", wild.GetComponent<Animator>().m_lastTrigger);
		}
	}
}
