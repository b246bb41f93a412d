/*
 * Stand-in for the installed app, Obelisk.exe, which is not part of this project. The setup starts
 * it at the end in the install folder; it writes obelisk-started.txt into its working folder as a
 * sign that it ran, and exits. The installer copies this same exe, so Main hands '/web' to the
 * installer stand-in and 'serve' to the update server stand-in.
 */
using System;
using System.IO;
using System.Threading;

namespace ObeliskStubs
{
    internal static class App
    {
        private static int Main(string[] a)
        {
            if (a.Length > 0 && a[0] == "/web") return Installer.Run(a);
            if (a.Length >= 5 && a[0] == "serve")
            {
                using (new UpdateServer(int.Parse(a[1]), a[2], a[3], a[4], a.Length > 5 ? a[5] : a[4]))
                {
                    Console.WriteLine("serving " + a[2] + " on http://127.0.0.1:" + a[1]);
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            File.WriteAllText("obelisk-started.txt", "Obelisk stand-in started " + DateTime.Now.ToString("o"));
            return 0;
        }
    }
}
