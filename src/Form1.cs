/*
 * Runs the one-window setup. The constructor builds the controls and presets the options from any
 * existing install. Once the window is shown, CheckVersion fetches and verifies the newest version
 * on a worker thread. OnGo drives a small state machine kept in the state field: from 'ready' or
 * 'error' it downloads, hash-checks and runs the installer on another worker thread, and from
 * 'done' it optionally launches the app and closes. Workers never touch controls directly; every
 * UI change is posted back with BeginInvoke, and errors from both workers end in Fail.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ObeliskWebSetup
{
    internal class Form1 : Form
    {
        private static readonly Color Bg     = Color.FromArgb(11, 13, 17);
        private static readonly Color Panel  = Color.FromArgb(20, 24, 30);
        private static readonly Color Line   = Color.FromArgb(44, 52, 62);
        private static readonly Color Fg     = Color.FromArgb(230, 234, 238);
        private static readonly Color Muted  = Color.FromArgb(140, 150, 160);
        private static readonly Color Accent = Color.FromArgb(54, 214, 255);
        private static readonly Color Bad    = Color.FromArgb(255, 120, 110);

        private TextBox dirBox;
        private Button browse, go;
        private CheckBox desktop, autostart, launch;
        private ProgressBar bar;
        private Label ver, status;
        private SetupHelpers.Card card;
        /// <summary>
        /// 'check' while fetching the manifest, 'ready' once a Card is held, 'work' during install,
        /// and 'done' on success. 'error' leaves card as it was, so OnGo can tell a failed check
        /// from a failed install.
        /// </summary>
        private string state; // "check" -> "ready" -> "work" -> "done" / "error"

        public Form1()
        {
            state = "check";
            Text = "Obelisk — " + SetupHelpers.Localize("установка", "setup", "Installation", "kurulum", "安装");
            ClientSize = new Size(560, 400);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg; ForeColor = Fg;
            Font = new Font("Segoe UI", 9.5f);
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            PictureBox logo = new PictureBox { Location = new Point(28, 26), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom };
            try
            {
                // Looks for an embedded resource named exactly 'logo.png'; any failure leaves the
                // picture box empty.
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                using (Image img = Image.FromStream(st))
                    logo.Image = new Bitmap(img);
            }
            catch { }
            Controls.Add(logo);
            Controls.Add(new Label { Text = "OBELISK", Location = new Point(108, 30), AutoSize = true,
                                     Font = new Font("Bahnschrift", 20f, FontStyle.Bold), ForeColor = Fg });
            Controls.Add(new Label { Text = SetupHelpers.Localize("Компаньон для ARK: Survival Ascended",
                                                "Companion for ARK: Survival Ascended",
                                                "Begleiter für ARK: Survival Ascended",
                                                "ARK: Survival Ascended yardımcısı",
                                                "ARK: Survival Ascended 助手"), Location = new Point(110, 66), AutoSize = true, ForeColor = Muted });

            ver = new Label { Location = new Point(28, 106), Width = 504, Height = 22, ForeColor = Muted,
                              Text = SetupHelpers.Localize("Проверяю последнюю версию…", "Checking the latest version…", "Prüfe die neueste Version…", "Son sürüm kontrol ediliyor…", "正在检查最新版本…") };
            Controls.Add(ver);

            Controls.Add(new Label { Text = SetupHelpers.Localize("Папка установки", "Install folder", "Installationsordner", "Kurulum klasörü", "安装文件夹"),
                                     Location = new Point(28, 138), AutoSize = true, ForeColor = Muted });
            // Preset to the current install folder, so updates go to the same place, or else to
            // the per-user default.
            dirBox = new TextBox { Text = SetupHelpers.DefaultDir, Location = new Point(28, 160), Width = 410,
                                   BackColor = Panel, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(dirBox);
            browse = Btn(SetupHelpers.Localize("Обзор…", "Browse…", "Durchsuchen…", "Gözat…", "浏览…"), new Point(448, 158), 84);
            // The chosen folder goes through PickedDir, so picking a non-empty folder like
            // D:\Games fills in D:\Games\Obelisk.
            browse.Click += delegate
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog { SelectedPath = dirBox.Text })
                    if (f.ShowDialog(this) == DialogResult.OK) dirBox.Text = PickedDir(f.SelectedPath);
            };
            Controls.Add(browse);

            bool installed = SetupHelpers.InstalledDir != null;
            // On for a fresh install; on a reinstall it mirrors whether a desktop shortcut already
            // exists.
            desktop   = Check(SetupHelpers.Localize("Ярлык на рабочем столе", "Desktop shortcut", "Verknüpfung auf dem Desktop", "Masaüstü kısayolu", "桌面快捷方式"), 202, !installed || SetupHelpers.ShortcutOnDesktop);
            // On only when the app is installed and its Run value exists, so a reinstall keeps the
            // user's earlier choice.
            autostart = Check(SetupHelpers.Localize("Запускать вместе с Windows (в трее, у часов)", "Start with Windows (in the tray, by the clock)", "Mit Windows starten (im Infobereich)", "Windows ile başlat (sistem tepsisinde)", "随 Windows 启动（在托盘中）"), 228, installed && SetupHelpers.AutostartOn);
            launch    = Check(SetupHelpers.Localize("Запустить Obelisk после установки", "Launch Obelisk after setup", "Obelisk nach der Installation starten", "Kurulumdan sonra Obelisk'i başlat", "安装后启动 Obelisk"), 254, true);

            bar = new ProgressBar { Location = new Point(28, 298), Width = 504, Height = 6, Visible = false };
            Controls.Add(bar);
            status = new Label { Location = new Point(28, 312), Width = 504, Height = 36, ForeColor = Muted,
                                 Text = SetupHelpers.Localize("Скачаю последнюю версию с updates.example и проверю подпись разработчика. Права администратора не нужны, настройки сохраняются.",
                                                      "I'll download the latest version from updates.example and check the developer's signature. No admin rights needed, settings are kept.",
                                                      "Lädt die neueste Version von updates.example und prüft die Signatur des Entwicklers. Keine Adminrechte nötig, Einstellungen bleiben.",
                                                      "Son sürümü updates.example'dan indirip geliştirici imzasını kontrol ederim. Yönetici izni gerekmez, ayarlar korunur.",
                                                      "将从 updates.example 下载最新版本并检查开发者签名。无需管理员权限，设置会保留。") };
            Controls.Add(status);

            go = Btn(SetupHelpers.Localize("Установить", "Install", "Installieren", "Kur", "安装"), new Point(392, 352), 140);
            go.BackColor = Accent; go.ForeColor = Color.FromArgb(2, 16, 24);
            go.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            // Stays disabled until CheckVersion has either a verified Card or a failure.
            go.Enabled = false;
            go.Click += delegate { OnGo(); };
            Controls.Add(go);
            AcceptButton = go;

            // The check starts on Shown, after the window handle exists, because the worker's
            // BeginInvoke needs that handle.
            Shown += delegate { CheckVersion(); };
        }

        private void CheckVersion()
        {
            // Also reached through 'Try again' after a failed check, so it resets colors and the
            // version text first.
            state = "check"; go.Enabled = false;
            status.ForeColor = Muted; ver.ForeColor = Muted;
            ver.Text = SetupHelpers.Localize("Проверяю последнюю версию…", "Checking the latest version…", "Prüfe die neueste Version…", "Son sürüm kontrol ediliyor…", "正在检查最新版本…");
            // Latest blocks on the network, so it runs on a background thread, which does not keep
            // the process alive if the window is closed.
            new System.Threading.Thread(delegate()
            {
                SetupHelpers.Card c = null; string err = null;
                try { c = SetupHelpers.Latest(); }
                catch (Exception ex) { err = Why(ex); }
                // Results are applied on the UI thread; c is null exactly when Latest threw, and
                // err then holds the message.
                BeginInvoke(new Action(delegate
                {
                    if (c == null)
                    {
                        ver.Text = SetupHelpers.Localize("Версия не проверена", "Version not checked", "Version nicht geprüft", "Sürüm kontrol edilmedi", "未检查版本");
                        Fail(SetupHelpers.Localize("Не удалось узнать версию: ", "Could not check the version: ", "Version konnte nicht geprüft werden: ", "Sürüm kontrol edilemedi: ", "无法检查版本：") + err);
                        return;
                    }
                    card = c;
                    state = "ready";
                    string cur = SetupHelpers.InstalledVersion;
                    string title = String.IsNullOrEmpty(c.Title) ? "" : " «" + c.Title + "»";
                    ver.ForeColor = Fg;
                    // No registered version, or no exe in the registered folder, reads as a fresh
                    // install. The same version offers a reinstall, and any other version reads as
                    // an update, e.g. V.1.3 → V.1.4.
                    ver.Text = cur == null || SetupHelpers.InstalledDir == null
                        ? SetupHelpers.Localize("Будет установлена версия V.", "Will install version V.", "Installiert wird Version V.", "Kurulacak sürüm V.", "将安装版本 V.") + c.Version + title
                        : cur == c.Version
                            ? SetupHelpers.Localize("У вас уже V." + c.Version + " — можно переустановить, настройки сохранятся",
                                  "You already have V." + c.Version + " — you can reinstall, settings are kept",
                                  "Sie haben bereits V." + c.Version + " — Neuinstallation möglich, Einstellungen bleiben",
                                  "Zaten V." + c.Version + " var — yeniden kurabilirsin, ayarlar korunur",
                                  "你已安装 V." + c.Version + "，可以重新安装，设置会保留")
                            : SetupHelpers.Localize("Обновлю V." + cur + " → V.", "Will update V." + cur + " → V.", "Aktualisiert V." + cur + " → V.", "V." + cur + " → V.", "将更新 V." + cur + " → V.") + c.Version + title;
                    go.Text = SetupHelpers.Localize("Установить", "Install", "Installieren", "Kur", "安装");
                    go.Enabled = true; go.Focus();
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Leaves card untouched. After a failed install, 'Try again' retries the install with the
        /// same Card; after a failed first check, card is still null and OnGo checks again.
        /// </summary>
        private void Fail(string msg)
        {
            state = "error"; bar.Visible = false;
            status.Text = msg; status.ForeColor = Bad;
            go.Text = SetupHelpers.Localize("Повторить", "Try again", "Erneut versuchen", "Tekrar dene", "重试"); go.Enabled = true;
            // Unlocks the inputs OnGo disabled; the launch box is never disabled.
            dirBox.Enabled = browse.Enabled = desktop.Enabled = autostart.Enabled = true;
        }

        private static string Why(Exception ex)
        {
            WebException we = ex as WebException;
            // A WebException with no response means no HTTP answer arrived at all (name lookup,
            // connection, TLS or timeout), so a connection hint is shown. An HTTP error status
            // carries a response and, like the helpers' own exceptions, shows its message.
            if (we != null && we.Response == null)
                return SetupHelpers.Localize("нет связи с updates.example. Проверьте интернет или антивирус и нажмите «Повторить».", "no connection to updates.example. Check the internet or the antivirus and press «Try again».", "keine Verbindung zu updates.example. Internet oder Virenschutz prüfen und erneut versuchen.", "updates.example'a bağlanılamadı. İnterneti veya antivirüsü kontrol edip tekrar dene.", "无法连接 updates.example。请检查网络或杀毒软件后重试。");
            return ex.Message;
        }

        // An empty folder is the user's own choice, a non-empty one gets "Obelisk" added.
        internal static string PickedDir(string sel)
        {
            try
            {
                // A path already ending in Obelisk, with or without a trailing backslash, is kept.
                if (Path.GetFileName(sel.TrimEnd('\\')).Equals("Obelisk", StringComparison.OrdinalIgnoreCase)) return sel;
                // A folder that already holds the exe is an existing install and is kept.
                if (File.Exists(Path.Combine(sel, "Obelisk.exe"))) return sel;
                // A folder that does not exist fails this test, so D:\New becomes D:\New\Obelisk;
                // an invalid path that throws also ends up below.
                if (Directory.Exists(sel) && Directory.GetFileSystemEntries(sel).Length == 0) return sel;
            }
            catch { }
            return Path.Combine(sel, "Obelisk");
        }

        // Quotes one command-line argument so that backslashes and quotes reach the installer as they are.
        private static string Arg(string s)
        {
            // Follows the usual Windows argument-parsing rules, where backslashes are literal
            // unless they come before a quote.
            StringBuilder b = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in s)
            {
                if (ch == '\\') { slashes++; continue; }
                // Before a quote, n pending backslashes become 2n+1 so the quote stays literal.
                // Before any other character they are copied as they are.
                b.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                b.Append(ch);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: D:\Games\
            // becomes "D:\Games\\".
            return b.Append('\\', slashes * 2).Append('"').ToString();
        }

        private CheckBox Check(string text, int y, bool on)
        {
            CheckBox c = new CheckBox { Text = text, Checked = on, Location = new Point(28, y), AutoSize = true, ForeColor = Fg };
            Controls.Add(c);
            return c;
        }
        /// <summary>
        /// Unlike Check, this does not add the control to the form, so callers add each button
        /// themselves.
        /// </summary>
        private Button Btn(string text, Point at, int w)
        {
            Button b = new Button { Text = text, Location = at, Size = new Size(w, 30), FlatStyle = FlatStyle.Flat,
                                    BackColor = Panel, ForeColor = Fg, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = Line;
            return b;
        }

        private void OnGo()
        {
            // Computed on every click. For a folder already adjusted, PickedDir returns it
            // unchanged, so in 'done' this names the folder that was installed to.
            string dir = PickedDir(dirBox.Text.Trim());
            if (state == "done")
            {
                if (launch.Checked)
                {
                    // Starts with the install folder as working directory; a failure to start is
                    // ignored, and the window still closes.
                    try { Process.Start(new ProcessStartInfo(Path.Combine(dir, "Obelisk.exe")) { WorkingDirectory = dir }); }
                    catch { }
                }
                Close(); return;
            }
            // After a failed check there is no Card to install, so the button runs the check again
            // instead.
            if (state == "error" && card == null) { CheckVersion(); return; }
            if (card == null || dirBox.Text.Trim().Length == 0) return;

            // Shows the adjusted folder, so the user sees where setup really installs.
            dirBox.Text = dir;
            state = "work"; go.Enabled = false;
            dirBox.Enabled = browse.Enabled = desktop.Enabled = autostart.Enabled = false;
            bar.Visible = true; bar.Value = 2;
            status.ForeColor = Muted; status.Text = SetupHelpers.Localize("Скачиваю V.", "Downloading V.", "Lade V.", "İndiriliyor V.", "正在下载 V.") + card.Version + "…";
            // Checkbox values are copied on the UI thread because the worker must not read
            // controls.
            bool wantDesktop = desktop.Checked, wantAuto = autostart.Checked;
            SetupHelpers.Card c = card;

            new System.Threading.Thread(delegate()
            {
                string err = null, tmpFile = null;
                try
                {
                    tmpFile = SetupHelpers.Download(c, delegate(int p)
                    {
                        // The download percentage is mapped onto 2–80 of the bar, so 50% shows as
                        // 40; 90 and 100 mark the later stages.
                        BeginInvoke(new Action(delegate { bar.Value = Math.Max(2, Math.Min(80, p * 80 / 100)); }));
                    });
                    BeginInvoke(new Action(delegate { status.Text = SetupHelpers.Localize("Проверяю подпись и устанавливаю…", "Checking the signature and installing…", "Prüfe die Signatur und installiere…", "İmza kontrol ediliyor ve kuruluyor…", "正在检查签名并安装…"); }));
                    // Kept locked from the hash check until the installer has started,
                    // so the file that was checked is the file that runs.
                    using (FileStream kept = new FileStream(tmpFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // A wrong size or hash throws here, before anything is run.
                        if (!SetupHelpers.SameFile(tmpFile, c, kept)) throw new Exception(SetupHelpers.Localize("файл не совпал с опубликованным — установка отменена", "the file does not match the published one — setup cancelled", "die Datei stimmt nicht mit der veröffentlichten überein — abgebrochen", "dosya yayınlananla eşleşmiyor — kurulum iptal edildi", "文件与发布的不一致，已取消安装"));

                        // Installer arguments are '/web', the quoted folder, then 1 or 0 for
                        // shortcut and autostart, e.g. /web "D:\Games\Obelisk" 1 0.
                        ProcessStartInfo psi = new ProcessStartInfo(tmpFile, "/web " + Arg(dir) + " " + (wantDesktop ? "1" : "0") + " " + (wantAuto ? "1" : "0"));
                        psi.UseShellExecute = false;
                        psi.WorkingDirectory = Path.GetDirectoryName(tmpFile);
                        Process pr = Process.Start(psi);
                        kept.Close();
                        BeginInvoke(new Action(delegate { bar.Value = 90; }));
                        // Blocks only this worker until the installer exits; the window stays
                        // responsive.
                        pr.WaitForExit();
                        if (pr.ExitCode != 0)
                        {
                            // On a nonzero exit code, the text of this fixed temp file becomes the
                            // error message if the file exists. Otherwise a generic message with
                            // the code is used, e.g. '(2)'.
                            string errFile = Path.Combine(Path.GetTempPath(), "obelisk-setup-error.txt");
                            string text = File.Exists(errFile) ? File.ReadAllText(errFile) : "";
                            throw new Exception(text != "" ? text : SetupHelpers.Localize("установщик версии завершился с ошибкой", "the version's installer ended with an error", "der Installer der Version meldete einen Fehler", "sürüm kurucusu hatayla bitti", "版本安装程序出错") + " (" + pr.ExitCode + ")");
                        }
                        // A zero exit code alone is not enough: the exe must also be in the chosen
                        // folder.
                        if (!File.Exists(Path.Combine(dir, "Obelisk.exe")))
                            throw new Exception(SetupHelpers.Localize("после установки нет Obelisk.exe", "Obelisk.exe is missing after setup", "Obelisk.exe fehlt nach der Installation", "kurulumdan sonra Obelisk.exe yok", "安装后找不到 Obelisk.exe"));
                    }
                }
                catch (Exception ex) { err = Why(ex); }
                finally
                {
                    // Removes the per-run temp folder with the installer in it. Failures, such as
                    // a file still in use, are ignored.
                    try { if (tmpFile != null) Directory.Delete(Path.GetDirectoryName(tmpFile), true); } catch { }
                }
                // One final post per install: Fail on any error, or else the 'done' state, whose
                // next click takes OnGo's launch-and-close branch.
                BeginInvoke(new Action(delegate
                {
                    if (err != null)
                    {
                        Fail(SetupHelpers.Localize("Не удалось установить: ", "Setup failed: ", "Installation fehlgeschlagen: ", "Kurulum başarısız: ", "安装失败：") + err);
                        return;
                    }
                    state = "done";
                    bar.Value = 100;
                    status.Text = SetupHelpers.Localize("Готово! Obelisk V.", "Done! Obelisk V.", "Fertig! Obelisk V.", "Tamam! Obelisk V.", "完成！Obelisk V.") + c.Version + SetupHelpers.Localize(" установлен. Ярлык — в меню «Пуск».", " is installed. The shortcut is in the Start menu.", " ist installiert. Die Verknüpfung ist im Startmenü.", " kuruldu. Kısayol Başlat menüsünde.", " 已安装，快捷方式在开始菜单中。");
                    status.ForeColor = Accent;
                    go.Text = SetupHelpers.Localize("Готово", "Finish", "Fertig", "Bitir", "完成"); go.Enabled = true; go.Focus();
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
