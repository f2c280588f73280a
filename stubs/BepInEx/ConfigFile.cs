/*
 * Stand-in for BepInEx's configuration, with only the members that BlacksmithProbe calls. The file
 * is plain text: [Section] headers, each key's description as a "#" comment line above its
 * "Key = Value" line. It is read once; Bind reads the key's value, or adds the default where the
 * key is absent and writes the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<string> lines;

        public ConfigFile(string path)
        {
            this.path = path;
            lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            if (start < 0)
            {
                if (lines.Count > 0)
                {
                    lines.Add("");
                }
                lines.Add("[" + section + "]");
                start = lines.Count - 1;
            }

            var end = start + 1;
            for (; end < lines.Count && !lines[end].TrimStart().StartsWith("["); end++)
            {
                var equals = lines[end].IndexOf('=');
                if (equals > 0 && !lines[end].TrimStart().StartsWith("#") && lines[end].Substring(0, equals).Trim() == key)
                {
                    var value = Parse(lines[end].Substring(equals + 1).Trim(), defaultValue);
                    return new ConfigEntry<T>(configDescription.AcceptableValues == null ? value : (T)configDescription.AcceptableValues.Clamp(value, defaultValue));
                }
            }

            while (end > start + 1 && lines[end - 1].Trim() == "")
            {
                end--;
            }
            var text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            lines.InsertRange(end, new[] { "# " + configDescription.Description, key + " = " + (defaultValue is bool ? text.ToLowerInvariant() : text) });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(defaultValue);
        }

        private static T Parse<T>(string text, T defaultValue)
        {
            try
            {
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// Gives the value where it is accepted, else the accepted value that stands for it.
        /// </summary>
        internal abstract object Clamp(object value, object defaultValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] values;

        public AcceptableValueList(params T[] values)
        {
            this.values = values;
        }

        internal override object Clamp(object value, object defaultValue)
        {
            return values.Contains((T)value) ? value : defaultValue;
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T min, T max)
        {
            this.min = min;
            this.max = max;
        }

        internal override object Clamp(object value, object defaultValue)
        {
            return min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        }
    }
}
