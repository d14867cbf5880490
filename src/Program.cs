/*
 * Runs a WinForms installer: the user picks packages from the embedded packages.json list, and
 * they are installed one after another on a worker thread. Main builds the window and wires the
 * checkbox and button handlers. The click handler hands the checked packages to Run, with a
 * Progress object that carries log lines back to the UI thread. For each package, Run reuses a
 * bundled Packages copy when its size and SHA-256 match, and otherwise fetches the file through
 * Download. It then starts the installer and judges the result. For the browser package, Run also
 * verifies the signature, skips the install when the browser is already present, confirms it
 * afterward and reports the outcome through Telemetry.
 */
using System; using System.Diagnostics; using System.Drawing; using System.IO;
using System.Linq; using System.Net; using System.Security.Cryptography;
using System.Threading; using System.Threading.Tasks;
using System.Windows.Forms; using System.Web.Script.Serialization;

namespace LanteDor.YandexWrapper {
    /// <summary>
    /// Carries one browser install outcome to Telemetry. Prior and Post say whether the browser was
    /// found before and after. ExitCode stays null when no installer exit code was obtained.
    /// </summary>
    internal sealed class InstallResult {
        public string Outcome; public string BrowserVersion; public int? ExitCode; public bool Prior; public bool Post;
    }
    internal static class Program {
        internal const string Version = "0.3.2";
        /// <summary>
        /// The lowercase property names match the keys of the embedded JSON. size is a decimal
        /// string read with long.Parse, so a missing or non-numeric value throws where it is used.
        /// </summary>
        public sealed class Package {
            public string name { get; set; } public string file { get; set; } public string args { get; set; } public string sha256 { get; set; } public string size { get; set; } public string mirror_url { get; set; }
        }
        /// <summary>
        /// With false, a mismatched or absent bundled file is fetched from its mirror_url instead
        /// of being reported as an error.
        /// </summary>
        private static readonly bool Offline = false;
        [STAThread]
        private static void Main() {
            if (!Environment.Is64BitOperatingSystem) { MessageBox.Show("SoftBox требует Windows x64."); return; }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            Package[] packages;
            using (StreamReader reader = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("packages.json"))) packages = new JavaScriptSerializer().Deserialize<Package[]>(reader.ReadToEnd());
            Form window = new Form { Text = Offline ? "SoftBox · офлайн" : "SoftBox · онлайн", Font = new Font("Segoe UI", 11), ClientSize = new Size(510, 480), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen, BackColor = Color.FromArgb(17, 25, 39), ForeColor = Color.WhiteSmoke };
            window.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Label title = new Label { Text = "SoftBox", Font = new Font("Segoe UI Semibold", 26), Left = 24, Top = 18, Width = 460, Height = 49 };
            CheckedListBox choices = new CheckedListBox { Left = 24, Top = 78, Width = 462, Height = 144, CheckOnClick = true, BackColor = Color.FromArgb(29, 40, 57), ForeColor = Color.WhiteSmoke, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, ItemHeight = 24 };
            // The browser entry gets a suffix and starts checked, as does the entry with the
            // second compared name; all other entries start unchecked.
            foreach (Package package in packages) choices.Items.Add(package.file == "Yandex.exe" ? package.name + " · поддерживает проект" : package.name, package.file == "Yandex.exe" || package.name == "7-Zip");
            TextBox log = new TextBox { Multiline = true, ReadOnly = true, Left = 24, Top = 237, Width = 462, Height = 153, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(29, 40, 57), ForeColor = Color.WhiteSmoke };
            Button start = new Button { Text = "Установить", Left = 24, Top = 413, Width = 462, Height = 43, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(237, 145, 73), ForeColor = Color.FromArgb(17, 25, 39) };
            bool running = false;
            window.Controls.AddRange(new Control[] { title, choices, log, start });
            // Closing is refused while an install is running, because Run is still using its temp
            // folder and log.
            window.FormClosing += delegate(object o, FormClosingEventArgs e) { e.Cancel = running; };
            // ItemCheck fires before CheckedItems changes, so the handler corrects the count by
            // hand. Example: two items are checked and one is being unchecked, so the count goes 2
            // → 1 and the button stays enabled. The browser entry's new value is forced back to
            // Checked, so it cannot be unchecked.
            choices.ItemCheck += delegate(object o, ItemCheckEventArgs e) {
                if (packages[e.Index].file == "Yandex.exe") e.NewValue = CheckState.Checked;
                int count = choices.CheckedItems.Count;
                if (e.CurrentValue == CheckState.Checked) count--;
                if (e.NewValue == CheckState.Checked) count++;
                start.Enabled = !running && count > 0;
            };
            start.Click += async delegate(object o, EventArgs e) {
                // This guard stops a second click from starting a parallel run. Handlers run on
                // the UI thread, so the flag needs no lock.
                if (running) return;
                Package[] selected = choices.CheckedIndices.Cast<int>().Select(i => packages[i]).ToArray();
                if (selected.Length == 0) return;
                running = true; start.Enabled = false; choices.Enabled = false; log.Clear();
                // The Progress is created on the UI thread, so its callback appends to the text
                // box there even when Report is called from Run's worker thread.
                IProgress<string> updates = new Progress<string>(line => log.AppendText(line + Environment.NewLine));
                try { await Task.Run(() => Run(selected, updates)); } catch (Exception ex) { log.AppendText(ex.Message + Environment.NewLine); }
                finally { running = false; choices.Enabled = true; start.Enabled = choices.CheckedItems.Count > 0; }
            };
            Application.Run(window);
        }
        /// <summary>
        /// Installs the packages in the given order inside one throwaway temp folder. A failure in
        /// one package is counted and logged, and the loop moves on to the next package.
        /// </summary>
        private static void Run(Package[] packages, IProgress<string> log) {
            string logFile = null;
            // Each message goes to the UI and, when a log file exists, is appended with a time
            // stamp. Write errors are ignored so that logging never stops an install.
            Action<string> status = delegate(string message) {
                log.Report(message);
                if (logFile == null) return;
                try { File.AppendAllText(logFile, DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            };
            // A new GUID-named folder per run keeps File.Copy below from colliding with leftovers
            // from an earlier run; the folder is deleted in the outer finally.
            string temp = Path.Combine(Path.GetTempPath(), "SoftBox-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
            try {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanteDor", "SoftBox");
                // The log is overwritten on every run. If the folder or file cannot be written,
                // logFile is reset to null and messages go only to the UI.
                Directory.CreateDirectory(folder); logFile = Path.Combine(folder, "last-install.log");
                File.WriteAllText(logFile, "SoftBox " + Version + (Offline ? " offline" : " online") + Environment.NewLine);
                log.Report("Журнал: " + logFile);
            } catch (IOException) { logFile = null; } catch (UnauthorizedAccessException) { logFile = null; }
            try {
                int failures = 0;
                foreach (Package package in packages) {
                    // The browser flag also drives the finally block. That block reports
                    // already_present when the browser was found both before and after, and
                    // new_install only when an installer was started and the browser appears
                    // afterward. Every other case is reported as failure, including one where the
                    // browser is found afterward but no installer ran.
                    bool browser = package.file == "Yandex.exe";
                    string prior = browser ? BrowserPresence.Find() : null;
                    int? exit = null; bool ran = false;
                    try {
                        // Because continue is inside the try, the finally block still runs, so a
                        // skipped browser is still reported.
                        if (prior != null) { status(package.name + ": уже установлен"); continue; }
                        status(package.name + ": подготовка");
                        string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages", package.file);
                        string installer = Path.Combine(temp, package.file);
                        // The bundled copy is verified after copying it into temp. On a mismatch
                        // the copy is deleted, so the download branch below runs.
                        if (File.Exists(local)) { File.Copy(local, installer); if (!Matches(package, installer)) {
                            if (Offline) throw new IOException("Повреждён файл Packages/" + package.file + ". Распакуйте комплект повторно.");
                            File.Delete(installer); status(package.name + ": локальный файл устарел, загружаем проверенную копию."); } }
                        if (!File.Exists(installer)) {
                            if (Offline) throw new FileNotFoundException("Распакуйте весь ZIP, включая Packages/" + package.file + ".");
                            Download(package, installer, status);
                        }
                        // Every browser installer, bundled or downloaded, is signature-checked
                        // before it starts; a rejection throws and counts as a failure.
                        if (browser) Signature.Verify(installer);
                        status(package.name + ": запуск установщика");
                        bool msi = package.file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
                        // An .msi is run as msiexec /i "path" followed by the package args.
                        // Example: args /qn gives /i "C:\...\x.msi" /qn. Any other file is started
                        // directly with its args.
                        using (Process process = Process.Start(new ProcessStartInfo { FileName = msi ? Path.Combine(Environment.SystemDirectory, "msiexec.exe") : installer, Arguments = (msi ? "/i \"" + installer + "\" " : "") + package.args, UseShellExecute = true, WorkingDirectory = temp })) {
                            if (process == null) throw new IOException("Установщик не запустился.");
                            ran = true;
                            // The wait is 600000 ms, which is ten minutes. After a timeout the
                            // process is left running, and the package counts as failed.
                            if (!process.WaitForExit(600000)) throw new TimeoutException("Установщик не завершился за 10 минут.");
                            exit = process.ExitCode;
                        }
                        if (browser) {
                            // For the browser the exit code is ignored. Run instead polls Find up
                            // to 30 times, one second apart, and then checks one last time.
                            for (int attempt = 0; attempt < 30 && BrowserPresence.Find() == null; attempt++) Thread.Sleep(1000);
                            if (BrowserPresence.Find() == null) throw new IOException("Браузер после установки не найден.");
                        } else if (exit != 0 && exit != 3010 && exit != 1641) throw new IOException("Код установщика: " + exit);
                        status(package.name + (exit == 3010 || exit == 1641 ? ": требуется перезапуск" : ": установлен"));
                    } catch (Exception exception) { failures++; status(package.name + ": " + exception.Message); }
                    finally { if (browser) { string after = BrowserPresence.Find(); bool fresh = ran && prior == null && after != null; string outcome = prior != null && after != null ? "already_present" : (fresh ? "new_install" : "failure"); Telemetry.RecordAndSend(new InstallResult { Prior = prior != null, Post = after != null, Outcome = outcome, BrowserVersion = after == null ? null : BrowserPresence.Version(after), ExitCode = exit }); } }
                }
                // failures counts every package that threw, so one summary line closes the log.
                status(failures == 0 ? "Установка завершена." : "Завершено с ошибками: " + failures);
            } finally { try { Directory.Delete(temp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        /// <summary>
        /// The size is compared first, and because of &amp;&amp; the hash is computed only when the
        /// sizes match. The SHA-256 is rendered as hex without dashes and compared to sha256
        /// ignoring case.
        /// </summary>
        private static bool Matches(Package package, string path) { using (FileStream stream = File.OpenRead(path)) using (SHA256 hasher = SHA256.Create()) return stream.Length == long.Parse(package.size) && BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "").Equals(package.sha256, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Makes up to three attempts. The first uses mirror_url and the later ones use the
        /// fallback. A partial file left by an earlier attempt is resumed.
        /// </summary>
        private static void Download(Package package, string path, Action<string> note) {
            Uri primary = new Uri(package.mirror_url); Uri fallback = primary.Host.StartsWith("api.", StringComparison.OrdinalIgnoreCase) ? new UriBuilder(primary) { Host = primary.Host.Substring(4) }.Uri : primary; long size = long.Parse(package.size);
            for (int attempt = 0; attempt < 3; attempt++) {
                Uri uri = attempt == 0 ? primary : fallback; long have = File.Exists(path) ? new FileInfo(path).Length : 0L;
                note(package.name + ": " + (have == 0 ? "загрузка" : "докачка с " + (have / 1048576) + " МиБ") + " · " + uri.Host);
                try {
                    // The Range header is sent only when partial bytes exist. Redirects are
                    // disabled, so a 3xx answer fails the status checks below.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri); request.Timeout = 15000; request.ReadWriteTimeout = 30000; request.AllowAutoRedirect = false; if (have > 0) request.AddRange(have);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        bool resume = response.StatusCode == HttpStatusCode.PartialContent && have > 0;
                        // Resumption needs an exact Content-Range. Example: with have 1000 and
                        // size 5000, the header must be "bytes 1000-4999/5000". A 200 answer to a
                        // range request restarts the file through FileMode.Create.
                        if (resume && response.Headers["Content-Range"] != "bytes " + have + "-" + (size - 1) + "/" + size) throw new IOException("Сервер вернул другой диапазон файла.");
                        if (!resume && response.StatusCode != HttpStatusCode.OK) throw new IOException("Ответ сервера: " + (int)response.StatusCode);
                        using (Stream input = response.GetResponseStream()) using (FileStream output = File.Open(path, resume ? FileMode.Append : FileMode.Create)) {
                            byte[] buffer = new byte[65536]; Stopwatch guard = Stopwatch.StartNew(); int count;
                            // Writing stops before the file would exceed the declared size, and
                            // each attempt has a 15-minute wall-clock limit.
                            while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + count > size || guard.Elapsed.TotalMinutes > 15) throw new IOException("Превышен размер или время скачивания."); output.Write(buffer, 0, count); }
                        }
                    }
                    // A short file raises this error, but it stays on disk, so the next attempt
                    // resumes from its length.
                    if (new FileInfo(path).Length < size) throw new IOException("Скачивание прервано.");
                    if (Matches(package, path)) return;
                    File.Delete(path); throw new IOException("SHA-256 скачанного файла не совпадает.");
                } catch (Exception exception) when (exception is IOException || exception is WebException) {
                    // Only files at or above the full size are deleted here; shorter ones are kept
                    // for resuming.
                    if (File.Exists(path) && new FileInfo(path).Length >= size) File.Delete(path);
                    // On the third failure the exception propagates to Run, which records the
                    // package as failed.
                    if (attempt == 2) throw; note(package.name + ": " + exception.Message + " Повтор загрузки.");
                }
            }
        }
    }
}
