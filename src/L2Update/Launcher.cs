/*
 * Reads a simple INI file into one case-insensitive dictionary keyed "section.key", with lookups
 * that fall back to a default. It also turns a semicolon-separated wildcard list into anchored
 * regexes, which test a relative package entry either by file name alone or by its whole relative
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace L2Update
{
    /// <summary>Простой INI: "[Section]" / "Key=Value", ; или # — комментарий. Регистр секций/ключей не важен.</summary>
    public class Ini
    {
        /// <summary>
        /// Keys are stored as "Section.Key"; entries that come before any section header are stored
        /// as ".Key" because the section starts empty.
        /// </summary>
        private readonly Dictionary<string, string> _v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Ini Load(string path)
        {
            Ini ini = new Ini();
            // A missing file yields an empty Ini, so every Get returns its default.
            if (!File.Exists(path)) return ini;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    // "[General]" sets the section to "General"; "[]" resets it to empty.
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with '=' are skipped. A later duplicate key
                // overwrites the earlier value.
                if (eq <= 0) continue;
                ini._v[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return ini;
        }

        public string Get(string section, string key, string def)
        {
            string v;
            return _v.TryGetValue(section + "." + key, out v) ? v : def;
        }

        public bool GetBool(string section, string key, bool def)
        {
            // The default goes in as "1" or "0", so a missing key yields def; any other text, such
            // as "on" or "2", reads as false.
            string v = Get(section, key, def ? "1" : "0");
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Шаблоны с "*"/"?" через ';'. Без '\' — сравнение с именем файла, с '\' — со всей относительной записью пакета. Регистр не важен.</summary>
    public class WildcardList
    {
        private readonly List<Regex> _path = new List<Regex>();
        private readonly List<Regex> _name = new List<Regex>();

        public WildcardList(string patterns)
        {
            string[] parts = (patterns ?? "").Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim().Replace('/', '\\');
                if (p.Length == 0) continue;
                // Escape turns '*' into "\*" and '?' into "\?", which are then replaced; for
                // example "*.ini" becomes "^.*\.ini$".
                Regex r = new Regex("^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (p.IndexOf('\\') >= 0) _path.Add(r); else _name.Add(r);
            }
        }

        public bool Match(string rel)
        {
            // When rel has no separator, LastIndexOfAny returns -1 and the whole string is used as
            // the name.
            string name = rel.Substring(rel.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            foreach (Regex r in _name) if (r.IsMatch(name)) return true;
            foreach (Regex r in _path) if (r.IsMatch(rel)) return true;
            return false;
        }
    }
}
