using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace BrateLin.Service.BackupMigrate
{
    /// <summary>
    /// Manual profile backup/migrate: the user picks the account and the standard content folders to carry
    /// across. The enumeration is read-only.
    ///
    /// SOURCE OF TRUTH: HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList. It has one subkey per
    /// identity, keyed by the account SID, and each subkey names its profile dir (ProfileImagePath).
    ///
    /// Only an account that is a REAL user is kept:
    ///     - SID == S-1-5-18  (LocalSystem)        exclude
    ///     - SID == S-1-5-19/-20 (Local/NetworkService) exclude
    ///     - SID NOT matching S-1-5-21-*            exclude (not a domain/local user)
    ///     - profile path not an existing directory exclude (stale)
    /// </summary>
    public static class ProfileEnumerator
    {
        /// <summary>A user profile folder we can offer to back up.</summary>
        public sealed class UserFolder
        {
            /// <summary>
            /// Ids repeat across accounts; they are unique only within one account's folder list.
            /// </summary>
            public string Id;        // stable key: desktop / documents / downloads / ... / appdata
            public string Label;     // display name
            public string Path;      // absolute path
            /// <summary>
            /// The Personalization entry uses "personalization" here as a key rather than a real
            /// relative path.
            /// </summary>
            public string Rel;       // path relative to the profile root
            public bool Browser;     // a browser profile folder
            /// <summary>
            /// For this entry Path is the profile root, and the data comes from the registry rather
            /// than from that folder.
            /// </summary>
            public bool Personalization; // the desktop look (wallpaper + theme + accent)
        }

        /// <summary>A real, interactive user account discovered on the box.</summary>
        public sealed class Account
        {
            /// <summary>
            /// Two profile leaves that sanitize alike, such as "a.b" and "a_b", give the same Id.
            /// </summary>
            public string Id;       // stable key for selection (sanitized profile leaf)
            public string Name;      // display name (profile leaf)
            public string Sid;       // owner SID (S-1-5-21-*)
            public string ProfilePath;
            // ORDERED - folders are added in the order they are offered.
            public List<UserFolder> Folders = new List<UserFolder>();
        }

        // id, label, folder name relative to the profile root - in the order they are offered
        // (browser data, personalization and appdata are appended after these).
        private static readonly Tuple<string, string, string>[] StdFolders = new[]
        {
            Tuple.Create("desktop",    "Desktop",     "Desktop"),
            Tuple.Create("documents",  "Documents",   "Documents"),
            Tuple.Create("downloads",  "Downloads",   "Downloads"),
            Tuple.Create("pictures",   "Pictures",    "Pictures"),
            Tuple.Create("music",      "Music",       "Music"),
            Tuple.Create("videos",     "Videos",      "Videos"),
            Tuple.Create("favorites",  "Favorites",   "Favorites"),
            Tuple.Create("contacts",   "Contacts",    "Contacts"),
            Tuple.Create("links",      "Links",       "Links"),
            Tuple.Create("savedgames", "Saved Games", "Saved Games"),
            Tuple.Create("searches",   "Searches",    "Searches"),
        };

        /// <summary>Returns the real interactive accounts with their backup-able folders.
        /// Never SYSTEM/LocalService/NetworkService, never stale dirs. ProfileList is the only source.
        /// Accepts an optional diagnostic sink that reports each stage.</summary>
        public static List<Account> List(bool includeAppData) { return List(includeAppData, null); }
        /// <summary>
        /// Never throws: failures are logged and the accounts gathered so far are returned.
        /// </summary>
        public static List<Account> List(bool includeAppData, Action<string> log)
        {
            var result = new List<Account>();
            int sids = 0, kept = 0;
            try
            {
                // HKLM\...\ProfileList, the on-disk identities.
                using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var pl = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    if (pl == null) { if (log != null) log("[bmig] ProfileList key not found"); return result; }
                    foreach (string sid in pl.GetSubKeyNames())
                    {
                        sids++;
                        if (!IsRealUserSid(sid)) continue;          // drops S-1-5-18/19/20 + non-21 SIDs

                        string img = null;
                        // A key that cannot be read is logged and skipped, not treated as fatal.
                        try { using (var k = pl.OpenSubKey(sid)) img = k?.GetValue("ProfileImagePath") as string; }
                        catch (Exception e) { if (log != null) log("[bmig] read " + sid + " failed: " + e.Message); }
                        if (string.IsNullOrEmpty(img)) continue;
                        // ProfileImagePath is usually stored with %SystemDrive%, so it is expanded
                        // before the directory check.
                        try { img = Environment.ExpandEnvironmentVariables(img); } catch { }
                        if (!Directory.Exists(img)) { if (log != null) log("[bmig] profile dir missing: " + img); continue; }  // stale

                        string leaf = SafeLeaf(img);
                        var acct = new Account { Id = Sanitize(leaf), Name = leaf, Sid = sid, ProfilePath = img };

                        // Only folders that exist are offered, in StdFolders order, ahead of the
                        // browser, personalization and appdata entries.
                        foreach (var f in StdFolders)
                        {
                            try
                            {
                                string p = System.IO.Path.Combine(img, f.Item3);
                                if (Directory.Exists(p)) acct.Folders.Add(new UserFolder { Id = f.Item1, Label = f.Item2, Path = p, Rel = f.Item3 });
                            }
                            catch { }
                        }
                        BrowserDataLocator.Add(acct, img);

                        // The desktop look of the source account.
                        acct.Folders.Add(new UserFolder { Id = "personalization", Label = "Wallpaper & theme", Path = img, Rel = "personalization", Personalization = true });

                        if (includeAppData)
                        {
                            // Only the Roaming part of AppData is offered; Local and LocalLow are
                            // not listed.
                            try { string rp = System.IO.Path.Combine(img, @"AppData\Roaming"); if (Directory.Exists(rp)) acct.Folders.Add(new UserFolder { Id = "appdata", Label = "App data (Roaming)", Path = rp, Rel = @"AppData\Roaming" }); } catch { }
                        }
                        result.Add(acct); kept++;
                    }
                }
            }
            catch (Exception ex) { if (log != null) log("[bmig] account enumeration failed: " + ex.Message); }

            if (log != null) log("[bmig] accounts: " + sids + " profile SIDs, " + kept + " users kept");
            return result;
        }

        private static bool IsRealUserSid(string sid)
        {
            // The check is a prefix test only; the parts after "S-1-5-21-" are not validated.
            if (string.IsNullOrEmpty(sid)) return false;
            // keep ONLY a domain/local account SID; LocalSystem S-1-5-18, LocalService S-1-5-19,
            // NetworkService S-1-5-20 and every other non-21 SID are dropped.
            if (!sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Falls back to the whole path when no leaf name can be taken, for instance from a drive
        /// root.
        /// </summary>
        private static string SafeLeaf(string path)
        { try { var di = new DirectoryInfo(path); string n = di.Name; return string.IsNullOrEmpty(n) ? path : n; } catch { return path; } }
        /// <summary>
        /// Every character that is not a letter, digit, '-' or '_' becomes '_'; an empty name
        /// becomes "user".
        /// </summary>
        private static string Sanitize(string s)
        { if (string.IsNullOrEmpty(s)) return "user"; var ch = s.ToCharArray(); for (int i = 0; i < ch.Length; i++) if (!(char.IsLetterOrDigit(ch[i]) || ch[i] == '-' || ch[i] == '_')) ch[i] = '_'; return new string(ch); }
    }
}
