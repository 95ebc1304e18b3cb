// Stand-in for UnityEngine (Unity cannot run here): a plain GameObject/Component tree, cloning, Awake/OnDestroy,
// colliders found by distance, a clock that tests advance, and the math types the plugin uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	public class Object
	{
		private string m_objName = "";
		internal bool m_destroyed;
		public virtual string name { get => m_objName; set => m_objName = value; }

		private static bool Dead(Object o) => (object)o == null || o.m_destroyed;
		public static implicit operator bool(Object o) => !Dead(o);
		public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object o) => o is Object u ? this == u : o == null && Dead(this);
		public override int GetHashCode() => base.GetHashCode();

		public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, null, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, null, position, rotation);

		private static T Instantiate<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
		{
			if (original is ScriptableObject so)
			{
				return (T)(Object)so.CloneObject();
			}
			GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
			var map = new Dictionary<Object, Object>();
			GameObject clone = CloneTree(source, source.name + "(Clone)", false, map);
			if (parent != null)
			{
				clone.transform.SetParent(parent);
				clone.transform.localPosition = source.transform.localPosition;
				clone.transform.localRotation = source.transform.localRotation;
			}
			if (position.HasValue)
			{
				clone.transform.position = position.Value;
				clone.transform.rotation = rotation.Value;
			}
			clone.AwakeTree();
			return original is GameObject ? (T)(Object)clone : (T)map[original];
		}

		internal static GameObject CloneTree(GameObject source, string name, bool prefab, Dictionary<Object, Object> map)
		{
			GameObject clone = GameObject.Clone(source, map);
			clone.name = name;
			clone.m_prefab = prefab;
			foreach (var pair in map.ToList())
			{
				if (pair.Key is Component from && !(from is Transform))
				{
					CopyFields(from, pair.Value, map, 0);
				}
			}
			return clone;
		}

		// Unity copies serialized (public) fields; references into the cloned hierarchy point at the clones
		private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
		{
			for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
				{
					if (!f.IsInitOnly && !f.IsNotSerialized && Copyable(f.FieldType))
					{
						f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
					}
				}
			}
		}

		private static bool Copyable(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray
			|| (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) || (t.IsSerializable && !t.Assembly.FullName.StartsWith("System") && !typeof(Delegate).IsAssignableFrom(t));

		private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
		{
			if (value == null || value is string || value.GetType().IsValueType || depth > 8)
			{
				return value;
			}
			if (value is Object o)
			{
				return map.TryGetValue(o, out Object c) ? c : o;
			}
			if (value is Array a)
			{
				Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++)
				{
					copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
				}
				return copy;
			}
			if (value is IList list)
			{
				IList copy = (IList)Activator.CreateInstance(value.GetType());
				foreach (object item in list)
				{
					copy.Add(CopyValue(item, map, depth + 1));
				}
				return copy;
			}
			object result = Activator.CreateInstance(value.GetType(), true);
			CopyFields(value, result, map, depth + 1);
			return result;
		}

		/// <summary>
		/// Destruction happens at once in this stub, so OnDestroy has run and the object reads as
		/// null on return, whereas Unity delays the actual destruction until after the current
		/// frame's update loop.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (!obj)
			{
				return;
			}
			if (obj is GameObject go)
			{
				go.transform.SetParent(null);
				go.DestroyTree();
			}
			else if (obj is Component c)
			{
				c.gameObject.m_components.Remove(c);
				c.CallMessage("OnDestroy");
				c.m_destroyed = true;
			}
			else
			{
				obj.m_destroyed = true;
			}
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			return GameObject.s_objects.Where(g => g.InWorld && g.activeInHierarchy).SelectMany(g => g.m_components).OfType<T>().ToArray();
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
		/// <summary>
		/// A shallow copy in this stub, so reference-type fields of the clone share their values
		/// with the original, whereas Unity's Instantiate duplicates a ScriptableObject's
		/// serialized data.
		/// </summary>
		internal ScriptableObject CloneObject() => (ScriptableObject)MemberwiseClone();
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> s_objects = new List<GameObject>();
		internal readonly List<Component> m_components = new List<Component>();
		internal bool m_prefab;
		private bool m_active = true;
		public int layer;
		public Transform transform { get; }

		public GameObject() : this("New Game Object") { }

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform();
			transform.gameObject = this;
			m_components.Add(transform);
			s_objects.Add(this);
		}

		// prefabs (asset bundles, cloned prefabs, location containers) are never awake
		internal static GameObject Prefab(string name) => new GameObject(name) { m_prefab = true };

		public GameObject gameObject => this;
		public bool activeSelf => m_active;
		public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		internal bool InWorld => !m_destroyed && !transform.root.gameObject.m_prefab;

		/// <summary>
		/// Only Awake is called on activation in this stub; Unity also sends OnEnable and
		/// OnDisable, which never run here.
		/// </summary>
		public void SetActive(bool value)
		{
			m_active = value;
			if (value)
			{
				AwakeTree();
			}
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			m_components.Add(c);
			if (InWorld && activeInHierarchy)
			{
				c.DoAwake();
			}
			return c;
		}

		public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
		public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
		public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

		internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
		{
			GameObject go = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
			go.transform.localPosition = source.transform.localPosition;
			go.transform.localRotation = source.transform.localRotation;
			map[source] = go;
			map[source.transform] = go.transform;
			foreach (Component c in source.m_components.Where(c => !(c is Transform)))
			{
				Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy.gameObject = go;
				go.m_components.Add(copy);
				map[c] = copy;
			}
			foreach (Transform child in source.transform)
			{
				Clone(child.gameObject, map).transform.SetParent(go.transform, false);
			}
			return go;
		}

		// Awake on every active component in the world, the network views first as in the game
		internal void AwakeTree()
		{
			if (!InWorld || !activeInHierarchy)
			{
				return;
			}
			var all = transform.GetComponentsInChildren<Component>().Where(c => c.gameObject.activeInHierarchy).ToList();
			foreach (Component c in all.Where(c => c.GetType().Name == "ZNetView").Concat(all))
			{
				c.DoAwake();
			}
		}

		internal void DestroyTree()
		{
			foreach (Transform child in transform.Cast<Transform>().ToList())
			{
				child.gameObject.DestroyTree();
			}
			foreach (Component c in m_components.ToList())
			{
				c.CallMessage("OnDestroy");
				c.m_destroyed = true;
			}
			m_destroyed = true;
			s_objects.Remove(this);
		}
	}

	public class Component : Object
	{
		internal bool m_awoken;
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
		public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

		internal void DoAwake()
		{
			if (!m_awoken)
			{
				m_awoken = true;
				CallMessage("Awake");
			}
		}

		internal void CallMessage(string message)
		{
			for (Type t = GetType(); t != null; t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m != null)
				{
					m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
					return;
				}
			}
		}
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		/// <summary>
		/// Writes straight to the console in this stub, whereas Unity's print logs through
		/// Debug.Log.
		/// </summary>
		public static void print(object message) => Console.WriteLine(message);

		// coroutines run to their end at once; nested enumerators are run in turn
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			while (routine.MoveNext())
			{
				if (routine.Current is IEnumerator inner)
				{
					StartCoroutine(inner);
				}
			}
			return new Coroutine();
		}
	}

	public class Coroutine { }

	public class Transform : Component, IEnumerable
	{
		private readonly List<Transform> m_children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Transform parent { get; private set; }
		public Transform root => parent == null ? this : parent.root;
		public int childCount => m_children.Count;
		public Transform GetChild(int index) => m_children[index];
		public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

		public Vector3 position
		{
			get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
			set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
		}

		public Quaternion rotation
		{
			get => parent == null ? localRotation : parent.rotation * localRotation;
			set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
		}

		public Vector3 forward => rotation * Vector3.forward;

		public void SetParent(Transform newParent) => SetParent(newParent, true);

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			Vector3 pos = position;
			Quaternion rot = rotation;
			parent?.m_children.Remove(this);
			parent = newParent;
			newParent?.m_children.Add(this);
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
			}
		}

		public Transform Find(string path)
		{
			Transform t = this;
			foreach (string part in path.Split('/'))
			{
				t = t?.m_children.FirstOrDefault(c => c.name == part);
			}
			return t;
		}

		internal IEnumerable<T> GetComponentsInChildren<T>() => gameObject.m_components.OfType<T>().Concat(m_children.SelectMany(c => c.GetComponentsInChildren<T>()));
		public new T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
		public new T GetComponentInParent<T>() => GetComponent<T>() is T c && c != null ? c : parent != null ? parent.GetComponentInParent<T>() : default;
	}

	public class Collider : Component
	{
		public bool enabled = true;
	}

	public class Rigidbody : Component
	{
		public Vector3 velocity;
	}

	public class Sprite : Object { }

	public class AudioClip : Object { }

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float minDistance = 1f;
		public float maxDistance = 500f;
		/// <summary>
		/// A plain writable field in this stub that Play sets and nothing clears, so tests reset it
		/// by hand; in Unity isPlaying is read-only and turns false when the clip ends.
		/// </summary>
		public bool isPlaying;

		public void Play()
		{
			isPlaying = true;
			Console.WriteLine($"[Audio] {gameObject.name} plays {clip?.name} at {transform.position}");
		}

		/// <summary>
		/// Ignores volume in this stub and leaves the 'One shot audio' object in place, whereas
		/// Unity plays at that volume and destroys the object once the clip has finished.
		/// </summary>
		public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
		{
			GameObject go = new GameObject("One shot audio");
			go.transform.position = position;
			AudioSource source = go.AddComponent<AudioSource>();
			source.clip = clip;
			source.Play();
		}
	}

	public struct AnimatorStateInfo { }

	public class StateMachineBehaviour : ScriptableObject
	{
		public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
		public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
	}

	// states are "trigger:Behaviour:seconds"; a state's behaviour is entered on its trigger and left when its time has run
	public class Animator : Behaviour
	{
		public string[] m_states = new string[0];
		public string m_lastTrigger;
		public readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
		private StateMachineBehaviour m_running;

		public void SetBool(string name, bool value) => m_bools[name] = value;

		public void SetTrigger(string name)
		{
			m_lastTrigger = name;
			string state = m_states.FirstOrDefault(s => s.Split(':')[0] == name);
			if (state == null)
			{
				return;
			}
			string[] parts = state.Split(':');
			Leave();
			m_running = (StateMachineBehaviour)Activator.CreateInstance(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(parts[1])).First(t => t != null));
			m_running.OnStateEnter(this, default, 0);
			float end = Time.time + float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
			StateMachineBehaviour running = m_running;
			Time.At(end, () => { if (m_running == running && this) Leave(); });
		}

		private void Leave()
		{
			StateMachineBehaviour running = m_running;
			m_running = null;
			running?.OnStateExit(this, default, 0);
		}
	}

	public static class Time
	{
		private static readonly List<(float at, Action action)> s_timers = new List<(float, Action)>();
		public static float time { get; private set; }
		/// <summary>
		/// Equals the test clock in this stub, whereas Unity's realtimeSinceStartup is real elapsed
		/// time that runs regardless of time scale.
		/// </summary>
		public static float realtimeSinceStartup => time;

		internal static void At(float at, Action action) => s_timers.Add((at, action));

		// the clock moves only when a test or host advances it; what was due by then runs in order
		public static void Advance(float seconds)
		{
			float end = time + seconds;
			while (s_timers.Count > 0 && s_timers.Min(t => t.at) <= end)
			{
				var next = s_timers.OrderBy(t => t.at).First();
				s_timers.Remove(next);
				time = Math.Max(time, next.at);
				next.action();
			}
			time = end;
		}
	}

	public class WWW : IDisposable
	{
		private readonly string m_path;
		public WWW(string url) { m_path = new Uri(url).LocalPath; }
		/// <summary>
		/// This stub only checks that a local file exists and returns a clip holding just its name,
		/// throwing when the file is missing; Unity's WWW loads the audio data and reports failures
		/// through its error property.
		/// </summary>
		public AudioClip GetAudioClip(bool threeD, bool stream) => File.Exists(m_path) ? new AudioClip { name = Path.GetFileName(m_path) } : throw new FileNotFoundException(m_path);
		public void Dispose() { }
	}

	public class AssetBundle : Object
	{
		private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();

		// the placeholder bundle is JSON: prefabs with their components' fields and children, and sprite names
		public static AssetBundle LoadFromStream(Stream stream)
		{
			AssetBundle bundle = new AssetBundle();
			using JsonDocument doc = JsonDocument.Parse(stream);
			foreach (JsonElement prefab in doc.RootElement.GetProperty("prefabs").EnumerateArray())
			{
				GameObject go = Build(prefab, null);
				bundle.m_assets[go.name] = go;
			}
			foreach (JsonElement sprite in doc.RootElement.GetProperty("sprites").EnumerateArray())
			{
				bundle.m_assets[sprite.GetString()] = new Sprite { name = sprite.GetString() };
			}
			return bundle;
		}

		private static GameObject Build(JsonElement e, Transform parent)
		{
			GameObject go = new GameObject(e.GetProperty("name").GetString()) { m_prefab = parent == null };
			go.transform.SetParent(parent, false);
			if (e.TryGetProperty("layer", out JsonElement layer))
			{
				go.layer = LayerMask.NameToLayer(layer.GetString());
			}
			if (e.TryGetProperty("components", out JsonElement components))
			{
				foreach (JsonProperty c in components.EnumerateObject())
				{
					Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(c.Name) ?? a.GetType("UnityEngine." + c.Name)).First(t => t != null);
					Component component = go.AddComponent(type);
					foreach (JsonProperty field in c.Value.EnumerateObject())
					{
						Set(component, field.Name, field.Value);
					}
				}
			}
			if (e.TryGetProperty("children", out JsonElement children))
			{
				foreach (JsonElement child in children.EnumerateArray())
				{
					Build(child, go.transform);
				}
			}
			if (e.TryGetProperty("active", out JsonElement active))
			{
				go.SetActive(active.GetBoolean());
			}
			return go;
		}

		private static void Set(object target, string path, JsonElement value)
		{
			string[] parts = path.Split('.');
			for (int i = 0; i < parts.Length - 1; i++)
			{
				target = target.GetType().GetField(parts[i]).GetValue(target);
			}
			FieldInfo f = target.GetType().GetField(parts[parts.Length - 1]);
			f.SetValue(target, value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(v => v.GetString()).ToArray() : value.Deserialize(f.FieldType));
		}

		public T LoadAsset<T>(string name) where T : Object => m_assets.TryGetValue(name, out Object o) ? o as T : null;
		/// <summary>
		/// Does nothing in this stub; Unity frees the bundle and, with true, also destroys the
		/// objects loaded from it.
		/// </summary>
		public void Unload(bool unloadAllLoadedObjects) { }
	}

	public static class LayerMask
	{
		private static readonly string[] s_layers = { "Default", "character", "piece", "item", "piece_nonsolid", "terrain" };
		public static int NameToLayer(string name) => Array.IndexOf(s_layers, name);
		/// <summary>
		/// An unknown name gives layer -1 here, and 1 &lt;&lt; -1 sets the top bit, whereas Unity's
		/// GetMask skips names it cannot find.
		/// </summary>
		public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
	}

	public static class Physics
	{
		/// <summary>
		/// Tests each enabled collider's transform position against the radius, so colliders count
		/// as points and their shape and size are ignored; Unity tests overlap against the
		/// collider's actual shape.
		/// </summary>
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
		{
			return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && Vector3.Distance(c.transform.position, position) <= radius).ToArray();
		}
	}

	public static class Random
	{
		private static System.Random s_random = new System.Random();
		public static void InitState(int seed) => s_random = new System.Random(seed);
		public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
		public static int Range(int min, int max) => max > min ? s_random.Next(min, max) : min;
		public static Vector2 insideUnitCircle
		{
			get
			{
				float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(Range(0f, 1f));
				return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a));
			}
		}
	}

	public static class Mathf
	{
		public const float PI = (float)Math.PI;
		public const float Rad2Deg = 180f / PI;
		public const float Deg2Rad = PI / 180f;
		public static float Sqrt(float f) => (float)Math.Sqrt(f);
		public static float Sin(float f) => (float)Math.Sin(f);
		public static float Cos(float f) => (float)Math.Cos(f);
		public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
		public static int RoundToInt(float f) => (int)Round(f);
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
		public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
		public float magnitude => Mathf.Sqrt(x * x + y * y);

		public static float Angle(Vector2 from, Vector2 to)
		{
			float d = from.magnitude * to.magnitude;
			return d == 0f ? 0f : (float)Math.Acos(Math.Clamp((from.x * to.x + from.y * to.y) / d, -1f, 1f)) * Mathf.Rad2Deg;
		}
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero => new Vector3(0, 0, 0);
		public static Vector3 up => new Vector3(0, 1, 0);
		public static Vector3 forward => new Vector3(0, 0, 1);
		public float sqrMagnitude => x * x + y * y + z * z;
		public float magnitude => Mathf.Sqrt(sqrMagnitude);
		public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
		public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
		public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
		public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
		public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public static Quaternion identity => new Quaternion(0, 0, 0, 1);

		private static Quaternion Axis(float degrees, float ax, float ay, float az)
		{
			float h = degrees * Mathf.Deg2Rad / 2f, s = Mathf.Sin(h);
			return new Quaternion(ax * s, ay * s, az * s, Mathf.Cos(h));
		}

		public static Quaternion Euler(float x, float y, float z) => Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1);
		public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

		public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
			a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
			a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
			a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
			a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
			return new Vector3(r.x, r.y, r.z);
		}
	}
}
