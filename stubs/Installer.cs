/*
 * Stand-in for a version's real installer ('ObeliskSetup V.<version>.exe'), which is not part of
 * this project. The setup runs it as  /web "<folder>" <desktop 1|0> <autostart 1|0>. It creates the
 * folder, puts the app stand-in (this same exe) into it as Obelisk.exe, writes InstallLocation and
 * DisplayVersion (the version in its own file name) under the current user's uninstall key, and
 * sets or removes the desktop shortcut file and the Run value. When it cannot do its work it
 * writes the reason to obelisk-setup-error.txt in the temp folder and exits with 1.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObeliskStubs
{
    internal static class Installer
    {
        public static int Run(string[] a)
        {
            try
            {
                string self = Assembly.GetExecutingAssembly().Location;
                Match v = Regex.Match(Path.GetFileName(self), @"^ObeliskSetup V\.(\d+(\.\d+){0,3})\.exe$");
                if (a.Length != 4 || !v.Success) throw new Exception("usage: 'ObeliskSetup V.<version>.exe' /web \"<folder>\" <desktop 1|0> <autostart 1|0>");
                string dir = a[1], exe = Path.Combine(dir, "Obelisk.exe");
                Directory.CreateDirectory(dir);
                File.Copy(self, exe, true);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Obelisk"))
                {
                    k.SetValue("InstallLocation", dir);
                    k.SetValue("DisplayVersion", v.Groups[1].Value);
                }
                // A plain text file stands in for the shell link.
                string desktop = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).FullName;
                string lnk = Path.Combine(desktop, "Obelisk.lnk");
                if (a[2] == "1") File.WriteAllText(lnk, exe); else File.Delete(lnk);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    if (a[3] == "1") k.SetValue("Obelisk", "\"" + exe + "\""); else k.DeleteValue("Obelisk", false);
                return 0;
            }
            catch (Exception e)
            {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "obelisk-setup-error.txt"), e.Message); } catch { }
                return 1;
            }
        }
    }
}
