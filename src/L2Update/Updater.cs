/*
 * Synchronizes a game folder with a server. Run downloads manifest.txt and creates the listed
 * directories. A first pass decides which files to fetch by checking existence, size and the
 * cached or computed SHA-256. A second pass downloads each listed file through InstallFile with
 * retries. InstallFile streams the gzip to a temporary file, decompresses it while hashing, swaps
 * the result into place and records the new hash in the HashCache shared with Run, which saves the
 * cache at the end or on the first failure. Status and progress go through IUpdateUi, and the
 * outcome is returned in an UpdateResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace L2Update
{
    /// <summary>Синхронизирует папку игры с сервером по манифесту (SHA-256 + gzip).</summary>
    public class Updater
    {
        public string Root;          // папка клиента игры
        public string BaseUrl;       // https://host/l2public/ (со слешем)
        public string SelfPath;      // полный путь к обновляемому файлу (лаунчер), может быть null
        public string CachePath;     // .cache хеш-кеша рядом с игрой
        public int Timeout = 30000;
        public int Retries = 3;

        private readonly IUpdateUi _ui;

        public Updater(IUpdateUi ui, string root, string baseUrl, string selfPath)
        {
            _ui = ui;
            // Root is made absolute so that the prefix checks in PathUtil.Combine compare full
            // paths.
            Root = Path.GetFullPath(root);
            // The trailing slash lets relative names such as "manifest.txt" be appended directly.
            BaseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            // A null selfPath becomes "", which turns off self-update detection in InstallFile.
            SelfPath = selfPath == null ? "" : Path.GetFullPath(selfPath);
            CachePath = Path.Combine(Root, "GameLauncher.cache");
            // OR-ing in Tls12 keeps the protocols already enabled; a failure here is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        private HttpWebRequest Request(string url)
        {
            HttpWebRequest w = (HttpWebRequest)WebRequest.Create(url);
            w.Method = "GET";
            w.Timeout = Timeout;
            w.ReadWriteTimeout = Timeout;
            w.UserAgent = "GameLauncher/1.0";
            // No automatic decompression, so the .gz bytes are saved as they arrive and counted
            // against PackedSize. NoCacheNoStore keeps local caches from serving a stale response.
            w.AutomaticDecompression = DecompressionMethods.None;
            w.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return w;
        }

        public string DownloadString(string url)
        {
            using (HttpWebResponse resp = (HttpWebResponse)Request(url).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        public byte[] DownloadBytes(string url)
        {
            using (HttpWebResponse resp = (HttpWebResponse)Request(url).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string Bust()
        {
            // Current UTC ticks make each manifest URL different, so caches along the way do not
            // return an old copy.
            return DateTime.UtcNow.Ticks.ToString();
        }

        /// <param name="forceFullCheck">True → ignore the local hash cache and re-read every file from disk.</param>
        public UpdateResult Run(bool forceFullCheck)
        {
            UpdateResult result = new UpdateResult();

            _ui.Status("Connecting to update server...");
            Manifest remote;
            try
            {
                // Any failure here, whether network, HTTP error, missing header or bad number,
                // ends Run with Online left false and Error set.
                remote = Manifest.Parse(DownloadString(BaseUrl + "manifest.txt?t=" + Bust()));
            }
            catch (Exception ex)
            {
                result.Error = "Update server unreachable: " + ex.Message;
                return result;
            }
            result.Online = true;

            result.Manifest = remote;

            // 1) каталоги
            foreach (string d in remote.Dirs)
            {
                // An unsafe directory path throws InvalidDataException out of Run, because this
                // loop does not catch it.
                string full = PathUtil.Combine(Root, d);
                if (!Directory.Exists(full)) Directory.CreateDirectory(full);
            }

            // 2) файлы
            HashCache cache = HashCache.Load(CachePath);
            // A change in manifest Version forces a full rehash of every file whose size matches,
            // even when the cache holds entries for it.
            bool force = forceFullCheck || cache.Version != remote.Version;

            List<ManifestEntry> toFetch = new List<ManifestEntry>();

            // Pass 1 — verify every file against our bytes before downloading anything.
            long checkTotal = 0;
            // Pass 1 progress counts unpacked bytes; files decided without hashing still advance
            // the bar by their size after the loop body.
            foreach (ManifestEntry e in remote.Files) checkTotal += e.Size;
            long checkBase = 0;
            for (int i = 0; i < remote.Files.Count; i++)
            {
                ManifestEntry e = remote.Files[i];
                string full = PathUtil.Combine(Root, e.Path);

                _ui.Status("Checking " + e.Path + "  (" + (i + 1) + "/" + remote.Files.Count + ")");

                // Missing files are always fetched, OnlyIfMissing ones included; existing
                // OnlyIfMissing files are not checked at all.
                if (!File.Exists(full))
                {
                    toFetch.Add(e);
                }
                else if (!e.OnlyIfMissing)
                {
                    FileInfo fi = new FileInfo(full);
                    // A size mismatch is enough to fetch, so no hashing is done.
                    if (fi.Length != e.Size)
                    {
                        toFetch.Add(e);
                    }
                    else
                    {
                        // прогресс пересчёта хеша — по сквозной шкале проверки
                        long baseDone = checkBase;
                        string sha = cache.GetOrCompute(e.Path, full, force,
                            delegate(long d, long t) { _ui.FileProgress(d, t); _ui.TotalProgress(baseDone + d, checkTotal); });
                        if (!string.Equals(sha, e.Sha256, StringComparison.OrdinalIgnoreCase))
                            toFetch.Add(e);
                    }
                }
                checkBase += e.Size;
                _ui.TotalProgress(checkBase, checkTotal);
                result.Checked++;
            }

            // Pass 2 — fetch what's missing, repoint the bar to the download total.
            long dlTotal = 0;
            // The download bar uses PackedSize because the bytes transferred are compressed.
            foreach (ManifestEntry e in toFetch) dlTotal += e.PackedSize;
            long dlBase = 0;			

            for (int i = 0; i < toFetch.Count; i++)
            {
                ManifestEntry e = toFetch[i];
                string tag = "Downloading " + e.Path + "  (" + (i + 1) + "/" + toFetch.Count + ")";
                _ui.Status(tag);

                string lastError = null;
                for (int attempt = 1; attempt <= Retries; attempt++)
                {
                    try
                    {
                        long baseDone = dlBase;
                        // InstallFile returns true when the replaced file is the launcher; once
                        // set, SelfUpdated stays true.
                        if (InstallFile(e, cache, delegate(long d, long t)
                        {
                            _ui.FileProgress(d, t);
                            _ui.TotalProgress(baseDone + d, dlTotal);
                        }))
                            result.SelfUpdated = true;
                        lastError = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.Message;
                        // && binds tighter than ||, so a sharing or lock violation, or denied
                        // access, stops retrying at once. Other errors are retried; with Retries =
                        // 3 that means at most three attempts and two 1.5-second pauses.
                        if (ex is IOException && IsLocked(ex) || ex is UnauthorizedAccessException)
                        {
                            lastError = e.Path + " is in use or write-protected. Close the game and press Check files."
                                      + "\r\n(" + ex.Message + ")";
                            break;
                        }
                        if (attempt < Retries)
                        {
                            _ui.Status(tag + "  - retry " + attempt + ": " + ex.Message);
                            Thread.Sleep(1500);
                        }
                    }
                }
                // The first file that fails ends the run. The cache is saved so hashes of files
                // already installed are kept, but its Version is left unchanged, so the next run
                // rehashes.
                if (lastError != null)
                {
                    cache.Save(CachePath);
                    result.Error = "Failed to update " + e.Path + ":\r\n" + lastError;
                    return result;
                }

                dlBase += e.PackedSize;
                _ui.TotalProgress(dlBase, dlTotal);
                result.Updated++;
            }

            // The version is recorded only after every file succeeded.
            cache.Version = remote.Version;
            cache.Save(CachePath);
            // Both bars are set to full even when nothing was fetched and dlTotal is 0.
            _ui.FileProgress(1, 1);
            _ui.TotalProgress(1, 1);
            return result;
        }

        private static bool IsLocked(Exception ex)
        {
            // ERROR_SHARING_VIOLATION=32, ERROR_LOCK_VIOLATION=33
            int code = Marshal.GetHRForException(ex) & 0xFFFF;
            return code == 32 || code == 33;
        }

        /// <summary>Скачивает .lupd.gz, проверяет SHA-256, кладёт на место, обновляет кеш.
        /// Возвращает true, если обновили сам лаунчер (требуется перезапуск).</summary>
        private bool InstallFile(ManifestEntry e, HashCache cache, Hasher.Progress progress)
        {
            // Combine validates the path again and throws on an unsafe one.
            string full = PathUtil.Combine(Root, e.Path);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // The temporary files sit next to the target, so the final File.Move stays within one
            // directory.
            string gzTmp = full + ".lupd.gz";
            string tmp = full + ".lupd";

            try
            {
                // скачиваем .gz; версия в URL отсекает устаревший CDN-кеш
                string url = BaseUrl + "files/" + PathUtil.ToUrl(e.Path) + ".gz?h=" + e.Sha256.Substring(0, 12);
                using (HttpWebResponse resp = (HttpWebResponse)Request(url).GetResponse())
                using (Stream net = resp.GetResponseStream())
                using (FileStream fs = new FileStream(gzTmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[64 * 1024];
                    long done = 0;
                    // When PackedSize is 0, the total falls back to Content-Length, which is -1 if
                    // the server does not send one.
                    long total = e.PackedSize > 0 ? e.PackedSize : resp.ContentLength;
                    int n;
                    while ((n = net.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        done += n;
                        progress(done, total);
                    }
                }

                // распаковка в .lupd + сквозной SHA-256 в одном проходе
                string got;
                using (SHA256 sha = new SHA256CryptoServiceProvider())
                using (FileStream fs = new FileStream(gzTmp, FileMode.Open, FileAccess.Read))
                using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                using (FileStream outFs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                    {
                        // The hash covers the decompressed bytes, which is what the manifest's
                        // Sha256 describes.
                        sha.TransformBlock(buf, 0, n, null, 0);
                        outFs.Write(buf, 0, n);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    got = Hasher.ToHex(sha.Hash);
                }

                // The mismatch is thrown as an ordinary error, so Run retries the download.
                if (!string.Equals(got, e.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("hash mismatch after download (server files out of date? re-publish)");

                // подмена
                bool selfUpdate = SelfPath.Length > 0
                                  && string.Equals(full, SelfPath, StringComparison.OrdinalIgnoreCase);
                if (selfUpdate)
                {
                    // Any earlier ".old" copy is deleted first so that the rename does not fail.
                    string old = full + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(full, old);          // работающий .exe переименовать можно
                    File.Move(tmp, full);
                }
                else
                {
                    if (File.Exists(full))
                    {
                        // Resetting the attributes clears read-only so Delete can succeed.
                        File.SetAttributes(full, FileAttributes.Normal);
                        File.Delete(full);
                    }
                    File.Move(tmp, full);
                }

                // Records the new size and write time, so the next check finds a cache hit without
                // rehashing.
                cache.Set(e.Path, new FileInfo(full), got);
                return selfUpdate;
            }
            finally
            {
                // Temporary files are removed on both success and failure; errors while deleting
                // them are ignored.
                try { if (File.Exists(gzTmp)) File.Delete(gzTmp); } catch { }
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
