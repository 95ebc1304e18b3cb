using HarmonyLib;
using UnityEngine;


public class BidSpawner : CreatureSpawner
{

    public bool m_destroy_after_spawn = false;

    public ZNetView Spawn()
    {
        Vector3 position = base.transform.position;
        Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.m_creaturePrefab, position, rotation);
        ZNetView component = gameObject.GetComponent<ZNetView>();
        if (this.m_wakeUpAnimation)
        {
            ZSyncAnimation component2 = gameObject.GetComponent<ZSyncAnimation>();
            if (component2 != null)
            {
                component2.SetBool("wakeup", true);
            }
        }
        BaseAI component3 = gameObject.GetComponent<BaseAI>();
        if (component3 != null && this.m_setPatrolSpawnPoint)
        {
            component3.SetPatrolPoint();
        }
        Character component4 = gameObject.GetComponent<Character>();
        if (component4)
        {
            int level = UnityEngine.Random.Range(this.m_minLevel, this.m_maxLevel + 1);
            component4.SetLevel(level);
        }
        this.m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, component.GetZDO().m_uid);
        this.m_nview.GetZDO().Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
        base.SpawnEffect(gameObject);
        return component;
    } 

    [HarmonyPatch(typeof(CreatureSpawner))]
    [HarmonyPatch("Spawn")]
    public static class CreatureSpawner_Spawn_Patch
    {
        public static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
        {
            if (__instance.GetType() == typeof(BidSpawner))
            {
                BidSpawner instance = (BidSpawner)__instance;
                __result = instance.Spawn();
                if (__result != null)
                {
                    if (instance.m_destroy_after_spawn == true)
                        UnityEngine.Object.Destroy(instance);
                }
                return false;
            }
            return true;
        }
    }
}
