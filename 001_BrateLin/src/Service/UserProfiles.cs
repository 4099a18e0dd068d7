using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace BrateLin.Service
{
    /// <summary>
    /// Resolve candidate user-profile roots.
    /// The agent runs as LocalSystem, so Environment.GetFolderPath(UserProfile)
    /// returns %SystemRoot%\system32\config\systemprofile which is useless for
    /// finding the actual user's files. This enumerator:
    ///   1) Takes the current process profile if it is not a system profile
    ///   2) Reads the ProfileImagePath of every regular account
    ///      from HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList
    ///   3) Falls back to scanning the Users folder for non-system folders
    ///   4) As a last resort returns the current process profile as is
    /// </summary>
    public static class UserProfiles
    {
        /// <summary>
        /// Roots never throws; every lookup failure is swallowed, so the result may be empty only
        /// if even the last-resort lookup fails. Entries carry no trailing backslash.
        /// </summary>
        public static IReadOnlyList<string> Roots()
        {
            // Case-insensitive set, so a profile found by both the process lookup and the
            // registry, differing only in case or a trailing backslash, is kept once.
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // ── Method 1: per-process HOME (works when running as the user themselves) ──
            try
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home) && !IsSystemProfile(home) && Directory.Exists(home))
                    roots.Add(home.TrimEnd('\\'));
            }
            catch { }

            // ── Method 2: ProfileList HKLM — works under LocalSystem ────────────────────
            try
            {
                const string profilesKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(profilesKey))
                {
                    if (k != null)
                    {
                        foreach (string sub in k.GetSubKeyNames())
                        {
                            if (string.IsNullOrEmpty(sub)) continue;
                            // Only regular user accounts; SID starts with S-1-5-21-
                            if (!sub.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)) continue;
                            try
                            {
                                using (RegistryKey profKey = k.OpenSubKey(sub))
                                {
                                    // ProfileImagePath is usually stored unexpanded (for example
                                    // %SystemDrive%\Users\name), which is why it is expanded
                                    // before the system check and Directory.Exists.
                                    var path = profKey?.GetValue("ProfileImagePath") as string;
                                    if (string.IsNullOrEmpty(path)) continue;
                                    path = Environment.ExpandEnvironmentVariables(path);
                                    // Checked after expansion because the system-profile markers
                                    // only match the expanded form.
                                    if (IsSystemProfile(path)) continue;
                                    if (Directory.Exists(path)) roots.Add(path.TrimEnd('\\'));
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            // ── Method 3: directory scan fallback ──────────────────────────────────────
            // If nothing was found so far, walk the Users folder and take any folder
            // that isn't a known system / service profile.
            if (roots.Count == 0)
            {
                try
                {
                    // The Users folder is assumed to sit on the Windows volume; C:\ is used only
                    // if GetPathRoot returns null.
                    string usersRoot = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\", "Users");
                    if (Directory.Exists(usersRoot))
                    {
                        // This scan keeps folders without checking ownership or content, so
                        // leftover or renamed folders are taken too; it only runs when both
                        // earlier methods found nothing.
                        foreach (string d in Directory.GetDirectories(usersRoot))
                        {
                            if (IsSystemProfile(d)) continue;
                            if (IsExcludedProfileName(Path.GetFileName(d))) continue;
                            roots.Add(d.TrimEnd('\\'));
                        }
                    }
                }
                catch { }
            }

            // Under LocalSystem this adds the systemprofile path, so callers must accept a root
            // that is not a user home.
            if (roots.Count == 0)
            {
                // Last-resort: just return Environment.GetFolderPath even if it's systemprofile.
                try
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (!string.IsNullOrEmpty(home)) roots.Add(home.TrimEnd('\\'));
                }
                catch { }
            }

            return new List<string>(roots);
        }

        // ── Helpers ──────────────────────────────────────────────────────────────────
        private static bool IsSystemProfile(string path)
        {
            if (string.IsNullOrEmpty(path)) return true;
            // Substring match on the lower-cased path, so it also catches these markers anywhere
            // in a longer path and on any drive.
            string lc = path.ToLowerInvariant();
            return lc.Contains(@"\config\systemprofile")
                || lc.Contains(@"\serviceprofiles\localservice")
                || lc.Contains(@"\serviceprofiles\networkservice");
        }

        private static bool IsExcludedProfileName(string name)
        {
            // An empty name, as Path.GetFileName gives for a path ending in a separator, counts as
            // excluded.
            if (string.IsNullOrEmpty(name)) return true;
            string lc = name.ToLowerInvariant();
            // Built-in folders that aren't real interactive user homes.
            if (lc == "public" || lc == "default" || lc == "default user" ||
                lc == "all users" || lc == "defaultuser0") return true;
            return false;
        }
    }
}
