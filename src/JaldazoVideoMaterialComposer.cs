/*
 * Gates program start-up in two ways: a self-update check and a license check. The update check
 * reads a JSON manifest from a server. If the user agrees, it downloads a zip, writes a PowerShell
 * script and a batch file that copy the package over the program folder and relaunch it, then
 * exits. The license check first accepts a local license file that carries a SHA-256 hash and is
 * bound to a machine code. Otherwise it reopens a serial-number dialog and posts each entry to an
 * activation endpoint until one succeeds or the user quits. Both checks let a text file beside the
 * executable replace the default URL, and both read JSON with regular expressions instead of a
 * parser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Specialized;

namespace VideoTemplateComposer
{
    internal class ProcessResult
    {
        public string StdOut { get; set; }
        public string StdErr { get; set; }
    }

    internal class VideoInfo
    {
        public double Duration { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool HasAudio { get; set; }
    }

    internal class Band
    {
        public int Y { get; set; }
        public int H { get; set; }
    }

    internal class DouyinMeta
    {
        public string AwemeId { get; set; }
        public string VideoId { get; set; }
    }

    internal static class UpdateManager
    {
        /// <summary>
        /// Returns true only after StartUpdate has launched the updater and called
        /// Application.Exit. A manifest that fails to load, a blank version or package URL, a
        /// version that is not newer, or any answer other than Yes all return false, so start-up
        /// continues.
        /// </summary>
        public static bool CheckAndPrompt(string defaultUrl, string currentVersion)
        {
            UpdateManifest manifest;
            try
            {
                // GetUpdateUrl, the download and the parsing all run inside this try, so an
                // unreachable server or an unreadable override file quietly skips the update.
                manifest = LoadManifest(GetUpdateUrl(defaultUrl));
            }
            catch
            {
                return false;
            }

            // JsonString falls back to an empty string for a missing key, so these checks reject
            // absent fields as well as blank ones.
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.PackageUrl)) return false;
            if (!IsNewerVersion(manifest.Version, currentVersion)) return false;

            string text = "发现新版本：" + manifest.Version + "\r\n当前版本：" + currentVersion;
            if (!string.IsNullOrWhiteSpace(manifest.Notes)) text += "\r\n\r\n更新说明：\r\n" + manifest.Notes;
            text += "\r\n\r\n是否现在更新？选择“否”可继续使用当前版本。";
            DialogResult result = MessageBox.Show(text, "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            // Closing the box counts as No.
            if (result != DialogResult.Yes) return false;

            try
            {
                StartUpdate(manifest.PackageUrl);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("更新失败，请稍后重试或手动下载新版。\r\n\r\n" + ex.Message, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// An update_url.txt in the executable's folder replaces defaultUrl when its trimmed text
        /// is not blank. Otherwise defaultUrl is used.
        /// </summary>
        private static string GetUpdateUrl(string defaultUrl)
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_url.txt");
            if (File.Exists(configPath))
            {
                string value = File.ReadAllText(configPath, Encoding.UTF8).Trim();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return defaultUrl;
        }

        private static UpdateManifest LoadManifest(string url)
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this assignment also
            // applies to every later WebClient request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                string json = client.DownloadString(AddNoCache(url));
                return new UpdateManifest
                {
                    Version = JsonString(json, "version", ""),
                    PackageUrl = JsonString(json, "package_url", ""),
                    Notes = JsonString(json, "notes", "")
                };
            }
        }

        /// <summary>
        /// Appends a _t parameter holding the local time to the second, joined with &amp; when the
        /// URL already has a query. For example "a?x=1" becomes "a?x=1&amp;_t=" followed by 14
        /// digits.
        /// </summary>
        private static string AddNoCache(string url)
        {
            string separator = url.IndexOf('?') >= 0 ? "&" : "?";
            return url + separator + "_t=" + DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Compares with System.Version when both strings parse, so "1.10" is newer than "1.9".
        /// Otherwise it falls back to an ordinal string comparison, where "1.10" sorts before "1.9"
        /// because '1' is less than '9'. A single-part string such as "2" does not parse as a
        /// Version and takes the fallback.
        /// </summary>
        private static bool IsNewerVersion(string remote, string current)
        {
            Version remoteVersion;
            Version currentVersion;
            if (Version.TryParse(remote, out remoteVersion) && Version.TryParse(current, out currentVersion))
            {
                return remoteVersion > currentVersion;
            }
            return string.Compare(remote, current, StringComparison.OrdinalIgnoreCase) > 0;
        }

        /// <summary>
        /// The order matters: clear the temp folder, download, write both scripts, start the batch
        /// file, then exit. Any exception before Process.Start reaches the catch in CheckAndPrompt
        /// while the program is still running.
        /// </summary>
        private static void StartUpdate(string packageUrl)
        {
            // BaseDirectory usually ends with a separator. Trimming it gives the plain folder path
            // that becomes $app in the script.
            string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string exePath = Application.ExecutablePath;
            string exeName = Path.GetFileName(exePath);
            string tempRoot = Path.Combine(Path.GetTempPath(), "JaldazoVideoMaterialComposerUpdate");
            // Removing a folder left from an earlier run means the zip, scripts and extract folder
            // are always freshly written. A locked file here throws and is reported as a failed
            // update.
            if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
            Directory.CreateDirectory(tempRoot);

            string zipPath = Path.Combine(tempRoot, "update.zip");
            using (WebClient client = new WebClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                client.DownloadFile(AddNoCache(packageUrl), zipPath);
            }

            string psPath = Path.Combine(tempRoot, "update.ps1");
            string batPath = Path.Combine(tempRoot, "update.bat");
            // The script is written as UTF-8 without a byte order mark, and the batch file in the
            // system default ANSI code page.
            File.WriteAllText(psPath, BuildPowerShellUpdater(zipPath, appDir, exeName), new UTF8Encoding(false));
            File.WriteAllText(batPath, BuildBatchLauncher(psPath), Encoding.Default);

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = batPath;
            info.WorkingDirectory = tempRoot;
            info.UseShellExecute = true;
            info.WindowStyle = ProcessWindowStyle.Normal;
            // UseShellExecute lets the .bat be started directly. The process is not awaited, and
            // Application.Exit follows at once.
            Process.Start(info);
            Application.Exit();
        }

        /// <summary>
        /// The script stops on the first error and waits two seconds, giving this process time to
        /// close before its files are overwritten. It then recreates the extract folder and expands
        /// the zip. It copies from a VideoMaterialComposer subfolder when the archive has one and
        /// from the archive root otherwise. Each top-level item is copied recursively with -Force
        /// over the program folder, and files not in the package stay in place. Finally it starts
        /// the executable again.
        /// </summary>
        private static string BuildPowerShellUpdater(string zipPath, string appDir, string exeName)
        {
            return "$ErrorActionPreference = 'Stop'\r\n" +
                "Start-Sleep -Seconds 2\r\n" +
                "$zip = " + PsQuote(zipPath) + "\r\n" +
                "$app = " + PsQuote(appDir) + "\r\n" +
                "$exe = " + PsQuote(exeName) + "\r\n" +
                "$extract = Join-Path (Split-Path $zip -Parent) 'extract'\r\n" +
                "if (Test-Path $extract) { Remove-Item -LiteralPath $extract -Recurse -Force }\r\n" +
                "New-Item -ItemType Directory -Path $extract | Out-Null\r\n" +
                "Expand-Archive -LiteralPath $zip -DestinationPath $extract -Force\r\n" +
                "$source = Join-Path $extract 'VideoMaterialComposer'\r\n" +
                "if (!(Test-Path $source)) { $source = $extract }\r\n" +
                "Get-ChildItem -LiteralPath $source -Force | ForEach-Object { Copy-Item -LiteralPath $_.FullName -Destination $app -Recurse -Force }\r\n" +
                "Start-Process -FilePath (Join-Path $app $exe) -WorkingDirectory $app\r\n";
        }

        /// <summary>
        /// Runs the script with no profile and with the execution policy bypassed, doubling any
        /// quote in the path. A nonzero errorlevel triggers pause, which keeps the console open so
        /// a failure stays visible.
        /// </summary>
        private static string BuildBatchLauncher(string psPath)
        {
            return "@echo off\r\npowershell -NoProfile -ExecutionPolicy Bypass -File \"" + psPath.Replace("\"", "\"\"") + "\"\r\nif errorlevel 1 pause\r\n";
        }

        /// <summary>
        /// Single-quoted PowerShell strings expand neither $ nor backticks, so only embedded quotes
        /// need doubling. For example C:\it's becomes 'C:\it''s'.
        /// </summary>
        private static string PsQuote(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        private static string JsonString(string json, string key, string fallback)
        {
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
            if (!m.Success) return fallback;
            return Regex.Unescape(m.Groups[1].Value);
        }

        private class UpdateManifest
        {
            public string Version { get; set; }
            public string PackageUrl { get; set; }
            public string Notes { get; set; }
        }
    }

    internal static class LicenseManager
    {
        /// <summary>
        /// Stored in the per-user roaming application-data folder, so each Windows account has its
        /// own license file.
        /// </summary>
        private static readonly string LicenseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JaldazoVideoMaterialComposer");
        private static readonly string LicenseFile = Path.Combine(LicenseDir, "license.dat");

        /// <summary>
        /// Returns true at once for a verified local license that has not expired and whose machine
        /// code matches this computer. Any other case opens the dialog. Each OK attempts
        /// activation, shows any error and reopens the same form, which keeps the typed text.
        /// Cancel or closing the dialog returns false. A machine-code mismatch goes to the dialog
        /// with no message.
        /// </summary>
        public static bool EnsureActivated(string defaultUrl)
        {
            LocalLicense local = ReadLocalLicense();
            // GetMachineCode is recomputed here, so a license copied from another machine or user
            // account fails this test.
            if (local != null && local.ExpiresAt > DateTime.Now && string.Equals(local.MachineCode, GetMachineCode(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (local != null && local.ExpiresAt <= DateTime.Now)
            {
                MessageBox.Show("软件授权已到期，请联系续费并输入新的序列号。", "授权到期", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            using (ActivationForm form = new ActivationForm())
            {
                while (form.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // Trimming and upper-casing make the serial that is sent and stored the
                        // same regardless of how it was typed.
                        string serial = form.SerialNumber.Trim().ToUpperInvariant();
                        ActivationResult result = Activate(serial, GetActivationUrl(defaultUrl), GetMachineCode());
                        // Saves the server's expiry time, so later starts need no network until
                        // that time has passed.
                        SaveLocalLicense(new LocalLicense
                        {
                            Serial = serial,
                            MachineCode = GetMachineCode(),
                            ExpiresAt = result.ExpiresAt
                        });
                        MessageBox.Show("激活成功，到期时间：" + result.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss"), "激活成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "激活失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            return false;
        }

        private static string GetActivationUrl(string defaultUrl)
        {
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "activation_url.txt");
            if (File.Exists(configPath))
            {
                string url = File.ReadAllText(configPath, Encoding.UTF8).Trim();
                if (!string.IsNullOrWhiteSpace(url)) return url;
            }
            return defaultUrl;
        }

        /// <summary>
        /// A blank serial throws before any request is made. Otherwise serial and machine are
        /// posted as form fields. Each failure becomes an exception whose message EnsureActivated
        /// shows.
        /// </summary>
        private static ActivationResult Activate(string serial, string url, string machine)
        {
            if (string.IsNullOrWhiteSpace(serial)) throw new Exception("请输入序列号");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                NameValueCollection values = new NameValueCollection();
                values.Add("serial", serial);
                values.Add("machine", machine);
                byte[] response = client.UploadValues(url, "POST", values);
                string json = Encoding.UTF8.GetString(response);
                // A reply with no "ok" key is treated as the wrong endpoint or server setup rather
                // than a refused serial, and gets its own message.
                if (!Regex.IsMatch(json, "\"ok\"\\s*:", RegexOptions.IgnoreCase))
                {
                    throw new Exception("激活接口返回异常，请确认服务器已上传新版 index.php，并且 activation_url.txt 指向正确的激活接口");
                }
                // When ok is not true, the server's message is shown, or a default text if the
                // reply has none.
                if (!JsonBool(json, "ok")) throw new Exception(JsonString(json, "message", "序列号验证失败"));
                string expires = JsonString(json, "expires_at", "");
                DateTime dt;
                // DateTime.TryParse uses the current culture, and the result is compared against
                // local time later.
                if (!DateTime.TryParse(expires, out dt)) throw new Exception("服务器没有返回有效到期时间");
                return new ActivationResult { ExpiresAt = dt };
            }
        }

        /// <summary>
        /// True only when the key is followed by the literal true, in any letter case. For example
        /// "ok": 1 or "ok": "true" both give false.
        /// </summary>
        private static bool JsonBool(string json, string key)
        {
            return Regex.IsMatch(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*true", RegexOptions.IgnoreCase);
        }

        private static string JsonString(string json, string key, string fallback)
        {
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
            if (!m.Success) return fallback;
            return Regex.Unescape(m.Groups[1].Value);
        }

        /// <summary>
        /// The file has four lines: a name, "v1", a hex hash, and a base64 payload of
        /// serial|machine|expiry. A missing file, fewer than four lines, bad base64, fewer than
        /// three fields, a hash mismatch or an unparsable date all return null, as does any
        /// exception. The first two lines are not checked.
        /// </summary>
        private static LocalLicense ReadLocalLicense()
        {
            try
            {
                if (!File.Exists(LicenseFile)) return null;
                string[] lines = File.ReadAllLines(LicenseFile, Encoding.UTF8);
                if (lines.Length < 4) return null;
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(lines[3]));
                string[] parts = payload.Split('|');
                if (parts.Length < 3) return null;
                // The hash is recomputed over the decoded fields. Any change to the payload
                // without a matching hash makes the license read as absent.
                string expected = Sign(parts[0] + "|" + parts[1] + "|" + parts[2]);
                if (!string.Equals(expected, lines[2], StringComparison.OrdinalIgnoreCase)) return null;
                DateTime expires;
                if (!DateTime.TryParse(parts[2], out expires)) return null;
                return new LocalLicense { Serial = parts[0], MachineCode = parts[1], ExpiresAt = expires };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites any existing license file. The payload
        /// layout must match what ReadLocalLicense splits on.
        /// </summary>
        private static void SaveLocalLicense(LocalLicense license)
        {
            Directory.CreateDirectory(LicenseDir);
            string payload = license.Serial + "|" + license.MachineCode + "|" + license.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss");
            string sign = Sign(payload);
            File.WriteAllLines(LicenseFile, new string[] {
                "JaldazoVideoMaterialComposer",
                "v1",
                sign,
                Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))
            }, Encoding.UTF8);
        }

        /// <summary>
        /// Hashes the UTF-8 text with a fixed suffix appended. BitConverter yields dash-separated
        /// uppercase pairs, so removing the dashes leaves 64 hex characters.
        /// </summary>
        private static string Sign(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value + "|XC-LOCAL-LICENSE"));
                return BitConverter.ToString(bytes).Replace("-", "");
            }
        }

        /// <summary>
        /// Joins machine name, user name and Windows folder with |, hashes them with SHA-256 and
        /// keeps the first 32 of the 64 hex characters. Renaming the computer or changing account
        /// changes the code and forces reactivation.
        /// </summary>
        private static string GetMachineCode()
        {
            string raw = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            using (SHA256 sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "");
                return hash.Substring(0, 32);
            }
        }

        private class LocalLicense
        {
            public string Serial { get; set; }
            public string MachineCode { get; set; }
            public DateTime ExpiresAt { get; set; }
        }

        private class ActivationResult
        {
            public DateTime ExpiresAt { get; set; }
        }
    }

    /// <summary>
    /// Buttons carry DialogResult values and are set as AcceptButton and CancelButton, so Enter
    /// activates and Esc exits. ShowDialog returns without any click handlers.
    /// </summary>
    internal class ActivationForm : Form
    {
        private readonly TextBox serialText;

        public string SerialNumber
        {
            // Returns the raw text. Trimming and upper-casing are left to the caller.
            get { return serialText.Text; }
        }

        public ActivationForm()
        {
            this.Text = "软件激活";
            this.Size = new Size(560, 230);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei UI", 9f);

            this.Controls.Add(new Label { Text = "请输入序列号后激活软件", Location = new Point(24, 22), Size = new Size(390, 24), Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold) });
            this.Controls.Add(new Label { Text = "序列号", Location = new Point(28, 64), Size = new Size(120, 22) });
            serialText = new TextBox { Location = new Point(28, 90), Size = new Size(490, 28) };
            this.Controls.Add(serialText);

            Button ok = new Button { Text = "激活", Location = new Point(342, 140), Size = new Size(80, 32), DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "退出", Location = new Point(438, 140), Size = new Size(80, 32), DialogResult = DialogResult.Cancel };
            this.Controls.Add(ok);
            this.Controls.Add(cancel);
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }
    }
}
