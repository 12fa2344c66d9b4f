using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using L2LoginManager;
using Xunit;

namespace GameLauncher.Tests
{
    // Window and input calls go to the user32 stand-in (stubs/user32), which writes what reaches a
    // window to USER32_LOG.
    public class LoginTests
    {
        static Account NewAccount(string exe, int method)
        {
            Account a = new Account();
            a.Login = "Ab1";
            a.Password = "p|é";
            a.ExePath = exe;
            a.SendMethod = method;
            a.StartDelayMs = 0;
            a.KeyDelayMs = 0;
            return a;
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void Run_TypesCredentialsIntoTheClientWindow(int method)
        {
            string dir = Env.NewDir(), log = Path.Combine(dir, "user32.log"), exe = Path.Combine(dir, "L2.exe");
            File.Copy(Path.Combine(Env.Stubs, "game", "System", "L2.exe"), exe);
            Environment.SetEnvironmentVariable("USER32_LOG", log);
            List<string> steps = new List<string>();
            Auto.Run(NewAccount(exe, method), delegate(string s) { steps.Add(s); });
            Assert.Equal("Logged in: Ab1", steps.Last());
            string[] lines = File.ReadAllLines(log);
            string h = lines[0].Substring("foreground ".Length);
            Assert.Contains(exe, File.ReadAllText("/proc/" + h + "/cmdline"));
            string[] typed = { "A", "b", "1", null, "p", "|", "é", "" };
            Assert.Equal(typed.Select(c => c == null ? "key " + h + " TAB" : c == "" ? "key " + h + " RETURN" : "char " + h + " " + c),
                         lines.Skip(1));
        }

        // Mono names a managed exe's process "mono-sgen", a native one after its file: the clients
        // here are copies of sleep, so that the name search finds the one already running.
        [Fact]
        public void Run_TypesIntoTheNewClient_NotOneOfTheSameNameAlreadyRunning()
        {
            string dir = Env.NewDir(), log = Path.Combine(dir, "user32.log");
            string running = Path.Combine(dir, "old", "L2.exe"), exe = Path.Combine(dir, "new", "L2.exe");
            foreach (string e in new[] { running, exe })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(e));
                File.Copy("/bin/sleep", e);
            }
            Environment.SetEnvironmentVariable("USER32_LOG", log);
            using (Process old = Process.Start(running, "30"))
                try
                {
                    Env.Pump(delegate { return Auto.FindClientWindow(old.Id) != IntPtr.Zero; }, delegate { return "no window"; });
                    Account a = NewAccount(exe, 2);
                    a.Args = "10";
                    Auto.Run(a, delegate(string s) { });
                    string h = File.ReadLines(log).First().Substring("foreground ".Length);
                    Assert.Contains(exe, File.ReadAllText("/proc/" + h + "/cmdline"));
                }
                finally { old.Kill(); }
        }

        [Fact]
        public void Run_MissingClientThrowsBeforeStartingAnything()
        {
            List<string> steps = new List<string>();
            Exception e = Assert.Throws<Exception>(() => Auto.Run(NewAccount("/nonexistent/L2.exe", 0), delegate(string s) { steps.Add(s); }));
            Assert.StartsWith("Client not found", e.Message);
            Assert.Empty(steps);
        }

        [Fact]
        public void Store_SaveThenLoad_KeepsEveryFieldAndSettings()
        {
            Account a = NewAccount("/games/L2/System/L2.exe", 2);
            a.Description = "main";
            a.Password = "a|b\\c\nd\\p";
            a.Args = "-x \"y\"";
            a.FocusTabs = 3;
            a.ClickX = 0.25f;
            a.ClickY = 0.5f;
            Store.CloseAfterLogin = true;
            Store.MaskAccounts = true;
            Store.LastAccount = 0;
            try
            {
                Store.Save(new List<Account> { a });
                Store.CloseAfterLogin = Store.MaskAccounts = false;
                Store.LastAccount = -1;
                Account b = Assert.Single(Store.Load());
                foreach (System.Reflection.FieldInfo f in typeof(Account).GetFields())
                    Assert.Equal(f.GetValue(a), f.GetValue(b));
                Assert.True(Store.CloseAfterLogin && Store.MaskAccounts);
                Assert.Equal(0, Store.LastAccount);
            }
            finally
            {
                File.Delete(Store.FilePath);
                Store.CloseAfterLogin = Store.MaskAccounts = false;
                Store.LastAccount = -1;
            }
        }

        [Fact]
        public void EditForm_Save_GivesTheAccountTheDefaultTimings()
        {
            string exe = Path.Combine(Env.NewDir(), "L2.exe");
            File.WriteAllText(exe, "");
            Account a = NewAccount(exe, 2);
            using (EditForm f = new EditForm(a))
            {
                f.Show();
                ((Button)f.AcceptButton).PerformClick();
            }
            Assert.Equal("Ab1", a.Description);
            Assert.Equal(new Account().StartDelayMs, a.StartDelayMs);
            Assert.Equal(0, a.SendMethod);
        }

        class Calibrate : CalibrateForm
        {
            public void PressF8()
            {
                Message m = Message.Create(Handle, 0x0312, (IntPtr)0xA1B2, IntPtr.Zero);
                WndProc(ref m);
            }
        }

        [Fact]
        public void Calibrate_F8RecordsPointerAsFractionsOfTheClientArea()
        {
            Native.SetForegroundWindow((IntPtr)System.Diagnostics.Process.GetCurrentProcess().Id);
            Native.SetCursorPos(200, 450);
            using (Calibrate f = new Calibrate())
            {
                f.Show();
                f.PressF8();
                Assert.Equal(DialogResult.OK, f.DialogResult);
                Assert.Equal(0.25f, f.RelX);
                Assert.Equal(0.75f, f.RelY);
            }
        }
    }
}
