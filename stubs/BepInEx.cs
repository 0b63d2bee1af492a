// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap),
// with only the members that the plugin, ServerSync and the example call. The config file is really
// written to and read from BepInEx/config under the working folder, and the log goes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }

        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        // Loads one plugin as the loader does: skipped when its process filter leaves out this
        // process, else added as a component of the manager object, so that Unity runs its Awake.
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string processName)
        {
            var log = new ManualLogSource("BepInEx");
            var processes = pluginType.GetCustomAttributes<BepInProcess>().ToList();
            if (processes.Count > 0 && !processes.Any(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase)))
            {
                log.LogWarning($"Skipping over plugin [{pluginType.Name}] due to process filter");
                return null;
            }
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            var info = pluginType.GetCustomAttribute<BepInPlugin>();
            log.LogInfo($"Loading [{info.Name} {info.Version}]");
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description) { Description = description; }
    }

    public sealed record ConfigDefinition(string Section, string Key);

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType) =>
            valueType == typeof(bool) ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Convert.ChangeType handles only convertible types such as numbers, bool and string, and
        /// throws InvalidCastException for an enum, which BepInEx converts by name.
        /// </summary>
        public static object ConvertToValue(string value, Type valueType) =>
            Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _fileValues = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a section and key that is already bound adds a second entry here, where
            // BepInEx returns the existing one; this stub also saves after every bind, where
            // BepInEx saves only while SaveOnConfigSet is on.
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(entry);
            TakeFileValue(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _fileValues.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                _fileValues[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (var entry in _entries) TakeFileValue(entry);
            }
            finally { SaveOnConfigSet = save; }
        }

        // A value in the file that doesn't parse is passed over.
        private void TakeFileValue(ConfigEntryBase entry)
        {
            if (!_fileValues.TryGetValue(entry.Definition, out var text)) return;
            try { entry.SetSerializedValue(text); }
            catch (FormatException) { }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var group in _entries.GroupBy(e => e.Definition.Section))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (var e in group)
                {
                    foreach (var line in (e.Description?.Description ?? "").Split('\n'))
                        w.WriteLine("## " + line);
                    w.WriteLine($"# Setting type: {e.SettingType.Name}");
                    w.WriteLine($"# Default value: {TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)}");
                    w.WriteLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
                    w.WriteLine();
                }
            }
        }
    }
}
