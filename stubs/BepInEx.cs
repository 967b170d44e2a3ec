// Stand-in for the BepInEx mod loader: the plugin base class and attribute, the config folder,
// config files with bound entries, log sources, and the chainloader that starts the plugins of
// an assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    // Marks a plugin class: its unique id, its name and its version.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public static class Paths
    {
        // Where config files go; the host may point it elsewhere before loading plugins.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    // The base of every plugin: a behaviour with its own config file and log source.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile m_config;
        private ManualLogSource m_logger;

        // <config folder>/<plugin GUID>.cfg
        public ConfigFile Config
        {
            get
            {
                if (m_config == null)
                {
                    m_config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
                }
                return m_config;
            }
        }

        protected ManualLogSource Logger
        {
            get
            {
                if (m_logger == null)
                {
                    m_logger = new ManualLogSource(Info.Name);
                }
                return m_logger;
            }
        }

        private BepInPlugin Info
        {
            get { return GetType().GetCustomAttribute<BepInPlugin>(); }
        }
    }
}

namespace BepInEx.Configuration
{
    // A settings file: entries grouped by section, each with its description and default.
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        // Values read from the file, by "section/key".
        private readonly Dictionary<string, string> m_fileValues = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            m_path = configPath;
            Read();
        }

        // Binds a setting (each once): its value comes from the file when present, otherwise the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            string text;
            if (m_fileValues.TryGetValue(section + "/" + key, out text))
            {
                entry.SetSerializedValue(text);
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound entry.
        public void Save()
        {
            var sections = new List<string>();
            foreach (ConfigEntryBase entry in m_entries)
            {
                if (!sections.Contains(entry.Section))
                {
                    sections.Add(entry.Section);
                }
            }
            var text = new StringBuilder();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in m_entries)
                {
                    if (entry.Section != section)
                    {
                        continue;
                    }
                    text.Append("## ").Append(entry.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(entry.GetSerializedDefault()).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, text.ToString(), new UTF8Encoding(false));
        }

        // Reads "[Section]" headers and "Key = value" lines; comments start with '#'.
        private void Read()
        {
            if (!File.Exists(m_path))
            {
                return;
            }
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(m_path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    m_fileValues[section + "/" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }
    }

    // What a ConfigFile needs of an entry, whatever its type.
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        public abstract Type SettingType { get; }

        public abstract string GetSerializedValue();

        public abstract string GetSerializedDefault();

        public abstract void SetSerializedValue(string value);
    }

    // One setting. Setting its value saves the file.
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            m_value = defaultValue;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get { return m_value; }
            // Every set saves the file, even when the value is unchanged, and raises no event.
            // BepInEx skips equal values and raises SettingChanged.
            set
            {
                m_value = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType
        {
            get { return typeof(T); }
        }

        public override string GetSerializedValue()
        {
            return ToText(m_value);
        }

        public override string GetSerializedDefault()
        {
            return ToText(DefaultValue);
        }

        /// <summary>
        /// Text that does not parse throws here, for example "abc" for a float. BepInEx logs a
        /// warning and keeps the current value.
        /// </summary>
        public override void SetSerializedValue(string value)
        {
            Type type = typeof(T);
            object parsed = type.IsEnum
                ? Enum.Parse(type, value, true)
                : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            m_value = (T)parsed;
        }

        private static string ToText(T value)
        {
            if (value is bool b)
            {
                return b ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}

namespace BepInEx.Logging
{
    // A named source of log lines, printed on standard error.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            System.Console.Error.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Bootstrap
{
    // Starts the plugins of an assembly, each once per process.
    public static class Chainloader
    {
        private static readonly Dictionary<string, BaseUnityPlugin> Loaded = new Dictionary<string, BaseUnityPlugin>();
        private static GameObject s_manager;

        // Loads the assembly (or takes the one already loaded under that name) and adds each
        // [BepInPlugin] class to the loader's object, which survives scene resets.
        public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath)
        {
            Assembly assembly = LoadAssembly(assemblyPath);
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null)
                {
                    continue;
                }
                BaseUnityPlugin plugin;
                if (!Loaded.TryGetValue(info.GUID, out plugin))
                {
                    if (s_manager == null)
                    {
                        s_manager = new GameObject("BepInEx_Manager");
                        UnityEngine.Object.DontDestroyOnLoad(s_manager);
                    }
                    System.Console.Error.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                    plugin = (BaseUnityPlugin)s_manager.AddComponent(type);
                    Loaded[info.GUID] = plugin;
                }
                plugins.Add(plugin);
            }
            return plugins;
        }

        private static Assembly LoadAssembly(string assemblyPath)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(assemblyPath);
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded.GetName().Name == name.Name)
                {
                    return loaded;
                }
            }
            return Assembly.Load(name);
        }
    }
}
