// Stand-in for the game client (System\L2.exe), which these machines lack: appends its arguments and
// working folder to L2.log beside itself, closes the output it inherited and stays running about
// 30 s, as a game window would. It is a managed exe because a file the launcher downloads has no
// execute permission, and mono runs a managed .exe without one.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

static class L2Game
{
    [DllImport("libc")]
    static extern int close(int fd);

    static void Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L2.log");
        File.AppendAllText(log, string.Join(" ", args) + " | " + Environment.CurrentDirectory + "\n");
        close(1);
        close(2);
        Thread.Sleep(30000);
    }
}
