/*
 * Finds an installed copy of the browser's browser.exe and reads file versions. Find builds an
 * ordered list of candidate paths: fixed per-user and Program Files locations first, then App
 * Paths registry entries, then the install folders of uninstall entries whose DisplayName mentions
 * the product. It returns the first candidate that Usable accepts, as a normalized full path.
 * Usable is the one gate, checking existence, exact file name, location and the version resource.
 * Program calls Find before and after each browser install, and calls Version on the path it gets
 * afterward.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace LanteDor.YandexWrapper {
    internal static class BrowserPresence {
        /// <summary>
        /// Any failure, including a missing file, yields null, so callers can pass the result on
        /// without their own handling; the FileVersion string is returned unparsed.
        /// </summary>
        internal static string Version(string file) { try { return FileVersionInfo.GetVersionInfo(file).FileVersion; } catch { return null; } }
        internal static string Find() {
            List<string> candidates = new List<string>();
            foreach (string folder in new string[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetEnvironmentVariable("ProgramW6432") })
                if (!string.IsNullOrEmpty(folder)) candidates.Add(Path.Combine(folder, "Yandex", "YandexBrowser", "Application", "browser.exe"));
            // Both hives are scanned in both registry views, because 32-bit and 64-bit installs
            // register in different views. Candidates may repeat, and their order decides which
            // one wins.
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                try {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view)) {
                        foreach (string exeName in new string[] { "browser.exe", "yandex.exe" })
                            using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName)) {
                                string appPath = key?.GetValue(null) as string;
                                if (!string.IsNullOrWhiteSpace(appPath)) candidates.Add(appPath);
                            }
                        using (RegistryKey uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        if (uninstall != null) foreach (string entryName in uninstall.GetSubKeyNames())
                            using (RegistryKey entry = uninstall.OpenSubKey(entryName)) {
                                string displayName = entry?.GetValue("DisplayName") as string ?? "";
                                // An entry matches when its DisplayName contains the product name
                                // in either Latin or Cyrillic script, compared case-insensitively;
                                // other entries are skipped.
                                if (displayName.IndexOf("yandex", StringComparison.OrdinalIgnoreCase) < 0 && displayName.IndexOf("яндекс", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                string location = entry.GetValue("InstallLocation") as string; if (string.IsNullOrWhiteSpace(location)) continue;
                                // Both the install folder itself and its Application subfolder are
                                // added, since the executable may sit in either.
                                location = Environment.ExpandEnvironmentVariables(location.Trim().Trim('"')); candidates.Add(Path.Combine(location, "browser.exe")); candidates.Add(Path.Combine(location, "Application", "browser.exe"));
                            }
                    }
                } catch { }
            // The path is normalized again here because Usable normalizes only its own local copy.
            foreach (string path in candidates) if (Usable(path)) return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
            return null;
        }
        internal static bool Usable(string file) {
            try {
                file = Path.GetFullPath(Environment.ExpandEnvironmentVariables((file ?? "").Trim().Trim('"')));
                // Besides existing, the file must be named exactly browser.exe, so a candidate
                // reached through the second App Paths name is always rejected.
                if (!File.Exists(file) || !Path.GetFileName(file).Equals("browser.exe", StringComparison.OrdinalIgnoreCase)) return false;
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar);
                string top = Path.GetDirectoryName(profile);
                // This rejects files inside another user's profile. Example: with profile
                // C:\Users\A, top is C:\Users. So C:\Users\B\...\browser.exe is rejected, while
                // C:\Users\A\... and C:\Program Files\... pass.
                if (!string.IsNullOrEmpty(top) && file.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !file.StartsWith(profile + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
                // The file is accepted only if its company or product name contains the product
                // name in either script.
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(file); string names = info.CompanyName + " " + info.ProductName;
                return names.IndexOf("yandex", StringComparison.OrdinalIgnoreCase) >= 0 || names.IndexOf("яндекс", StringComparison.OrdinalIgnoreCase) >= 0;
            } catch { return false; }
        }
    }
}
