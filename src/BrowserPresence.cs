using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace LanteDor.YandexWrapper {
    /// <summary>
    /// Finds an installed browser by collecting candidate paths from fixed folders and the
    /// registry, then returning the first one Usable accepts.
    /// </summary>
    internal static class BrowserPresence {
        /// <summary>
        /// Returns null instead of throwing when the file is missing or unreadable; that null
        /// reaches telemetry as an absent version.
        /// </summary>
        internal static string Version(string file) { try { return FileVersionInfo.GetVersionInfo(file).FileVersion; } catch { return null; } }
        internal static string Find() {
            List<string> c = new List<string>();
            foreach (string h in new string[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetEnvironmentVariable("ProgramW6432") })
                if (!string.IsNullOrEmpty(h)) c.Add(Path.Combine(h, "Yandex", "YandexBrowser", "Application", "browser.exe"));
            // Both hives and both registry views are searched because a setup may register under
            // any of them; a hive or view that fails to open is skipped by the empty catch.
            foreach (RegistryHive r in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView v in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                try {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(r, v)) {
                        foreach (string e in new string[] { "browser.exe", "yandex.exe" })
                            using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + e)) {
                                string p = k?.GetValue(null) as string;
                                if (!string.IsNullOrWhiteSpace(p)) c.Add(p);
                            }
                        using (RegistryKey u = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        if (u != null) foreach (string n in u.GetSubKeyNames())
                            using (RegistryKey m = u.OpenSubKey(n)) {
                                // Uninstall entries match on display name in either the Latin or
                                // the Cyrillic spelling; InstallLocation may be quoted or contain
                                // environment variables.
                                string d = m?.GetValue("DisplayName") as string ?? "";
                                if (d.IndexOf("yandex", StringComparison.OrdinalIgnoreCase) < 0 && d.IndexOf("яндекс", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                string l = m.GetValue("InstallLocation") as string; if (string.IsNullOrWhiteSpace(l)) continue;
                                l = Environment.ExpandEnvironmentVariables(l.Trim().Trim('"')); c.Add(Path.Combine(l, "browser.exe")); c.Add(Path.Combine(l, "Application", "browser.exe"));
                            }
                    }
                } catch { }
            // Candidates keep insertion order, so the fixed folders win over registry hits. The
            // returned path is normalised the same way Usable normalises it.
            foreach (string path in c) if (Usable(path)) return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
            return null;
        }
        internal static bool Usable(string file) {
            try {
                file = Path.GetFullPath(Environment.ExpandEnvironmentVariables((file ?? "").Trim().Trim('"')));
                if (!File.Exists(file) || !Path.GetFileName(file).Equals("browser.exe", StringComparison.OrdinalIgnoreCase)) return false;
                string r = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar);
                string top = Path.GetDirectoryName(r);
                // Rejects files inside another user's profile. With profile C:\Users\me,
                // C:\Users\other\x\browser.exe fails, while C:\Users\me\x\browser.exe and
                // C:\Program Files\x\browser.exe pass.
                if (!string.IsNullOrEmpty(top) && file.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !file.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
                // The file's company or product name must contain the expected name; any exception
                // counts as not usable.
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(file); string i = v.CompanyName + " " + v.ProductName;
                return i.IndexOf("yandex", StringComparison.OrdinalIgnoreCase) >= 0 || i.IndexOf("яндекс", StringComparison.OrdinalIgnoreCase) >= 0;
            } catch { return false; }
        }
    }
}
