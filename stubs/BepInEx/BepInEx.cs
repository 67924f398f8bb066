// Stand-in for BepInEx, the plug-in loader: BaseUnityPlugin with Config, Logger and Info; a
// ConfigFile that reads and writes a real .cfg file ([Section], "Key = Value", "#" comments); a
// ManualLogSource that prints "Level Source: message". Added for the host's part:
// PluginLoader.Load(dll) loads the plug-in as the loader does: a kept GameObject with the
// plug-in's type added to it, its config file in Paths.ConfigPath.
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, and only GUID and Name are kept, whereas BepInEx's
        /// own attribute also exposes the version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The dependency GUID is ignored, so a missing dependency never stops a load in this stub.
        /// BepInEx checks a plug-in's hard dependencies before starting it.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' config files.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class PluginLoader
    {
        /// <summary>Loads the assembly and starts each plug-in in it; returns the plug-ins.</summary>
        public static BaseUnityPlugin[] Load(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))))
            {
                // Each plug-in gets its own kept GameObject here, whereas BepInEx's chainloader
                // adds every plug-in to one shared manager object.
                var go = new GameObject(type.FullName);
                UnityEngine.Object.DontDestroyOnLoad(go);
                plugins.Add((BaseUnityPlugin)go.AddComponent(type));
            }

            return plugins.ToArray();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"{level} {SourceName}: {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, object defaultValue, string description)
        {
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Parse(string text)
        {
            try
            {
                BoxedValue = Convert.ChangeType(text, DefaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                BoxedValue = DefaultValue;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
            : base(definition, defaultValue, description)
        {
            _value = defaultValue;
        }

        /// <summary>
        /// Value is read-only in this stub. BepInEx's ConfigEntry also lets code set Value, which
        /// raises SettingChanged.
        /// </summary>
        public T Value => _value;

        public override object BoxedValue
        {
            get => _value;
            set => _value = (T)value;
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string Section, string Key), string> _fileValues;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _fileValues = ReadFile();
            if (saveOnInit && !File.Exists(configPath))
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>The entry under section and key, with the file's value when it has one.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out string text))
            {
                entry.Parse(text);
                _fileValues.Remove((section, key));
            }

            Save();
            return entry;
        }

        /// <summary>Reads the file again into the bound entries.</summary>
        public void Reload()
        {
            _fileValues = ReadFile();
            foreach (ConfigEntryBase entry in _entries)
            {
                entry.BoxedValue = entry.DefaultValue;
                if (_fileValues.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text))
                {
                    entry.Parse(text);
                    _fileValues.Remove((entry.Definition.Section, entry.Definition.Key));
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath))
            {
                foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Definition.Section))
                {
                    writer.WriteLine($"[{section.Key}]");
                    writer.WriteLine();
                    foreach (ConfigEntryBase entry in section)
                    {
                        writer.WriteLine($"# {entry.Description}");
                        writer.WriteLine($"{entry.Definition.Key} = {ConfigEntryBase.Format(entry.BoxedValue)}");
                        writer.WriteLine();
                    }
                }

                // Values in the file that no entry has bound yet are kept.
                foreach (KeyValuePair<(string Section, string Key), string> orphan in _fileValues)
                {
                    writer.WriteLine($"[{orphan.Key.Section}]");
                    writer.WriteLine($"{orphan.Key.Key} = {orphan.Value}");
                }
            }
        }

        private Dictionary<(string Section, string Key), string> ReadFile()
        {
            var values = new Dictionary<(string Section, string Key), string>();
            if (!File.Exists(ConfigFilePath))
            {
                return values;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }

            return values;
        }
    }
}
