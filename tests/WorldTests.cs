/*
 * Checks the plugin's world content: location registration and layouts, the BuildLocation text
 * format, clear areas on placement, creature spawners, smelting of the holy cross and the handheld
 * cross on item stands. Each test starts from a fresh World.Reset. Locations come from
 * ZoneSystem's registered list and are instantiated or placed to observe positions, spawned
 * creatures and drops.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Christianity.Tests
{
	public class WorldTests
	{
		private readonly Player player = World.Reset();

		/// <summary>
		/// Throws unless exactly one registered location has the name.
		/// </summary>
		private static ZoneSystem.ZoneLocation Location(string name) => ZoneSystem.instance.m_locations.Single(l => l.m_prefabName == name);

		[Fact]
		public void LocationsAreRegisteredAndBuiltFromTheirLayouts()
		{
			Assert.Equal(Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest, Location("locMarterl").m_biome);
			Assert.Equal(100, Location("locMarterl").m_quantity);
			for (int i = 1; i <= 10; i++)
			{
				// Each commandment location holds its stone as the second child of its first
				// child.
				Commandment stone = Location("locCommandments" + i).m_location.transform.GetChild(0).GetChild(1).GetComponent<Commandment>();
				Assert.Equal((i, "Commandment " + i, true), (stone.m_number, stone.m_name, stone.m_location));
				Assert.Equal(Commandment.GetCommandmentText(i), stone.m_text);
				Assert.Equal(Commandment.GetCommandmentTopic(i), stone.m_topic);
			}
			Assert.Equal("Thou shalt not kill.", Commandment.GetCommandmentText(5));
			Assert.Equal(Heightmap.Biome.Mistlands, Location("locChurchMist").m_biome);
			Assert.Equal(30, Location("locChurchMountain").m_quantity);
			Assert.Equal(17f, Location("locChurchMountain").m_location.m_exteriorRadius);

			Transform church = Location("locChurchMountain").m_location.transform;
			// Layout pieces sit 0.25 lower than their listed height.
			Assert.Equal(new Vector3(0f, -0.25f, 2f), church.Find("chaltar(Clone)").localPosition);
			Assert.Equal(new Vector3(5f, -0.25f, -10f), church.Find("marterl(Clone)").localPosition);
			BidSpawner wolves = church.Find("spawner_Wolf").GetComponent<BidSpawner>();
			Assert.Equal(("Wolf", 1, 2, true, true), (wolves.m_creaturePrefab.name, wolves.m_minLevel, wolves.m_maxLevel, wolves.m_destroy_after_spawn, wolves.m_setPatrolSpawnPoint));
			BidSpawner monks = church.Find("spawner_monk").GetComponent<BidSpawner>();
			Assert.Equal(("monk", 1, 1, false, false), (monks.m_creaturePrefab.name, monks.m_minLevel, monks.m_maxLevel, monks.m_destroy_after_spawn, monks.m_setPatrolSpawnPoint));
			Transform chapel = Location("locChapelForest").m_location.transform;
			// This quaternion is a turn of −90° about the y axis.
			Assert.Equal(new Quaternion(0f, -0.7071068f, 0f, 0.7071068f), chapel.Find("marterl(Clone)").localRotation);
		}

		[Fact]
		public void LayoutLinesPlacePiecesAndSpawnersAndSkipUnknownPrefabs()
		{
			GameObject parent = new GameObject("layout");
			parent.SetActive(false);
			// Lines starting with # and blank lines are skipped and an unknown prefab is reported
			// and left out. The expected positions are each line's x and z plus 1 and its y less
			// 0.25: (1.5, 0.25, −2) becomes (2.5, 0, −1).
			string output = World.Output(() => Locations.BuildLocation("# comment\nnothing;_;0;0;0;0;0;0;1\n\nstandingcross;_;1.5;0.25;-2;0;0;0;1\nspawner_Greydwarf;_;3;0;4;0;0;0;1", parent.transform, 1f, 0f, 1f));
			Assert.Contains("prefab not found: nothing", output);
			Assert.Equal(2, parent.transform.childCount);
			Assert.Equal(new Vector3(2.5f, 0f, -1f), parent.transform.GetChild(0).localPosition);
			BidSpawner spawner = parent.transform.GetChild(1).GetComponent<BidSpawner>();
			Assert.Equal(("spawner_Greydwarf", "Greydwarf", false), (spawner.name, spawner.m_creaturePrefab.name, spawner.m_setPatrolSpawnPoint));
			Assert.Equal(new Vector3(4f, -0.25f, 5f), spawner.transform.localPosition);
			Assert.True(spawner.GetComponent<ZNetView>().m_persistent);
		}

		[Fact]
		public void PlacingALocationClearsTheAreaItNeeds()
		{
			var expected = new Dictionary<string, float> { ["locCommandments7"] = 15f, ["locChurchMist"] = 20f, ["locChurchMountain"] = 17f, ["locChapelMeadows"] = 0f, ["locMarterl"] = 0f };
			foreach (var location in expected)
			{
				// Each entry gets a new zone, numbered by how many instances exist, and a position
				// 64 m apart along x.
				Vector2i zone = new Vector2i(ZoneSystem.instance.m_locationInstances.Count, 1);
				Vector3 position = new Vector3(64f * zone.x, 0f, 64f);
				ZoneSystem.instance.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = Location(location.Key), m_position = position };
				var clearAreas = new List<ZoneSystem.ClearArea>();
				var spawned = new List<GameObject>();
				ZoneSystem.instance.PlaceLocations(zone, position, null, null, clearAreas, ZoneSystem.SpawnMode.Full, spawned);
				Assert.Equal(location.Key + "(Clone)", spawned.Single().name);
				// The radii of all clear areas are summed; chapel and marterl are expected to
				// clear none.
				Assert.Equal(location.Value, clearAreas.Sum(a => a.m_radius));
				Assert.All(clearAreas, a => Assert.Equal(position, a.m_center));
			}
		}

		[Fact]
		public void SpawnersOfAPlacedChurchSpawnTheirCreatures()
		{
			Object.Instantiate(Location("locChurchMountain").m_location.gameObject, new Vector3(100f, 0f, 0f), Quaternion.identity);
			// Every spawner in the scene, the church's bid spawners included, gets one update.
			foreach (CreatureSpawner spawner in World.All<CreatureSpawner>())
			{
				spawner.UpdateSpawner();
			}
			Character wolf = Character.s_characters.Single(c => c.name == "Wolf(Clone)");
			Assert.InRange(wolf.GetLevel(), 1, 2);
			// The church sits at x=100, so the wolf's position is its spawner's offset (10, −0.25,
			// −4) within the church.
			Assert.Equal(new Vector3(110f, -0.25f, -4f), wolf.transform.position);
			Assert.True(wolf.GetComponent<BaseAI>().m_patrol);
			Assert.Single(Character.s_characters, c => c.name == "Hatchling(Clone)");
			// Wolf and hatchling spawners destroy themselves after spawning, leaving only the two
			// monk spawners.
			Assert.DoesNotContain(World.All<BidSpawner>(), s => s.name == "spawner_Wolf" || s.name == "spawner_Hatchling");

			BidSpawner[] monkSpawners = World.All<BidSpawner>();
			Assert.Equal(2, monkSpawners.Length);
			Monk[] monks = World.All<Monk>();
			Assert.Equal(2, monks.Length);
			Assert.All(monks, m => Assert.Equal(1, m.GetLevel()));
			ZDO zdo = monkSpawners[0].GetComponent<ZNetView>().GetZDO();
			Assert.Contains(monks, m => m.GetComponent<ZNetView>().GetZDO().m_uid == zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned));
			// The spawner stores the spawn time, and the next line shows an update while its monk
			// lives spawns no second one.
			Assert.Equal(ZNet.instance.GetTime().Ticks, zdo.GetLong(ZDOVars.s_aliveTime));
			monkSpawners[0].UpdateSpawner();
			Assert.Equal(2, World.All<Monk>().Length);

			// A plain CreatureSpawner still spawns and, unlike the destroying kind, remains
			// afterwards.
			GameObject plain = new GameObject("spawner");
			plain.SetActive(false);
			plain.AddComponent<ZNetView>();
			plain.AddComponent<CreatureSpawner>().m_creaturePrefab = ZNetScene.instance.GetPrefab("Boar");
			plain.SetActive(true);
			plain.GetComponent<CreatureSpawner>().UpdateSpawner();
			Assert.Single(Character.s_characters, c => c.name == "Boar(Clone)");
			Assert.True(plain.GetComponent<CreatureSpawner>());
		}

		[Fact]
		public void SpawnedLevelsCoverTheWholeRange()
		{
			GameObject go = new GameObject("spawner");
			go.SetActive(false);
			go.AddComponent<ZNetView>();
			BidSpawner spawner = go.AddComponent<BidSpawner>();
			spawner.m_creaturePrefab = ZNetScene.instance.GetPrefab("Neck");
			(spawner.m_minLevel, spawner.m_maxLevel) = (2, 3);
			go.SetActive(true);
			// Sixty spawns are expected to produce both levels 2 and 3 and no others.
			var levels = Enumerable.Range(0, 60).Select(i => spawner.Spawn().GetComponent<Character>().GetLevel()).Distinct().OrderBy(l => l);
			Assert.Equal(new[] { 2, 3 }, levels);
		}

		[Fact]
		public void SmeltingTheHolyCrossGivesCoinsAndSometimesGems()
		{
			Smelter smelter = World.Spawn("smelter").GetComponent<Smelter>();
			// A fixed seed makes the random gem drops repeatable.
			UnityEngine.Random.InitState(7);
			for (int i = 0; i < 1000; i++)
			{
				smelter.Spawn("item_holycross", 3);
			}
			smelter.Spawn("Wood", 3);
			ItemDrop[] drops = World.All<ItemDrop>();
			// Every holy cross yields coins; rubies and amber pearls each fall in 70 to 130 of
			// 1000, about a tenth.
			Assert.Equal(1000, drops.Count(d => d.name == "Coins(Clone)"));
			Assert.InRange(drops.Count(d => d.name == "Ruby(Clone)"), 70, 130);
			Assert.InRange(drops.Count(d => d.name == "AmberPearl(Clone)"), 70, 130);
			Assert.All(drops, d => Assert.Equal(3, d.m_itemData.m_stack));
		}

		[Fact]
		public void TheHandheldCrossHangsOnAStandByItsDirection()
		{
			GameObject cross = ObjectDB.instance.GetItemPrefab("cross_handheld");
			GameObject sword = new GameObject("Sword");
			new GameObject("attach").transform.SetParent(sword.transform);
			ItemStand Stand(string description)
			{
				GameObject stand = new GameObject("itemstand");
				stand.AddComponent<Piece>().m_description = description;
				return stand.AddComponent<ItemStand>();
			}
			// The stand's direction is read from its piece description; a description naming
			// neither direction gives null for the cross.
			Assert.Equal("vertical", Stand("A vertical stand").GetAttachPrefab(cross).name);
			Assert.Equal("horizontal", Stand("A horizontal stand").GetAttachPrefab(cross).name);
			Assert.Null(Stand("A stand").GetAttachPrefab(cross));
			// Items other than the cross use their own "attach" child.
			Assert.Equal("attach", Stand("A vertical stand").GetAttachPrefab(sword).name);
		}
	}
}
