// Stand-in for the game's update server, which these machines lack: publishes a game folder into
// the layout L2Update.Updater reads (manifest.txt written with L2Update's own Manifest, and
// files/<path>.gz), copies news.txt and background.jpg beside it, and serves that folder over HTTP
// on 127.0.0.1. Query strings are ignored.
//   mono UpdateServer.exe <game folder> <site folder> <port>
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using L2Update;

namespace UpdateServer
{
    public static class Site
    {
        public static void Main(string[] args)
        {
            Publish(args[0], args[1], "1");
            Serve(args[1], int.Parse(args[2]));
            Console.WriteLine("Update server stand-in: http://127.0.0.1:" + args[2] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static Manifest Publish(string game, string site, string version)
        {
            game = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar);
            Directory.CreateDirectory(site);
            Manifest m = new Manifest();
            m.Version = version;
            m.Exe = @"System\L2.exe";
            m.Args = "-lang=e -stand-in";
            string[] dirs = Directory.GetDirectories(game, "*", SearchOption.AllDirectories);
            Array.Sort(dirs, StringComparer.Ordinal);
            foreach (string d in dirs) m.Dirs.Add(d.Substring(game.Length + 1).Replace('/', '\\'));
            string[] files = Directory.GetFiles(game, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string f in files)
            {
                string rel = f.Substring(game.Length + 1).Replace('/', '\\');
                if (rel == "news.txt" || rel == "background.jpg")
                {
                    File.Copy(f, Path.Combine(site, rel), true);
                    continue;
                }
                string gz = PathUtil.Combine(Path.Combine(site, "files"), rel) + ".gz";
                Directory.CreateDirectory(Path.GetDirectoryName(gz));
                using (FileStream input = File.OpenRead(f))
                using (FileStream output = File.Create(gz))
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                    input.CopyTo(zip);
                ManifestEntry e = new ManifestEntry();
                e.Path = rel;
                e.Size = new FileInfo(f).Length;
                e.Sha256 = Hasher.FileSha256(f, null);
                e.PackedSize = new FileInfo(gz).Length;
                m.Files.Add(e);
            }
            File.WriteAllText(Path.Combine(site, "manifest.txt"), m.Serialize());
            return m;
        }

        /// <summary>Serves the files under site until the listener is stopped.</summary>
        public static HttpListener Serve(string site, int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Thread t = new Thread(delegate()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch { return; }
                    try
                    {
                        string rel = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
                        byte[] body = File.ReadAllBytes(PathUtil.Combine(site, rel));
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    catch { c.Response.StatusCode = 404; }
                    try { c.Response.Close(); } catch { }
                }
            });
            t.IsBackground = true;
            t.Start();
            return listener;
        }
    }
}
