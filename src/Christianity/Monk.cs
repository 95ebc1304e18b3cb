/*
 * Runs a networked monk creature that players pay to bless them. A coin blessing also tames the
 * monk, and in a church or chapel it asks the server where a commandment is; the answer comes back
 * through the CommandmentReturn RPC as a shouted direction hint. A tamed monk can take one of four
 * tools, or an offering listed in the additional-blessing config. The tool's name and item data
 * are kept in the monk's ZDO so Awake can show it again and Interact can drop it later. Blessing
 * prices shrink as more distinct Commandment pieces stand nearby, and one shared timestamp keeps
 * both blessing paths at least five seconds apart.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Christianity
{

    public class Monk : Character, Interactable, TextReceiver
    {
        /// <summary>
        /// Real-time second of the last blessing, shared by Interact and UseItem. It starts at
        /// zero, so neither path can bless during the first five seconds after startup.
        /// </summary>
        private float lastpray;
        
        /// <summary>
        /// Whatever name is in m_rightItem is the monk's held item, and GetHoverText, Interact and
        /// UseItem all branch on it.
        /// </summary>
        public VisEquipment m_visequip;
        public override void Awake()
        {
            base.Awake();

            // RPCs are registered only while the net view is valid; SetText and the server reply
            // depend on these names.
            if (m_nview.IsValid())
            {
                m_nview.Register<string, string>("SetName", RPC_SetName);
                m_nview.Register<Vector3>("CommandmentReturn", RPC_CommandmentReturn);
            }
            m_visequip = GetComponentInChildren<VisEquipment>();
            // Restores a held item saved by UseItem, so a monk that is reloaded or seen by another
            // client shows the same tool. Torch and lantern also switch to their holding pose.
            if (!Utility.IsNullOrWhiteSpace(m_nview.GetZDO().GetString("item", "")))
            {
                Christianity.debug("monk awakes with "+m_nview.GetZDO().GetString("item", "")  ,transform.position);
                m_visequip.m_rightItem = m_nview.GetZDO().GetString("item", "");
                if ( m_visequip.m_rightItem == "Torch")
                {
                    m_zanim.SetTrigger("torch");
                }
                else if (m_visequip.m_rightItem == "Lantern")
                {
                    m_zanim.SetTrigger("lantern");
                }
            }
            m_head = GetBoneTransform(m_animator, "mixamorig:Head");
        }

        /// <summary>
        /// Handles the reply to the GetCommandmentLocation request sent by DoGiveQuestHint. A zero
        /// position means no location was found, and the monk shouts a fixed message.
        /// </summary>
        public void RPC_CommandmentReturn(long sender, Vector3 position)
        {
            if (position == Vector3.zero)
            {
                gameObject.GetComponent<Talker>().Say(Talker.Type.Shout, Localization.instance.Localize("$commandment_world_incomplete"));
                return;
            }
            float dist = Vector3.Distance(transform.position, position);
            Location loc = Location.GetLocation(transform.position);
            // A church monk always gives a directional hint. A chapel monk gives one only when the
            // target is closer than the configured knowledge distance. Any other case gets one of
            // five random far lines (0 to 4).
            if (loc.name.ToLower().Contains("church") || (loc.name.ToLower().Contains("chapel") && dist < Christianity.ChapelMonksKnowledgeDistanceConfig.Value))
            {

                // Angle on the XZ plane between the direction to the target and +Z, which is 0 to
                // 180. The next step mirrors it to 180 to 360 when the target lies at smaller x.
                // Example: a target due east gives 90 and stays 90; due west gives 90, which
                // becomes 270.
                float angle = Vector2.Angle(new Vector2(position.x, position.z) - new Vector2(transform.position.x, transform.position.z), new Vector2(0f, 1f));
                if (position.x < transform.position.x) 
                    angle = 360 - angle;
                
                // Splits the circle into 22.5-degree sectors, so 90 becomes 4 and 270 becomes 12.
                // Angles near 360 round to 16, which points the same way as 0.
                int hintangle =  Mathf.RoundToInt(angle/ 22.5f);
                StringBuilder sb = new StringBuilder();
                sb.Append("$commandment_hint_").Append(hintangle).Append(" ");
                string hintString;
                // Within 500 units a random "near" phrase 0 to 2 is added. Farther away, one of 16
                // phrases gets the distance rounded to the nearest 500 in place of {0}. Example:
                // 1740 gives 3.48, which rounds to 3, so the phrase says 1500.
                if (dist <= 500 ){
                    sb.Append("$commandment_hintnear_").Append(UnityEngine.Random.Range(0, 3));
                    hintString = Localization.instance.Localize(sb.ToString());
                }
                else
                {
                    sb.Append("$commandment_hint2_").Append(UnityEngine.Random.Range(0, 16));
                    hintString = string.Format(Localization.instance.Localize(sb.ToString()), (Mathf.Round((dist / 500f)) * 500f));
                }
                gameObject.GetComponent<Talker>().Say(Talker.Type.Shout, hintString);
            }
            else
            {
                gameObject.GetComponent<Talker>().Say(Talker.Type.Shout, Localization.instance.Localize("$commandment_hintfar_"+UnityEngine.Random.Range(0,5)));
            }
        }


        /// <summary>
        /// Finds a child transform by name anywhere under the animator's transform; Awake uses it
        /// for the head bone.
        /// </summary>
        public static Transform GetBoneTransform(Animator animator, string bone)
        {
            return Utils.FindChild(animator.transform, bone);
        }


        /// <summary>
        /// Applied only on the owner and only for a tamed monk. The name and its author id go into
        /// the ZDO, which GetText and GetHoverName read back.
        /// </summary>
        public void RPC_SetName(long sender, string name, string authorId)
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }
            if (!IsTamed())
            {
                return;
            }
            m_nview.GetZDO().Set(ZDOVars.s_tamedName, name);
            m_nview.GetZDO().Set(ZDOVars.s_tamedNameAuthor, authorId);
        }

        /// <summary>
        /// Plays a stagger animation after the base damage handling.
        /// </summary>
        public override void OnDamaged(HitData hit)
        {
            base.OnDamaged(hit);
            m_zanim.SetTrigger("stagger");
        }
        /// <summary>
        /// An untamed monk, or a tamed one whose name is blank once rich-text tags are stripped,
        /// shows the generic creature name.
        /// </summary>
        public override string GetHoverName()
        {
         
            if (!IsTamed())
            {
                return "$creature_monk";
            }          
            string text = GetText().RemoveRichTextTags();
            if (text.Length > 0)
            {
                return text;
            }
            return "$creature_monk";
        }


        /// <summary>
        /// An alerted monk shows no prompt at all.
        /// </summary>
        public override string GetHoverText()
        {
            if (m_baseAI.IsAlerted())
            {
                return "";
            }

            // GetComponentInParent also searches this object, so this returns the monk itself,
            // since Monk is a Character.
            Character character = GetComponentInParent<Character>();
            // With repair disabled or an untamed monk, only the blessing prompt is shown, with the
            // price after the commandment discount.
            if (!Christianity.AllowRepairConfig.Value || !character.IsTamed())
            {
                return Localization.instance.Localize($"$creature_monk\n[<color=yellow><b>$KEY_Use</b></color>] $monk_interact1 {getBlessingCost(Christianity.BlessingCostsConfig.Value)} $monk_interact2");
            }
                

            else
            {
                
                StringBuilder sb = new StringBuilder();
                // An empty hand lists the tools it can take (hammer, torch, lantern, butcher
                // knife). A line for additional offerings is added only when that config is not
                // blank. A monk holding an item only offers to drop it.
                if (string.IsNullOrEmpty(m_visequip.m_rightItem))
                {
                    sb.Append(Localization.instance.Localize($"$creature_monk\n[<color=yellow><b>$KEY_Use</b></color>] $monk_interact1 {getBlessingCost(Christianity.BlessingCostsConfig.Value)} $monk_interact2 \n"));
                    sb.Append(Localization.instance.Localize("[<color=yellow><b>[1-8]</b></color>] $monk_hammer \n"));
                    sb.Append(Localization.instance.Localize("[<color=yellow><b>[1-8]</b></color>] $monk_torch \n"));
                    sb.Append(Localization.instance.Localize("[<color=yellow><b>[1-8]</b></color>] $monk_lantern \n"));
                    sb.Append(Localization.instance.Localize("[<color=yellow><b>[1-8]</b></color>] $monk_butcher"));
                    if (!Utility.IsNullOrWhiteSpace(Christianity.AdditionalBlessingConfig.Value))
                        sb.Append(Localization.instance.Localize("\n[<color=yellow><b>[1-8]</b></color>] $monk_additional_offerings"));
                }
                else
                {
                    sb.Append(Localization.instance.Localize("$creature_monk\n[<color=yellow><b>$KEY_Use</b></color>] $monk_dropitem"));
                }
                // Both tamed branches add the rename hint, which matches the alt path in Interact.
                sb.Append(Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename"));                  
               
               

                return sb.ToString();
            }
        }

        /// <summary>
        /// Each distinct nearby commandment number takes 10% off the base cost. Example: base 100
        /// with 3 distinct gives 0.3, so the cost is 70; ten distinct make it 0.
        /// </summary>
        public int getBlessingCost(int basecost)
        {
            float multiplier = (getNearbyDistinctCommandments(Christianity.CommandmentSearchRadiusConfig.Value)/10f);            
            return (int)(Math.Round( basecost * (1f - multiplier)));
        }

    
        /// <summary>
        /// Takes ownership first so the ZDO writes and taming below happen on this client.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (!m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }
            // Alt-use opens a rename box limited to 10 characters, and the result arrives through
            // SetText.
            if (alt)
            {
                TextInput.instance.RequestText(this, "$hud_rename", 10);
                return true;
            }

            MonkAI mAI = ((MonkAI)m_baseAI);
            if (mAI.IsAlerted())
            {
                return false;
            }

            else if (m_visequip.m_rightItem != null)
            {

                // Drops the held item. Its prefab is looked up by the stored name and spawned at
                // the monk, offset by the prefab's attach transform. It is filled with the item
                // data saved in the monk's ZDO, thrown upward, and the "item" key is cleared.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(m_visequip.m_rightItem);
                if (prefab)
                {
                    Vector3 position = Vector3.zero;
                    Quaternion rotation = Quaternion.identity;
                    Transform attach = prefab.transform.Find("attach");
                    // The attach offset is used only when the prefab has both an "attachobj" and
                    // an "attach" child; otherwise it spawns at the monk's own position.
                    if (prefab.transform.Find("attachobj") && attach)
                    {
                        rotation = attach.localRotation;
                        position = attach.localPosition;
                    }

                    GameObject drop = UnityEngine.Object.Instantiate(prefab, transform.position + position, transform.rotation * rotation);
                    drop.GetComponent<ItemDrop>().LoadFromExternalZDO(m_nview.GetZDO());
                    drop.GetComponent<Rigidbody>().velocity = Vector3.up * 4f;
                    m_nview.GetZDO().Set("item", "");
                }
               

                // The hand is cleared and targets reset even when no prefab was found for the
                // stored name.
                mAI.resetAllTargets(true);
                m_visequip.SetRightItem(null);
                m_zanim.SetTrigger("noitem");
                return true;
            }
            

            else if (Time.realtimeSinceStartup - lastpray > 5f)
            {
                // Setting the timestamp before the coin check means a failed attempt also starts
                // the five-second cooldown.
                lastpray = Time.realtimeSinceStartup;               
                
                // Adds up coin stacks across every inventory slot, since the price can be larger
                // than one stack.
                int coins = 0;
                foreach (ItemDrop.ItemData inventoryItem in Player.m_localPlayer.GetInventory().m_inventory)
                {
                    if (inventoryItem.m_shared.m_name == "$item_coins")
                    {
                        coins = coins + inventoryItem.m_stack;
                    }
                }
                // Too few coins shows a message but still returns true, so the use counts as
                // handled.
                if (coins < getBlessingCost(Christianity.BlessingCostsConfig.Value))
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize("$blessing_failed"));
                    return true;
                }
                Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", getBlessingCost(Christianity.BlessingCostsConfig.Value));
                
                // Read before SetTamed so DoGiveQuestHint can tell a first blessing from a repeat
                // one.
                bool wasTame = mAI.m_character.m_tamed;
                if (mAI.m_character != null)
                {
                    mAI.m_character.SetTamed(tamed: true);
                }

                DoBlessing(user);
                DoGiveQuestHint(user, wasTame);
                return true;
            }
            else
                return false;
        }

       


        /// <summary>
        /// Decides what the monk says after a coin blessing: a server lookup inside a church or
        /// chapel, a start hint otherwise.
        /// </summary>
        private void DoGiveQuestHint(Humanoid user,bool wasTame)
        {
            Location location = Location.GetLocation(transform.position, true);
            int challengeState = Commandment.GetCommandmentProgress();
            // dont announce commandments after blessing if it was already completed:
            if (challengeState == 1023)
            {
                return;
            }
            // Sends the monk's ZDO id, position and progress to the server peer.
            // RPC_CommandmentReturn is the handler registered for the answer.
            if (location != null && ( location.name.ToLower().Contains("church") || location.name.ToLower().Contains("chapel")))
            {
                if (location.name.ToLower().Contains("church") || location.name.ToLower().Contains("chapel"))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "GetCommandmentLocation", m_nview.GetZDO().m_uid, transform.position, challengeState);
                }
            }
            else
            {
                // Outside a church or chapel, only a monk that was untamed before this blessing
                // shouts one of three start-info lines.
                if (!wasTame)
                {
                    gameObject.GetComponent<Talker>().Say(Talker.Type.Shout, Localization.instance.Localize("$commandment_startinfo_"+UnityEngine.Random.Range(0,3)));
                }
            }

        }
        

        /// <summary>
        /// Counts Commandment pieces on the piece layer within the radius. Several colliders of one
        /// piece, or several pieces with the same m_number, count once.
        /// </summary>
        private int getNearbyDistinctCommandments(float radius)
        {
            int layerMask = LayerMask.GetMask(new string[] { "piece" });
            Collider[] array = Physics.OverlapSphere(transform.position, radius, layerMask);
            HashSet<int> cmap = new HashSet<int>();
            for (int i = 0; i < array.Length; i++)
            {                
                Commandment component = array[i].GetComponentInParent<Commandment>();
                if (component != null && !cmap.Contains(component.m_number))                    
                {
                    cmap.Add(component.m_number);                    
                }
            }            
            return cmap.Count;
        }

        /// <summary>
        /// Stops the monk, faces the user, plays the pray animation and holds off target updates
        /// for 4.5 seconds. Both blessing effects are removed before the chosen one is added, so
        /// only one is active and blessing again restarts it.
        /// </summary>
        public void DoBlessing(Humanoid user, int type =0)
        {
            MonkAI mAI = ((MonkAI)m_baseAI);
            mAI.m_nomove = true;
            mAI.LookAt(user.transform.position);
            m_walk = false;
            mAI.StopMoving();
            m_zanim.SetTrigger("pray");
            mAI.m_updateTargetTimer = 4.5F;
            Player.m_localPlayer.m_seman.RemoveStatusEffect(Christianity.BlessedEffect.StatusEffect, true);
            Player.m_localPlayer.m_seman.RemoveStatusEffect(Christianity.BlessedEffectFall.StatusEffect, true);

            // Type 0 gives the standard blessing and type 1 the fall blessing; any other value
            // removes the effects and adds none.
            switch (type)
            {
                case 0:
                    SEBlessed blessing_effect = (SEBlessed)Christianity.BlessedEffect.StatusEffect;
                    blessing_effect.m_startMessage = "$blessing_start_hudmsg_0";
                    blessing_effect.m_stopMessage = "$blessing_end_hudmsg_0";
                    Player.m_localPlayer.m_seman.AddStatusEffect(blessing_effect, true);
                    break;
                case 1:
                    SEBlessedFall blessing_effect2 = (SEBlessedFall)Christianity.BlessedEffectFall.StatusEffect;
                    blessing_effect2.m_startMessage = "$blessing_start_hudmsg_1";
                    blessing_effect2.m_stopMessage = "$blessing_end_hudmsg_1";
                    Player.m_localPlayer.m_seman.AddStatusEffect(blessing_effect2, true);
                    break;
            }
            
        }

        /// <summary>
        /// Checks run in this order: repair allowed, owner claimed, not alerted, tamed, empty hand.
        /// Only then is the item matched against configured offerings and finally the four tools.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!Christianity.AllowRepairConfig.Value)
            {
                return false;
            }


            if (!m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }
            if (m_baseAI.IsAlerted())
            {
                return false;
            }
            if (!IsTamed())
            {
                return false;
            }
            if (!Utility.IsNullOrWhiteSpace(m_visequip.m_rightItem))
            {
                return false;
            }

            // Entries are separated by ';', each as "prefab:cost:type". Entries that are blank or
            // do not have exactly three fields are skipped, and the latter are logged.
            string[] configvalues = Christianity.AdditionalBlessingConfig.Value.Split(';');

            foreach (string addconfig in configvalues)
            {
                if (!Utility.IsNullOrWhiteSpace(addconfig))
                {
                    string[] values = addconfig.Split(':');
                    if (values.Length != 3) { print("invalid format of additional blessings: "+addconfig); }
                    else
                    {
                        if (item.m_dropPrefab.name.Equals(values[0]))
                        {
                            // An item that matches an offering while the cooldown is still running
                            // returns true without a blessing.
                            if (Time.realtimeSinceStartup - lastpray > 5f)
                            {
                                lastpray = Time.realtimeSinceStartup;

                                int amount = 0;
                                String name = "";
                                // int.Parse throws on a non-numeric type or cost field, and a type
                                // outside 0 to 1 is rejected after logging.
                                int blesstype = int.Parse(values[2]);
                                if (blesstype < 0 || blesstype > 1)
                                {
                                    print("invalid blessing type [0,1]");
                                    return false;
                                }
                               

                                // Totals every stack whose prefab matches and remembers its
                                // display name, because RemoveItem takes that name, not the prefab
                                // name.
                                foreach (ItemDrop.ItemData inventoryItem in Player.m_localPlayer.GetInventory().m_inventory)
                                {
                                    if (inventoryItem.m_dropPrefab.name.Equals(values[0]))
                                    {
                                        name = inventoryItem.m_shared.m_name;
                                        amount = amount + inventoryItem.m_stack;
                                    }
                                }
                                // Offering costs get the same commandment discount as coins.
                                if (amount < getBlessingCost(int.Parse(values[1])))
                                {
                                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize("$blessing_failed_additional"));
                                    return true;
                                }
                                Player.m_localPlayer.GetInventory().RemoveItem(name, getBlessingCost(int.Parse(values[1])));

                                
                                DoBlessing(user, blesstype);
                        
                                return true;
                            }
                            return true;
                        }
                    }
                }

            }
            // Only these four prefabs can be handed over; any other item is refused.
            if (item.m_dropPrefab.name != "Hammer" && item.m_dropPrefab.name != "Torch" && item.m_dropPrefab.name != "KnifeButcher"&& item.m_dropPrefab.name != "Lantern")
            
            {
                return false;
            }
            // The item is unequipped before one unit is removed, so the player is not left
            // wielding a removed item.
            Player.m_localPlayer.UnequipItem(item);


            Player.m_localPlayer.GetInventory().RemoveOneItem(item);
            m_visequip.SetRightItem(item.m_dropPrefab.name);

            // Saving the name and the full item data lets Awake show the item again and Interact
            // rebuild an identical drop.
            m_nview.GetZDO().Set("item", item.m_dropPrefab.name);
            ItemDrop.SaveToZDO(item, m_nview.GetZDO());
            if (m_visequip.m_rightItem == "Torch")
            {
                m_zanim.SetTrigger("torch");
            }
            else if (m_visequip.m_rightItem == "Lantern")
            {
                m_zanim.SetTrigger("lantern");
            }
            ((MonkAI)m_baseAI).resetAllTargets(true);
            return true;

        }
        /// <summary>
        /// TextReceiver side of the rename box: returns the stored tamed name, or empty when the
        /// net view is invalid.
        /// </summary>
        public string GetText()
        {
            if (!m_nview.IsValid())
            {
                return "";
            }
            return m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "");
        }

        /// <summary>
        /// Sends the name with the local network user id as author through the SetName RPC, which
        /// the owner applies only to a tamed monk.
        /// </summary>
        public void SetText(string text)
        {
            if (!m_nview.IsValid())
            {
                return;
            }
            m_nview.InvokeRPC("SetName", text, PrivilegeManager.GetNetworkUserId());
        }
    }
}
