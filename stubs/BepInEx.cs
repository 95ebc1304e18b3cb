// Stand-in for BepInEx 5 (its loader runs inside the game, which cannot run here): plugin attributes, BaseUnityPlugin,
// a config file read and saved as BepInEx does, and a loader that adds a plugin to a GameObject after its dependencies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
		public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		public string DependencyGUID { get; }
		public BepInDependency(string guid) { DependencyGUID = guid; }
	}

	public static class Utility
	{
		public static bool IsNullOrWhiteSpace(string self) => string.IsNullOrWhiteSpace(self);
	}

	public static class Paths
	{
		public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
	}

	public class ManualLogSource
	{
		private readonly string m_source;
		public ManualLogSource(string source) { m_source = source; }
		public void LogWarning(object data) => Console.WriteLine($"[Warning:{m_source}] {data}");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public ConfigFile Config { get; }
		public ManualLogSource Logger { get; }

		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
			Logger = new ManualLogSource(info.Name);
		}
	}

	public static class Chainloader
	{
		public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

		// the plugins this one depends on are stand-ins here; the bell plugin registers its bells with this project's Bell
		private static readonly Dictionary<string, Action<Assembly>> s_standIns = new Dictionary<string, Action<Assembly>>
		{
			[Jotunn.Main.ModGuid] = asm => { },
			["org.bepinex.plugins.bid.bell"] = asm => { AddBell(asm, "bell"); AddBell(asm, "bell_church"); },
			["org.bepinex.plugins.bid.monkarmor"] = asm => { },
			["org.bepinex.plugins.bid.brew"] = asm => { },
			["org.bepinex.plugins.bid.coloredcrystalglass"] = asm => { },
		};

		private static void AddBell(Assembly asm, string name)
		{
			GameObject bell = GameObject.Prefab(name);
			bell.layer = LayerMask.NameToLayer("piece");
			bell.AddComponent<ZNetView>();
			bell.AddComponent(asm.GetType("Bell"));
			bell.AddComponent<Animator>();
			bell.AddComponent<Piece>().m_name = "$piece_bell";
			bell.AddComponent<WearNTear>();
			GameObject collider = new GameObject("collider") { layer = bell.layer };
			collider.transform.SetParent(bell.transform, false);
			collider.AddComponent<Collider>();
			GameObject audio = new GameObject("audio");
			audio.transform.SetParent(bell.transform, false);
			audio.AddComponent<AudioSource>().clip = new AudioClip { name = name };
			Jotunn.Managers.PieceManager.Instance.AddPiece(new Jotunn.Entities.CustomPiece(bell, true, new Jotunn.Configs.PieceConfig { PieceTable = "Hammer" }));
		}

		public static BaseUnityPlugin LoadPlugin(Assembly assembly)
		{
			Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
			foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
			{
				if (!Plugins.ContainsKey(dependency.DependencyGUID))
				{
					if (!s_standIns.TryGetValue(dependency.DependencyGUID, out Action<Assembly> load))
					{
						throw new InvalidOperationException($"{type.Name} needs the missing plugin {dependency.DependencyGUID}");
					}
					load(assembly);
					Plugins[dependency.DependencyGUID] = null;
				}
			}
			Jotunn.Managers.LocalizationManager.LoadFolder(Path.GetDirectoryName(assembly.Location));
			BaseUnityPlugin plugin = (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
			Plugins[type.GetCustomAttribute<BepInPlugin>().GUID] = plugin;
			return plugin;
		}
	}
}

namespace BepInEx.Configuration
{
	public class ConfigDescription
	{
		public string Description { get; }
		/// <summary>
		/// acceptableValues and tags are dropped in this stub. BepInEx keeps them on the
		/// description, and its entries clamp a newly set value to the acceptable values.
		/// </summary>
		public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { Description = description; }
	}

	public abstract class ConfigEntryBase
	{
		public string Section, Key;
		public ConfigDescription Description;
		public object DefaultValue;
		public abstract object BoxedValue { get; set; }
	}

	public class ConfigEntry<T> : ConfigEntryBase
	{
		private readonly ConfigFile m_file;
		private T m_value;
		internal ConfigEntry(ConfigFile file, T value) { m_file = file; m_value = value; }

		public T Value
		{
			get => m_value;
			// Every set saves here, even when the value is unchanged. BepInEx returns early on an
			// equal value and otherwise raises SettingChanged, which saves only when
			// SaveOnConfigSet is true.
			set
			{
				m_value = value;
				if (m_file.SaveOnConfigSet)
				{
					m_file.Save();
				}
			}
		}

		public override object BoxedValue { get => m_value; set => Value = (T)value; }
	}

	// a .cfg file of [Section] and Key = Value lines, read when an entry is bound and written back
	public class ConfigFile
	{
		private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
		private readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
		public string ConfigFilePath { get; }
		public bool SaveOnConfigSet { get; set; } = true;

		public ConfigFile(string path)
		{
			ConfigFilePath = path;
			string section = "";
			foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
			{
				string l = line.Trim();
				if (l.StartsWith("["))
				{
					section = l.Trim('[', ']');
				}
				else if (l.Contains('=') && !l.StartsWith("#"))
				{
					m_read[section + "\n" + l.Substring(0, l.IndexOf('=')).Trim()] = l.Substring(l.IndexOf('=') + 1).Trim();
				}
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
		{
			// Binding a section and key a second time adds a second entry here, and Save runs
			// regardless of SaveOnConfigSet. BepInEx returns the entry already bound.
			// Convert.ChangeType also throws on enum settings, which BepInEx reads through its own
			// type converters.
			T value = m_read.TryGetValue(section + "\n" + key, out string s) ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
			ConfigEntry<T> entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
			m_entries.Add(entry);
			Save();
			return entry;
		}

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			File.WriteAllLines(ConfigFilePath, m_entries.GroupBy(e => e.Section).SelectMany(g => new[] { $"[{g.Key}]" }
				.Concat(g.SelectMany(e => new[] { "", "## " + e.Description?.Description, $"{e.Key} = {Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)}" })).Append("")));
		}
	}
}
