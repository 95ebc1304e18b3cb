// Stand-in for Valheim's assembly_valheim (the game cannot run here): the classes the plugin touches, members public as
// in a publicized assembly, doing their work plainly in one process that is server and client at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
	string GetHoverText();
	string GetHoverName();
}

public interface Interactable
{
	bool Interact(Humanoid user, bool hold, bool alt);
	bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
	string GetText();
	void SetText(string text);
}

public static class StringExtensionMethods
{
	/// <summary>
	/// One running hash covers all characters here. The game's version mixes two running hashes
	/// over alternate characters, so hashes computed here do not match those the game stores.
	/// </summary>
	public static int GetStableHashCode(this string str)
	{
		int hash = 5381;
		foreach (char c in str)
		{
			hash = unchecked(hash * 33 ^ c);
		}
		return hash;
	}

	public static string RemoveRichTextTags(this string str) => Regex.Replace(str, "<[^>]*>", "");
}

public static class Utils
{
	public static Transform FindChild(Transform parent, string name)
	{
		foreach (Transform child in parent)
		{
			Transform found = child.name == name ? child : FindChild(child, name);
			if (found != null)
			{
				return found;
			}
		}
		return null;
	}
}

public static class PrivilegeManager
{
	public static string GetNetworkUserId() => "Steam_" + ZNet.UID;
}

public class Localization
{
	public static Localization instance = new Localization();
	public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
	public void AddWord(string key, string value) => m_words[key] = value;
	/// <summary>
	/// An unknown key stays as $key here, while the game's Localization shows it as the key in
	/// square brackets.
	/// </summary>
	public string Localize(string text) => Regex.Replace(text, "\\$(\\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class MessageHud
{
	public enum MessageType { TopLeft = 1, Center = 2 }
	public static MessageHud instance = new MessageHud();
	public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[HUD {type}] {Localization.instance.Localize(text)}");
}

public class TextViewer
{
	public enum Style { Rune, Intro, Raven }
	public static TextViewer instance = new TextViewer();
	public void ShowText(Style style, string topic, string text, bool autoHide) => Console.WriteLine($"[TextViewer {style}] {topic}: {text}");
}

public class TextInput
{
	public static TextInput instance = new TextInput();
	public TextReceiver m_queuedSign;

	public void RequestText(TextReceiver sign, string topic, int charLimit)
	{
		m_queuedSign = sign;
		Console.WriteLine($"[TextInput] {Localization.instance.Localize(topic)} ({charLimit})");
	}

	// the player typed a text and pressed enter
	public void OnEnter(string text)
	{
		m_queuedSign?.SetText(text);
		m_queuedSign = null;
	}
}

public class TextsDialog : MonoBehaviour
{
	public class TextInfo
	{
		public string m_topic;
		public string m_text;
		public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
	}

	public List<TextInfo> m_texts = new List<TextInfo>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateTextsList()
	{
		m_texts.Clear();
		foreach (var text in Player.m_localPlayer.m_knownTexts)
		{
			m_texts.Add(new TextInfo(Localization.instance.Localize(text.Key), Localization.instance.Localize(text.Value)));
		}
	}
}

public class Talker : MonoBehaviour
{
	public enum Type { Whisper, Normal, Shout, Ping }
	public void Say(Type type, string text) => Console.WriteLine($"[Talker {type}] {name}: {text}");
}

public struct ZDOID
{
	public long UserID;
	public uint ID;
	public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
	public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
	public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
	/// <summary>
	/// Only ID is checked here. The game's ZDOID counts as none only when both UserID and ID are
	/// zero.
	/// </summary>
	public bool IsNone() => ID == 0;
}

public static class ZDOVars
{
	public static readonly int s_tamedName = "TamedName".GetStableHashCode();
	public static readonly int s_tamedNameAuthor = "TamedNameAuthorID".GetStableHashCode();
	public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
}

public static class ZDOExtraData
{
	public enum ConnectionType { None, Portal, SyncTransform, Spawned }
}

public class ZDO
{
	public ZDOID m_uid;
	private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
	private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

	/// <summary>
	/// Reading a value with a different type than it was set with throws InvalidCastException here,
	/// because one dictionary holds every type. The game keeps a separate store per type, so such a
	/// read gives the default.
	/// </summary>
	private T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out object v) ? (T)v : defaultValue;
	public void Set(int key, string value) => m_values[key] = value;
	public void Set(int key, long value) => m_values[key] = value;
	public void Set(string key, string value) => m_values[key.GetStableHashCode()] = value;
	public void Set(string key, int value) => m_values[key.GetStableHashCode()] = value;
	public void Set(string key, float value) => m_values[key.GetStableHashCode()] = value;
	public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
	public string GetString(string key, string defaultValue = "") => Get(key.GetStableHashCode(), defaultValue);
	public int GetInt(string key, int defaultValue = 0) => Get(key.GetStableHashCode(), defaultValue);
	public float GetFloat(string key, float defaultValue = 0f) => Get(key.GetStableHashCode(), defaultValue);
	public long GetLong(int key, long defaultValue = 0) => Get(key, defaultValue);
	public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
	public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : default;
}

public class ZNet : MonoBehaviour
{
	public const long UID = 1;
	public static ZNet instance;

