// Stand-in for BepInEx (BepInEx, BepInEx.Logging, BepInEx.Configuration): the plugin attribute,
// a plugin base class that gives Logger and Config, a log source writing to standard output,
// and a config file under BepInEx/config that reads saved values, writes missing ones with their
// descriptions and clamps values to their acceptable range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            // In BepInEx, binding the same section and key again returns the entry already bound.
            // Here each Bind adds a new entry, so Save writes that key twice.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The config folder here lies under the current working directory, while BepInEx puts it
        /// under the game's root folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // Writes straight to standard output. In BepInEx, the log source raises an event that
            // the registered log listeners handle.
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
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
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            // Only clamps. BepInEx's setter also raises SettingChanged and, by default, saves the
            // file when the value changes.
            set => _value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        internal override object BoxedValue => _value;
    }

    /// <summary>
    /// Saved values are read once when the file is opened. Each Bind takes the saved value when
    /// there is one, clamps it, and rewrites the file so that missing entries appear with their
    /// descriptions.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path))
                return;

            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    _saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (_saved.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }

            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine();
                text.AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine();
                    text.AppendLine($"## {entry.Description?.Description}");
                    text.AppendLine($"# Setting type: {entry.BoxedValue.GetType().Name}");
                    text.AppendLine($"# Default value: {Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)}");
                    if (entry.Description?.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Saved keys that no Bind has claimed are left out of the rewritten file. BepInEx
            // keeps such orphaned entries and writes them back.
            File.WriteAllText(_path, text.ToString());
        }
    }
}
