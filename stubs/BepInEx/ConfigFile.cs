/*
 * Stand-in for BepInEx's configuration: a plain .cfg file of [Section] headers, "## description"
 * comment lines and "Key = value" lines. Bind reads a saved value when there is one and writes the
 * file with every bound setting, so an edited value takes effect at the next start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
    }

    public abstract class ConfigEntryBase(ConfigDefinition definition, string description)
    {
        public ConfigDefinition Definition { get; } = definition;
        public string Description { get; } = description;
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T>(ConfigDefinition definition, T defaultValue, string description) : ConfigEntryBase(definition, description)
    {
        public T DefaultValue { get; } = defaultValue;
        public T Value { get; set; } = defaultValue;

        public override string GetSerializedValue() => Value switch
        {
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => Value?.ToString() ?? ""
        };

        public override void SetSerializedValue(string value)
        {
            try
            {
                var type = typeof(T);
                Value = (T)(type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
            {
                Value = DefaultValue;
            }
        }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<(string, string), string> _saved = new();
        readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) _saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
            if (_saved.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Definition.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    foreach (var line in (entry.Description ?? "").Split('\n')) text.Append("## ").Append(line).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
