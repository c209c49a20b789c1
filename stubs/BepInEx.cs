// Stand-in for the host's plug-in loader (BepInEx), which is not served here: the plug-in base
// class with its settings file and log, the plug-in attributes, and the config folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    public static class Paths
    {
        private static string _config;
        // The settings folder: set by the start, else the BEPINEX_CONFIG_PATH setting, else ./BepInEx/config.
        public static string ConfigPath
        {
            get
            {
                string dir = _config ?? Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH")
                    ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
                Directory.CreateDirectory(dir);
                return dir;
            }
            set { _config = value; }
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Info = info;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) { Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }
        public void LogDebug(object data) { Log("Debug  ", data); }
        public void LogMessage(object data) { Log("Message", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
        internal string Text => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void Parse(string text) { BoxedValue = Convert.ChangeType(text, BoxedValue.GetType(), CultureInfo.InvariantCulture); }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigFile File;
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                File?.Saved();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // The settings file: "[Section]" headers and "Key = value" lines, read on bind and on Reload.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private bool _loading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit) { ConfigFilePath = path; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            entry.Value = defaultValue;
            entry.File = this;
            _entries.Add(entry);
            Reload();
            return entry;
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) { Save(); return; }
            _loading = true;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    ConfigEntryBase e = _entries.FirstOrDefault(x => x.Section == section && x.Key == key);
                    try { e?.Parse(line.Substring(eq + 1).Trim()); } catch (FormatException) { }
                }
            }
            finally { _loading = false; }
            Save();
        }

        internal void Saved() { if (SaveOnConfigSet && !_loading) Save(); }

        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    if (e.Description != null) lines.Add("# " + e.Description.Description.Replace("\n", " "));
                    lines.Add(e.Key + " = " + e.Text);
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
