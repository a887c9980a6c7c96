/*
 * Shows a small progress window while a worker thread reads the remote version file, compares it
 * with the local version, and downloads and runs an installer when the remote one is newer.
 * Afterwards it starts the main executable. Main starts DoWork on a foreground thread once the
 * form is shown. DoWork reaches the form only through SetStatus, SetProgress and CloseForm, which
 * hand the work to the UI thread. Each way out of DoWork closes the form and calls LaunchMain, so
 * starting the main program is attempted whether the update check succeeds, finds nothing or
 * fails.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZxjsqUpdater
{
    internal static class Program
    {
        /// <summary>
        /// Paths resolve against the executable's base directory rather than the current working
        /// directory, so starting from a shortcut with another working folder still finds these
        /// files.
        /// </summary>
        static string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        static string LocalVerFile = Path.Combine(AppDir, "version.txt");
        static string MainExe = Path.Combine(AppDir, "zxjsq_app.exe");

        /// <summary>
        /// The `??` fallback applies only when the key is absent; a key present with an empty value
        /// yields an empty string, not the default.
        /// </summary>
        static string RemoteVerUrl = ConfigurationManager.AppSettings["RemoteVerUrl"] ?? "https://updates.example/version.txt";
        static string BaseSite = ConfigurationManager.AppSettings["BaseSite"] ?? "https://updates.example";

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // Adds TLS 1.0, 1.1 and 1.2 to the allowed protocols for later HTTPS calls; any
                // failure here is ignored and the runtime defaults stay in effect.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (UpdateForm form = new UpdateForm())
            {
                // The worker starts only after Shown, when the window handle exists; before that,
                // SetStatus and SetProgress would see IsHandleCreated false and drop the update.
                form.Shown += delegate
                {
                    Thread t = new Thread(() => DoWork(form));
                    // A foreground thread keeps the process alive after Application.Run returns on
                    // form close, so the installer wait and LaunchMain still finish.
                    t.IsBackground = false;
                    t.Start();
                };
                // Blocks until CloseForm closes the window from the worker.
                Application.Run(form);
            }
        }

        static void DoWork(UpdateForm form)
        {
            try
            {
                // Falls back to "0.0.0" when the file is missing or unreadable, so any positive
                // remote version counts as newer.
                string localVer = ReadLocalVersion();
                form.SetStatus("正在检查更新…");

                // ---- 只用官网地址 ----
                string remoteVer = null, remoteUrl = null;
                // This log sits next to the executable, whereas LaunchMain writes its own log to
                // the temp folder.
                string logPath = Path.Combine(AppDir, "updater_log.txt");
                try
                {
                    // Waits at most 15000 ms; a timeout or network error lands in the catch below
                    // and the current version starts.
                    string content = DownloadString(RemoteVerUrl, 15000);
                    ParseVersionFile(content, out remoteVer, out remoteUrl);
                    File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " 官网检查OK: remoteVer=" + (remoteVer ?? "null") + " url=" + (remoteUrl ?? "null") + "\r\n");
                }
                catch (Exception ex)
                {
                    File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " 官网检查异常: " + ex.GetType().Name + " | " + ex.Message + "\r\n");
                    CloseForm(form);
                    LaunchMain();
                    return;
                }

                // Missing parts count as zero, so remote "1.2" against local "1.2.0" compares
                // equal and no update runs.
                if (string.IsNullOrEmpty(remoteVer) || CompareVersion(remoteVer, localVer) <= 0)
                {
                    File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " 无新版(remoteVer=" + (remoteVer ?? "null") + " localVer=" + localVer + ") 直接启动主程序\r\n");
                    CloseForm(form);
                    LaunchMain();
                    return;
                }

                string downloadUrl = remoteUrl;
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    CloseForm(form); LaunchMain(); return;
                }
                if (!downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    string baseSite = BaseSite.TrimEnd('/');
                    downloadUrl = baseSite + "/" + downloadUrl.TrimStart('/');
                }

                // A fixed file name in the temp folder, overwritten on each download.
                string tempFile = Path.Combine(Path.GetTempPath(), "zxjsq_setup_update.exe");
                try
                {
                    form.SetStatus("发现新版本 " + remoteVer + "，正在下载更新…");
                    DownloadFile(downloadUrl, tempFile, form);
                }
                catch (Exception ex)
                {
                    CloseForm(form);
                    // The form is already closed, so this box blocks the worker until dismissed;
                    // the main program starts only afterwards.
                    MessageBox.Show("下载更新失败：" + ex.Message + "\n\n将启动当前版本。",
                        "纸箱计算器更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    LaunchMain();
                    return;
                }

                form.SetStatus("正在安装更新，请稍候…");
                try
                {
                    // Waiting for the installer to exit lets LaunchMain start the program after
                    // installation ends. A failure to start the installer is swallowed and the
                    // existing version starts.
                    Process p = Process.Start(tempFile, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-");
                    if (p != null) p.WaitForExit();
                }
                catch { }
                CloseForm(form);
                LaunchMain();
            }
            catch
            {
                CloseForm(form);
                LaunchMain();
            }
        }

        static void CloseForm(UpdateForm form)
        {
            // Invoke runs Close on the UI thread and waits for it. If the form is already closed
            // and its handle gone, the exception is swallowed, so repeated calls do no harm.
            try { form.Invoke(new Action(() => form.Close())); } catch { }
        }

        // ---------------- 版本 & 文件工具 ----------------

        static string ReadLocalVersion()
        {
            // Prefers a "version=" line; otherwise it uses the first non-empty line. A file
            // containing just "1.4.2" yields "1.4.2", and an empty file falls through to "0.0.0".
            try
            {
                if (File.Exists(LocalVerFile))
                {
                    string txt = File.ReadAllText(LocalVerFile).Trim();
                    foreach (string line in txt.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string ln = line.Trim();
                        if (ln.StartsWith("version=", StringComparison.OrdinalIgnoreCase))
                            return ln.Substring(8).Trim();
                    }
                    string[] parts = txt.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0) return parts[0].Trim();
                }
            }
            catch { }
            return "0.0.0";
        }

        /// <summary>
        /// Both outputs start as null and stay null if their key is missing. If a key appears
        /// twice, the later line wins. The numbers 8 and 4 are the lengths of "version=" and
        /// "url=".
        /// </summary>
        static void ParseVersionFile(string text, out string version, out string url)
        {
            version = null; url = null;
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string ln = line.Trim();
                if (ln.StartsWith("version=", StringComparison.OrdinalIgnoreCase))
                    version = ln.Substring(8).Trim();
                else if (ln.StartsWith("url=", StringComparison.OrdinalIgnoreCase))
                    url = ln.Substring(4).Trim();
            }
        }

        /// <summary>
        /// Blocks the calling thread for up to timeoutMs. On timeout, CancelAsync stops the
        /// request, and GetResult rethrows the resulting failure to DoWork instead of returning a
        /// value.
        /// </summary>
        static string DownloadString(string url, int timeoutMs)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add("User-Agent", "ZxjsqUpdater/1.0");
                // Uses the system proxy with the current user's default credentials.
                wc.Proxy = WebRequest.GetSystemWebProxy();
                wc.Proxy.Credentials = CredentialCache.DefaultCredentials;
                Task<string> task = wc.DownloadStringTaskAsync(url);
                if (Task.WaitAny(new Task[] { task }, timeoutMs) < 0) wc.CancelAsync();
                return task.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Blocks the worker until the whole file is written, with no timeout of its own. Progress
        /// events go to SetProgress, which passes them to the UI thread.
        /// </summary>
        static void DownloadFile(string url, string dest, UpdateForm form)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "ZxjsqUpdater/1.0");
                wc.Proxy = WebRequest.GetSystemWebProxy();
                wc.Proxy.Credentials = CredentialCache.DefaultCredentials;
                // TotalBytesToReceive is -1 when the server sends no length; FormatSize then shows
                // "0 MB" for the total.
                wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                {
                    form.SetProgress(e.ProgressPercentage, e.BytesReceived, e.TotalBytesToReceive);
                };
                wc.DownloadFileTaskAsync(url, dest).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Compares numeric parts split on '.', '-' and '_', padding the shorter version with zeros
        /// and treating non-numeric parts as 0. So "1.10" beats "1.9" (10 &gt; 9), and "1.2-beta"
        /// equals "1.2".
        /// </summary>
        static int CompareVersion(string a, string b)
        {
            string[] x = a.Split(new[] { '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            string[] y = b.Split(new[] { '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int xi = i < x.Length ? ParseInt(x[i]) : 0;
                int yi = i < y.Length ? ParseInt(y[i]) : 0;
                if (xi != yi) return xi.CompareTo(yi);
            }
            return 0;
        }

        static int ParseInt(string s) { int n; return int.TryParse(s, out n) ? n : 0; }

        /// <summary>
        /// Tries to start the main program through explorer.exe first and then directly with AppDir
        /// as working folder, logging each attempt to the temp folder. If the executable is
        /// missing, nothing starts and only the log line is written.
        /// </summary>
        static void LaunchMain()
        {
            string LOG = Path.Combine(Path.GetTempPath(), "zxjsq_updater.log");
            try
            {
                File.AppendAllText(LOG, DateTime.Now.ToString("HH:mm:ss") + " LaunchMain: exe=" + MainExe + " exists=" + File.Exists(MainExe) + "\r\n");
                if (File.Exists(MainExe))
                {
                    try
                    {
                        Process.Start("explorer.exe", "\"" + MainExe + "\"");
                        File.AppendAllText(LOG, DateTime.Now.ToString("HH:mm:ss") + " explorer.Start OK\r\n");
                        return;
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(LOG, DateTime.Now.ToString("HH:mm:ss") + " explorer ERROR: " + ex.GetType().Name + " | " + ex.Message + "\r\n");
                    }
                    // 备用：直接启动
                    try
                    {
                        // Reached only when the explorer start threw; a successful explorer start
                        // has already returned.
                        Process.Start(new ProcessStartInfo(MainExe) { WorkingDirectory = AppDir });
                        File.AppendAllText(LOG, DateTime.Now.ToString("HH:mm:ss") + " direct.Start OK\r\n");
                        return;
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(LOG, DateTime.Now.ToString("HH:mm:ss") + " direct ERROR: " + ex.GetType().Name + " | " + ex.Message + "\r\n");
                    }
                }
            }
            catch (Exception ex)
            {
                // Even the log write is guarded here, so LaunchMain never throws to DoWork.
                try { File.AppendAllText(LOG, DateTime.Now.ToString("HH:mm:ss") + " OUTER ERROR: " + ex.GetType().Name + " | " + ex.Message + "\r\n"); } catch {}
            }
        }
    }

    /// <summary>
    /// Fixed-size window holding a status line, a 0–100 progress bar and a grey detail line,
    /// updated from the worker thread.
    /// </summary>
    internal class UpdateForm : Form
    {
        Label status, detail;
        ProgressBar bar;

        public UpdateForm()
        {
            Text = "纸箱计算器 - 更新检查";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 128);
            Font = new Font("微软雅黑", 9f);

            status = new Label { Text = "", AutoSize = false,
                Location = new Point(16, 14), Size = new Size(348, 24) };
            bar = new ProgressBar { Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous,
                Location = new Point(16, 46), Size = new Size(348, 20) };
            detail = new Label { Text = "", AutoSize = false,
                Location = new Point(16, 74), Size = new Size(348, 20), ForeColor = Color.Gray };

            Controls.Add(status); Controls.Add(bar); Controls.Add(detail);
        }

        public void SetStatus(string text)
        {
            // Calls from other threads are queued with BeginInvoke without waiting. When the
            // handle does not exist yet, the text is dropped.
            if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(new Action<string>(SetStatus), text); return; }
            status.Text = text;
        }

        public void SetProgress(int percent, long received, long total)
        {
            if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(new Action<int, long, long>(SetProgress), percent, received, total); return; }
            // Clamping keeps bar.Value within Minimum..Maximum, which a ProgressBar requires.
            bar.Value = Math.Max(0, Math.Min(100, percent));
            detail.Text = "已下载 " + FormatSize(received) + " / " + FormatSize(total);
        }

        static string FormatSize(long bytes)
        {
            // Zero or negative sizes, including an unknown total of -1, show as "0 MB". For
            // example, 1572864 bytes is 1.5 MB.
            if (bytes <= 0) return "0 MB";
            double mb = bytes / 1024.0 / 1024.0;
            return mb.ToString("0.0") + " MB";
        }
    }
}