	private void Awake()
	{
		instance = this;
		ZRoutedRpc.instance = new ZRoutedRpc();
	}

	public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time);
	public bool IsServer() => true;
}

public class ZNetView : MonoBehaviour
{
	public static long Everybody = 0;
	public static ZDO m_initZDO;
	private static uint s_nextID;
	public bool m_persistent;
	public ZDO m_zdo;
	private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

	private void Awake()
	{
		m_zdo = m_initZDO ?? new ZDO { m_uid = new ZDOID(ZNet.UID, ++s_nextID) };
		m_initZDO = null;
	}

	public ZDO GetZDO() => m_zdo;
	public bool IsValid() => this && m_zdo != null;
	public bool IsOwner() => true;
	public void ClaimOwnership() { }
	public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
	public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;
	/// <summary>
	/// Every call runs the local handler at once, with this process as sender. The game sends it to
	/// the object's owner instead.
	/// </summary>
	public void InvokeRPC(string method, params object[] parameters) => HandleRPC(ZNet.UID, method, parameters);

	internal void HandleRPC(long sender, string method, object[] parameters)
	{
		if (m_functions.TryGetValue(method, out Delegate f))
		{
			ZRoutedRpc.Call(f, sender, parameters);
		}
	}

	public static ZNetView Find(ZDOID id) => UnityEngine.Object.FindObjectsOfType<ZNetView>().FirstOrDefault(v => v.m_zdo != null && v.m_zdo.m_uid == id);
}

public class ZRoutedRpc
{
	public static ZRoutedRpc instance;
	private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

	public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
	public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => m_functions[name] = f;
	public long GetServerPeerID() => ZNet.UID;

	/// <summary>
	/// targetPeerID is ignored here: a registered handler runs at once in this process with this
	/// process as sender, and an unknown name is only printed. The game sends the call over the
	/// network to that peer, or to every peer for Everybody.
	/// </summary>
	public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
	{
		if (m_functions.TryGetValue(methodName, out Delegate f))
		{
			Call(f, ZNet.UID, parameters);
		}
		else
		{
			Console.WriteLine("[ZRoutedRpc] no handler for " + methodName);
		}
	}

	public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
	{
		ZNetView.Find(targetZDO)?.HandleRPC(ZNet.UID, methodName, parameters);
	}

	internal static void Call(Delegate f, long sender, object[] parameters)
	{
		f.Method.Invoke(f.Target, BindingFlags.DoNotWrapExceptions, null, new object[] { sender }.Concat(parameters).ToArray(), null);
	}
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;
	public List<GameObject> m_prefabs = new List<GameObject>();
	private void Awake() => instance = this;
	public GameObject GetPrefab(string name) => m_prefabs.LastOrDefault(p => p.name == name);
	public GameObject SpawnObject(Vector3 position, Quaternion rotation, GameObject prefab) => UnityEngine.Object.Instantiate(prefab, position, rotation);
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;
	public List<GameObject> m_items = new List<GameObject>();
	private void Awake() => instance = this;
	public GameObject GetItemPrefab(string name) => m_items.LastOrDefault(p => p.name == name);

