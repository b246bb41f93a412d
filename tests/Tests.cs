// Tests of the setup's jobs, run under Mono and Xvfb by tests/run. The update server stand-in runs
// on a free loopback port that OBELISK_SETUP_SERVER names; the installer and app stand-in is
// ObeliskStubs.exe. Install tests begin behind the signature check with a Card built from the
// stand-in's manifest.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using ObeliskStubs;

namespace ObeliskWebSetup.Tests
{
    // Run as an installer, this exe exits 0 and installs nothing.
    public static class NoInstaller { private static int Main() { return 0; } }

    [SetUpFixture]
    public class Loopback
    {
        public static int Port;

        [OneTimeSetUp]
        public void PickPort()
        {
            // Binding to port 0 makes the OS pick a free loopback port; the listener is stopped at
            // once so that UpdateServer and LatestFails can bind the same port later.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            // The setup finds its server through this variable, so the URL must be built from the
            // same Port that Serve and LatestFails listen on.
            Environment.SetEnvironmentVariable("OBELISK_SETUP_SERVER", "http://127.0.0.1:" + Port);
            // SetupHelpers reads both when first used, in the tests that follow.
            CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        }
    }

    /// <summary>
    /// The tests share the current user's uninstall and Run keys, the desktop shortcut file, the
    /// temp error file and one port, so they must run one at a time.
    /// </summary>
    [TestFixture, NonParallelizable]
    public class SetupTests
    {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Obelisk";
        private static readonly string ErrFile = Path.Combine(Path.GetTempPath(), "obelisk-setup-error.txt");
        private static string Stub { get { return Path.Combine(TestContext.CurrentContext.TestDirectory, "ObeliskStubs.exe"); } }
        private string tmp;

