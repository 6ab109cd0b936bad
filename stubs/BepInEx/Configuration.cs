// Stand-in for BepInEx: config entries, their values read from the plug-in's config file when it is there (nothing is
// written), and keyboard shortcuts (main key and modifiers; the plug-in reads Input itself).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new();
        // The file's "Key = Value" lines by section, waiting for their Bind.
        private readonly Dictionary<(string, string), string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        // "[Section]" starts a section; "Key = Value" sets a key in it; "#" lines are comments.
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // One entry per section and key, as the real file keeps it.
            if (!_entries.TryGetValue((section, key), out object e))
            {
                var entry = new ConfigEntry<T>(defaultValue, configDescription);
                if (_orphans.TryGetValue((section, key), out string text)) entry.Value = Convert<T>(text, defaultValue);
                _entries[(section, key)] = e = entry;
            }
            return (ConfigEntry<T>)e;
        }

        // A value the file holds in the type's text form; one that does not read keeps the default.
        private static T Convert<T>(string text, T defaultValue)
        {
            try
            {
                if (typeof(T) == typeof(KeyboardShortcut)) return (T)(object)KeyboardShortcut.Deserialize(text);
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                return (T)System.Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException)
            {
                return defaultValue;
            }
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Value = defaultValue;
            Description = description;
        }
        public ConfigDescription Description { get; }
        public T Value { get; set; }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class AcceptableValueBase { }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        // The file's form: the main key, then the modifiers, joined by " + " ("F + LeftAlt").
        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public override string ToString() => Serialize();

        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
