/*
 * Holds the setup logic that is not UI. It reads the newest version's manifest from the update
 * server and checks its fields and its ECDSA P-256 signature against a public key held in the
 * program. It downloads the installer into a fresh temp folder with a size cap and compares the
 * saved file's length and SHA-256 with the manifest. It also reads the current user's registry and
 * desktop to find an existing install and its options. Form1 calls Latest, then Download, then
 * SameFile, and each relies on the Card that Latest validated.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObeliskWebSetup
{
    internal static class SetupHelpers
    {
        public const string SetupVer = "1";
        /// <summary>
        /// X and Y coordinates of the update-signing public key in base64url; SignedOk decodes each
        /// into a 32-byte slot of the key blob.
        /// </summary>
        private const string UpdX = "hXQnsMHHG4XjoK5sWl-RozL985o1sfgx681Dn4MWN2E";
        private const string UpdY = "YJ3FQfkaU0UU7BU63Bc4a_KI2qrhSu43WodfqsX9WxU";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Obelisk";

        // Server for updates. A maintainer can point setup at a local test server:
        //   set OBELISK_SETUP_SERVER=http://127.0.0.1:8090
        // (anything that is not a loopback URL is ignored).
        public static readonly string Server = TestServer() ?? "https://updates.example";
        /// <summary>
        /// Set once by the static initializer, so a culture change while setup runs does not change
        /// the texts.
        /// </summary>
        private static readonly string lang = PickLang();

        private static string TestServer()
        {
            string e = Environment.GetEnvironmentVariable("OBELISK_SETUP_SERVER");
            return e != null && Regex.IsMatch(e, @"^http://127\.0\.0\.1:\d{2,5}$") ? e : null;
        }

        // Language by the system culture.
        private static string PickLang()
        {
            // Two-letter codes collapse regional cultures, so uk-UA gives 'uk' and gets the
            // Russian texts; every unlisted culture falls back to English.
            switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "ru": case "uk": case "be": case "kk": return "ru";
                case "de":                                  return "de";
                case "tr":                                  return "tr";
                case "zh":                                  return "zh";
                default:                                    return "en";
            }
        }

        public static string Localize(string ru, string en, string de, string tr, string zh)
        {
            switch (lang) { case "ru": return ru; case "de": return de; case "tr": return tr; case "zh": return zh; default: return en; }
        }

        /// <summary>
        /// Existing install folder, or null when the entry is missing, has no InstallLocation
        /// string, points to a folder without the exe, or cannot be read.
        /// </summary>
        public static string InstalledDir
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    {
                        string d = k == null ? null : k.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(d) && File.Exists(Path.Combine(d, "Obelisk.exe"))) return d;
                    }
                }
                catch { }
                return null;
            }
        }
        /// <summary>
        /// Version of the existing install, or null; unlike InstalledDir it does not check that the
        /// exe is still there, which is why Form1 tests both.
        /// </summary>
        public static string InstalledVersion
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                        return k == null ? null : k.GetValue("DisplayVersion") as string;
                }
                catch { return null; }
            }
        }
        public static string DefaultDir
        {
            get
            {
                return InstalledDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Obelisk");
            }
        }

        public static bool ShortcutOnDesktop
        {
            get
            {
                return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Obelisk.lnk"));
            }
        }
        /// <summary>
        /// True if the current user's Run key holds any value with this name; its command is not
        /// checked, and a read error counts as off.
        /// </summary>
        public static bool AutostartOn
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                        return k != null && k.GetValue("Obelisk") != null;
                }
                catch { return false; }
            }
        }

        // Base64url -> base64 (the manifest signature is raw ECDSA P-256, 64 bytes, base64).
        private static byte[] B64u(string s) { s = s.Replace('-', '+').Replace('_', '/'); while (s.Length % 4 != 0) s += "="; return Convert.FromBase64String(s); }

        // The manifest is only as trusted as this check. The signature covers version|sha256|size
        // and the key is frozen in this exe, so a rogue server cannot slip in an unsigned build.
        public static bool SignedOk(string version, string sha256, long bytes, string sigB64)
        {
            try
            {
                byte[] sig = Convert.FromBase64String(sigB64 ?? "");
                if (sig.Length != 64) return false;
                // Blob layout: 4-byte magic, 4-byte coordinate length, then X at offset 8 and Y at
                // offset 40, 32 bytes each, 72 in all.
                byte[] blob = new byte[8 + 32 + 32];
                BitConverter.GetBytes(0x31534345).CopyTo(blob, 0); // BCRYPT_ECDSA_PUBLIC_P256_MAGIC
                BitConverter.GetBytes(32).CopyTo(blob, 4);
                // A 43-character base64url coordinate gets one '=' in B64u (43 mod 4 is 3) and
                // decodes to the 32 bytes this slot holds.
                B64u(UpdX).CopyTo(blob, 8);
                B64u(UpdY).CopyTo(blob, 40);
                // The message is 'obelisk-update|' + version + '|' + hash + '|' + size in decimal,
                // as UTF-8. VerifyData hashes it with SHA-256 and reads the 64 bytes as r then s.
                // Latest lowercases the hash first, so the signed text must use lowercase hex,
                // e.g. '...|1.2|<hex>|5000'.
                using (var key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
                    return ecdsa.VerifyData(Encoding.UTF8.GetBytes("obelisk-update|" + version + "|" + sha256 + "|" + bytes), sig);
            }
            catch { return false; }
        }

        public class Card
        {
            public string Version, Title, Sha256, Signature;
            public long Size;
        }

        /// Pulls a field out of the signed JSON without a JSON library.
        private static string Field(string json, string name)
        {
            // Finds the first '"name": value' anywhere in the text, where value is a quoted string
            // with backslash escapes (group 2) or an optional minus and digits (group 3). For
            // '"size": 5000', group 3 is '5000'.
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|(-?\\d+))");
            if (!m.Success) return "";
            // A quoted value is unescaped with Regex.Unescape, and a number comes back as its
            // digits. With no match at all, the result is an empty string.
            return m.Groups[2].Success && m.Groups[1].Value.StartsWith("\"") ? Regex.Unescape(m.Groups[2].Value) : m.Groups[3].Value;
        }

        private static HttpWebRequest Req(string path)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Server + path);
            r.UserAgent = "ObeliskSetup/" + SetupVer;
            // 30 s to get the response and 60 s for each read or write on its stream, so a stalled
            // download throws instead of hanging.
            r.Timeout = 30000; r.ReadWriteTimeout = 60000;
            return r;
        }

        /// HTTPS and well-known certificates only.
        public static Card Latest()
        {
            string json;
            using (WebResponse r = Req("/app/latest").GetResponse())
            using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                json = s.ReadToEnd();
            Card c = new Card
            {
                Version = Field(json, "version"),
                Title = lang == "ru" ? Field(json, "title") : Field(json, "titleEn"),
                Sha256 = Field(json, "sha256").ToLowerInvariant(),
                Signature = Field(json, "sig"),
            };
            long.TryParse(Field(json, "size"), out c.Size);
            // Version must be one to four dot-separated numbers, so '2.10.3' passes while
            // '2.10.3-beta' or an empty value throws. The hash needs 64 characters. The size must
            // be positive, which also keeps Download's percentage from dividing by zero.
            if (!Regex.IsMatch(c.Version, @"^\d+(\.\d+){0,3}$") || c.Sha256.Length != 64 || c.Size <= 0)
                throw new Exception(Localize("сервер ответил непонятно",
                                      "the server's answer was not understood",
                                      "unverständliche Antwort des Servers",
                                      "sunucu yanıtı anlaşılamadı",
                                      "无法识别服务器的回复"));
            if (!SignedOk(c.Version, c.Sha256, c.Size, c.Signature))
                throw new Exception(Localize("версия на сервере не подписана разработчиком — установка отменена",
                                      "the version on the server is not signed by the developer — setup cancelled",
                                      "die Version auf dem Server ist nicht vom Entwickler signiert — abgebrochen",
                                      "sunucudaki sürüm geliştirici tarafından imzalanmamış — kurulum iptal edildi",
                                      "服务器上的版本没有开发者签名，已取消安装"));
            return c;
        }

        public static string Download(Card c, Action<int> pct)
        {
            // Each run gets its own folder, named with 8 hex digits of a new GUID. So the version
            // can go into the file name without clashing with earlier runs, and Form1 deletes the
            // whole folder afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "ObeliskSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "ObeliskSetup V." + c.Version + ".exe");
            // The URL carries no version, so which build arrived is settled only by SameFile's
            // length and hash check against the Card.
            using (WebResponse r = Req("/app/setup").GetResponse())
            using (Stream s = r.GetResponseStream())
            using (FileStream f = File.Create(file))
            {
                byte[] buf = new byte[81920];
                long got = 0; int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    got += n;
                    // Stops as soon as the running total passes the signed size, before the extra
                    // bytes are written. A shorter file is caught later, by SameFile's length
                    // check.
                    if (got > c.Size)
                        throw new Exception(Localize("файл больше ожидаемого",
                                              "the file is larger than expected",
                                              "die Datei ist größer als erwartet",
                                              "dosya beklenenden büyük",
                                              "文件比预期大"));
                    f.Write(buf, 0, n);
                    // got is a long, so got*100 cannot overflow. With Size 50,000,000 and
                    // 25,000,000 received, this reports 50; it runs on the downloading thread.
                    pct((int)(got * 100 / c.Size));
                }
            }
            return file;
        }

        public static bool SameFile(string file, Card c, FileStream locked)
        {
            if (locked.Length != c.Size) return false;
            locked.Position = 0;
            // BitConverter gives uppercase pairs like 'AB-CD'; removing the dashes and lowercasing
            // gives 'abcd', which matches the lowercased Sha256 from Latest.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(locked)).Replace("-", "").ToLowerInvariant() == c.Sha256;
        }

        [STAThread]
        private static void Main()
        {
            // Adds TLS 1.2 to the enabled protocols on .NET Framework 4.5, where it may be off by
            // default, so HTTPS to the update server can use it.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }
    }
}
