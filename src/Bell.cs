/*
 * A bell piece that players use to ring it for everyone on the network. Interact sends the routed
 * RPC "Christianity_Bell" with the bell's network object id to all peers. RPC_RingBell then
 * searches every Bell in the scene and calls RingBell on those whose id matches, which plays the
 * "ring" animation and the child audio at the configured distance range.
 */
using UnityEngine;

public class Bell : MonoBehaviour, Hoverable, Interactable
{
	private ZNetView m_nview;

	private float lastrung;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		if (m_nview != null)
		{
			m_nview.GetZDO();
		}
	}

	public void RingBell()
	{
		if (!m_nview.IsValid())
		{
			return;
		}
		GetComponent<Animator>().SetTrigger("ring");
		AudioSource audioSource = GetComponentInChildren<AudioSource>();
		audioSource.minDistance = Christianity.Christianity.BellMinRadiusConfig.Value;
		audioSource.maxDistance = Christianity.Christianity.BellMaxRadiusConfig.Value;
		audioSource.Play();
	}

	public static void RPC_RingBell(long sender, uint id)
	{
		foreach (Bell bell in FindObjectsOfType<Bell>())
		{
			// The match uses only the id part of the network object's uid, and it skips bells
			// whose network view is invalid.
			if (bell.m_nview.IsValid() && bell.m_nview.GetZDO().m_uid.ID == id)
			{
				bell.RingBell();
			}
		}
	}

	public string GetHoverName()
	{
		return "$piece_bell";
	}

	public string GetHoverText()
	{
		return Localization.instance.Localize("$piece_bell\n[<color=yellow><b>$KEY_Use</b></color>] $bell_ring");
	}

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		Interact();
		return true;
	}

	public bool Interact()
	{
		if (!m_nview.IsValid())
		{
			return false;
		}
		// The real-time clock limits each bell instance to one ring every 10 seconds: after a ring
		// at 100s, a use at 105s returns false and one at 111s sends the ring.
		if (Time.realtimeSinceStartup - lastrung > 10f)
		{
			lastrung = Time.realtimeSinceStartup;
			ZRoutedRpc.instance.InvokeRoutedRPC(ZNetView.Everybody, "Christianity_Bell", m_nview.GetZDO().m_uid.ID);
			return true;
		}
		return false;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		return true;
	}
}
