/*
 * Records browser install outcomes as pending JSON files in the per-user folder and tries to
 * deliver them as query-string GET requests. RecordAndSend writes one event file and then calls
 * TryPending at once. TryPending sends a limited batch of queued files and deletes each one the
 * server acknowledges. PcId supplies a persistent 32-hex id that every event carries. All failures
 * are swallowed, so telemetry cannot interrupt Run.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Net;
using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization;
namespace LanteDor.YandexWrapper {
    internal static class Telemetry {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// This is the same folder Run uses for its log file.
        /// </summary>
        private static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanteDor", "SoftBox"); } }
        /// <summary>
        /// Tries the machine-wide folder first and the per-user folder second. A valid existing id
        /// is reused; otherwise a new one is written with CreateNew, so an existing file is never
        /// overwritten. If both folders fail, the result is null.
        /// </summary>
        internal static string PcId() { foreach (string folder in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteDor"), Root }) { try { Directory.CreateDirectory(folder); string path = Path.Combine(folder, "yandex-pc.id"), value; if (File.Exists(path)) { value = File.ReadAllText(path).Trim(); if (ValidId(value)) return value; } value = Guid.NewGuid().ToString("N"); using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) using (StreamWriter writer = new StreamWriter(stream)) writer.Write(value); return value; } catch { } } return null; }
        /// <summary>
        /// Accepts exactly 32 lowercase hex digits, the form produced by Guid "N".
        /// </summary>
        private static bool ValidId(string value) { return Regex.IsMatch(value ?? "", "^[0-9a-f]{32}$"); }
        internal static void RecordAndSend(InstallResult result) {
            try {
                Directory.CreateDirectory(Root); string pc = PcId(); if (!ValidId(pc)) return;
                // Each event gets a fresh id, which also names its file, so events never overwrite
                // each other.
                Dictionary<string, string> fields = new Dictionary<string, string> { { "e", Guid.NewGuid().ToString("N") }, { "p", pc }, { "v", Program.Version }, { "s", "softbox" }, { "o", result.Outcome }, { "pre", result.Prior ? "1" : "0" }, { "post", result.Post ? "1" : "0" } };
                if (Regex.IsMatch(result.BrowserVersion ?? "", @"^[0-9]+(?:\.[0-9]+){1,3}$")) fields["bv"] = result.BrowserVersion;
                if (result.ExitCode.HasValue) fields["code"] = result.ExitCode.Value.ToString(CultureInfo.InvariantCulture);
                // The file is written to .tmp and then renamed. TryPending lists only
                // *.pending.json, so it never reads a half-written event.
                string path = Path.Combine(Root, fields["e"] + ".pending.json"); File.WriteAllText(path + ".tmp", Json.Serialize(fields)); File.Move(path + ".tmp", path); TryPending();
            } catch { }
        }
        internal static void TryPending() {
            try {
                // One call handles at most ten files and stops once eight seconds have passed.
                if (!Directory.Exists(Root)) return; int tried = 0; Stopwatch deadline = Stopwatch.StartNew();
                foreach (string path in Directory.EnumerateFiles(Root, "*.pending.json")) {
                    // tried also counts files that are skipped below as unreadable or invalid.
                    if (++tried > 10 || deadline.Elapsed.TotalSeconds >= 8) break;
                    Dictionary<string, string> fields;
                    try { fields = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)); } catch { continue; }
                    // Files that are unparsable or lack valid ids are skipped and left in place.
                    if (!fields.ContainsKey("e") || !ValidId(fields["e"]) || !fields.ContainsKey("p") || !ValidId(fields["p"])) continue;
                    // All fields become the query string, with each key and value escaped.
                    StringBuilder query = new StringBuilder(); foreach (KeyValuePair<string, string> item in fields) query.Append(query.Length == 0 ? "?" : "&").Append(Uri.EscapeDataString(item.Key)).Append("=").Append(Uri.EscapeDataString(item.Value));
                    bool ok = false;
                    // The second host is tried only when the first throws or does not acknowledge.
                    foreach (string host in new[] { "api.install-stats.example", "install-stats.example" }) try {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + host + "/lantedor/yandex-install" + query.ToString()); request.Timeout = request.ReadWriteTimeout = 3000; request.AllowAutoRedirect = false; request.UserAgent = "LanteDor-YandexWrapper/" + Program.Version;
                        // At most 4097 characters are read, and a body over 4096 moves on to the
                        // next host. A response counts as acknowledged only when the status is 200
                        // and its JSON has a boolean ok that is true.
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) { char[] body = new char[4097]; int count = 0, read; while (count < body.Length && (read = reader.Read(body, count, body.Length - count)) > 0) count += read; if (count > 4096) continue; Dictionary<string, object> payload = Json.Deserialize<Dictionary<string, object>>(new string(body, 0, count)); ok = response.StatusCode == HttpStatusCode.OK && payload.ContainsKey("ok") && payload["ok"] is bool && (bool)payload["ok"]; }
                        if (ok) break; } catch { }
                    // The first undelivered file ends this call, leaving it and later files for
                    // the next call; acknowledged files are deleted.
                    if (!ok) break; File.Delete(path);
                }
            } catch { }
        }
    }
}
