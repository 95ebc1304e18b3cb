/*
 * Builds a location from semicolon-separated text, one object per line: fields give a prefab name,
 * a position and a rotation quaternion. A name starting with "spawner" becomes a new spawner
 * object under the parent, while any other name is looked up and instantiated as the parent's
 * child.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Globalization;
using UnityEngine;


namespace Christianity
{
    public partial class Locations
    {
        /// <summary>
        /// The offsets shift every parsed position. Field c[1] is never read.
        /// </summary>
        public static void BuildLocation(string text, Transform parent, float off_x = 0f, float off_y = 0f, float off_z = 0f)
        {
            foreach (string line in text.Split('\n'))
            {
                string[] c = line.Split(';');
                // The split runs before this check, so empty and '#' lines are skipped harmlessly.
                // A data line with fewer than nine fields throws when parsed.
                if (line.Length == 0 || line[0] == '#')
                    continue;

                float x = float.Parse(c[2], CultureInfo.InvariantCulture) + off_x;
                // Height is lowered by a quarter unit before the offset: 2.0 with off_y 1 gives
                // 2.75.
                float y = float.Parse(c[3], CultureInfo.InvariantCulture) - 0.25f + off_y;
                float z = float.Parse(c[4], CultureInfo.InvariantCulture) + off_z;

                float rx = float.Parse(c[5], CultureInfo.InvariantCulture);
                float ry = float.Parse(c[6], CultureInfo.InvariantCulture);
                float rz = float.Parse(c[7], CultureInfo.InvariantCulture);
                float rw = float.Parse(c[8], CultureInfo.InvariantCulture);


                GameObject prefab = null;

                if (c[0].StartsWith("spawner"))
                {
                    // The text after the first underscore names the creature, so "spawner_Wolf"
                    // gives "Wolf". Without an underscore, IndexOf returns -1 and the whole field
                    // is used.
                    var mobName = c[0].Substring(c[0].IndexOf('_') + 1);
                    prefab = new GameObject();
                    prefab.name = "spawner_" + mobName;
                    prefab.transform.SetParent(parent);
                    // Spawners take a world position and no rotation, unlike instances, which use
                    // local position and rotation.
                    prefab.transform.position = new Vector3(x, y, z);

                    var creatureSpawner = prefab.AddComponent<BidSpawner>();
                    // "monk" is pinned to level 1, while other creatures use the configured range
                    // and are flagged to be destroyed after they spawn.
                    if (mobName.Equals("monk"))
                    {
                        creatureSpawner.m_minLevel = 1;
                        creatureSpawner.m_maxLevel = 1;
                    }
                    else
                    {
                        creatureSpawner.m_minLevel = Christianity.LocationMinCreatureStarsConfig.Value;
                        creatureSpawner.m_maxLevel = Christianity.LocationMaxCreatureStarsConfig.Value;
                        creatureSpawner.m_destroy_after_spawn = true;
                    }

                    creatureSpawner.m_creaturePrefab = PrefabManager.Instance.GetPrefab(mobName);
                    prefab.AddComponent<ZNetView>().m_persistent = true;

                    if (mobName.Equals("Hatchling") || mobName.Equals("Wolf"))
                    {
                        creatureSpawner.m_setPatrolSpawnPoint = true;
                    }
                }
                else
                {
                    prefab = PrefabManager.Instance.GetPrefab(c[0]);
                    if (prefab == null)
                    {
                        MonoBehaviour.print("prefab not found: " + c[0]);
                        // A missing prefab is logged and skipped, so the rest of the location
                        // still builds.
                        continue;
                    }

                    GameObject instance = GameObject.Instantiate(prefab, parent);
                    instance.transform.localPosition = new Vector3(x, y, z);
                    instance.transform.localRotation = new Quaternion(rx, ry, rz, rw);
                }
            }
        }
    }
}