	internal void Add(GameObject item)
	{
		m_items.Add(item);
		item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
	}
}

public class Game : MonoBehaviour
{
	public static Game instance;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Start()
	{
		instance = this;
		Console.WriteLine("[Game] started");
	}

	// the game's scene comes up: network, object database and prefabs (the host's vanilla ones), then Jotunn's events
	public static Game StartGame(IEnumerable<GameObject> vanillaPrefabs)
	{
		GameObject main = new GameObject("_GameMain");
		main.AddComponent<ZNet>();
		ObjectDB db = main.AddComponent<ObjectDB>();
		ZNetScene scene = main.AddComponent<ZNetScene>();
		main.AddComponent<ZoneSystem>();
		foreach (GameObject prefab in vanillaPrefabs)
		{
			scene.m_prefabs.Add(prefab);
			if (prefab.GetComponent<ItemDrop>() != null)
			{
				db.Add(prefab);
			}
		}
		Jotunn.Managers.PrefabManager.Instance.VanillaPrefabsAvailable();
		Game game = main.AddComponent<Game>();
		game.Start();
		return game;
	}
}

public class HitData
{
	public DamageTypes m_damage;
}

public struct DamageTypes
{
	public float m_damage;
}

public class StatusEffect : ScriptableObject
{
	public string m_name = "";
	public Sprite m_icon;
	public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
	public string m_startMessage = "";
	public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
	public string m_stopMessage = "";
	public float m_ttl;
	public float m_time;
	public Character m_character;

	public virtual void UpdateStatusEffect(float dt) => m_time += dt;
	public virtual string GetTooltipString() => "";
	public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
	public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

public class SEMan
{
	public Character m_character;
	public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
	public SEMan(Character character) { m_character = character; }

	public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.name.GetStableHashCode() == nameHash);

	public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
	{
		StatusEffect se = GetStatusEffect(statusEffect.name.GetStableHashCode());
		if (se != null)
		{
			if (resetTime)
			{
				se.m_time = 0f;
			}
			return se;
		}
		se = UnityEngine.Object.Instantiate(statusEffect);
		se.m_character = m_character;
		m_statusEffects.Add(se);
		// The start message is shown here even when it is empty and whatever the character. The
		// game shows it only when it is not empty, and only to the local player.
		MessageHud.instance.ShowMessage(se.m_startMessageType, se.m_startMessage);
		return se;
	}

	public bool RemoveStatusEffect(StatusEffect statusEffect, bool quiet = false)
	{
		StatusEffect se = GetStatusEffect(statusEffect.name.GetStableHashCode());
		if (se == null)
		{
			return false;
		}
		m_statusEffects.Remove(se);
		if (!quiet)
		{
			MessageHud.instance.ShowMessage(se.m_stopMessageType, se.m_stopMessage);
		}
		return true;
	}

	public void ModifyFallDamage(float baseDamage, ref float damage)
	{
		foreach (StatusEffect se in m_statusEffects)
		{
			se.ModifyFallDamage(baseDamage, ref damage);
		}
	}

	public void Update(float dt)
	{
		foreach (StatusEffect se in m_statusEffects.ToList())
		{
			se.UpdateStatusEffect(dt);
			if (se.IsDone())
			{
				RemoveStatusEffect(se);
			}
		}
	}
}

public class Skills : MonoBehaviour
{
	public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11, Pickaxes, WoodCutting }

	public class Skill
	{
		public float m_level;
	}

	public Player m_player;
	public float m_DeathLowerFactor = 0.25f;
	public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
	private void Awake() => m_player = GetComponent<Player>();
	public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out Skill s) ? s.m_level : 0f;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDeath()
	{
		foreach (Skill skill in m_skillData.Values)
		{
			skill.m_level -= skill.m_level * m_DeathLowerFactor;
		}
	}
}

