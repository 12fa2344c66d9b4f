using System;
using System.IO;
using System.Linq;
using System.Net;
using L2Update;
using UpdateServer;
using Xunit;

namespace GameLauncher.Tests
{
    public class UpdaterTests : IDisposable
    {
        readonly string _game = Env.NewDir(), _site = Env.NewDir(), _root = Env.NewDir();
        readonly int _port = Env.FreePort();
        readonly HttpListener _server;

        public UpdaterTests() { _server = Site.Serve(_site, _port); }
        public void Dispose() { _server.Close(); }

        Updater NewUpdater(Ui ui, string self)
        {
            Updater u = new Updater(ui, _root, "http://127.0.0.1:" + _port, self);
            u.Retries = 1;
            return u;
        }

        string Read(string rel) { return File.ReadAllText(Path.Combine(_root, rel)); }

        [Fact]
        public void Run_FetchesMissingAndChangedFiles_ThenHasNothingToDo()
        {
            Env.Write(_game, "a.txt", "new a");
            Env.Write(_game, "sub/b.bin", "bee");
            Directory.CreateDirectory(Path.Combine(_game, "empty"));
            Manifest m = Site.Publish(_game, _site, "3");
            Env.Write(_root, "a.txt", "old a");
            Ui ui = new Ui();
            Updater u = NewUpdater(ui, null);
            UpdateResult r = u.Run(false);
            Assert.Null(r.Error);
            Assert.True(r.Online);
            Assert.Equal(2, r.Updated);
            Assert.Equal("new a", Read("a.txt"));
            Assert.Equal("bee", Read("sub/b.bin"));
            Assert.True(Directory.Exists(Path.Combine(_root, "empty")));
            Assert.StartsWith("#v|3", File.ReadAllText(u.CachePath));
            long packed = m.Files.Sum(e => e.PackedSize);
            Assert.Contains(ui.Totals, t => t[0] == packed && t[1] == packed);
            Assert.Equal(0, NewUpdater(new Ui(), null).Run(false).Updated);
        }

        [Fact]
        public void Run_TrustsHashCacheUntilFullCheckOrNewVersion()
        {
            Env.Write(_game, "a.txt", "aaaa");
            Site.Publish(_game, _site, "1");
            string a = Path.Combine(_root, "a.txt");
            DateTime t = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            Action<string> put = delegate(string text) { Env.Write(_root, "a.txt", text); File.SetLastWriteTimeUtc(a, t); };
            Func<bool, int> run = delegate(bool full) { return NewUpdater(new Ui(), null).Run(full).Updated; };
            put("aaaa");
            Assert.Equal(0, run(false));
            // Same size and time as cached: only a full check or a new manifest version rehashes.
            put("zzzz");
            Assert.Equal(0, run(false));
            Assert.Equal(1, run(true));
            put("aaaa");
            Assert.Equal(0, run(false));
            put("zzzz");
            Site.Publish(_game, _site, "2");
            Assert.Equal(1, run(false));
            Assert.Equal("aaaa", Read("a.txt"));
        }

        [Fact]
        public void Run_ReportsUnreachableServerAsOffline()
        {
            UpdateResult r = new Updater(new Ui(), _root, "http://127.0.0.1:" + Env.FreePort() + "/", null).Run(false);
            Assert.False(r.Online);
            Assert.StartsWith("Update server unreachable: ", r.Error);
        }

        [Fact]
        public void Run_RefusesDownloadWhoseHashDiffers()
        {
            Env.Write(_game, "a.txt", "good");
            Site.Publish(_game, _site, "1");
            string other = Env.NewDir();
            Env.Write(other, "a.txt", "evil");
            Site.Publish(other, other, "1");
            File.Copy(Path.Combine(other, "files", "a.txt.gz"), Path.Combine(_site, "files", "a.txt.gz"), true);
            Env.Write(_root, "a.txt", "old");
            UpdateResult r = NewUpdater(new Ui(), null).Run(false);
            Assert.True(r.Online);
            Assert.StartsWith("Failed to update a.txt:", r.Error);
            Assert.Equal("old", Read("a.txt"));
            Assert.Empty(Directory.GetFiles(_root, "*.lupd*"));
        }

        [Theory]
        [InlineData("F|..\\evil.txt|1|00|1")]
        [InlineData("D|C:\\Windows")]
        public void Run_RefusesUnsafeManifestPath(string line)
        {
            File.WriteAllText(Path.Combine(_site, "manifest.txt"), "#L2UPD\n" + line + "\n");
            Assert.Throws<InvalidDataException>(() => NewUpdater(new Ui(), null).Run(false));
        }

        [Fact]
        public void Run_KeepsExistingOnlyIfMissingFile()
        {
            Env.Write(_game, "user.ini", "server default");
            Manifest m = Site.Publish(_game, _site, "1");
            m.Files[0].Flags = "m";
            File.WriteAllText(Path.Combine(_site, "manifest.txt"), m.Serialize());
            Env.Write(_root, "user.ini", "edited by the player");
            Assert.Equal(0, NewUpdater(new Ui(), null).Run(true).Updated);
            Assert.Equal("edited by the player", Read("user.ini"));
        }

