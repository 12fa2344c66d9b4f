using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using L2LoginManager;
using Xunit;

namespace GameLauncher.Tests
{
    /// <summary>Serves the stand-in game (stubs/game) as the stand-in update server does.</summary>
    public class GameServer : IDisposable
    {
        public readonly int Port = Env.FreePort();
        readonly HttpListener _listener;

        public GameServer()
        {
            string site = Env.NewDir();
            UpdateServer.Site.Publish(Path.Combine(Env.Stubs, "game"), site, "1");
            _listener = UpdateServer.Site.Serve(site, Port);
        }

        public void Dispose() { _listener.Close(); }
    }

    // MainForm's root is the folder of Application.ExecutablePath: the test runner's folder.
    public class LauncherTests : IClassFixture<GameServer>, IDisposable
    {
        static readonly string Root = Path.GetDirectoryName(Application.ExecutablePath);
        static readonly string Sys = Path.Combine(Root, "System");
        readonly GameServer _server;

        public LauncherTests(GameServer server)
        {
            _server = server;
            if (Directory.Exists(Sys)) Directory.Delete(Sys, true);
            File.Delete(Path.Combine(Root, "GameLauncher.cache"));
            File.Delete(Store.FilePath);
            Store.LastAccount = -1;
            Ini("");
        }

        public void Dispose() { File.Delete(Path.Combine(Root, "GameLauncher.ini")); }

        void Ini(string lines)
        {
            File.WriteAllText(Path.Combine(Root, "GameLauncher.ini"),
                "[Launcher]\nUpdateUrl=http://127.0.0.1:" + _server.Port + "/\n" + lines + "\n");
        }

