/*
 * Ten commandment tablets are tracked as one bit each in an integer that the player's custom data
 * stores as a decimal string. Reading a world tablet sets its bit, swaps it for an item and starts
 * a blessing effect, while a text-dialog patch lists every found commandment. A routed RPC finds
 * the nearest location whose tablet is unfound for the caller's progress value. The other Harmony
 * patches add clear areas around the mod's locations, smelting drops, cross placement on item
 * stands, rules for who monks fight, monk AI updates, death handling under a blessing, and monks
 * that follow the player through teleports.
 */
using HarmonyLib;
using Jotunn;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Christianity
{
  public class Commandment : MonoBehaviour, Hoverable, Interactable
  {

    public string m_name = "Commandment";

    public string m_text = "";

    public string m_topic = "10 Commandments";

    /// <summary>
    /// True only for a tablet placed in a world location; Interact records progress and changes the
    /// scene only when this is set.
    /// </summary>
    public bool m_location;

    /// <summary>
    /// One-based index (1 to 10) that selects both the progress bit and the "item_commandment"
    /// prefab that is spawned.
    /// </summary>
    public int m_number;

    /// <summary>
    /// Key in Player.m_customData whose value is the progress bitmask written as a decimal string;
    /// a missing key means no commandments are found.
    /// </summary>
    public static string COMMANDMENTS_KEY = "christiany_commandments";

    /// <summary>
    /// Bit flags for the progress mask: Commandment1 is 1 and Commandment10 is 512, so a mask with
    /// all ten found is 1023.
    /// </summary>
    public enum Commandments
    {
      Commandment1 = 1 << 0,
      Commandment2 = 1 << 1,
      Commandment3 = 1 << 2,
      Commandment4 = 1 << 3,
      Commandment5 = 1 << 4,
      Commandment6 = 1 << 5,
      Commandment7 = 1 << 6,
      Commandment8 = 1 << 7,
      Commandment9 = 1 << 8,
      Commandment10 = 1 << 9,
    }

    public static string GetCommandmentName(int i)
    {
      return Localization.instance.Localize("$commandment") + " " + i.ToString();
    }

    public static string GetCommandmentText(int i)
    {
      return Localization.instance.Localize("$commandment" + i.ToString() + "_text");
    }

    public static string GetCommandmentTopic(int i)
    {
      return Localization.instance.Localize("$commandment" + i.ToString() + "_topic");
    }

    public static bool HasFoundCommandment(int number, int progress)
    {
      // The number is one-based, so shift by number minus one; for example, number 3 with progress
      // 5 tests bit 4 and returns true.
      number--;
      return (progress & (1 << number)) != 0;
    }

    public static bool HasFoundCommandment(int number)
    {
      // The int is turned into its flag value, so the overload below reads the local player's
      // stored progress.
      return HasFoundCommandment((Commandment.Commandments)(1 << number - 1));
    }

    /// <summary>
    /// Needs Player.m_localPlayer to be set; a missing key gives 0, and a non-numeric value makes
    /// int.Parse throw.
    /// </summary>
    public static int GetCommandmentProgress()
    {
      string value = Player.m_localPlayer.m_customData.GetValueSafe(COMMANDMENTS_KEY);
      int progress = 0;
      if (value != null)
      {
        progress = int.Parse(value);
      }

      return progress;
    }

    public static bool HasFoundCommandment(Commandment.Commandments commandment)
    {
      return (GetCommandmentProgress() & (int)commandment) != 0;
    }

    /// <summary>
    /// RPC handler that finds the nearest commandment location the requester has not found yet,
    /// judged by the questProgress mask they send rather than by local data.
    /// </summary>
    public static void GetCommandmentLocation(long sender, ZDOID creatureZDOID, Vector3 position, int questProgress)
    {
      List<ZoneSystem.LocationInstance> list = new List<ZoneSystem.LocationInstance>();

      foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
      {
        if (instance.m_location.m_location.name.StartsWith("locCommandment"))
        {
          list.Add(instance);
        }
      }

      Vector3 commandmentPosition = Vector3.zero;

      // Unless at least ten commandment locations are known, the reply keeps Vector3.zero, which
      // also stands for "none left" when every tablet is found.
      if (list.Count >= 10)
      {
        List<ZoneSystem.LocationInstance> unfoundCommandments = new List<ZoneSystem.LocationInstance>();
        foreach (var commandment in list)
        {
          // Each location prefab holds its Commandment component at child 1 of child 0, so the
          // tablet number is read from the prefab itself.
          if (!HasFoundCommandment(commandment.m_location.m_location.transform.GetChild(0).GetChild(1).GetComponent<Commandment>().m_number, questProgress))
          {
            unfoundCommandments.Add(commandment);
          }
        }
        // Sorts by ascending distance from the given position, so index 0 is the closest unfound
        // location.
        unfoundCommandments.Sort((ZoneSystem.LocationInstance x, ZoneSystem.LocationInstance y) => { return Vector3.Distance(position, x.m_position).CompareTo(Vector3.Distance(position, y.m_position)); });
        if (unfoundCommandments.Count >= 1)
        {
          commandmentPosition = unfoundCommandments[0].m_position;
        }
      }
      // The reply is sent to every peer and addressed to the creature's ZDOID under the name
      // "CommandmentReturn".
      ZRoutedRpc.instance.InvokeRoutedRPC(ZNetView.Everybody, creatureZDOID, "CommandmentReturn", commandmentPosition);
    }

    public string GetHoverName()
    {
      return m_name;
    }

    public string GetHoverText()
    {
      return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_commandment_read");
    }

    /// <summary>
    /// Holding the use key does nothing; the method returns false on every path.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      if (hold)
      {
        return false;
      }
      Player player = user as Player;
      if (player == null)
      {
        return false;
      }
      // The text shows for any Player, so carried or non-location tablets can still be read
      // without changing progress.
      TextViewer.instance.ShowText(TextViewer.Style.Rune, this.m_topic, "<size=24>" + this.m_text + "</size>", true);
      string value = player.m_customData.GetValueSafe(COMMANDMENTS_KEY);
      int progress = 0;
      if (value != null)
      {
        progress = int.Parse(value);
      }
      // On a world tablet the cross figure and its light are switched on every time it is read,
      // whether or not the commandment was already recorded.
      if (m_location)
      {
        // Example: m_number 3 gives flag 4, so a stored "1" becomes "5".
        Commandments commandment = (Commandments)(1 << m_number - 1);
        if ((progress & (int)commandment) == 0)
        {
          progress |= (int)commandment;
          player.m_customData[COMMANDMENTS_KEY] = progress.ToString();
          // The tablet hides itself and an item copy is spawned in its place with the same
          // position and rotation, so the first read also hands out the item.
          gameObject.SetActive(false);
          GameObject.Instantiate(ObjectDB.instance.GetItemPrefab("item_commandment" + m_number.ToString()), transform.position, transform.rotation);
          // The effects play at the cross figure, which must sit under the parent as
          // standingcross/Visual/jesus.
          var jesus_vfx_position = gameObject.transform.parent.Find("standingcross").transform.Find("Visual").transform.Find("jesus").position;
          var vfx_offering = Jotunn.Managers.PrefabManager.Instance.GetPrefab("vfx_offering");
          var sfx_offering = Jotunn.Managers.PrefabManager.Instance.GetPrefab("sfx_offering");
          ZNetScene.instance.SpawnObject(jesus_vfx_position, transform.rotation, vfx_offering);
          ZNetScene.instance.SpawnObject(jesus_vfx_position, transform.rotation, sfx_offering);
          // The ordinary blessing is removed before the falling blessing is added, and the shared
          // falling-blessing effect gets its start and stop messages changed first.
          Player.m_localPlayer.m_seman.RemoveStatusEffect(Christianity.BlessedEffect.StatusEffect, true);
          SEBlessedFall blessingEffect = (SEBlessedFall)Christianity.BlessedEffectFall.StatusEffect;
          blessingEffect.m_startMessage = "$blessing_start_hudmsg_1";
          blessingEffect.m_stopMessage = "$blessing_end_hudmsg_1";
          Player.m_localPlayer.m_seman.AddStatusEffect(blessingEffect, true);
        }
        var jesus = gameObject.transform.parent.Find("standingcross").transform.Find("Visual").transform.Find("jesus");
        var jesuslight = gameObject.transform.parent.Find("standingcross").transform.Find("Visual").transform.Find("jesuslight");
        jesus.gameObject.SetActive(true);
        jesuslight.gameObject.SetActive(true);

      }
      return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
      return false;
    }
  }

  [HarmonyPatch(typeof(TextsDialog))]
  [HarmonyPatch("UpdateTextsList")]
  public static class TextsDialog_UpdateTextsList_Patch
  {
    /// <summary>
    /// Runs after the texts list is built, so Insert(0) places the commandment entry at the top of
    /// the dialog.
    /// </summary>
    public static void Postfix(TextsDialog __instance)
    {
      StringBuilder stringBuilder = new StringBuilder();
      string value = Player.m_localPlayer.m_customData.GetValueSafe(Commandment.COMMANDMENTS_KEY);
      int progress = 0;
      if (value != null)
      {
        progress = int.Parse(value);
      }
      stringBuilder.Append("<color=orange>").Append(Localization.instance.Localize("$commandment_foreword")).Append("</color>").Append("\n");
      stringBuilder.Append("<color=yellow>").Append(Localization.instance.Localize("$commandment_intro")).Append("</color>");

      // Only commandments whose bit is set are added, in order from 1 to 10, after the foreword
      // and intro.
      for (int i = 1; i <= 10; i++)
      {
        Commandment.Commandments commandment = (Commandment.Commandments)(1 << i - 1);
        if ((progress & (int)commandment) != 0)
        {
          stringBuilder.Append("\n\n").Append("<color=orange>").Append(Commandment.GetCommandmentName(i)).Append(":\n").Append("</color>").Append(Commandment.GetCommandmentText(i));
        }
      }
      __instance.m_texts.Insert(0, new TextsDialog.TextInfo(Localization.instance.Localize("$commandment_topic"), stringBuilder.ToString()));
    }
  }

  [HarmonyPatch(typeof(Skills), "OnDeath")]
  internal class Skills_OnDeath_Patch
  {
    /// <summary>
    /// While the player carries the status effect named BlessedStatusEffect, the original OnDeath
    /// is skipped; without it, the game's normal death handling runs.
    /// </summary>
    private static bool Prefix(ref Character ___m_player)
    {
      if (((SEBlessed)___m_player.m_seman.GetStatusEffect("BlessedStatusEffect".GetStableHashCode())) == null)
      {
        return true;
      }
      return false;
    }
  }

  [HarmonyPatch(typeof(Smelter), "Spawn")]
  internal class Smelter_Spawn_Patch
  {
    // This gives you a chance to receive an AmberPearl or Ruby when smelting a cross base
    private static void Postfix(string ore, int stack, Transform ___m_outputPoint)
    {
      if (ore.Equals("item_holycross"))
      {
        GameObject loot = null;
        // Random.Range with int bounds excludes 100, so values 90 to 99 give a Ruby and 80 to 89
        // an AmberPearl, each 10%, and all other values give nothing.
        int rand = Random.Range(0, 100);
        if (rand >= 90)
        {
          loot = ObjectDB.instance.GetItemPrefab("Ruby");
        } else if (rand >= 80)
        {
          loot = ObjectDB.instance.GetItemPrefab("AmberPearl");
        }
        if (loot != null)
        {
          var instance = GameObject.Instantiate(loot, ___m_outputPoint.position, ___m_outputPoint.rotation).GetComponent<ItemDrop>();
          // The bonus drop's stack matches the smelted stack size.
          instance.m_itemData.m_stack = stack;
        }
      }
    }
  }

  [HarmonyPatch]
  public class ItemStand_GetAttachPrefab_Patch
  {
    [HarmonyPatch(typeof(ItemStand), "GetAttachPrefab")]
    [HarmonyPostfix]
    private static void GetAttachPrefabPostfix(ItemStand __instance, GameObject item, ref GameObject __result)
    {
      // Only the handheld cross is changed; other items keep the stand's default attach prefab.
      if (item.name != "cross_handheld")
      {
        return;
      }

      var attach_stand = Helper.RecursiveFindChild(item.transform, "attach_stand");
      if (attach_stand != null)
      {
        Piece component = __instance.transform.gameObject.GetComponent<Piece>();
        // The orientation comes from the stand piece's description text; if neither word is
        // present, the default result stays.
        bool isVertical = component.m_description.Contains("vertical");
        bool isHorizontal = component.m_description.Contains("horizontal");
        if (!isVertical && !isHorizontal)
        {
          return;
        }
        for (int i = 0; i < attach_stand.transform.childCount; i++)
        {
          var child = attach_stand.transform.GetChild(i);
          // The first child whose name begins with v or V (on a vertical stand) or h or H (on a
          // horizontal stand) wins; if none matches, the whole attach_stand node is used.
          char fchar = child.gameObject.name[0];
          if ((fchar == 'v' || fchar == 'V') && isVertical)
          {
            __result = child.gameObject;
            return;
          }
          if ((fchar == 'h' || fchar == 'H') && isHorizontal)
          {
            __result = child.gameObject;
            return;
          }
        }
        __result = attach_stand.gameObject;
      }
    }
  }

  [HarmonyPatch(typeof(ZoneSystem))]
  [HarmonyPatch("PlaceLocations")]
  public static class ZoneSystem_PlaceLocations_Patch
  {
    public static void Postfix(Vector2i zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ZoneSystem.ClearArea> clearAreas, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
    {
      // After locations are placed in a zone, a circle around the mod's location is added to
      // clearAreas; each name prefix has its own radius (15, 20 or 17).
      if (ZoneSystem.instance.m_locationInstances.ContainsKey(zoneID))
      {
        ZoneSystem.LocationInstance locationInstance = ZoneSystem.instance.m_locationInstances[zoneID];

        if (locationInstance.m_location.m_location.name.StartsWith("locCommandments"))
        {
          ZoneSystem.ClearArea clearArea = new ZoneSystem.ClearArea(locationInstance.m_position, 15f);
          clearAreas.Add(clearArea);
          return;
        }
        if (locationInstance.m_location.m_location.name.StartsWith("locChurchMist"))
        {
          ZoneSystem.ClearArea clearArea = new ZoneSystem.ClearArea(locationInstance.m_position, 20f);
          clearAreas.Add(clearArea);
          return;
        }
        if (locationInstance.m_location.m_location.name.StartsWith("locChurchMountain"))
        {
          ZoneSystem.ClearArea clearArea = new ZoneSystem.ClearArea(locationInstance.m_position, 17f);
          clearAreas.Add(clearArea);
          return;
        }
      }
    }
  }

  [HarmonyPatch(typeof(Game), "Start")]
  public static class Game_Start_Patch
  {
    private static void Prefix()
    {
      // Registers the handlers in a prefix to Game.Start so that routed calls by these names have
      // a receiver once the game runs.
      ZRoutedRpc.instance.Register<ZDOID, Vector3, int>("GetCommandmentLocation", Commandment.GetCommandmentLocation);
      ZRoutedRpc.instance.Register<uint>("Christianity_Bell", Bell.RPC_RingBell);
    }
  }

  [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
  internal class BaseAI_IsEnemy_Patch
  {
    // Returning true runs the original IsEnemy check; returning false uses __result.
    private static bool Prefix(Character a, Character b, ref bool __result)
    {
      if (a == null || b == null)
      {
        return true;
      }
      BaseAI aiA = a.GetComponentInParent<BaseAI>();
      BaseAI aiB = b.GetComponentInParent<BaseAI>();

      // Two monks are never enemies of each other.
      if (aiA is MonkAI && aiB is MonkAI)
      {
        __result = false;
        return false;
      }

      if (aiB is MonkAI)
      {
        // A tamed monk as the target goes back to normal rules; otherwise players are hostile to
        // untamed monks, and all other attackers are not hostile to them.
        if (aiB.m_character.IsTamed())
        {
          return true;
        }

        if (a.IsPlayer())
        {
          __result = !b.IsTamed();
        } else
        {
          __result = false;
        }

        return false;
      }

      if (aiA is MonkAI)
      {
        if (aiA.m_character.IsTamed())
        {
          return true;
        }

        // An untamed monk ignores players and animals and treats every other character as an enemy
        // unless it is tamed.
        if (b.IsPlayer())
        {
          __result = false;
          return false;
        }

        if (aiB is AnimalAI)
        {
          __result = false;
          return false;
        }

        __result = !b.IsTamed();
        return false;
      }

      return true;
    }
  }

  [HarmonyPatch(typeof(AnimalAI), "UpdateAI", new[] { typeof(float) })]
  internal class AnimalAI_UpdateAI_Patch
  {
    private static bool Prefix(float dt, AnimalAI __instance)
    {
      // MonkAI derives from AnimalAI, so this sends its update to MonkAI's own method and skips
      // the animal logic.
      if (__instance is MonkAI)
      {
        ((MonkAI)__instance).UpdateAI(dt);
        return false;
      }

      return true;
    }
  }

  // This patch allows you to teleport your monk pets
  [HarmonyPatch(typeof(Player))]
  [HarmonyPatch("TeleportTo")]
  public static class Player_TeleportTo_Patch
  {
    /// <summary>
    /// Shared between the two patches: filled when a teleport starts and emptied once the monks are
    /// moved.
    /// </summary>
    public static List<Character> InTeleport = new List<Character>();

    public static void Prefix(Player __instance)
    {
      InTeleport.Clear();
      List<Character> characters = new List<Character>();
      // Gathers monks within 100 m of the local player whose shepherd is that player.
      Character.GetCharactersInRange(Player.m_localPlayer.transform.position, 100f, characters);
      foreach (Character character in characters)
      {
        if (character is Monk && character.GetComponent<MonkAI>().m_shepherd == Player.m_localPlayer)
        {
          InTeleport.Add(character);
        }
      }
    }

    [HarmonyPatch(typeof(Player))]
    [HarmonyPatch("UpdateTeleport")]
    public static class Player_UpdateTeleport_Patch
    {
      private static void Postfix(ref bool ___m_teleporting, ref float ___m_teleportTimer, ref Vector3 ___m_teleportTargetPos, ref Quaternion ___m_teleportTargetRot)
      {
        // Fires on the first update after the teleport timer passes 2 while teleporting, then
        // clears the list so the monks move only once.
        if (___m_teleporting && ___m_teleportTimer > 2)
        {
          foreach (Character character in InTeleport)
          {
            // The offset is (1,0) plus a random point in the unit circle, so monks land 0 to 2 m
            // along x, -1 to 1 m along z and 0.5 m up from the target.
            Vector2 v = new Vector2(1, 0) + Random.insideUnitCircle;
            Vector3 circlepos = new Vector3(v.x, 0.5f, v.y);
            Vector3 forward = ___m_teleportTargetRot * Vector3.forward;
            character.transform.position = ___m_teleportTargetPos + circlepos;
            character.transform.rotation = ___m_teleportTargetRot;
            character.SetLookDir(forward, 0f);
          }
          InTeleport.Clear();
        }
      }
    }
  }
}
