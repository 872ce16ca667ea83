// Stand-in for the BepInEx mod loader (BepInEx.dll): the config file, its entries and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        /// <summary>Values from the file that no Bind has claimed; they are written back by Save.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        private void Read()
        {
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            if (OrphanedEntries.TryGetValue(def, out var value))
            {
                entry.SetSerializedValue(value);
                OrphanedEntries.Remove(def);
            }
            entries[def] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = entries.Values.Select(e => (e.Definition, "## " + e.Description + "\n" + e.Definition.Key + " = " + e.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(kv => (kv.Key, kv.Key.Key + " = " + kv.Value)));
            var b = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                b.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var l in section) b.Append(l.Item2).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, b.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            if (BoxedValue is float f) return f.ToString(CultureInfo.InvariantCulture);
            if (BoxedValue is bool b) return b ? "true" : "false";
            return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        /// <summary>An unreadable value leaves the entry as it was.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            var s = value.Trim();
            if (SettingType == typeof(bool)) { if (!bool.TryParse(s, out var v)) return; parsed = v; }
            else if (SettingType == typeof(int)) { if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return; parsed = v; }
            else if (SettingType == typeof(float)) { if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return; parsed = v; }
            else if (SettingType == typeof(KeyboardShortcut)) { if (!KeyboardShortcut.TryParse(s, out var v)) return; parsed = v; }
            else parsed = value;
            BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }
}

namespace BepInEx
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers; }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return modifiers ?? new KeyCode[0]; } }

        /// <summary>The main key was pressed this frame while every modifier is held.</summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey); }

        public override string ToString() { return string.Join(" + ", new[] { MainKey }.Concat(Modifiers)); }

        internal static bool TryParse(string s, out KeyboardShortcut shortcut)
        {
            shortcut = default;
            var keys = new List<KeyCode>();
            foreach (var part in s.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), out KeyCode k)) return false;
                keys.Add(k);
            }
            shortcut = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            return true;
        }

        public bool Equals(KeyboardShortcut other) { return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers); }
        public override bool Equals(object obj) { return obj is KeyboardShortcut k && Equals(k); }
        public override int GetHashCode() { return (int)MainKey; }
    }
}
