using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsavanData.Configuration
{
    /// <summary>
    /// Reads and writes a settings file of "[Section]" lines and "Key=Value" lines.
    /// </summary>
    internal sealed class IniFile
    {
        /// <summary>
        /// Section and key names are case-insensitive; values keep their case.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _Sections = new(StringComparer.OrdinalIgnoreCase);

        public static IniFile Load(string path)
        {
            var ini = new IniFile();
            if (!File.Exists(path))
            {
                return ini;
            }

            Dictionary<string, string> section = null;
            var number = 0;
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                number++;
                var line = raw.Trim();
                // Only whole lines are comments; a ';' or '#' after a value stays part of the
                // value.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A repeated section header reopens the same dictionary, so its keys merge; a
                    // repeated key keeps its last value.
                    section = ini.Section(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }
                var separator = line.IndexOf('=');
                // A key line before any section, a line without '=', or one starting with '='
                // (empty key) fails the whole load, naming the file and the 1-based line number.
                if (section == null || separator <= 0)
                {
                    throw new FormatException($"{Path.GetFileName(path)}: Zeile {number} ist ungültig.");
                }
                section[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return ini;
        }

        public string Get(string section, string key)
        {
            // An empty value reads as null, so a null passed to Set, saved as an empty string,
            // loads back as absent and the caller's default applies.
            return _Sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
        }

        public bool GetBool(string section, string key, bool defaultValue = false)
        {
            var value = Get(section, key);
            // "1" is true; any other text goes to bool.Parse, which accepts "true" or "false" in
            // any case and throws FormatException otherwise.
            return value == null ? defaultValue : value == "1" || bool.Parse(value);
        }

        public int GetInt(string section, string key, int defaultValue)
        {
            var value = Get(section, key);
            // Parsed with the invariant culture to match Set; non-numeric text throws.
            return value == null ? defaultValue : int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Set(string section, string key, object value)
        {
            Section(section)[key] = value switch
            {
                null => string.Empty,
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
        }

        public void Save(string path)
        {
            var builder = new StringBuilder();
            foreach (var section in _Sections)
            {
                builder.Append('[').Append(section.Key).AppendLine("]");
                foreach (var pair in section.Value)
                {
                    builder.Append(pair.Key).Append('=').AppendLine(pair.Value);
                }
                builder.AppendLine();
            }
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            // Creates the folder first so that saving to a new location does not fail.
            Directory.CreateDirectory(directory);
            // Written without a byte-order mark; Load reads it as UTF-8 either way.
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
        }

        private Dictionary<string, string> Section(string name)
        {
            if (!_Sections.TryGetValue(name, out var values))
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _Sections[name] = values;
            }
            return values;
        }
    }
}
