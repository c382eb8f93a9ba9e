// Stand-in for the BepInEx plugin loader's BepInEx assembly, which can't run here: the plugin base
// class, its attributes, a plain .cfg config file and a console log. The host sets Paths.ConfigPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The stub drops the Version argument, whereas BepInEx's BepInPlugin keeps it as its
        /// Version property.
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
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The stub ignores ProcessName, whereas BepInEx keeps it and uses it to decide which game
        /// process loads the plugin.
        /// </summary>
        public BepInProcess(string ProcessName)
        {
        }
    }

    /// <summary>Takes the log's name and the config file's name from the plugin's BepInPlugin.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName)
        {
            _source = sourceName;
        }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + _source + "] " + data);
        }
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
        /// <summary>
        /// Unlike BepInEx, which throws when minValue is not lower than maxValue, this stub accepts
        /// any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            Value = defaultValue;
        }

        /// <summary>A value outside the description's acceptable range is clamped into it.</summary>
        public T Value
        {
            get => _value;
            // The stub only clamps and stores the value. BepInEx's setter also raises
            // SettingChanged and saves the file when SaveOnConfigSet is on.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue => Value;
    }

    /// <summary>
    /// An INI-like file: "[Section]" lines, then "Key = Value" lines; lines starting with '#' are
    /// comments. Bind takes a key's value from the file when it has one and then writes the file
    /// again, keeping the values of keys that are not bound yet.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && line[0] != '#' && line.IndexOf('=') > 0)
                {
                    int separator = line.IndexOf('=');
                    _fileValues[section + "\n" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // The stub adds a new entry on every call. BepInEx instead returns the entry already
            // bound to the same section and key.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { Console.WriteLine($"[Config] {key} = {text} is not a {typeof(T).Name}; using {defaultValue}."); }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sections = new Dictionary<string, StringBuilder>();
            var bound = new HashSet<string>();
            foreach (ConfigEntryBase entry in _entries)
            {
                bound.Add(entry.Section + "\n" + entry.Key);
                Section(sections, entry.Section).Append("## ").Append(entry.Description.Description).Append('\n')
                    .Append(entry.Key).Append(" = ").Append(Format(entry.BoxedValue)).Append("\n\n");
            }
            foreach (KeyValuePair<string, string> pair in _fileValues)
            {
                if (bound.Contains(pair.Key)) continue;
                string[] parts = pair.Key.Split('\n');
                Section(sections, parts[0]).Append(parts[1]).Append(" = ").Append(pair.Value).Append("\n\n");
            }

            var text = new StringBuilder();
            foreach (KeyValuePair<string, StringBuilder> section in sections)
                text.Append('[').Append(section.Key).Append("]\n\n").Append(section.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static StringBuilder Section(Dictionary<string, StringBuilder> sections, string name)
        {
            if (!sections.TryGetValue(name, out StringBuilder section)) sections[name] = section = new StringBuilder();
            return section;
        }

        private static string Format(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