public class Character : MonoBehaviour, Hoverable
{
	public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }

	public static List<Character> s_characters = new List<Character>();
	public string m_name = "";
	public Faction m_faction = Faction.AnimalsVeg;
	public float m_walkSpeed = 1.6f;
	public float m_runSpeed = 5f;
	public float m_health = 100f;
	public ZNetView m_nview;
	public ZSyncAnimation m_zanim;
	public Animator m_animator;
	public BaseAI m_baseAI;
	public SEMan m_seman;
	public Transform m_head;
	public bool m_walk;
	public bool m_tamed;
	public int m_level = 1;
	public bool m_dead;

	public virtual void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_zanim = GetComponent<ZSyncAnimation>();
		m_animator = GetComponentInChildren<Animator>();
		m_baseAI = GetComponent<BaseAI>();
		m_seman = new SEMan(this);
		s_characters.Add(this);
	}

	public virtual void OnDestroy() => s_characters.Remove(this);
	public bool IsTamed() => m_tamed;
	public void SetTamed(bool tamed) => m_tamed = tamed;
	public bool IsDead() => m_dead;
	public virtual bool IsPlayer() => false;
	public bool IsSwimming() => false;
	public BaseAI GetBaseAI() => m_baseAI;
	public void SetLevel(int level) => m_level = level;
	public int GetLevel() => m_level;
	public void SetLookDir(Vector3 dir, float transitionTime = 0f) => transform.rotation = Quaternion.Euler(0f, (float)Math.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 0f);
	public virtual string GetHoverText() => Localization.instance.Localize(m_name);
	public virtual string GetHoverName() => m_name;
	public virtual void OnDamaged(HitData hit) { }

	public void Damage(HitData hit)
	{
		OnDamaged(hit);
		SetHealth(m_health - hit.m_damage.m_damage);
	}

	public void SetHealth(float health)
	{
		m_health = health;
		if (health <= 0f && !m_dead)
		{
			// Death here only marks the character and destroys its object. The game's death also
			// plays the death effects, gives the drops and removes the object through ZNetScene.
			m_dead = true;
			UnityEngine.Object.Destroy(gameObject);
		}
	}

	public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
	{
		characters.AddRange(s_characters.Where(c => c && Vector3.Distance(c.transform.position, point) < radius));
	}
}

public class Humanoid : Character
{
	public Inventory m_inventory = new Inventory();
	public VisEquipment m_visEquipment;
	public ItemDrop.ItemData m_rightItem;

	public override void Awake()
	{
		base.Awake();
		m_visEquipment = GetComponent<VisEquipment>();
	}

	public Inventory GetInventory() => m_inventory;

	public void EquipItem(ItemDrop.ItemData item)
	{
		m_rightItem = item;
		m_visEquipment?.SetRightItem(item.m_dropPrefab.name);
	}

	public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
	{
		if (item != null && item == m_rightItem)
		{
			m_rightItem = null;
			m_visEquipment?.SetRightItem("");
		}
	}
}

public class Player : Humanoid
{
	public static Player m_localPlayer;
	public Dictionary<string, string> m_customData = new Dictionary<string, string>();
	public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
	public Skills m_skills;
	public bool m_teleporting;
	public float m_teleportTimer;
	public Vector3 m_teleportTargetPos;
	public Quaternion m_teleportTargetRot;

	public override void Awake()
	{
		base.Awake();
		m_faction = Faction.Players;
		m_skills = GetComponent<Skills>();
		m_localPlayer = this;
	}

	public override bool IsPlayer() => true;
	public Skills GetSkills() => m_skills;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
	{
		m_teleporting = true;
		m_teleportTimer = 0f;
		m_teleportTargetPos = pos;
		m_teleportTargetRot = rot;
		return true;
	}

	// past 2 s the player is moved; the next frame the area is ready and the teleport ends
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void UpdateTeleport(float dt)
	{
		if (!m_teleporting)
		{
			return;
		}
		m_teleportTimer += dt;
		if (m_teleportTimer > 2f)
		{
			if (transform.position == m_teleportTargetPos)
			{
				m_teleporting = false;
			}
			transform.position = m_teleportTargetPos;
			transform.rotation = m_teleportTargetRot;
		}
	}
}

