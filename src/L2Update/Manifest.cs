/*
 * Defines a line-based, pipe-separated update manifest: a header record, version/exe/args records,
 * "F" file records (path, unpacked size, SHA-256, packed size, flags) and "D" directory records.
 * Parse reads it, Serialize writes it, and SameContent compares two manifests. PathUtil normalizes
 * relative paths, rejects unsafe ones, resolves them under a root and builds URL paths. Hasher
 * streams a file through SHA-256 and reports progress. HashCache maps a relative path plus size
 * and last-write time to a hash and persists the map to a text file, so GetOrCompute skips
 * rehashing files that have not changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace L2Update
{
    public class ManifestEntry
    {
        public string Path = "";
        public long Size;
        public string Sha256 = "";
        public long PackedSize;
        public string Flags = "";           // "m" = только если отсутствует
        /// <summary>
        /// True when Flags contains 'm' anywhere, so "m" and "xm" both count.
        /// </summary>
        public bool OnlyIfMissing { get { return Flags.IndexOf('m') >= 0; } }
    }

    public class Manifest
    {
        public const string Magic = "#L2UPD";

        public string Version = "";
        /// <summary>
        /// Used when the manifest has no "exe" record.
        /// </summary>
        public string Exe = @"System\L2.exe";
        public string Args = "";
        public List<ManifestEntry> Files = new List<ManifestEntry>();
        public List<string> Dirs = new List<string>();

        public static Manifest Parse(string text)
        {
            Manifest m = new Manifest();
            // Removing CR lets both CRLF and LF manifests parse the same way.
            string[] lines = text.Replace("\r", "").Split('\n');
            bool sawMagic = false;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Strips a leading byte-order mark so the first record still matches Magic.
                if (line.Length > 0 && line[0] == '\uFEFF') line = line.Substring(1); // BOM
                if (line.Length == 0) continue;
                string[] p = line.Split('|');
                // The record type is the first field. The header may appear on any line, because
                // only sawMagic is checked. A value containing '|' is cut at that pipe.
                switch (p[0])
                {
                    case Magic:
                        sawMagic = true;
                        break;
                    case "version": if (p.Length > 1) m.Version = p[1]; break;
                    case "exe": if (p.Length > 1) m.Exe = p[1]; break;
                    case "args": if (p.Length > 1) m.Args = p[1]; break;
                    case "F":
                        // F records with fewer than five fields are dropped without notice, but a
                        // non-numeric size makes long.Parse throw and ends the whole parse.
                        if (p.Length >= 5)
                        {
                            ManifestEntry e = new ManifestEntry();
                            // The path is only normalized here; PathUtil.Combine checks it when it
                            // is resolved against a root.
                            e.Path = PathUtil.Normalize(p[1]);
                            e.Size = long.Parse(p[2], CultureInfo.InvariantCulture);
                            e.Sha256 = p[3].ToLowerInvariant();
                            e.PackedSize = long.Parse(p[4], CultureInfo.InvariantCulture);
                            e.Flags = p.Length > 5 ? p[5] : "";
                            m.Files.Add(e);
                        }
                        break;
                    case "D":
                        if (p.Length >= 2 && p[1].Trim().Length > 0)
                            m.Dirs.Add(PathUtil.Normalize(p[1]).TrimEnd('\\'));
                        break;
                    default:
                        break; // неизвестные записи игнорируем (форвард-совместимость)
                }
            }
            // Text without the header is rejected instead of being read as an empty manifest.
            if (!sawMagic) throw new InvalidDataException("Not an update manifest (missing " + Magic + " header).");
            return m;
        }

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            // Parse ignores fields after the magic. Every F line is written with six fields, so
            // empty flags leave a trailing '|' that Parse reads back as "".
            sb.Append(Magic).Append("|1\n");
            sb.Append("version|").Append(Version).Append('\n');
            sb.Append("exe|").Append(Exe).Append('\n');
            sb.Append("args|").Append(Args).Append('\n');
            foreach (ManifestEntry e in Files)
                sb.Append("F|").Append(e.Path).Append('|').Append(e.Size.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(e.Sha256).Append('|').Append(e.PackedSize.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(e.Flags).Append('\n');
            foreach (string d in Dirs) sb.Append("D|").Append(d).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Version and PackedSize are ignored. The comparison depends on order, so the same files
        /// in a different order compare unequal. Paths and dirs are compared case-insensitively,
        /// while Sha256, Flags, Exe and Args must match exactly.
        /// </summary>
        public bool SameContent(Manifest o)
        {
            if (o == null || o.Exe != Exe || o.Args != Args || o.Files.Count != Files.Count || o.Dirs.Count != Dirs.Count) return false;
            for (int i = 0; i < Dirs.Count; i++)
                if (!StringEqualsIc(Dirs[i], o.Dirs[i])) return false;
            for (int i = 0; i < Files.Count; i++)
            {
                ManifestEntry a = Files[i], b = o.Files[i];
                if (!StringEqualsIc(a.Path, b.Path) || a.Size != b.Size || a.Sha256 != b.Sha256 || a.Flags != b.Flags) return false;
            }
            return true;
        }

        private static bool StringEqualsIc(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class PathUtil
    {
        /// <summary>Приводит путь к виду "Dir\Sub\File" без ведущего '\'.</summary>
        public static string Normalize(string rel)
        {
            // For example, "/Data/a.txt " becomes "\Data\a.txt ", then "\Data\a.txt", then
            // "Data\a.txt".
            return rel.Replace('/', '\\').Trim().TrimStart('\\');
        }

        /// <summary>Защита от path traversal в «сервер нам сказал»: пустые, абсолютные, с '..', с двоеточиями, с недопустимыми для Windows символами.</summary>
        public static bool IsSafeRelative(string rel)
        {
            // A null or empty path is rejected first, so the later checks never see null.
            if (string.IsNullOrEmpty(rel)) return false;
            if (rel.IndexOf(':') >= 0) return false;                  // "C:\..." и потоки "name:stream"
            if (rel.StartsWith("\\") || rel.StartsWith("/")) return false;
            if (rel.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            char[] seps = { '\\', '/' };
            foreach (string part in rel.Split(seps))
            {
                // Empty segments reject doubled separators such as "a\\b" as well as a trailing
                // separator such as "a\".
                if (part.Length == 0 || part == "." || part == "..") return false;
                if (part.EndsWith(".") || part.EndsWith(" ")) return false;   // хвостовые точки/пробелы — опасны в Windows
            }
            return true;
        }

        /// <summary>Собирает полный путь внутри Root; бросает, если путь пытается выйти за пределы Root.</summary>
        public static string Combine(string root, string rel)
        {
            if (!IsSafeRelative(rel))
                throw new InvalidDataException("Unsafe path in manifest: " + rel);
            char ds = Path.DirectorySeparatorChar;
            // GetFullPath resolves whatever remains, and the prefix test below checks the result
            // against the root.
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('\\', ds)));
            // The root gets a trailing separator so that a root of "C:\Game" does not accept
            // "C:\GameX\file" as a prefix match.
            string rootFull = Path.GetFullPath(root).TrimEnd(ds) + ds;
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unsafe path in manifest: " + rel);
            return full;
        }

        /// <summary>URL-экранирование каждой части относительного пути через EscapeDataString.</summary>
        public static string ToUrl(string rel)
        {
            // Each segment is escaped on its own, so the separators stay literal; "Data\My
            // File.dat" becomes "Data/My%20File.dat".
            string[] parts = Normalize(rel).Split('\\');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }
    }

    public static class Hasher
    {
        public delegate void Progress(long done, long total);

        public static string ToHex(byte[] h)
        {
            StringBuilder sb = new StringBuilder(h.Length * 2);
            // Two lowercase hex digits per byte, the same case that Parse stores for Sha256.
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static string FileSha256(string path, Progress progress)
        {
            using (System.Security.Cryptography.SHA256 sha = new System.Security.Cryptography.SHA256CryptoServiceProvider())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            {
                byte[] buf = new byte[1024 * 1024];
                long total = fs.Length, done = 0;
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    // Called after each chunk of up to 1 MiB with the running byte count and the
                    // length read when the file was opened.
                    if (progress != null) progress(done, total);
                }
                // An empty final block completes the hash; sha.Hash is only valid after this call.
                sha.TransformFinalBlock(buf, 0, 0);
                return ToHex(sha.Hash);
            }
        }
    }

    /// <summary>mtime+size → sha256. Хеш всегда сверяется с манифестом; кеш лишь ускоряет.</summary>
    public class HashCache
    {
        private class Item
        {
            public long Size;
            public long Ticks;
            public string Sha;
        }

        private readonly Dictionary<string, Item> _items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The manifest version this cache was last saved for; Updater forces rehashing when it
        /// differs from the remote version.
        /// </summary>
        public string Version = "";

        public static HashCache Load(string path)
        {
            HashCache c = new HashCache();
            try
            {
                if (!File.Exists(path)) return c;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string[] p = line.Split('|');
                    // The "#v|..." line carries the version; every other line must be
                    // "rel|size|ticks|sha", and lines that don't fit are skipped.
                    if (p.Length == 2 && p[0] == "#v") { c.Version = p[1]; continue; }
                    if (p.Length != 4) continue;
                    Item it = new Item();
                    if (!long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out it.Size)) continue;
                    if (!long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out it.Ticks)) continue;
                    it.Sha = p[3];
                    c._items[p[0]] = it;
                }
            }
            catch
            {
                // Any read error leaves an empty cache, so every file is rehashed.
                c._items.Clear();
                c.Version = "";
            }
            return c;
        }

        public void Save(string path)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("#v|").Append(Version).Append("\r\n");
                foreach (KeyValuePair<string, Item> kv in _items)
                {
                    sb.Append(kv.Key).Append('|')
                      .Append(kv.Value.Size.ToString(CultureInfo.InvariantCulture)).Append('|')
                      .Append(kv.Value.Ticks.ToString(CultureInfo.InvariantCulture)).Append('|')
                      .Append(kv.Value.Sha).Append("\r\n");
                }
                // The text is written to a .tmp file first, so a partly written cache never
                // replaces the old one. If the run stops between Delete and Move, the next Load
                // finds no file and starts empty.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch
            {
                // кеш — лишь ускорение; не даём ошибке валить обновление
            }
        }

        public string Get(string rel, FileInfo fi)
        {
            Item it;
            if (_items.TryGetValue(rel, out it))
                if (it.Size == fi.Length && it.Ticks == fi.LastWriteTimeUtc.Ticks)
                    return it.Sha;
            return null;
        }

        public void Set(string rel, FileInfo fi, string sha)
        {
            Item it = new Item();
            it.Size = fi.Length;
            it.Ticks = fi.LastWriteTimeUtc.Ticks;
            it.Sha = sha;
            _items[rel] = it;
        }

        public string GetOrCompute(string rel, string fullPath, bool force, Hasher.Progress progress)
        {
            FileInfo fi = new FileInfo(fullPath);
            // force skips the lookup, but the freshly computed hash is still stored.
            string sha = force ? null : Get(rel, fi);
            if (sha != null) return sha;
            sha = Hasher.FileSha256(fullPath, progress);
            // Refresh reloads the metadata that FileInfo already read in Get, so the stored size
            // and time reflect the file after hashing.
            fi.Refresh();
            Set(rel, fi, sha);
            return sha;
        }
    }
}
