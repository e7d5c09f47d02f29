// Stand-in for BepInEx, the plug-in loader, which cannot be had here: attributes, config folder,
// BaseUnityPlugin, settings file and logger.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : Attribute { }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed record ConfigDescription(string Description, AcceptableValueBase AcceptableValues = null);

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : INumber<T>
    {
        // Every comparison with NaN is false, so NaN passes unclamped.
        public override object Clamp(object value) => (T)value > maxValue ? maxValue : (T)value < minValue ? minValue : value;
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }
        /// <summary>
        /// BepInEx converts text with its TOML type converter, logs text that can't be parsed as a
        /// warning and ignores it; here Convert.ChangeType with the invariant culture throws
        /// instead, for example a FormatException for a bad number.
        /// </summary>
        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        // Sets the entry from text, as a settings manager does with what the user typed.
        public void SetSerializedValue(string value) => BoxedValue = Convert.ChangeType(value.Trim(), BoxedValue.GetType(), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T>(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(file, definition, description)
    {
        private T current = defaultValue;
        public T Value
        {
            get => current;
            set
            {
                T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(current, clamped)) return;
                current = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = [];
        // The file's settings that no entry has bound; Save writes them back as they were.
        private readonly Dictionary<ConfigDefinition, string> orphans = [];
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                int split = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && split > 0) orphans[new(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigDefinition definition = new(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.Remove(definition, out string text)) entry.SetSerializedValue(text);
            return entry;
        }
        public bool Remove(ConfigDefinition key) => entries.Remove(key);
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = [];
            foreach (string section in entries.Keys.Concat(orphans.Keys).Select(definition => definition.Section).Distinct())
            {
                lines.Add("[" + section + "]");
                foreach (ConfigEntryBase entry in entries.Values.Where(entry => entry.Definition.Section == section))
                    lines.AddRange(["## " + entry.Description.Description, entry.Definition.Key + " = " + entry.GetSerializedValue(), ""]);
                foreach ((ConfigDefinition definition, string value) in orphans.Where(orphan => orphan.Key.Section == section))
                    lines.AddRange([definition.Key + " = " + value, ""]);
            }
            File.WriteAllLines(path, lines);
        }
        /// <summary>
        /// BepInEx by default also saves the file on every change and on each Bind; this stub
        /// writes the file only when Save is called.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine("[Info: " + sourceName + "] " + data);
    }
}
