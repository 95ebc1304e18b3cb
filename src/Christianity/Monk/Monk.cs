/*
 * Runs a networked monk creature that players pay for a blessing status effect and, once it is
 * tamed, can hand one of four tools to hold or rename. The held item's prefab name is kept in the
 * ZDO under "item", and Awake reads it back so every copy shows the item and its pose. Interact
 * opens rename, drops the held item, or charges coins and blesses. UseItem either takes a
 * configured extra offering or hands over a tool. Both methods share the lastpray cooldown.
 */
using System;
using BepInEx;
using Christianity;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;
using Utility = BepInEx.Utility;

public class Monk : Character, Interactable, TextReceiver
{
	public override void Awake()
	{
		base.Awake();
		if (m_nview.IsValid())
		{
			// SetText invokes this RPC, and RPC_SetName applies the new name on the owning
			// instance.
			m_nview.Register<string, string>("SetName", RPC_SetName);
		}

		// The VisEquipment lookup must come before the restore below, because that restore writes
		// m_rightItem.
		m_visequip = GetComponentInChildren<VisEquipment>();
		
		// Restores an item saved by UseItem, so a reloaded or remote copy still holds it; Torch
		// and Lantern also need their pose trigger.
		if (!Utility.IsNullOrWhiteSpace(m_nview.GetZDO().GetString("item", "")))
		{
			Christianity.Christianity.debug("monk awakes with " + m_nview.GetZDO().GetString("item", ""), transform.position);
			m_visequip.m_rightItem = m_nview.GetZDO().GetString("item", "");
			if (m_visequip.m_rightItem == "Torch")
			{
				m_zanim.SetTrigger("torch");
			} else if (m_visequip.m_rightItem == "Lantern")
			{
				m_zanim.SetTrigger("lantern");
			}
			
		}
	}

