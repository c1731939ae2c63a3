/*
 * Stand-in for the BepInEx mod loader, which cannot be had here: a small working replacement for
 * the plug-in attribute, the plug-in base class with its log, and the config file, which really
 * reads and writes BepInEx/config/<GUID>.cfg under the current folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }

    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string source) => m_source = source;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{m_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Bind reads an entry's saved value, if any; Bind and Save write every bound entry back.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : new string[0])
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (equals > 0 && !line.StartsWith("#"))
                    m_saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public IEnumerable<ConfigEntryBase> Values => m_entries;

        public ConfigEntryBase this[string section, string key] => m_entries.First(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (m_saved.TryGetValue(section + "." + key, out string text))
                entry.SetSerializedValue(text);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// The file gets only a description line per entry, without the setting type and default
        /// value comments that BepInEx writes.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllLines(m_path, m_entries.GroupBy(e => e.Section).SelectMany(section => new[] { $"[{section.Key}]" }
                .Concat(section.SelectMany(e => new[] { "", "## " + e.Description.Description, $"{e.Key} = {e.GetSerializedValue()}" }))));
        }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min, m_max;

        /// <summary>
        /// Nothing here checks that the minimum is below the maximum, which BepInEx's range
        /// enforces by throwing.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) => (m_min, m_max) = (minValue, maxValue);

        public override object Clamp(object value) => m_min.CompareTo(value) > 0 ? m_min : m_max.CompareTo(value) < 0 ? m_max : value;
    }

    public abstract class ConfigEntryBase
    {
        public readonly string Section, Key;
        public readonly object DefaultValue;
        public readonly ConfigDescription Description;

        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description) =>
            (Section, Key, DefaultValue, Description) = (section, key, defaultValue, description);

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() =>
            BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that will not convert throws here, where BepInEx logs a warning and keeps the old
        /// value.
        /// </summary>
        public void SetSerializedValue(string text) =>
            BoxedValue = DefaultValue is KeyboardShortcut
                ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
                : Convert.ChangeType(text, DefaultValue.GetType(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Setting Value clamps it and raises SettingChanged on a change; it does not save.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description) => m_value = defaultValue;

        public event EventHandler SettingChanged;

        /// <summary>
        /// Setting Value never writes the file here, unlike BepInEx, whose config file saves on
        /// each change by default.
        /// </summary>
        public T Value
        {
            get => m_value;
            set
            {
                if (Description.AcceptableValues != null)
                    value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(m_value, value))
                    return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }

        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}