        [SetUp]
        public void Clean()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall, false);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) k.DeleteValue("Obelisk", false);
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Obelisk.lnk"));
            // InstallerFailures turns this path into a folder, so either form is removed here
            // before the next test.
            if (Directory.Exists(ErrFile)) Directory.Delete(ErrFile); else File.Delete(ErrFile);
            // A fresh folder for each test, so installs and copied installers never collide. Drop
            // deletes it with everything in it.
            tmp = Path.Combine(Path.GetTempPath(), "obelisk-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
        }

        [TearDown]
        public void Drop() { Directory.Delete(tmp, true); }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelled field fails here with a
        /// NullReferenceException rather than an assertion.
        /// </summary>
        private static object Get(object o, string f) { return o.GetType().GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        private static void Set(object o, string f, object v) { o.GetType().GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v); }
        private static T Ctl<T>(Form1 f, string name) { return (T)Get(f, name); }

        /// <summary>
        /// Application.DoEvents keeps the form's message loop running while the test thread waits,
        /// so the setup's events can run and move state. After 60 seconds the test fails; when a
        /// form is given, the message shows its state and status text.
        /// </summary>
        private static void Until(Func<bool> cond, Form1 f = null)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!cond())
            {
                if (DateTime.Now > end) Assert.Fail("timed out" + (f == null ? "" : ": " + Get(f, "state") + ", " + Ctl<Label>(f, "status").Text));
                Application.DoEvents(); Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Version 1.2 matches the default name Installer gives the served file. CardFrom takes its
        /// title from the second title.
        /// </summary>
        private static UpdateServer Serve(string file, string version = "1.2") { return new UpdateServer(Loopback.Port, file, version, "Вторая", "Second"); }

        // The Card that Latest would hold, read from the stand-in's manifest with SetupHelpers' own Field.
        private static SetupHelpers.Card CardFrom(string file)
        {
            string json;
            // The server runs only while the manifest is fetched and is disposed before the card
            // is built, so tests can start their own server afterwards.
            using (Serve(file)) using (WebClient w = new WebClient()) json = w.DownloadString(SetupHelpers.Server + "/app/latest");
            MethodInfo field = typeof(SetupHelpers).GetMethod("Field", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, string> f = n => (string)field.Invoke(null, new object[] { json, n });
            return new SetupHelpers.Card { Version = f("version"), Title = f("titleEn"), Sha256 = f("sha256"), Signature = f("sig"), Size = long.Parse(f("size")) };
        }

        // A loopback server that answers one fixed manifest, for answers the stand-in never gives.
        private static string LatestFails(string json)
        {
            using (HttpListener h = new HttpListener())
            {
                h.Prefixes.Add(SetupHelpers.Server + "/"); h.Start();
                // Only one request is answered. Assert.Throws<Exception> requires exactly
                // Exception and not a subclass, so a WebException would fail here.
                h.BeginGetContext(ar => { var x = h.EndGetContext(ar); byte[] b = Encoding.UTF8.GetBytes(json); x.Response.OutputStream.Write(b, 0, b.Length); x.Response.Close(); }, null);
                return Assert.Throws<Exception>(() => SetupHelpers.Latest()).Message;
            }
        }

        private static string Why(Exception e) { return (string)typeof(Form1).GetMethod("Why", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { e }); }

        private static void RunInstaller(string exe, string dir, string desktop, string autostart)
        {
            Process p = Process.Start(new ProcessStartInfo(exe, "/web \"" + dir + "\" " + desktop + " " + autostart) { UseShellExecute = false });
            p.WaitForExit();
            Assert.That(p.ExitCode, Is.EqualTo(0));
        }

        // A shown window whose first check has failed, so state is 'error' and card null.
        private static Form1 FailedCheck()
        {
            Form1 f = new Form1();
            f.Show();
            Until(() => (string)Get(f, "state") == "error");
            return f;
        }

        private static void Click(Form1 f, string until)
        {
            // The go button's action depends on state and card, as the tests show. In "error" with
            // no card it checks the version again; in "error" with a card it downloads and
            // installs; in "done" it starts the app.
            Ctl<Button>(f, "go").PerformClick();
            Until(() => (string)Get(f, "state") == until, f);
        }

        private string Installer(string version = "1.2")
        {
            string file = Path.Combine(tmp, "ObeliskSetup V." + version + ".exe");
            File.Copy(Stub, file);
            return file;
        }

        [Test]
        public void StartPresetsOptionsFromInstall()
        {
            // The form is never shown here, so these are its defaults with nothing installed: a
            // per-user Programs folder, shortcut on and autostart off.
            using (Form1 fresh = new Form1())
            {
                Assert.That(Ctl<TextBox>(fresh, "dirBox").Text, Is.EqualTo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Obelisk")));
                Assert.That(Ctl<CheckBox>(fresh, "desktop").Checked && !Ctl<CheckBox>(fresh, "autostart").Checked);
            }
            string dir = Path.Combine(tmp, "Obelisk");
            // Options 0 and 1 are the opposite of the defaults, so the shown form below proves
            // that it read them back from the install.
            RunInstaller(Installer("1.1"), dir, "0", "1");
            using (Form1 f = new Form1())
            {
                f.Show();
                Assert.That(Ctl<TextBox>(f, "dirBox").Text, Is.EqualTo(dir));
                Assert.That(SetupHelpers.InstalledVersion, Is.EqualTo("1.1"));
                Assert.That(!Ctl<CheckBox>(f, "desktop").Checked && Ctl<CheckBox>(f, "autostart").Checked);
            }
            // InstalledDir depends on Obelisk.exe being present, while InstalledVersion still
            // comes from the registry value.
            File.Delete(Path.Combine(dir, "Obelisk.exe"));
            Assert.That(SetupHelpers.InstalledDir, Is.Null);
            Assert.That(SetupHelpers.InstalledVersion, Is.EqualTo("1.1"));
        }

        [Test]
        public void VersionCheck()
        {
            using (Serve(Installer()))
                Assert.That(Assert.Throws<Exception>(() => SetupHelpers.Latest()).Message, Does.Contain("not signed by the developer"));
            // 64 hex digits, the length of a SHA-256 hash. Each manifest below breaks one field: a
            // version with a suffix, a short hash, and size 0.
            string hash = "\"sha256\": \"" + new string('a', 64) + "\"";
            Assert.That(LatestFails("{\"version\": \"1.2-beta\", " + hash + ", \"size\": 5}"), Does.Contain("not understood"));
            Assert.That(LatestFails("{\"version\": \"1.2\", \"sha256\": \"abc\", \"size\": 5}"), Does.Contain("not understood"));
            Assert.That(LatestFails("{\"version\": \"1.2\", " + hash + ", \"size\": 0}"), Does.Contain("not understood"));
            // By now both listeners are closed, so the request finds no server and the
            // WebException carries no response.
            WebException none = Assert.Throws<WebException>(() => SetupHelpers.Latest());
            Assert.That(none.Response, Is.Null);
            Assert.That(Why(none), Does.StartWith("no connection"));
        }

        [Test]
        public void PickedDirRules()
        {
            // Games holds Obelisk.exe, Empty has no files, and Full holds another file.
            string install = Path.Combine(tmp, "Games"), empty = Path.Combine(tmp, "Empty"), full = Path.Combine(tmp, "Full");
            Directory.CreateDirectory(install); File.WriteAllText(Path.Combine(install, "Obelisk.exe"), "");
            Directory.CreateDirectory(empty);
            Directory.CreateDirectory(full); File.WriteAllText(Path.Combine(full, "save.txt"), "");
            Assert.That(Form1.PickedDir(install), Is.EqualTo(install));
            Assert.That(Form1.PickedDir(empty), Is.EqualTo(empty));
            // A non-empty folder without Obelisk.exe, like one that does not exist yet, gets an
            // Obelisk subfolder.
            Assert.That(Form1.PickedDir(full), Is.EqualTo(Path.Combine(full, "Obelisk")));
            Assert.That(Form1.PickedDir(Path.Combine(tmp, "New")), Is.EqualTo(Path.Combine(tmp, "New", "Obelisk")));
            // A folder already named Obelisk is kept, even though it does not exist and its case
            // differs.
            Assert.That(Form1.PickedDir(Path.Combine(full, "OBELISK")), Is.EqualTo(Path.Combine(full, "OBELISK")));
        }

        [Test]
        public void DownloadChecksSizeAndHash()
        {
            string served = Installer();
            SetupHelpers.Card c = CardFrom(served);
            using (Serve(served))
            {
                int last = 0;
                string file = SetupHelpers.Download(c, p => last = p);
                // Each download goes into its own temp folder, ObeliskSetup- followed by 8 hex
                // digits, under the installer name built from the card's version.
                Assert.That(Path.GetFileName(Path.GetDirectoryName(file)), Does.Match("^ObeliskSetup-[0-9a-f]{8}$"));
                Assert.That(Path.GetFileName(file), Is.EqualTo("ObeliskSetup V.1.2.exe"));
                Assert.That(last, Is.EqualTo(100));
                using (FileStream s = File.OpenRead(file))
                {
                    Assert.That(SetupHelpers.SameFile(file, c, s));
                    // A wrong hash and a size one byte too large must each fail against the same
                    // open stream.
                    Assert.That(SetupHelpers.SameFile(file, new SetupHelpers.Card { Sha256 = new string('0', 64), Size = c.Size }, s), Is.False);
                    Assert.That(SetupHelpers.SameFile(file, new SetupHelpers.Card { Sha256 = c.Sha256, Size = c.Size + 1 }, s), Is.False);
                }
                Directory.Delete(Path.GetDirectoryName(file), true);
                // The card now expects one byte less than the server sends, so Download stops with
                // this message.
                c.Size--;
                Assert.That(Assert.Throws<Exception>(() => SetupHelpers.Download(c, p => { })).Message, Is.EqualTo("the file is larger than expected"));
            }
        }

        [Test]
        public void InstallBehindTheCheck()
        {
            string served = Installer();
            SetupHelpers.Card c = CardFrom(served);
            using (UpdateServer s = Serve(served))
            using (Form1 f = FailedCheck())
            {
                Assert.That(Ctl<Label>(f, "status").Text, Does.Contain("not signed by the developer"));
                // The card is set by hand to get past the refused signature, so that the install
                // path can run.
                Set(f, "card", c);
                // My Games does not exist, so PickedDir adds Obelisk to it, as the check of dirBox
                // below shows.
                Ctl<TextBox>(f, "dirBox").Text = Path.Combine(tmp, "My Games");
                Ctl<CheckBox>(f, "desktop").Checked = Ctl<CheckBox>(f, "autostart").Checked = true;
                // This snapshot of the temp run folders must match the one taken after the
                // install, so the download folder must be gone once setup is done.
                string[] runs = Directory.GetDirectories(Path.GetTempPath(), "ObeliskSetup-*");
                Click(f, "done");
                string dir = Path.Combine(tmp, "My Games", "Obelisk");
                Assert.That(Ctl<TextBox>(f, "dirBox").Text, Is.EqualTo(dir));
                Assert.That(File.Exists(Path.Combine(dir, "Obelisk.exe")));
                Assert.That(SetupHelpers.InstalledDir, Is.EqualTo(dir));
                Assert.That(SetupHelpers.InstalledVersion, Is.EqualTo("1.2"));
                Assert.That(SetupHelpers.ShortcutOnDesktop && SetupHelpers.AutostartOn);
                Assert.That(Directory.GetDirectories(Path.GetTempPath(), "ObeliskSetup-*"), Is.EqualTo(runs));
            }
        }

        [Test]
        public void InstallerFailures()
        {
            string served = Installer(), blocker = Path.Combine(tmp, "file");
            File.WriteAllText(blocker, "");
            SetupHelpers.Card c = CardFrom(served);
            using (Serve(served))
            using (Form1 f = FailedCheck())
            {
                Set(f, "card", c);
                Ctl<TextBox>(f, "dirBox").Text = Path.Combine(blocker, "Obelisk");
                Click(f, "error");
                Assert.That(Ctl<Label>(f, "status").Text, Is.EqualTo("Setup failed: " + File.ReadAllText(ErrFile)));
                File.Delete(ErrFile); Directory.CreateDirectory(ErrFile);
                Click(f, "error");
                Assert.That(Ctl<Label>(f, "status").Text, Is.EqualTo("Setup failed: the version's installer ended with an error (1)"));
            }
            string nothing = Path.Combine(tmp, "ObeliskWebSetup.Tests.exe");
            // This test assembly's entry point is NoInstaller.Main. It exits 0 and installs
            // nothing, so the setup must notice that Obelisk.exe is missing.
            File.Copy(Assembly.GetExecutingAssembly().Location, nothing);
            c = CardFrom(nothing);
            using (Serve(nothing))
            using (Form1 f = FailedCheck())
            {
                Set(f, "card", c);
                Ctl<TextBox>(f, "dirBox").Text = Path.Combine(tmp, "Obelisk");
                Click(f, "error");
                Assert.That(Ctl<Label>(f, "status").Text, Is.EqualTo("Setup failed: Obelisk.exe is missing after setup"));
            }
        }

        [Test]
        public void FinishStartsTheAppAndCloses()
        {
            string dir = Path.Combine(tmp, "Obelisk");
            RunInstaller(Installer(), dir, "0", "0");
            Form1 f = FailedCheck();
            Set(f, "state", "done");
            Ctl<TextBox>(f, "dirBox").Text = dir;
            Ctl<Button>(f, "go").PerformClick();
            Until(() => File.Exists(Path.Combine(dir, "obelisk-started.txt")));
            Assert.That(f.IsDisposed);
        }

        [Test]
        public void TryAgain()
        {
            string served = Installer();
            SetupHelpers.Card c = CardFrom(served);
            using (Form1 f = FailedCheck())
            {
                Assert.That(Ctl<Label>(f, "status").Text, Does.StartWith("Could not check the version: no connection"));
                // In "error" with no card, the click checks the version again. This time it fails
                // on the signature, so the card stays null.
                using (Serve(served)) Click(f, "error");
                Assert.That(Ctl<Label>(f, "status").Text, Does.Contain("not signed by the developer"));
                Assert.That(Get(f, "card"), Is.Null);
                Set(f, "card", c);
                Ctl<TextBox>(f, "dirBox").Text = Path.Combine(tmp, "Obelisk");
                Click(f, "error");
                // With no server running, the download fails and the status shows the same
                // no-connection wording as a failed check.
                Assert.That(Ctl<Label>(f, "status").Text, Does.StartWith("Setup failed: no connection"));
                using (Serve(served)) Click(f, "done");
                // The retry keeps the card it was given and does not fetch a new one.
                Assert.That(Get(f, "card"), Is.SameAs(c));
                Assert.That(SetupHelpers.InstalledDir, Is.EqualTo(Path.Combine(tmp, "Obelisk")));
            }
        }
    }
}
