/*
 * A Harmony prefix on CreatureSpawner.Spawn redirects spawners whose exact type is BidSpawner to
 * BidSpawner.Spawn, returns its view and skips the base method. Spawn builds the creature, links
 * it on the spawner's ZDO and plays the spawn effect.
 */
using HarmonyLib;
using UnityEngine;


public class BidSpawner : CreatureSpawner
{

    /// <summary>
    /// When true, the prefix destroys this component, not its GameObject, after a spawn that
    /// returned a view.
    /// </summary>
    public bool m_destroy_after_spawn = false;

    public ZNetView Spawn()
    {
        Vector3 position = base.transform.position;
        Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject creature = UnityEngine.Object.Instantiate<GameObject>(this.m_creaturePrefab, position, rotation);
        ZNetView nview = creature.GetComponent<ZNetView>();
        if (this.m_wakeUpAnimation)
        {
            ZSyncAnimation zanim = creature.GetComponent<ZSyncAnimation>();
            if (zanim != null)
            {
                zanim.SetBool("wakeup", true);
            }
        }
        BaseAI baseAI = creature.GetComponent<BaseAI>();
        if (baseAI != null && this.m_setPatrolSpawnPoint)
        {
            baseAI.SetPatrolPoint();
        }
        Character character = creature.GetComponent<Character>();
        if (character)
        {
            // Integer Random.Range excludes its upper bound, so the +1 makes m_maxLevel reachable:
            // min 1 and max 3 give 1, 2 or 3.
            int level = UnityEngine.Random.Range(this.m_minLevel, this.m_maxLevel + 1);
            character.SetLevel(level);
        }
        // Ties the spawner's ZDO to the new creature's ZDO id, then stores the current network
        // time in ticks.
        this.m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, nview.GetZDO().m_uid);
        this.m_nview.GetZDO().Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
        base.SpawnEffect(creature);
        return nview;
    } 

    [HarmonyPatch(typeof(CreatureSpawner))]
    [HarmonyPatch("Spawn")]
    public static class CreatureSpawner_Spawn_Patch
    {
        public static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
        {
            // This is an exact type comparison, so subclasses of BidSpawner fall through to the
            // base Spawn.
            if (__instance.GetType() == typeof(BidSpawner))
            {
                BidSpawner instance = (BidSpawner)__instance;
                __result = instance.Spawn();
                if (__result != null)
                {
                    if (instance.m_destroy_after_spawn == true)
                        UnityEngine.Object.Destroy(instance);
                }
                // Returning false stops Harmony from running the original Spawn, so only one
                // creature is created.
                return false;
            }
            return true;
        }
    }
}