public class Inventory
{
	public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

	public void RemoveItem(string name, int amount)
	{
		foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
		{
			int take = Math.Min(item.m_stack, amount);
			item.m_stack -= take;
			amount -= take;
			if (item.m_stack <= 0)
			{
				m_inventory.Remove(item);
			}
		}
	}

	public bool RemoveOneItem(ItemDrop.ItemData item)
	{
		if (--item.m_stack <= 0)
		{
			return m_inventory.Remove(item);
		}
		return true;
	}
}

public class ItemDrop : MonoBehaviour
{
	[Serializable]
	public class SharedData
	{
		public string m_name = "";
		public string m_description = "";
		public Sprite[] m_icons = new Sprite[1];
	}

	[Serializable]
	public class ItemData
	{
		public SharedData m_shared = new SharedData();
		public int m_stack = 1;
		public float m_durability = 100f;
		public int m_quality = 1;
		[NonSerialized]
		public GameObject m_dropPrefab;
	}

	public ItemData m_itemData = new ItemData();

	private void Awake()
	{
		m_itemData.m_dropPrefab ??= ObjectDB.instance?.GetItemPrefab(name.Replace("(Clone)", ""));
	}

	public static void SaveToZDO(ItemData item, ZDO zdo)
	{
		// Only stack, durability and quality go into the ZDO here. The game also stores variant,
		// crafter and custom data.
		zdo.Set("stack", item.m_stack);
		zdo.Set("durability", item.m_durability);
		zdo.Set("quality", item.m_quality);
	}

	public void LoadFromExternalZDO(ZDO zdo)
	{
		m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
		m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
		m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
	}
}

public class VisEquipment : MonoBehaviour
{
	public string m_rightItem;
	public void SetRightItem(string name) => m_rightItem = name;
}

public class ZSyncAnimation : MonoBehaviour
{
	public void SetTrigger(string name) => GetComponentInChildren<Animator>()?.SetTrigger(name);
	public void SetBool(string name, bool value) => GetComponentInChildren<Animator>()?.SetBool(name, value);
}

public class BaseAI : MonoBehaviour
{
	public Character m_character;
	public ZNetView m_nview;
	public Animator m_animator;
	public Character m_target;
	public Vector3 m_randomMoveTarget;
	public float m_randomMoveRange = 20f;
	public float m_updateTargetTimer;
	public float m_viewRange = 30f;
	public bool m_alerted;
	public Vector3 m_patrolPoint;
	public bool m_patrol;

	public virtual void Awake()
	{
		m_character = GetComponent<Character>();
		m_nview = GetComponent<ZNetView>();
		m_animator = GetComponentInChildren<Animator>();
		m_randomMoveTarget = transform.position;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public virtual void UpdateAI(float dt) => m_updateTargetTimer -= dt;

	// straight toward the point at walk or run speed; true once within dist
	public bool MoveTo(float dt, Vector3 point, float dist, bool run)
	{
		Vector3 delta = point - transform.position;
		delta.y = 0f;
		if (delta.magnitude <= dist)
		{
			StopMoving();
			return true;
		}
		LookAt(point);
		float step = Math.Min((run ? m_character.m_runSpeed : m_character.m_walkSpeed) * dt, delta.magnitude);
		transform.position = transform.position + delta.normalized * step;
		return delta.magnitude - step <= dist;
	}

	// movement is a step per MoveTo call, so there is nothing left to stop
	public void StopMoving() { }
	public void LookAt(Vector3 point) => m_character.SetLookDir(point - transform.position);
	public void SetAlerted(bool alert) => m_alerted = alert;
	public bool IsAlerted() => m_alerted;

	public void SetPatrolPoint()
	{
		m_patrolPoint = transform.position;
		m_patrol = true;
	}

	public bool CanSenseTarget(Character target) => Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;

	public Character FindEnemy()
	{
		return Character.s_characters.Where(c => c && c != m_character && !c.IsDead() && CanSenseTarget(c) && IsEnemy(m_character, c))
			.OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
	}

	// tamed creatures stand with the players; animals are nobody's foes
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static bool IsEnemy(Character a, Character b)
	{
		Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
		Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
		return fa != fb && fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
	}
}

public class AnimalAI : BaseAI
{
	// an animal flees what it senses as a foe and stands otherwise
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override void UpdateAI(float dt)
	{
		base.UpdateAI(dt);
		Character enemy = FindEnemy();
		SetAlerted(enemy != null);
		if (enemy != null)
		{
			MoveTo(dt, transform.position + (transform.position - enemy.transform.position).normalized * 10f, 0f, true);
		}
	}
}

public class MonsterAI : BaseAI
{
	public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
}

public class Tameable : MonoBehaviour
{
	public float m_fedDuration = 30f;
	public float m_lastFeeding = float.MinValue;
	public bool IsHungry() => Time.time - m_lastFeeding > m_fedDuration;
}

public class Procreation : MonoBehaviour { }

public class EffectList
{
	public List<GameObject> m_effectPrefabs = new List<GameObject>();
	public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale = 1f) => m_effectPrefabs.Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
}

