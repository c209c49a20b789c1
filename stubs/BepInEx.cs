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
        /// <summary>
        /// A plain string here; BepInEx's attribute parses the version text and exposes it as a
        /// System.Version.
        /// </summary>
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
        // The settings folder: set by the start, else the BEPINEX_CONFIG_PATH setting, else
        // ./BepInEx/config under the current directory. Created when read.
        public static string ConfigPath
        {
            get
            {
                string dir = _config ?? Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
                Directory.CreateDirectory(dir);
                return dir;
            }
            set { _config = value; }
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// BepInEx's own base class throws when the plug-in class lacks the BepInPlugin attribute;
        /// this stub falls back instead.
        /// </summary>
        protected BaseUnityPlugin()
        {
            // A class without the attribute falls back to its type name for both id and name.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
            Info = info;
            // BepInEx creates this source through its logging system so that registered listeners
            // receive it; this one is only held by the plug-in and prints straight to the console.
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        /// <summary>
        /// BepInEx types Info as a PluginInfo that carries this attribute as its metadata; here it
        /// is the attribute itself.
        /// </summary>
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    // Writes "[Level: Source] text" lines to standard output.
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) { Console.Out.WriteLine("[" + level + ": " + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogDebug(object data) { Log("Debug", data); }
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
        public AcceptableValueRange(T min, T max)
        {
            if (min.CompareTo(max) > 0) throw new ArgumentException("min is greater than max");
            MinValue = min; MaxValue = max;
        }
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
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        // Values are written and read in the invariant culture.
        internal string Text => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal bool Parse(string text)
        {
            try
            {
                Type t = SettingType;
                // Conversion uses Convert.ChangeType or Enum.Parse, while BepInEx uses its own
                // TOML type converters, so the accepted text forms of some types can differ.
                BoxedValue = t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException || e is ArgumentException)
            {
                return false;   // an unreadable value keeps the entry's current one
            }
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigFile File;
        public event EventHandler SettingChanged;

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => _value;
            set
            {
                T v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                File?.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // The settings file: "[Section]" headers and "Key = value" lines. Values found in the file
    // for keys not bound yet are kept and used when those keys are bound, and written back on
    // Save, so binding one entry never drops another's value.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _unbound = new Dictionary<(string, string), string>();
        private bool _loading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            ConfigEntry<T> existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(x => x.Section == section && x.Key == key);
            if (existing != null) return existing;
            if (_entries.Any(x => x.Section == section && x.Key == key))
                throw new ArgumentException("[" + section + "] " + key + " is already bound with another type");

            ConfigEntry<T> entry = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            entry.Value = defaultValue;
            if (_unbound.TryGetValue((section, key), out string text))
            {
                entry.Parse(text);
                _unbound.Remove((section, key));
            }
            entry.File = this;
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again into the bound entries; lines for unbound keys are remembered.
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            _loading = true;
            try
            {
                _unbound.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase e = _entries.FirstOrDefault(x => x.Section == section && x.Key == key);
                    if (e != null) e.Parse(value);
                    else _unbound[(section, key)] = value;
                }
            }
            finally { _loading = false; }
        }

        internal void Changed() { if (SaveOnConfigSet && !_loading) Save(); }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            List<string> sections = _entries.Select(e => e.Section).Concat(_unbound.Keys.Select(k => k.Item1)).Distinct().ToList();
            List<string> lines = new List<string>();
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                foreach (ConfigEntryBase e in _entries.Where(x => x.Section == section))
                {
                    // BepInEx writes the description as a "## " line, followed by lines for the
                    // setting type, default value and acceptable values; this stub writes only the
                    // description after "# ".
                    if (e.Description != null && e.Description.Description.Length > 0)
                        lines.Add("# " + e.Description.Description.Replace("\r", " ").Replace("\n", " "));
                    lines.Add(e.Key + " = " + e.Text);
                }
                foreach (KeyValuePair<(string, string), string> u in _unbound.Where(x => x.Key.Item1 == section))
                    lines.Add(u.Key.Item2 + " = " + u.Value);
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
