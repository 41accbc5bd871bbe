// Stand-in for the BepInEx loader and its config and logging library: a small working
// replacement with only what the plugin (and the host's part) calls. The config file is real:
// <Application.persistentDataPath>/BepInEx/config/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Application.persistentDataPath, "BepInEx", "config", meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes each message straight to standard output, unlike BepInEx, whose log sources hand
        /// events to registered listeners such as the console and the disk log.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine($"[{level}:{SourceName}] {data}");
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
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The value to keep: the given one if acceptable, else the nearest acceptable one or the fallback.</summary>
        public abstract object Clamp(object value, object fallback);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value, object fallback) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        /// <summary>
        /// A value not in the list falls back to the entry's default here, unlike BepInEx's
        /// AcceptableValueList, which gives the first acceptable value.
        /// </summary>
        public override object Clamp(object value, object fallback) => AcceptableValues.Contains((T)value) ? value : fallback;
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public object DefaultValue;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public T Value
        {
            get => _value;
            // Setting Value here neither saves the file nor raises a change event, unlike BepInEx,
            // which raises SettingChanged and writes the file when SaveOnConfigSet is on, as it is
            // by default.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value, DefaultValue);
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A settings file of [Section] headers and "Key = Value" lines, with ## descriptions.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call adds a new entry, so binding the same section and key twice writes that key
        /// twice on save, unlike BepInEx, which returns the entry already bound for that pair.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = description };
            entry.Value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)FromText(text, typeof(T)); }
                catch (Exception) { /* unreadable: the default stays */ }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object FromText(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : type == typeof(string) ? text
                : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

        private static string ToText(object value) =>
            value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : value.ToString();

        private void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    sb.Append("## ").Append(e.Description.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.DefaultValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ToText(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }

        /// <summary>Down this frame, with every modifier held.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);

        public override string ToString() =>
            string.Join(" + ", (Modifiers ?? new KeyCode[0]).Append(MainKey).Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }
    }
}
