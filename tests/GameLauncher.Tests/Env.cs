using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using L2Update;
using Xunit;

namespace GameLauncher.Tests
{
    static class Env
    {
        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "gl-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Stubs
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
                return Path.Combine(d, "stubs");
            }
        }

        public static void Write(string root, string rel, string text)
        {
            string p = Path.Combine(root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
        }

        /// <summary>Runs the message loop until done() holds; fails after 30 s.</summary>
        public static void Pump(Func<bool> done, Func<string> what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out: " + what());
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }

    class Ui : IUpdateUi
    {
        public List<long[]> Totals = new List<long[]>();
        public void Status(string text) { }
        public void FileProgress(long done, long total) { }
        public void TotalProgress(long done, long total) { Totals.Add(new[] { done, total }); }
    }
}