public class Piece : MonoBehaviour
{
	public string m_name = "";
	public string m_description = "";
	public Sprite m_icon;
	public CraftingStation m_craftingStation;
	public EffectList m_placeEffect = new EffectList();
}

public class WearNTear : MonoBehaviour
{
	public ZNetView m_nview;
	public float m_health = 100f;
	private void Awake() => m_nview = GetComponent<ZNetView>();
	public float GetHealthPercentage() => m_nview.GetZDO().GetFloat("health", m_health) / m_health;

	public bool Repair()
	{
		m_nview.GetZDO().Set("health", m_health);
		return true;
	}
}

public class CraftingStation : MonoBehaviour
{
	public static List<CraftingStation> m_allStations = new List<CraftingStation>();
	public string m_name = "";
	public float m_rangeBuild = 10f;
	private void Awake() => m_allStations.Add(this);
	private void OnDestroy() => m_allStations.Remove(this);
}

public class Pickable : MonoBehaviour, Interactable
{
	public ZNetView m_nview;
	public GameObject m_itemPrefab;
	public bool m_picked;
	private void Awake() => m_nview = GetComponent<ZNetView>();

	public bool Interact(Humanoid character, bool repeat, bool alt)
	{
		if (m_picked)
		{
			return false;
		}
		// The picked state lives in a field here, so it is neither saved nor shared. The game
		// keeps it in the object's ZDO and sets it through an RPC.
		m_picked = true;
		UnityEngine.Object.Instantiate(m_itemPrefab, transform.position + Vector3.up, Quaternion.identity);
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Beehive : MonoBehaviour, Interactable
{
	public ZNetView m_nview;
	public ItemDrop m_honeyItem;
	private void Awake() => m_nview = GetComponent<ZNetView>();
	public int GetHoneyLevel() => m_nview.GetZDO().GetInt("level");

	public bool Interact(Humanoid character, bool repeat, bool alt)
	{
		for (int level = GetHoneyLevel(); level > 0; level--)
		{
			UnityEngine.Object.Instantiate(m_honeyItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
		}
		m_nview.GetZDO().Set("level", 0);
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class CreatureSpawner : MonoBehaviour
{
	public GameObject m_creaturePrefab;
	public int m_minLevel = 1;
	public int m_maxLevel = 1;
	public bool m_setPatrolSpawnPoint;
	public bool m_wakeUpAnimation;
	public EffectList m_spawnEffects = new EffectList();
	public ZNetView m_nview;
	private void Awake() => m_nview = GetComponent<ZNetView>();

	// called by the game while the zone is loaded: spawns when nothing it spawned is alive
	public void UpdateSpawner()
	{
		// A creature spawns here as soon as the last one is gone, with no respawn timer,
		// time-of-day check or player-distance check, all of which the game's spawner has.
		ZDOID spawned = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
		if (spawned.IsNone() || ZNetView.Find(spawned) == null)
		{
			Spawn();
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public ZNetView Spawn()
	{
		GameObject go = UnityEngine.Object.Instantiate(m_creaturePrefab, transform.position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
		if (m_setPatrolSpawnPoint)
		{
			go.GetComponent<BaseAI>()?.SetPatrolPoint();
		}
		// The level is drawn evenly from min to max here; the int upper bound of Range is
		// exclusive, hence the +1, so min 1 and max 3 give 1, 2 or 3. The game instead starts at
		// min and raises the level step by step on a level-up chance.
		go.GetComponent<Character>()?.SetLevel(UnityEngine.Random.Range(m_minLevel, m_maxLevel + 1));
		ZNetView view = go.GetComponent<ZNetView>();
		m_nview.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, view.GetZDO().m_uid);
		m_nview.GetZDO().Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
		SpawnEffect(go);
		return view;
	}

	public void SpawnEffect(GameObject spawnedObject) => m_spawnEffects.Create(spawnedObject.transform.position, Quaternion.identity, null);
}

public class Smelter : MonoBehaviour
{
	[Serializable]
	public class ItemConversion
	{
		public ItemDrop m_from;
		public ItemDrop m_to;
	}

	public Transform m_outputPoint;
	public List<ItemConversion> m_conversion = new List<ItemConversion>();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Spawn(string ore, int stack)
	{
		ItemConversion conversion = m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == ore);
		if (conversion != null)
		{
			UnityEngine.Object.Instantiate(conversion.m_to.gameObject, m_outputPoint.position, m_outputPoint.rotation).GetComponent<ItemDrop>().m_itemData.m_stack = stack;
		}
	}
}

public class ItemStand : MonoBehaviour
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public GameObject GetAttachPrefab(GameObject item)
	{
		Transform attach = item.transform.Find("attach");
		return attach != null ? attach.gameObject : null;
	}
}

public class TerrainModifier : MonoBehaviour
{
	public enum PaintType { Dirt, Cultivate, Paved, Reset }
	public bool m_smooth;
	public float m_smoothRadius;
	public bool m_level;
	public float m_levelRadius;
	public float m_levelOffset;
	public bool m_paintCleared;
	public float m_paintRadius;
	public PaintType m_paintType;
}

public class Heightmap : MonoBehaviour
{
	[Flags]
	public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public struct Vector2i
{
	public int x, y;
	public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Location : MonoBehaviour
{
	private static readonly List<Location> s_allLocations = new List<Location>();
	public float m_exteriorRadius = 20f;
	public bool m_applyRandomDamage;
	public bool m_noBuild = true;
	private void Awake() => s_allLocations.Add(this);
	private void OnDestroy() => s_allLocations.Remove(this);

	public static Location GetLocation(Vector3 point, bool checkDungeons = true)
	{
		return s_allLocations.FirstOrDefault(l => l && new Vector2(l.transform.position.x - point.x, l.transform.position.z - point.z).magnitude < l.m_exteriorRadius);
	}
}

public class ZoneSystem : MonoBehaviour
{
	public enum SpawnMode { Full, Client, Ghost }

	public class ZoneLocation
	{
		public string m_prefabName;
		public Location m_location;
		public Heightmap.Biome m_biome;
		public int m_quantity;
	}

	public struct LocationInstance
	{
		public ZoneLocation m_location;
		public Vector3 m_position;
		public bool m_placed;
	}

	public class ClearArea
	{
		public Vector3 m_center;
		public float m_radius;
		public ClearArea(Vector3 p, float r) { m_center = p; m_radius = r; }
	}

	public static ZoneSystem instance;
	public List<ZoneLocation> m_locations = new List<ZoneLocation>();
	public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
	private void Awake() => instance = this;
	public IEnumerable<LocationInstance> GetLocationList() => m_locationInstances.Values;

	// places the zone's location instance, if it has one not placed yet
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void PlaceLocations(Vector2i zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
	{
		if (m_locationInstances.TryGetValue(zoneID, out LocationInstance li) && !li.m_placed)
		{
			GameObject go = UnityEngine.Object.Instantiate(li.m_location.m_location.gameObject, li.m_position, Quaternion.identity);
			go.transform.SetParent(parent);
			spawnedObjects.Add(go);
			li.m_placed = true;
			m_locationInstances[zoneID] = li;
		}
	}
}
