// Stand-in for BepInEx, the plug-in loader these machines lack: the base class, the attributes,
// the config file (kept in a BepInEx-style .cfg), a console logger and the chainloader's table of
// loaded plug-ins. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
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
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string processName) { ProcessName = processName; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Where the loader keeps config files; the host sets it before loading.</summary>
        public static string ConfigFolder = Path.Combine("BepInEx", "config");
        public PluginInfo Info { get; internal set; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        /// <summary>
        /// The folder here comes from the settable ConfigFolder. In BepInEx it is Paths.ConfigPath,
        /// which a plug-in does not set.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true)[0];
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(ConfigFolder, meta.GUID + ".cfg"));
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Creates the plug-in on a game object as the loader does and calls its Awake. A hard
        /// dependency that is not loaded stops the load.
        /// </summary>
        public static T Load<T>(GameObject host) where T : BaseUnityPlugin
        {
            var meta = (BepInPlugin)typeof(T).GetCustomAttributes(typeof(BepInPlugin), true)[0];
            foreach (BepInDependency d in typeof(T).GetCustomAttributes(typeof(BepInDependency), true))
                if (d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                    throw new InvalidOperationException(meta.GUID + " needs " + d.DependencyGUID);
            T plugin = host.AddComponent<T>();
            var info = new PluginInfo { Metadata = meta, Instance = plugin };
            plugin.Info = info;
            PluginInfos[meta.GUID] = info;
            Message(plugin, "Awake");
            return plugin;
        }

        /// <summary>Calls one of Unity's messages (Awake, Update, OnGUI, OnDestroy) when the class has it.</summary>
        public static void Message(object target, string name)
        {
            target.GetType().GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(target, null);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line also goes here, so a host or test can read what was logged.</summary>
        public static event Action<string> Logged;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check on the bounds here, whereas BepInEx's AcceptableValueRange throws an
        /// ArgumentException when min is not lower than max.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase setting) { ChangedSetting = setting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.ToString(BoxedValue);
        /// <summary>
        /// Text that does not parse is dropped silently here, whereas BepInEx logs a warning; in
        /// both, the old value stays.
        /// </summary>
        public void SetSerializedValue(string text)
        {
            try { BoxedValue = TomlTypeConverter.FromString(text, DefaultValue.GetType()); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description)
        {
            value = (T)Clamped(defaultValue);
        }

        private object Clamped(object v) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;

        public T Value
        {
            get => value;
            set
            {
                T v = (T)Clamped(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]).Select(k => k.ToString()).ToArray());

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    internal static class TomlTypeConverter
    {
        public static string ToString(object v) =>
            v is float f ? f.ToString("R", CultureInfo.InvariantCulture)
            : v is bool b ? (b ? "true" : "false")
            : Convert.ToString(v, CultureInfo.InvariantCulture);

        public static object FromString(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : type == typeof(string) ? text
            : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Settings kept in a .cfg file of [Section] headers and Key = Value lines. Values read from
    /// the file before a key is bound wait until it is bound.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private bool loading;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            entries[def] = entry;
            order.Add(def);
            if (orphans.TryGetValue(def, out string text))
            {
                loading = true;
                entry.SetSerializedValue(text);
                loading = false;
                orphans.Remove(def);
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again, as BepInEx does when it sees the file change.</summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                else orphans[def] = value;
            }
        }

        /// <summary>
        /// Only bound entries are written, so values for keys not yet bound vanish from the file,
        /// whereas BepInEx writes orphaned entries back. The setting-type and acceptable-range
        /// lines that BepInEx adds are also left out.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in order.GroupBy(d => d.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigDefinition d in group)
                {
                    ConfigEntryBase e = entries[d];
                    foreach (string l in (e.Description?.Description ?? "").Split('\n')) sb.Append("## ").Append(l).Append('\n');
                    sb.Append("# Default value: ").Append(TomlTypeConverter.ToString(e.DefaultValue)).Append('\n');
                    sb.Append(d.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!loading) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
