// Stands in for the INI file library (Ini.IO.IniFile) that no served package provides: a small managed
// reader/writer of "[Section]" / "key=value" files with the members the callers use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Ini.IO
{
    /// <summary>
    /// An INI file read once at construction; SetValue writes the whole file back at once.
    /// A relative path is taken beside the application (AppDomain base directory).
    /// </summary>
    public class IniFile
    {
        private readonly string path;
        private readonly bool writeThrough;
        private readonly List<string> lines = new List<string>();

        public IniFile(string path) : this(path, false, true)
        {
        }

        /// <param name="create">create an empty file when there is none</param>
        /// <param name="writeThrough">write every SetValue to the file at once</param>
        public IniFile(string path, bool create, bool writeThrough)
        {
            this.path = Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            this.writeThrough = writeThrough;
            if (File.Exists(this.path))
                lines.AddRange(File.ReadAllLines(this.path));
            else if (create)
                File.WriteAllText(this.path, string.Empty);
        }

        #region Reading

        public string GetValue(string section, string key, string defaultValue)
        {
            lock (lines)
            {
                int i = FindKey(section, key);
                return i < 0 ? defaultValue : ValueOf(lines[i]);
            }
        }

        public int GetValue(string section, string key, int defaultValue)
        {
            int value;
            return int.TryParse(GetValue(section, key, (string)null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public bool GetValue(string section, string key, bool defaultValue)
        {
            string text = GetValue(section, key, (string)null);
            if (text == null)
                return defaultValue;
            switch (text.Trim().ToLowerInvariant())
            {
                case "true": case "1": case "yes": case "on": return true;
                case "false": case "0": case "no": case "off": return false;
                default: return defaultValue;
            }
        }

        /// <summary>
        /// All key/value pairs of a section in file order.
        /// </summary>
        public List<KeyValuePair<string, string>> GetSection(string section)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            lock (lines)
            {
                int start = FindSection(section);
                for (int i = start + 1; start >= 0 && i < lines.Count && !IsSection(lines[i]); i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq > 0 && !IsComment(lines[i]))
                        pairs.Add(new KeyValuePair<string, string>(lines[i].Substring(0, eq).Trim(), ValueOf(lines[i])));
                }
            }
            return pairs;
        }

        #endregion

        #region Writing

        public void SetValue(string section, string key, string value)
        {
            lock (lines)
            {
                string line = key + "=" + value;
                int i = FindKey(section, key);
                if (i >= 0)
                {
                    lines[i] = line;
                }
                else
                {
                    int s = FindSection(section);
                    if (s < 0)
                    {
                        lines.Add("[" + section + "]");
                        lines.Add(line);
                    }
                    else
                    {
                        int end = s + 1;
                        while (end < lines.Count && !IsSection(lines[end]))
                            end++;
                        while (end > s + 1 && lines[end - 1].Trim().Length == 0)
                            end--;
                        lines.Insert(end, line);
                    }
                }
                if (writeThrough)
                    File.WriteAllLines(path, lines.ToArray());
            }
        }

        public void SetValue(string section, string key, int value)
        {
            SetValue(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void SetValue(string section, string key, bool value)
        {
            SetValue(section, key, value ? "true" : "false");
        }

        #endregion

        #region Parsing

        private static bool IsComment(string line)
        {
            string t = line.TrimStart();
            return t.StartsWith(";") || t.StartsWith("#");
        }

        private static bool IsSection(string line)
        {
            string t = line.Trim();
            return t.StartsWith("[") && t.EndsWith("]");
        }

        private static string ValueOf(string line)
        {
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        private int FindSection(string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (IsSection(lines[i]) && string.Equals(lines[i].Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private int FindKey(string section, string key)
        {
            int start = FindSection(section);
            for (int i = start + 1; start >= 0 && i < lines.Count && !IsSection(lines[i]); i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && !IsComment(lines[i]) && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        #endregion
    }
}