        static T Get<T>(MainForm f, string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        static MainForm Open()
        {
            MainForm f = new MainForm();
            f.Show();
            return f;
        }

        static void WaitStatus(MainForm f, string part)
        {
            Label status = Get<Label>(f, "_status");
            Env.Pump(delegate { return status.Text.Contains(part); }, delegate { return status.Text; });
        }

        static string Stub(string rel) { return File.ReadAllText(Path.Combine(Env.Stubs, "game", rel)); }

        [Fact]
        public void Start_ShowsNewsAndBackground_InstallsGame_CheckFilesRepairs()
        {
            string old = Application.ExecutablePath + ".old";
            File.WriteAllText(old, "left by a self-update");
            Ini("Title=Test Launcher");
            using (MainForm f = Open())
            {
                Assert.Equal("Test Launcher", f.Text);
                WaitStatus(f, "Updated 3 file(s). Ready to play.");
                Assert.True(Get<Button>(f, "_play").Enabled);
                Env.Pump(delegate { return Get<PictureBox>(f, "_bg").Image != null && !File.Exists(old); }, delegate { return "background, .old"; });
                Assert.Equal(Stub("news.txt").Replace("\n", "\r\n"), Get<TextBox>(f, "_news").Text);
                Assert.True(File.Exists(Path.Combine(Sys, "L2.exe")));
                File.WriteAllText(Path.Combine(Sys, "SystemMsg-e.txt"), "changed");
                Get<Button>(f, "_check").PerformClick();
                WaitStatus(f, "Updated 1 file(s). Ready to play.");
                Assert.Equal(Stub("System/SystemMsg-e.txt"), File.ReadAllText(Path.Combine(Sys, "SystemMsg-e.txt")));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnreachableServer_PlayFollowsAllowOffline(bool allow)
        {
            Env.Write(Sys, "L2.exe", "installed earlier");
            // A later UpdateUrl overrides the one Ini writes first.
            Ini("UpdateUrl=http://127.0.0.1:" + Env.FreePort() + "/\nAllowOffline=" + (allow ? "1" : "0"));
            using (MainForm f = Open())
            {
                WaitStatus(f, "Update server unreachable: ");
                Assert.Equal(allow, Get<Button>(f, "_play").Enabled);
            }
        }

        [Fact]
        public void Play_StartsGameInItsFolderWithManifestArgs_ThenCloses()
        {
            MainForm f = Open();
            WaitStatus(f, "Ready to play.");
            Get<Button>(f, "_play").PerformClick();
            Assert.True(f.IsDisposed);
            string log = Path.Combine(Sys, "L2.log");
            Env.Pump(delegate { return File.Exists(log) && File.ReadAllText(log).EndsWith("\n"); }, delegate { return "no L2.log"; });
            Assert.Equal("-lang=e -stand-in | " + Sys + "\n", File.ReadAllText(log));
        }

        [Fact]
        public void Play_WithDamageWindowOff_SwapsSystemMsgUntilNextUpdate()
        {
            Ini("CloseOnPlay=0");
            string msg = Path.Combine(Sys, "SystemMsg-e.txt");
            using (MainForm f = Open())
            {
                WaitStatus(f, "Ready to play.");
                CheckBox box = Get<CheckBox>(f, "_dmgWin");
                bool before = box.Checked;
                box.Checked = false;
                try
                {
                    using (MainForm again = new MainForm())
                        Assert.False(Get<CheckBox>(again, "_dmgWin").Checked);
                    Get<Button>(f, "_play").PerformClick();
                    Env.Pump(delegate { return File.Exists(Path.Combine(Sys, "L2.log")); }, delegate { return "game not started"; });
                    Assert.Equal(Stub("System/SystemMsg-e.txt.og"), File.ReadAllText(msg));
                    Assert.Equal(Stub("System/SystemMsg-e.txt"), File.ReadAllText(msg + ".mod"));
                    Get<Button>(f, "_check").PerformClick();
                    Assert.Equal(Stub("System/SystemMsg-e.txt"), File.ReadAllText(msg));
                    Assert.False(File.Exists(msg + ".mod"));
                    WaitStatus(f, "Client is up to date.");
                }
                finally { box.Checked = before; }
            }
        }

        // Mono 6.8's shell execution never reaches xdg-open (it gives up after finding it), but it
        // first looks the address up as a program on PATH: a script at that path stands for the opener.
        [Fact]
        public void Website_HandsOnlyHttpAddressesToTheShell()
        {
            string bin = Env.NewDir(), opened = Path.Combine(bin, "opened");
            string[] sites = { "file:///etc/hostname", "http://127.0.0.1:" + _server.Port + "/news.txt" };
            foreach (string site in sites)
            {
                string script = site.Replace("//", "/");
                Env.Write(bin, script, "#!/bin/sh\necho '" + site + "' >> " + opened + "\n");
                Process.Start("chmod", "+x " + Path.Combine(bin, script)).WaitForExit();
            }
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                foreach (string site in sites)
                {
                    Ini("Website=" + site);
                    using (MainForm f = Open())
                    {
                        WaitStatus(f, "Ready to play.");
                        Get<Button>(f, "_site").PerformClick();
                    }
                }
                Env.Pump(delegate { return File.Exists(opened); }, delegate { return "nothing opened"; });
                Assert.Equal(new[] { sites[1] }, File.ReadAllLines(opened));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void AccountCombo_ListsManualLoginThenAccounts_RemembersChoice()
        {
            Account one = new Account();
            one.Description = "one";
            Account two = new Account();
            two.Login = "two";
            Store.LastAccount = 1;
            Store.Save(new List<Account> { one, two });
            Store.LastAccount = -1;
            using (MainForm f = new MainForm())
            {
                ComboBox acc = Get<ComboBox>(f, "_acc");
                Assert.Equal(new object[] { "(manual login)", "one", "two" }, acc.Items.Cast<object>());
                Assert.Equal(2, acc.SelectedIndex);
                acc.SelectedIndex = 0;
            }
            Store.LastAccount = 5;
            Store.Load();
            Assert.Equal(-1, Store.LastAccount);
        }
    }
}
