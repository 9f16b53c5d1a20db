// Stands in for MelonLoader's MelonPreferences: categories of named, typed settings kept in
// UserData/MelonPreferences.cfg (one [Category] section each, "Name = value" lines; bool as
// true/false, numbers in invariant culture, strings quoted). The file is read once, the first
// time a stored value is asked for; CreateEntry takes the stored value when there is one, and
// Save writes every entry back (sections and lines of the file that no entry claims are kept).
// Setting Value only changes memory; nothing reaches the file before Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();
        private static Dictionary<string, Dictionary<string, string>>? file;

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // A category asked for twice is the same category.
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            foreach (MelonPreferences_Category c in categories)
                if (c.Identifier == identifier) return c;
            var category = new MelonPreferences_Category(identifier);
            categories.Add(category);
            return category;
        }

        /// <summary>
        /// Unlike MelonLoader, which writes the file through its TOML writer, this stub writes
        /// plain "Name = value" lines. Entries are written in the order they were created, after
        /// any sections and lines already read from the file.
        /// </summary>
        public static void Save()
        {
            Dictionary<string, Dictionary<string, string>> sections = Load();
            foreach (MelonPreferences_Category c in categories)
            {
                if (!sections.TryGetValue(c.Identifier, out Dictionary<string, string>? lines))
                    sections[c.Identifier] = lines = new Dictionary<string, string>();
                foreach (MelonPreferences_Entry e in c.Entries) lines[e.Identifier] = e.ValueText();
            }
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> section in sections)
            {
                sb.Append('[').Append(section.Key).Append(']').Append('\n');
                foreach (KeyValuePair<string, string> line in section.Value)
                    sb.Append(line.Key).Append(" = ").Append(line.Value).Append('\n');
                sb.Append('\n');
            }
            File.WriteAllText(FilePath, sb.ToString());
        }

        // The text stored for one entry, or null when the file has none.
        internal static string? Stored(string category, string entry)
        {
            return Load().TryGetValue(category, out Dictionary<string, string>? lines)
                && lines.TryGetValue(entry, out string? text) ? text : null;
        }

        /// <summary>
        /// MelonLoader reads this file as TOML with a full parser; this stub only splits each line
        /// at its first '=' and keeps the raw text after it. A value spread over several lines, an
        /// array or inline table, or a trailing "# note" is therefore not understood here. For
        /// example, "Volume = 5 # loud" stores "5 # loud", which then fails to parse, so the entry
        /// keeps its default.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            if (file != null) return file;
            file = new Dictionary<string, Dictionary<string, string>>();
            string path = FilePath;
            if (!File.Exists(path)) return file;
            Dictionary<string, string>? section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!file.TryGetValue(name, out section)) file[name] = section = new Dictionary<string, string>();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (section == null || eq <= 0) continue;
                section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return file;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        // An entry asked for twice is the same entry; its value comes from the file when stored there.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            foreach (MelonPreferences_Entry e in Entries)
            {
                if (e.Identifier != identifier) continue;
                if (e is MelonPreferences_Entry<T> same) return same;
                throw new InvalidOperationException("Entry " + Identifier + "." + identifier + " already exists with another type.");
            }
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            string? stored = MelonPreferences.Stored(Identifier, identifier);
            if (stored != null && MelonPreferences_Entry<T>.TryParse(stored, out T value)) entry.Value = value;
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        // The value as it is written into the file.
        internal abstract string ValueText();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue) : base(identifier)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }

        public void ResetToDefault() => Value = DefaultValue;

        internal override string ValueText()
        {
            object? v = Value;
            return v switch
            {
                null => "\"\"",
                string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"",
                bool b => b ? "true" : "false",
                float f => f.ToString("R", CultureInfo.InvariantCulture),
                double d => d.ToString("R", CultureInfo.InvariantCulture),
                IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
                _ => v.ToString() ?? "",
            };
        }

        internal static bool TryParse(string text, out T value)
        {
            try
            {
                object parsed;
                if (typeof(T) == typeof(string)) parsed = Unquote(text);
                else if (typeof(T) == typeof(bool)) parsed = bool.Parse(text);
                else parsed = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)parsed;
                return true;
            }
            catch (Exception)
            {
                value = default!;
                return false;
            }
        }

        private static string Unquote(string text)
        {
            if (text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"') return text;
            var sb = new StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length - 1)
                {
                    c = text[++i];
                    c = c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c };
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