        [Fact]
        public void Run_ReplacesOwnExeAndKeepsTheOldOneAsOld()
        {
            Env.Write(_game, "GameLauncher.exe", "new launcher");
            Site.Publish(_game, _site, "1");
            Env.Write(_root, "GameLauncher.exe", "old launcher");
            UpdateResult r = NewUpdater(new Ui(), Path.Combine(_root, "GameLauncher.exe")).Run(false);
            Assert.True(r.SelfUpdated);
            Assert.Equal("new launcher", Read("GameLauncher.exe"));
            Assert.Equal("old launcher", Read("GameLauncher.exe.old"));
        }
    }

    public class RuleTests
    {
        [Fact]
        public void Manifest_Parse_NeedsHeader_TakesBomAndCrlf_SkipsShortFileLines()
        {
            Assert.Throws<InvalidDataException>(() => Manifest.Parse("version|1\nF|a|1|ab|1\n"));
            Manifest m = Manifest.Parse("\uFEFF#L2UPD|1\r\nversion|7\r\nexe|Bin\\G.exe\r\nF|a|1|AB\r\nF|/x/y.txt|3|ABC|2|m\r\nD|/dir/\r\nZ|later\r\n");
            Assert.Equal("7", m.Version);
            Assert.Equal("Bin\\G.exe", m.Exe);
            ManifestEntry e = Assert.Single(m.Files);
            Assert.Equal("x\\y.txt", e.Path);
            Assert.Equal("abc", e.Sha256);
            Assert.True(e.OnlyIfMissing);
            Assert.Equal(new[] { "dir" }, m.Dirs);
        }

        [Fact]
        public void Manifest_Serialize_ParsesBackToSameContent()
        {
            Manifest m = Manifest.Parse("#L2UPD\nversion|1\nexe|S\\L2.exe\nargs|-a b\nF|a|1|ab|1\nF|b\\c|2|cd|2|m\nD|b\n");
            Manifest back = Manifest.Parse(m.Serialize());
            Assert.True(back.SameContent(m));
            back.Version = "2";
            back.Files[0].PackedSize = 9;
            Assert.True(back.SameContent(m));
            back.Files[1].Flags = "";
            Assert.False(back.SameContent(m));
        }

        [Fact]
        public void PathUtil_KeepsPathsInsideRoot()
        {
            Assert.True(PathUtil.IsSafeRelative("System\\L2.exe"));
            foreach (string bad in new[] { "", "..\\x", "a\\..\\..\\b", "C:\\x", "\\x", "/x", "a\\\\b", "a.\\b", "a \\b", "f:stream" })
                Assert.False(PathUtil.IsSafeRelative(bad), bad);
            string root = Env.NewDir();
            Assert.Equal(Path.Combine(root, "System", "L2.exe"), PathUtil.Combine(root, "System\\L2.exe"));
            Assert.Throws<InvalidDataException>(() => PathUtil.Combine(root, "..\\x"));
            Assert.Equal("Sys%20tem/a%23b.txt", PathUtil.ToUrl("/Sys tem\\a#b.txt"));
        }

        [Fact]
        public void Ini_ReadsSectionsCommentsAndBooleans()
        {
            string d = Env.NewDir();
            File.WriteAllText(Path.Combine(d, "a.ini"), "top=1\n[ Launcher ]\n; note\n#x=1\nKey = v1\nkey=v2\n=none\nOn=yes\nOff=maybe\n[other\nsub=3\n");
            Ini ini = Ini.Load(Path.Combine(d, "a.ini"));
            Assert.Equal("1", ini.Get("", "top", null));
            Assert.Equal("v2", ini.Get("launcher", "KEY", null));
            Assert.Null(ini.Get("Launcher", "#x", null));
            Assert.Equal("3", ini.Get("Launcher", "sub", null));
            Assert.True(ini.GetBool("Launcher", "On", false));
            Assert.False(ini.GetBool("Launcher", "Off", true));
            Assert.True(ini.GetBool("Launcher", "Missing", true));
            Assert.Equal("d", Ini.Load(Path.Combine(d, "none.ini")).Get("a", "b", "d"));
        }

        [Fact]
        public void Config_Load_ReadsIniInRoot_BuiltInValuesForTheRest()
        {
            string d = Env.NewDir();
            Config builtIn = new Config(), none = Config.Load(d);
            File.WriteAllText(Path.Combine(d, "GameLauncher.ini"), "[Launcher]\nUpdateUrl=http://127.0.0.1:9/\nCloseOnPlay=0\n");
            Config c = Config.Load(d);
            Assert.Equal("http://127.0.0.1:9/", c.UpdateUrl);
            Assert.False(c.CloseOnPlay);
            foreach (Config other in new[] { c, none })
            {
                Assert.Equal(builtIn.Title, other.Title);
                Assert.Equal(builtIn.Website, other.Website);
                Assert.Equal(builtIn.GameExe, other.GameExe);
                Assert.True(other.AllowOffline);
            }
            Assert.Equal(builtIn.UpdateUrl, none.UpdateUrl);
            Assert.True(none.CloseOnPlay);
        }

        [Fact]
        public void WildcardList_MatchesNamesOrWholePaths()
        {
            WildcardList w = new WildcardList("*.INT; L2.?xe ;System/*.dat");
            Assert.True(w.Match("System\\l2.int"));
            Assert.True(w.Match("L2.exe"));
            Assert.True(w.Match("System\\sub\\x.dat"));
            Assert.False(w.Match("Maps\\x.dat"));
            Assert.False(w.Match("L2.exe.bak"));
            Assert.False(new WildcardList(null).Match("a"));
        }
    }
}