	public void RPC_SetName(long sender, string name, string authorId)
	{
		// Only the valid owning instance writes the ZDO, and peers that get the RPC without
		// ownership ignore it; untamed monks keep no name.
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

	public override void OnDamaged(HitData hit) {
		base.OnDamaged(hit);
		m_zanim.SetTrigger("stagger");
	}

	public override string GetHoverName()
	{
		if (!IsTamed())
		{
			return "$creature_monk";
		}

		// Rich-text tags are stripped from the stored name, and an empty result falls back to the
		// creature name.
		string text = GetText().RemoveRichTextTags();
		if (text.Length > 0)
			return text;
		return "$creature_monk";
	}

	public override string GetHoverText()
	{
		// An alerted monk shows no prompt, matching Interact and UseItem, which refuse in that
		// state.
		if (m_baseAI.IsAlerted()) return "";
		Character character = GetComponentInParent<Character>();
		if (!Christianity.Christianity.AllowRepairConfig.Value || !character.IsTamed())
		{
			return Localization.instance.Localize(
				$"$creature_monk\n[<color=yellow><b>$KEY_Use</b></color>] $monk_interact1 {Christianity.Christianity.BlessingCostsConfig.Value} $monk_interact2");
		}

		string htext = "";
		// With an empty hand the prompt lists blessing and tool offering through hotbar keys; the
		// extra-offering line appears only when that config string has content.
		if (string.IsNullOrEmpty(m_visequip.m_rightItem))
		{
			htext += Localization.instance.Localize(
				$"$creature_monk\n[<color=yellow><b>$KEY_Use</b></color>] $monk_interact1 {Christianity.Christianity.BlessingCostsConfig.Value} $monk_interact2 \n");
			htext += Localization.instance.Localize("[<color=yellow><b>[1-8]</b></color>] $monk_hammer \n");
			htext += Localization.instance.Localize("[<color=yellow><b>[1-8]</b></color>] $monk_torch \n");
			htext += Localization.instance.Localize("[<color=yellow><b>[1-8]</b></color>] $monk_lantern \n");
			htext += Localization.instance.Localize("[<color=yellow><b>[1-8]</b></color>] $monk_butcher");
			if (!Utility.IsNullOrWhiteSpace(Christianity.Christianity.AdditionalBlessingConfig.Value))
				htext += Localization.instance.Localize("\n[<color=yellow><b>[1-8]</b></color>] $monk_additional_offerings");
		}
		else
		{
			htext += Localization.instance.Localize("$creature_monk\n[<color=yellow><b>$KEY_Use</b></color>] $monk_dropitem");
		}

		htext += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
		return htext;
	}

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		// Ownership is claimed first so the ZDO writes below come from this client.
		if (!m_nview.IsOwner())
		{
			m_nview.ClaimOwnership();
		}

		// Alt+Use opens a rename box capped at 10 characters, and its result arrives in SetText.
		if (alt)
		{
			TextInput.instance.RequestText(this, "$hud_rename", 10);
			return true;
		}

		MonkAI monk = (MonkAI)m_baseAI;
		if (monk.IsAlerted())
			return false;

		// The held prefab is spawned at the monk, offset by its "attach" child only when
		// "attachobj" also exists. LoadFromExternalZDO restores the state that UseItem saved, and
		// clearing "item" stops Awake from restoring it. Visuals and targets reset even when the
		// prefab is not found.
		if (!Utility.IsNullOrWhiteSpace(m_visequip.m_rightItem))
		{
			GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(m_visequip.m_rightItem);
			if (itemPrefab)
			{
				Vector3 pos = Vector3.zero;
				Quaternion rot = Quaternion.identity;
				Transform attach = itemPrefab.transform.Find("attach");
				if (itemPrefab.transform.Find("attachobj") && attach)
				{
					rot = attach.localRotation;
					pos = attach.localPosition;
				}

				var itemDrop = UnityEngine.Object.Instantiate(itemPrefab,
					transform.position + pos, transform.rotation * rot).GetComponent<ItemDrop>();
				
				itemDrop.LoadFromExternalZDO(m_nview.GetZDO());
				itemDrop.GetComponent<Rigidbody>().velocity = Vector3.up * 4;
				m_nview.GetZDO().Set("item", "");
			}

			monk.resetAllTargets(true);
			m_visequip.SetRightItem(null);
			m_zanim.SetTrigger("noitem");
			return true;
		}

		// This is a 5-second realtime cooldown shared with UseItem. For example, after a prayer at
		// 100.0, a press at 103 returns false and one at 105.1 proceeds. A failed payment still
		// starts the wait.
		if (Time.realtimeSinceStartup - lastpray > 5)
		{
			lastpray = Time.realtimeSinceStartup;
			int coins = 0;
			// Coins are summed over every stack. Stacks of 30 and 25 against a cost of 50 give 55,
			// which passes.
			foreach (ItemDrop.ItemData inventoryItem in Player.m_localPlayer.GetInventory().m_inventory)
			{
				if (inventoryItem.m_shared.m_name == "$item_coins")
					coins += inventoryItem.m_stack;
			}

			if (coins < Christianity.Christianity.BlessingCostsConfig.Value)
			{
				MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
					Localization.instance.Localize("$blessing_failed"));
				return true;
			}

			Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", Christianity.Christianity.BlessingCostsConfig.Value);
			// Paying for a blessing also tames the monk, which unlocks naming and tool offering.
			if (monk.m_character != null)
			{
				monk.m_character.SetTamed(true);
			}

			DoBlessing(user);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Type 0 is the coin blessing and type 1 comes from extra offerings. The monk stops, faces the
	/// user and prays, and the effect goes to the local player. The shared effect is removed and
	/// re-added so a repeat blessing restarts it. Its type and messages are set on that shared
	/// object before it is added.
	/// </summary>
	public void DoBlessing(Humanoid user, int type = 0)
	{
		MonkAI monk = (MonkAI)m_baseAI;
		monk.m_nomove = true;
		monk.LookAt(user.transform.position);
		m_walk = false;
		monk.StopMoving();
		m_zanim.SetTrigger("pray");
		monk.m_updateTargetTimer = 4.5f;
		Player.m_localPlayer.m_seman.RemoveStatusEffect(Christianity.Christianity.BlessedEffect.StatusEffect, true);
		SEBlessed se = (SEBlessed)Christianity.Christianity.BlessedEffect.StatusEffect;

		se.type = type;
		if (type == 0)
		{
			se.m_startMessage = "$blessing_start_hudmsg_0";
			se.m_stopMessage = "$blessing_end_hudmsg_0";
		}
		else
		{
			se.m_startMessage = "$blessing_start_hudmsg_1";
			se.m_stopMessage = "$blessing_end_hudmsg_1";
		}

		Player.m_localPlayer.m_seman.AddStatusEffect(se, true);
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		if (!Christianity.Christianity.AllowRepairConfig.Value)
		{
			return false;
		}

		if (!m_nview.IsOwner())
		{
			m_nview.ClaimOwnership();
		}

		if (((MonkAI)m_baseAI).IsAlerted())
			return false;
		if (!IsTamed())
		{
			return false;
		}

		if (!Utility.IsNullOrWhiteSpace(m_visequip.m_rightItem))
		{
			return false;
		}

		// Entries are separated by ';' and take the form prefab:count:type. With "Amber:2:1" and 3
		// Amber held, 2 are removed and blessing type 1 is given. Entries that lack three fields
		// are logged and skipped. A matching entry returns true even during the cooldown.
		string[] blessingList = Christianity.Christianity.AdditionalBlessingConfig.Value.Split(';');
		foreach (var str in blessingList)
		{
			if (!Utility.IsNullOrWhiteSpace(str))
			{
				string[] data = str.Split(':');
				if (data.Length != 3)
				{
					print("invalid format of additional blessings: " + str);
				}
				else if (item.m_dropPrefab.name.Equals(data[0]))
				{
					if (Time.realtimeSinceStartup - lastpray > 5)
					{
						lastpray = Time.realtimeSinceStartup;
						int amount = 0;
						string sharedName = "";
						int type = int.Parse(data[2]);
						if (type < 0 || type > 1)
						{
							print("invalid blessing type [0,1]");
							return false;
						}
						// Items are counted by prefab name but removed by the shared name of the
						// last matching stack.
						foreach (ItemDrop.ItemData inventoryItem in Player.m_localPlayer.GetInventory().m_inventory)
						{
							if (inventoryItem.m_dropPrefab.name.Equals(data[0]))
							{
								sharedName = inventoryItem.m_shared.m_name;
								amount += inventoryItem.m_stack;
							}
						}

						if (amount < int.Parse(data[1]))
						{
							MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
								Localization.instance.Localize("$blessing_failed_additional"));
							return true;
						}

						Player.m_localPlayer.GetInventory().RemoveItem(sharedName, int.Parse(data[1]));
						DoBlessing(user, type);
						return true;
					}

					return true;
				}

			}
		}


		// Only these four tool prefabs can be handed over; any other item is refused.
		if (item.m_dropPrefab.name != "Hammer" && item.m_dropPrefab.name != "Torch" &&
		    item.m_dropPrefab.name != "KnifeButcher" && item.m_dropPrefab.name != "Lantern")
		{
			return false;
		}


		// One item is taken from the player. Its name goes into the ZDO for Awake, and its state
		// goes into the monk's ZDO for the later drop in Interact.
		Player.m_localPlayer.UnequipItem(item);
		Player.m_localPlayer.GetInventory().RemoveOneItem(item);
		m_visequip.SetRightItem(item.m_dropPrefab.name);
		m_nview.GetZDO().Set("item", item.m_dropPrefab.name);
		ItemDrop.SaveToZDO(item, m_nview.GetZDO());

		if (m_visequip.m_rightItem == "Torch")
		{
			m_zanim.SetTrigger("torch");
		} else if (m_visequip.m_rightItem == "Lantern")
		{
			m_zanim.SetTrigger("lantern");
		}

		((MonkAI)m_baseAI).resetAllTargets(true);
		return true;
	}

	public string GetText()
	{
		if (!m_nview.IsValid())
			return "";
		return m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "");
	}


	public void SetText(string text)
	{
		if (!m_nview.IsValid())
			return;
		// The name is sent through the RPC so that the owner writes it, and the sender's user id
		// is stored as its author.
		m_nview.InvokeRPC("SetName", text, PrivilegeManager.GetNetworkUserId());
	}

	/// <summary>
	/// Holds the realtime of the last attempt that got past the cooldown; it starts at zero.
	/// </summary>
	private float lastpray;


	public VisEquipment m_visequip;
}
