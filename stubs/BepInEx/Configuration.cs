// Stand-in for BepInEx.Configuration: a config file read from disk when it exists ("[Section]",
// "Key = Value", '#' comments), entries bound with their defaults, descriptions and acceptable values.
// A value outside its range is clamped; one outside its list falls back to the default.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value, object fallback);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value, object fallback) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        /// <summary>
        /// A value outside the list falls back to the entry's default here; BepInEx takes the
        /// list's first value instead.
        /// </summary>
        public override object Clamp(object value, object fallback) => AcceptableValues.Contains((T)value) ? value : fallback;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T DefaultValue { get; internal set; }
        public T Value
        {
            get => value;
            // Setting Value raises no SettingChanged event here, unlike BepInEx.
            set => this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value, DefaultValue);
        }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<(string, string), string> file = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored and nothing is ever written to disk. BepInEx writes the file at
        /// once when it is true and, by default, again on each Bind or value change.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) file[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = description };
            e.Value = defaultValue;
            if (file.TryGetValue((section, key), out var text))
            {
                try
                {
                    e.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
                }
                catch (Exception) { e.Value = defaultValue; }
            }
            entries[(section, key)] = e;
            return e;
        }
    }
}
