/*
 * Runs a monk creature's behaviour: the monk follows a player holding a handheld cross, rings a
 * nearby bell or runs to preset pieces when it finds an enemy, and otherwise picks a job from the
 * item in its right hand. A Hammer means repairing damaged pieces, a butcher knife means
 * slaughtering surplus tamed animals, an empty hand means picking food for hungry tamed creatures,
 * and a Lantern means standing still. UpdateAI chooses a destination in m_randomMoveTarget plus
 * one target field, and checkTargetReached moves toward it, performs the action on arrival and
 * blacklists targets the monk gets stuck on. While m_nomove is set, UpdateAI only stands still
 * until pick() or the repair step clears it. The unreachable lists are emptied every 300 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx;
using Jotunn.Managers;

public class MonkAI : AnimalAI {

  /// <summary>
  /// Colliders from findNearbyRepairs, sorted farthest first so UpdateAI can take them from the
  /// end, nearest first. It removes each one it examines, so a rejected piece is not checked again
  /// until the next scan.
  /// </summary>
  private List<Collider> m_repairs = new List<Collider>();
  /// <summary>
  /// Pickables, beehives and slaughter targets that checkTargetReached gave up on;
  /// findNearbyPickables and the slaughter choice skip them until the timer empties the list.
  /// </summary>
  private List<MonoBehaviour> m_not_reachable_pickable = new List<MonoBehaviour>();
  /// <summary>
  /// Repair targets, bells and default-target pieces that checkTargetReached gave up on;
  /// findRandomTarget, findNearbyBell and the repair loop skip them.
  /// </summary>
  private List<WearNTear> m_not_reachable_wnt = new List<WearNTear>();
  /// <summary>
  /// Seconds left until UpdateAI empties both unreachable lists and restarts this countdown at 300.
  /// </summary>
  private float m_clear_not_reachable_timer = m_reset_not_reachable_timer;
  /// <summary>
  /// Prefixes matched with StartsWith against piece names in findRandomTarget.
  /// </summary>
  private HashSet<string> m_monk_default_targets = new HashSet<string> { "marterl", "standingcross", "Jesus", "piece_commandment" };
  private GameObject m_bell;
  /// <summary>
  /// Piece chosen by findRandomTarget, kept so it can be blacklisted if the monk gets stuck on the
  /// way to it.
  /// </summary>
  private Piece m_marterl;
  /// <summary>
  /// When true, UpdateAI stops movement, clears targets except m_pickable and returns, so the
  /// pending pick or repair is not interrupted.
  /// </summary>
  public bool m_nomove;
  public MonoBehaviour m_pickable;
  public Character m_slaughterTarget;
  /// <summary>
  /// Monk component found on this object or a parent; its m_visequip.m_rightItem selects which job
  /// branch UpdateAI runs.
  /// </summary>
  private Christianity.Monk m_monk;
  private const float m_reset_not_reachable_timer = 300.0f;
  /// <summary>
  /// Current repair target; while set, checkTargetReached uses RepairDistanceConfig instead of 0.75
  /// as its arrival range.
  /// </summary>
  private WearNTear m_wt_target;
  public Humanoid m_shepherd;
  /// <summary>
  /// Time of the last repair scan; findNearbyRepairs waits 60 seconds between scans.
  /// </summary>
  private float m_lastRepairSearch;
  /// <summary>
  /// Countdown until checkTargetReached compares the current position with m_last_stuck_check_pos
  /// to detect that the monk is not moving.
  /// </summary>
  private float m_check_stuck_timer;
  private Vector3 m_last_stuck_check_pos;

  public override void Awake() {
    base.Awake();
    m_monk = GetComponentInParent<Christianity.Monk>();
  }

  /// <summary>
  /// Moves like MoveTo but also re-arms stuck detection: the monk gets 2 to 3 seconds to leave the
  /// position recorded here before checkTargetReached treats it as stuck.
  /// </summary>
  public bool MMoveTo(float dt, Vector3 point, float dist, bool run) {
    m_check_stuck_timer = UnityEngine.Random.Range(2.0f, 3.0f);
    m_last_stuck_check_pos = this.transform.position;
    return base.MoveTo(dt, point, dist, run);
  }

  /// <summary>
  /// Setting m_randomMoveTarget to the current position makes the next checkTargetReached see the
  /// goal as reached. Passing false keeps m_pickable so a pick started in checkTargetReached can
  /// still complete in pick().
  /// </summary>
  public void resetAllTargets(bool nodelayed) {
    m_randomMoveTarget = this.transform.position;
    m_target = null;
    m_bell = null;
    m_wt_target = null;
    m_marterl = null;
    m_slaughterTarget = null;
    m_shepherd = null;
    if (nodelayed) {
      m_pickable = null;
    }
  }
  public void UpdateRightArm() {
    // While swimming, the "noitem" trigger is set on every call.
    if (this.m_character.IsSwimming()) {
      this.m_character.m_zanim.SetTrigger("noitem");
    }
  }

  /// <summary>
  /// Returns the nearest living Humanoid within radius whose visible right-hand item is
  /// "cross_handheld", or null. Squared distances avoid a square root and keep the same ordering.
  /// </summary>
  public Humanoid FindNearestShepherd(float radius) {
    Humanoid result = null;
    int layermask = LayerMask.GetMask("character");
    float mindist = float.MaxValue;
    foreach (Collider collider in Physics.OverlapSphere(this.transform.position, radius, layermask)) {
      Humanoid character = collider.gameObject.GetComponentInParent<Humanoid>();
      if (character == null || character.IsDead()) {
        continue;
      }
      if (character.m_visEquipment == null) {
        continue;
      }
      if (character.m_visEquipment.m_rightItem == null || !character.m_visEquipment.m_rightItem.Equals("cross_handheld")) {
        continue;
      }
      float dist = (character.transform.position - this.transform.position).sqrMagnitude;
      if (dist < mindist) {
        mindist = dist;
        result = character;
      }
    }
    return result;
  }

  public void UpdateAI(float dt) {
    // Only the owner of the network object runs the AI; other clients return at once.
    if (!this.m_nview.IsOwner()) {
      return;
    }

    UpdateRightArm();

    this.m_updateTargetTimer -= dt;
    this.m_check_stuck_timer -= dt;
    this.m_clear_not_reachable_timer -= dt;
    if (this.m_clear_not_reachable_timer <= 0) {
      this.m_not_reachable_pickable.Clear();
      this.m_not_reachable_wnt.Clear();
      this.m_clear_not_reachable_timer = m_reset_not_reachable_timer;
    }

    // The timers still count down above while the monk is paused.
    if (this.m_nomove) {
      StopMoving();
      resetAllTargets(false);
      return;
    }

    // Following a shepherd applies only to tamed monks holding a Torch or nothing, and it takes
    // precedence over every other branch.
    if (m_character.IsTamed()) {
      if (m_monk.m_visequip.m_rightItem == "Torch" || Utility.IsNullOrWhiteSpace(m_monk.m_visequip.m_rightItem)) {
        if (m_shepherd == null) {
          Humanoid localshepherd = FindNearestShepherd(Christianity.Christianity.ShepherdSearchRadiusConfig.Value);

          if (localshepherd != null) {
            resetAllTargets(true);
            m_shepherd = localshepherd;
            MoveToShepherd(m_shepherd, dt);
            return;
          }
        } else {
          // The monk keeps following while the shepherd still holds the cross; otherwise the
          // shepherd is dropped and the zeroed timer forces a new decision in this call.
          if (m_shepherd.m_visEquipment.m_rightItem.Equals("cross_handheld")) {
            MoveToShepherd(m_shepherd, dt);
            return;
          } else {
            resetAllTargets(true);
            m_updateTargetTimer = 0;
          }
        }
      }
    }

    // time delay to the next update to not overload CPU
    if (this.checkTargetReached(dt) == false && m_updateTargetTimer > 0) {
      // checkTargetReached returned false, so the monk is still travelling and the decision timer
      // has not run out.
      return;
    }

    m_target = FindEnemy();
    // The enemy response is skipped while holding a Lantern; it renews the decision timer for 2 to
    // 3 seconds.
    if (m_target && CanSenseTarget(m_target) && !m_target.IsDead() && m_monk.m_visequip.m_rightItem != "Lantern") {
      m_updateTargetTimer = UnityEngine.Random.Range(2.0f, 3.0f);
      this.SetAlerted(true);
   
      // With an empty hand the monk runs to the nearest bell, cached in m_bell, and
      // checkTargetReached rings it on arrival.
      if (string.IsNullOrEmpty(m_monk.m_visequip.m_rightItem)) {
        if (m_bell == null) {
          m_bell = findNearbyBell(Christianity.Christianity.BellSearchRadiusConfig.Value);
        }
        if (m_bell != null) {
          m_randomMoveTarget = m_bell.transform.position;
          MMoveTo(dt, m_randomMoveTarget, .75f, true);
        }
      } 
      
      // When holding an item, or when no bell was found, the monk runs to a random spot near a
      // default-target piece instead.
      if (!string.IsNullOrEmpty(m_monk.m_visequip.m_rightItem) || m_bell == null) {
        m_randomMoveTarget = findRandomTarget(m_monk_default_targets, Christianity.Christianity.WaysideCrossSearchRadiusConfig.Value);
        MMoveTo(dt, m_randomMoveTarget, .75f, true);
      }
      return;
    }
    // No usable enemy: the next full decision comes after 5 to 10 seconds unless a target is
    // reached sooner.
    m_updateTargetTimer = UnityEngine.Random.Range(5.0f, 10.0f);
    this.SetAlerted(false);
    resetAllTargets(true);

    if (this.m_target != null) {
      return;
    }

    // Repair job: the nearest queued pieces are tried first, skipping blacklisted pieces and
    // pieces with health above RepairThresholdConfig.
    if (m_monk.m_visequip.m_rightItem == "Hammer" && Christianity.Christianity.AllowRepairConfig.Value && m_character.IsTamed()) {
      if (m_repairs.Count <= 0) {
        findNearbyRepairs(Christianity.Christianity.RepairRadiusConfig.Value);
      }
      for (int i = m_repairs.Count - 1; i >= 0; --i) {
        Collider collider = m_repairs.ElementAt(i);
        m_repairs.RemoveAt(i);
        if (collider == null) {
          continue;
        }
        WearNTear wnt = collider.GetComponentInParent<WearNTear>();
        if (wnt == null) {
          continue;
        }
        if (this.m_not_reachable_wnt.Contains(wnt)) {
          continue;
        }
        if (wnt.GetHealthPercentage() > Christianity.Christianity.RepairThresholdConfig.Value) {
          continue;
        }
        Piece piece = wnt.GetComponentInParent<Piece>();
        if (piece == null) {
          continue;
        }
        // A piece that needs a crafting station is repaired only if a station with the same name
        // is within its build range plus RepairDistanceConfig. For example, a range of 20 and a
        // repair distance of 2 allow up to 22 units.
        if (piece.m_craftingStation != null) {
          CraftingStation reqstation = null;
          foreach (CraftingStation station in CraftingStation.m_allStations) {
            if (station.m_name != piece.m_craftingStation.m_name) {
              continue;
            }
            float range = station.m_rangeBuild + Christianity.Christianity.RepairDistanceConfig.Value;
            float dist = Vector3.Distance(station.transform.position, piece.transform.position);
            if (dist >= range) {
              continue;
            }
            reqstation = station;
            break;
          }
          if (reqstation == null) {
            continue;
          }
        }
        if (piece == null) {
          wnt = null;
        }
        if (wnt != null) {
          m_wt_target = wnt;
          // A repair target gets 30 to 40 seconds before the next forced decision.
          m_updateTargetTimer = UnityEngine.Random.Range(30f, 40f);
          m_randomMoveTarget = m_wt_target.transform.position;
          MMoveTo(dt, m_randomMoveTarget, Christianity.Christianity.RepairDistanceConfig.Value, true);
          return;
        }
      }
    } else if (m_monk.m_visequip.m_rightItem == "KnifeButcher" && Christianity.Christianity.AllowSlaughterConfig.Value && m_character.IsTamed()) {
      // Tamed creatures that can procreate are grouped by object name, and every creature of a
      // species over its threshold becomes a candidate.
      Dictionary<string, List<Character>> tamedcreatures = getTamedCreatures(Christianity.Christianity.SlaughterRadiusConfig.Value);
      List<Character> tamelist = new List<Character>();
      m_slaughterTarget = null;
      foreach (var animal in tamedcreatures) {
        if (ReachedSlaughterThreshold(animal.Key, animal.Value.Count)) {
          tamelist.AddRange(animal.Value);
        }
        // The sort and choice run inside the species loop, so the method returns once the species
        // seen so far yield a non-blacklisted candidate; the nearest of those accumulated is
        // taken.
        tamelist = tamelist.OrderBy(r => (r.transform.position - this.transform.position).sqrMagnitude).ToList();
        foreach (Character candidate in tamelist) {
          if (!m_not_reachable_pickable.Contains(candidate)) {
            m_slaughterTarget = candidate;
            break;
          }
        }
        if (m_slaughterTarget != null) {
          m_randomMoveTarget = m_slaughterTarget.transform.position;
          MMoveTo(dt, m_randomMoveTarget, 1.0f, true);
          return;
        }
      }
    } else if (Utility.IsNullOrWhiteSpace(m_monk.m_visequip.m_rightItem) && Christianity.Christianity.AllowPickingConfig.Value && m_character.IsTamed()) {
      // Keys are names of foods that nearby hungry tamed creatures accept. Pickables and beehives
      // are tried nearest first, and the first one whose item name is such a food becomes the
      // target, approached at walking pace.
      Dictionary<string, int> consumeabletemplist = getNearbyTamedHungryCreatureConsumeables(Christianity.Christianity.TamedSearchRadiusConfig.Value);
      if (consumeabletemplist.Count > 0) {
        foreach (MonoBehaviour nearbyPickable in findNearbyPickables(Christianity.Christianity.TamedSearchRadiusConfig.Value).OrderBy(r => (r.transform.position - this.transform.position).sqrMagnitude).ToList()) {
          foreach (var fooditem in consumeabletemplist) {
            ItemDrop itemdrop = null;
            if (nearbyPickable is Pickable) {
              itemdrop = ((Pickable)nearbyPickable).m_itemPrefab.GetComponent<ItemDrop>();
              if (itemdrop == null) {
                continue;
              }
            } else if (nearbyPickable is Beehive) {
              itemdrop = ((Beehive)nearbyPickable).m_honeyItem;
            }
            if (itemdrop != null && consumeabletemplist.ContainsKey(itemdrop.name)) {
              m_pickable = nearbyPickable;
              m_randomMoveTarget = nearbyPickable.transform.position;
              MMoveTo(dt, m_randomMoveTarget, 1.0f, false);
              return;
            }
          }
        }
      }
    } else if (m_monk.m_visequip.m_rightItem == "Lantern") {
      // Holding a Lantern keeps the monk standing with no targets.
      StopMoving();
      resetAllTargets(true);
      return;
    }

    // Range with int arguments excludes the upper bound, so this is a 50% chance of idling instead
    // of wandering at walking pace near a default-target piece.
    if (UnityEngine.Random.Range(0, 2) == 0) {
      StopMoving();
      return;
    }
    
    m_randomMoveTarget = findRandomTarget(m_monk_default_targets, Christianity.Christianity.WaysideCrossSearchRadiusConfig.Value);
    MMoveTo(dt, m_randomMoveTarget, 1.0f, false);
  }

  /// <summary>
  /// Without additional entries a species qualifies when count exceeds SlaughterMinNumberConfig.
  /// Otherwise only the ';'-separated "prefix:threshold" entries count. For example, with
  /// "A:3;B:2", a prefab "A..." qualifies at count 4 but not at count 3, and a name matching no
  /// prefix never qualifies.
  /// </summary>
  private bool ReachedSlaughterThreshold(string prefab, int count) {
    if (!Christianity.Christianity.AllowSlaughterConfig.Value) {
      return false;
    }
    if (Utility.IsNullOrWhiteSpace(Christianity.Christianity.AdditionalSlaughterConfig.Value)) {
      return count > Christianity.Christianity.SlaughterMinNumberConfig.Value;
    }
    string[] cfgs = Christianity.Christianity.AdditionalSlaughterConfig.Value.Trim().Split(';');
    foreach (string cfg in cfgs) {
      if (Utility.IsNullOrWhiteSpace(cfg)) {
        continue;
      }
      string[] item = cfg.Trim().Split(':');
      if (item.Length != 2) {
        print("invalid format of additional slaughter config: " + cfg);
        continue;
      }
      int threshold;
      if (prefab.StartsWith(item[0]) && int.TryParse(item[1], out threshold) && count > threshold) {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Within ShepherdFollowDistanceConfig the monk stops; otherwise it walks toward the shepherd,
  /// using the character's own base AI.
  /// </summary>
  public void MoveToShepherd(Humanoid shepherd, float dt) {
    if (Vector3.Distance(this.transform.position, shepherd.transform.position) < Christianity.Christianity.ShepherdFollowDistanceConfig.Value) {
      m_character.GetBaseAI().StopMoving();
      m_character.m_walk = false;
    } else {
      m_character.m_walk = true;
      m_character.GetBaseAI().MoveTo(dt, shepherd.transform.position, 1.0f, false);
    }
  }

  /// <summary>
  /// Returns false while still travelling and true when the target was reached or abandoned, which
  /// lets UpdateAI make a new decision. Distance is measured horizontally because the target's
  /// height is replaced with the monk's own.
  /// </summary>
  public bool checkTargetReached(float dt) {
    Vector3 tposcheck = m_randomMoveTarget;
    tposcheck.y = this.transform.position.y;

    float range = 0.75f;
    if (m_wt_target != null) {
      range = Christianity.Christianity.RepairDistanceConfig.Value;
    }

    float dist = Vector3.Distance(this.transform.position, tposcheck);
    if (dist > (range + 0.05)) {
      // reset targets that cannot be reached due to geometry (walls etc.)
      if (this.m_check_stuck_timer <= 0) {
        // If the monk moved less than 0.05 units since the last MMoveTo, a target still 2 or more
        // units away is blacklisted along with every other current target. A closer one counts as
        // reached: with range 0.75 and the monk stuck 1.5 units away, dist becomes 0.
        if (Vector3.Distance(this.transform.position, this.m_last_stuck_check_pos) < 0.05) {
          if (dist >= 2.0f) {
            if (m_wt_target != null) {
              this.m_not_reachable_wnt.Add(m_wt_target);
            }
            if (m_pickable != null) {
              this.m_not_reachable_pickable.Add(m_pickable);
            }
            if (m_bell != null) {
              this.m_not_reachable_wnt.Add(m_bell.GetComponent<WearNTear>());
            }
            if (m_marterl != null) {
              this.m_not_reachable_wnt.Add(m_marterl.GetComponentInParent<WearNTear>());
            }
            if (m_slaughterTarget != null) {
              this.m_not_reachable_pickable.Add(m_slaughterTarget);
            }
            resetAllTargets(true);
            m_updateTargetTimer = 0;
            return true;
          } else {
            dist = 0.0f;
          }
        } else {
          // The monk has moved since the last check, so it keeps going and stuck detection is
          // re-armed from the new position.
          MMoveTo(dt, m_randomMoveTarget, .75f, false);
          return false;
        }
      } else {
        // While the stuck timer runs, plain MoveTo is used so the recorded position stays the
        // same.
        MoveTo(dt, m_randomMoveTarget, .75f, false);
        return false;
      }
    }
    
    // On arrival, actions are checked in order: bell (only while the enemy still lives), pickable,
    // repair target, slaughter target.
    if (dist <= (range + 0.05)) {
      StopMoving();
      if (m_target != null && !m_target.IsDead() && m_bell != null) {
        LookAt(m_bell.transform.position);
        if (m_bell != null && m_bell.GetComponent<ZNetView>().IsValid()) {
          Bell bellinstance = m_bell.GetComponentInChildren<Bell>();
          if (bellinstance != null) {
            // The "interact" animation plays only when the bell's Interact reports success.
            if (bellinstance.Interact()) {
              m_character.m_zanim.SetTrigger("interact");
            }
          }
        }
        resetAllTargets(true);
        m_updateTargetTimer = 0;
      } else if (m_pickable != null)   {
        // The pick itself is deferred: m_nomove pauses the monk, and resetAllTargets(false) keeps
        // m_pickable so pick() can interact with it and then clear m_nomove.
        if (m_pickable is Pickable) {
          Pickable pickable = (Pickable)m_pickable;
          if (pickable.m_nview.IsValid() && !pickable.m_picked) {
            m_nomove = true;
            LookAt(pickable.transform.position);
            m_animator.SetTrigger("pick");
          }
        } else if (m_pickable is Beehive) {
          Beehive beehive = (Beehive)m_pickable;
          if (beehive.m_nview.IsValid() && beehive.GetHoneyLevel() > 0) {
            m_nomove = true;
            LookAt(beehive.transform.position);
            m_animator.SetTrigger("pick");
          }
        }
        resetAllTargets(false);
        m_updateTargetTimer = 0;
      } else if (m_wt_target != null) {
        // The place effect plays before WearNTear.Repair. m_nomove is cleared again before
        // returning, so a repair does not pause later ticks.
        if (m_wt_target.m_nview.IsValid() && m_wt_target.GetHealthPercentage() <= Christianity.Christianity.RepairThresholdConfig.Value) {
          m_nomove = true;
          if (m_wt_target.m_nview.IsValid()) {
            Piece p = m_wt_target.GetComponentInChildren<Piece>();
            if (p != null) {
              LookAt(p.transform.position);
              p.m_placeEffect.Create(p.transform.position, p.transform.rotation, null, 1f);
              m_wt_target.Repair();
              m_animator.SetTrigger("repair");
            }
          }
        }
        m_nomove = false;
        resetAllTargets(true);
        m_updateTargetTimer = 0;
      } else if (m_slaughterTarget != null) {
        // The creature may have moved, so the check uses its live position with one extra unit of
        // slack. The count is taken again before killing so the species is not reduced below its
        // threshold.
        if (Vector3.Distance(this.transform.position, m_slaughterTarget.gameObject.transform.position) <= range + 1.0f) {
          int pre = getTamedCreaturesCount(Christianity.Christianity.SlaughterRadiusConfig.Value, m_slaughterTarget.name);
          if (!ReachedSlaughterThreshold(m_slaughterTarget.name, pre)) {
            m_nomove = false;
            resetAllTargets(true);
            m_updateTargetTimer = 0;
          } else {
            m_animator.SetTrigger("butcher");
            m_slaughterTarget.SetHealth(0);

            m_nomove = false;
            resetAllTargets(true);
            m_updateTargetTimer = 0;
          }
        } else {
          // The target is out of reach, so the monk chases its current position.
          m_randomMoveTarget = m_slaughterTarget.gameObject.transform.position;
          MMoveTo(dt, m_randomMoveTarget, .75f, false);
        }
      }
    }
    return true;
  }

  /// <summary>
  /// Completes a pick started by checkTargetReached. It claims ownership of the monk's network
  /// view, interacts with the pickable or beehive without a user, then clears targets and m_nomove.
  /// </summary>
  public void pick() {
    if (m_pickable == null) {
      return;
    }
    m_nview.ClaimOwnership();
    if (m_pickable is Interactable) {
      ((Interactable)m_pickable).Interact(null, false, false);
    }
    resetAllTargets(true);
    m_pickable = null;
    m_nomove = false;
  }

  /// <summary>
  /// Collects pieces whose names start with a listed prefix and that are not blacklisted; a piece
  /// with several colliders is added once per collider. The result is a random spot 0.7 to 1.0
  /// times m_randomMoveRange from a randomly chosen piece (7 to 10 units for a range of 10), in
  /// whole-degree random directions. With no such piece the spot is taken around the monk itself.
  /// </summary>
  private Vector3 findRandomTarget(HashSet<string> prefabnames, float radius) {
    int piecelayermask = LayerMask.GetMask("piece");
    Collider[] nearbyColliders = Physics.OverlapSphere(this.transform.position, radius, piecelayermask);

    if (nearbyColliders.Length != 0) {
      List<Piece> pieces = new List<Piece>();
      foreach (Collider nearitem in nearbyColliders) {
        Piece nearpiece = nearitem.gameObject.GetComponentInParent<Piece>();
        if (nearpiece != null) {
          foreach (String prefab in prefabnames) {
            if (nearpiece.name.StartsWith(prefab) && !m_not_reachable_wnt.Contains(nearitem.gameObject.GetComponentInParent<WearNTear>())) {
              pieces.Add(nearpiece);
            }
          }
        }
      }
      if (pieces.Count > 0) {
        Piece target = pieces.ElementAt(UnityEngine.Random.Range(0, pieces.Count));
        m_marterl = target;
        Vector3 pos = UnityEngine.Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0) * this.transform.forward * UnityEngine.Random.Range(m_randomMoveRange * 0.7f, m_randomMoveRange);
        return target.GetComponentInParent<Transform>().position + pos;
      }
    }
    m_marterl = null;
    Vector3 randompos = UnityEngine.Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0) * this.transform.forward * UnityEngine.Random.Range(m_randomMoveRange * 0.7f, m_randomMoveRange);
    return this.transform.position + randompos;
  }

  /// <summary>
  /// Counts living tamed creatures with Procreation whose object name equals kind exactly, using
  /// the same filters as getTamedCreatures.
  /// </summary>
  private int getTamedCreaturesCount(float radius, string kind) {
    int amount = 0;
    int creaturelayermask = LayerMask.GetMask("character");
    foreach (Collider collider in Physics.OverlapSphere(this.transform.position, radius, creaturelayermask)) {
      Character tameablecreature = collider.gameObject.GetComponentInParent<Character>();
      if (tameablecreature == null || tameablecreature.IsDead() || !tameablecreature.IsTamed()) {
        continue;
      }
      if (collider.gameObject.GetComponentInParent<Procreation>() == null) {
        continue;
      }
      if (!tameablecreature.name.Equals(kind)) {
        continue;
      }
      amount += 1;
    }
    return amount;
  }

  /// <summary>
  /// Keys are object names; only living tamed creatures with a Procreation component are included.
  /// </summary>
  private Dictionary<string, List<Character>> getTamedCreatures(float radius) {
    Dictionary<string, List<Character>> creatures = new Dictionary<string, List<Character>>();
    int creaturelayermask = LayerMask.GetMask("character");
    foreach (Collider collider in Physics.OverlapSphere(this.transform.position, radius, creaturelayermask)) {
      Character tameablecreature = collider.gameObject.GetComponentInParent<Character>();
      if (tameablecreature == null || tameablecreature.IsDead() || !tameablecreature.IsTamed()) {
        continue;
      }
      if (collider.gameObject.GetComponentInParent<Procreation>() == null) {
        continue;
      }
      if (!creatures.ContainsKey(tameablecreature.name)) {
        creatures[tameablecreature.name] = new List<Character>();
      }

      creatures[tameablecreature.name].Add(tameablecreature);
    }
    return creatures;
  }

  /// <summary>
  /// The values count how many hungry tamed creatures list each food in m_consumeItems; UpdateAI
  /// only tests the keys.
  /// </summary>
  private Dictionary<string, int> getNearbyTamedHungryCreatureConsumeables(float radius) {
    Dictionary<string, int> consumeables = new Dictionary<string, int>();

    int creaturelayermask = LayerMask.GetMask("character");
    foreach (Collider collider in Physics.OverlapSphere(this.transform.position, radius, creaturelayermask)) {
      Character tameablecreature = collider.gameObject.GetComponentInParent<Character>();
      if (tameablecreature == null || tameablecreature.IsDead() || !tameablecreature.IsTamed()) {
        continue;
      }
      Tameable tameComponent = tameablecreature.GetComponentInParent<Tameable>();
      if (tameComponent == null) {
        continue;
      }
      if (!tameComponent.IsHungry()) {
        continue;
      }
      MonsterAI monsterai = tameablecreature.GetComponentInParent<MonsterAI>();
      if (monsterai == null) {
        continue;
      }
      foreach (ItemDrop food in monsterai.m_consumeItems) {
        if (consumeables.ContainsKey(food.name)) {
          consumeables[food.name] += 1;
        } else {
          consumeables[food.name] = 1;
        }
      }
    }
    return consumeables;
  }

  /// <summary>
  /// Returns unpicked Pickables and Beehives with honey on the item and piece layers, skipping
  /// blacklisted ones; a Pickable is checked before a Beehive on the same collider.
  /// </summary>
  private List<MonoBehaviour> findNearbyPickables(float radius) {
    List<MonoBehaviour> targets = new List<MonoBehaviour>();
    int pickablemask = LayerMask.GetMask("item", "piece", "piece_nonsolid");
    Collider[] itemcolliders = Physics.OverlapSphere(this.transform.position, radius, pickablemask);
    foreach (Collider itemcollider in itemcolliders) {
      Pickable pickable = itemcollider.GetComponentInParent<Pickable>();
      if (pickable != null) {
        if (m_not_reachable_pickable.Contains(pickable)) {
          continue;
        }
        if (pickable != null && !pickable.m_picked) {
          targets.Add(pickable);
        }
      } else {
        Beehive beehive = itemcollider.GetComponentInParent<Beehive>();
        if (beehive != null) {
          if (m_not_reachable_pickable.Contains(beehive)) {
            continue;
          }
          if (beehive.GetHoneyLevel() > 0) {
            targets.Add(beehive);
          }
        }
      }
    }
    return targets;
  }

  /// <summary>
  /// Does nothing while queued colliders remain or within 60 seconds of the last scan. The
  /// descending sort places the nearest collider last, where UpdateAI starts.
  /// </summary>
  private void findNearbyRepairs(float radius) {
    if (m_repairs.Count > 0) {
      return;
    }
    if (Time.realtimeSinceStartup - m_lastRepairSearch < 60.0f) {
      return;
    }
    int piecelayermask = LayerMask.GetMask("piece");
    Collider[] nearbyColliders = Physics.OverlapSphere(this.transform.position, radius, piecelayermask);
    this.m_repairs = nearbyColliders.ToList();
    this.m_repairs = this.m_repairs.OrderByDescending(r => (r.transform.position - this.transform.position).sqrMagnitude).ToList();
    m_lastRepairSearch = Time.realtimeSinceStartup;
  }

  /// <summary>
  /// Returns the parent object of the nearest non-blacklisted bell collider, or null.
  /// checkTargetReached reads its ZNetView, WearNTear and child Bell components.
  /// </summary>
  private GameObject findNearbyBell(float radius) {
    int piecelayermask = LayerMask.GetMask("piece");
    Collider[] nearbyColliders = Physics.OverlapSphere(this.transform.position, radius, piecelayermask);

    if (nearbyColliders.Length != 0) {
      GameObject nearestPiece = null;
      foreach (Collider near in nearbyColliders) {
        if (near.gameObject.GetComponentInParent<Bell>() == null) {
          continue;
        }
        if (m_not_reachable_wnt.Contains(near.gameObject.GetComponentInParent<WearNTear>())) {
          continue;
        }
        GameObject nearObj = near.gameObject.transform.parent.gameObject;
        if (nearestPiece == null || Vector3.Distance(this.transform.position, nearObj.transform.position) < Vector3.Distance(this.transform.position, nearestPiece.transform.position)) {
          nearestPiece = nearObj;
        }
      }
      return nearestPiece;
    }
    return null;
  }
}
