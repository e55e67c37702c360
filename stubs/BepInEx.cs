// Stand-in for BepInEx 5, the plug-in loader: the plug-in attributes, BaseUnityPlugin with its
// Logger and Config, a ConfigFile that reads and writes a BepInEx-style .cfg file, and a log source
// that writes its lines out. It is not BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>Set by the loader before the plug-in's component is added.</summary>
        public static ConfigFile NextConfig;

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            // Without NextConfig, the file goes to the temp folder, and a class lacking
            // BepInPlugin falls back to its type name. BepInEx instead keeps configs in its config
            // folder and refuses to create a plug-in without the attribute.
            Config = NextConfig ?? new ConfigFile(Path.Combine(Path.GetTempPath(), (info?.GUID ?? "plugin") + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written by any source, in order.</summary>
        public static event Action<string> Written;
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
        void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            Written?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises a change event. In BepInEx the
        /// setter saves the file and fires SettingChanged.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        public override object BoxedValue => Value;
    }

    /// <summary>A .cfg file of [Section] headers and Key = Value lines.</summary>
    public class ConfigFile
    {
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) { if (saveOnInit) Save(); return; }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description?.Description, DefaultValue = defaultValue, Value = defaultValue };
            // A second Bind of the same section and key adds another entry here, where BepInEx
            // returns the existing one. A value that fails to parse is dropped silently, where
            // BepInEx logs a warning.
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                try { e.Value = (T)Parse(text, typeof(T)); } catch (Exception) { }
            }
            _entries.Add(e);
            Save();
            return e;
        }

        static object Parse(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        static string Format(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        public void Save()
        {
            var sb = new StringBuilder();
            var written = new HashSet<string>();
            foreach (var group in Sections())
            {
                sb.Append('[').Append(group).Append("]\n\n");
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Section != group) continue;
                    written.Add(group + "\n" + e.Key);
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }
            foreach (var kv in _read)
                if (!written.Contains(kv.Key)) { string[] p = kv.Key.Split('\n'); sb.Append('[').Append(p[0]).Append("]\n").Append(p[1]).Append(" = ").Append(kv.Value).Append("\n\n"); }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        IEnumerable<string> Sections()
        {
            var seen = new List<string>();
            foreach (ConfigEntryBase e in _entries) if (!seen.Contains(e.Section)) seen.Add(e.Section);
            return seen;
        }
    }
}
