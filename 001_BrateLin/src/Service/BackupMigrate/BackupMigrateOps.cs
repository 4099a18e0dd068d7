using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using BrateLin.Engine;

// "Profile backup" / "Restore profiles" (BackupMigrate).
//
// Backup = the BackupPackage engine (Write / Restore / ReadManifestJson),
// invoked in-process; progress it streams is mapped onto our bmig-*
// status vocabulary.

namespace BrateLin.Service.BackupMigrate
{
    /// <summary>Backup/restore of user profiles. In-process wrapper for the
    /// wire ops bmig-accounts / bmig-backup / bmig-restore / bmig-status /
    /// bmig-open. Progress is reported through a file bmig-status.json so a
    /// poll can be answered at once.</summary>
    public static class BackupMigrateOps
    {
        // ----------------------------------------------------------------
        // Profile enumeration.
        // ----------------------------------------------------------------

        /// <summary>{"type":"bmig-accounts","accounts":[{id,name,folder,
        /// folders:[{id,label,path}]}]}.</summary>
        public static string AccountsJson(bool includeAppData)
        {
            return AccountsJson(includeAppData, null);
        }

        /// <summary>Logging overload. The logger records the character
        /// length of the produced JSON, and the response is mirrored to
        /// bmig-accounts.json in the data dir so the UI has a non-IPC
        /// fallback channel.</summary>
        public static string AccountsJson(bool includeAppData, Action<string> log)
        {
            string json;
            try
            {
                // Any failure in enumeration or serialization becomes an {error} reply instead of
                // an exception. The mirror file is still written below.
                var accs = ProfileEnumerator.List(includeAppData, log).Select(a => new {
                    id = a.Id,
                    name = a.Name,
                    folder = a.ProfilePath,
                    folders = a.Folders.Select(f => new { id = f.Id, label = f.Label, path = f.Path }).ToArray()
                }).ToArray();
                json = J.Serialize(new { type = "bmig-accounts", accounts = accs });
            }
            catch (Exception ex) { json = J.Serialize(new { type = "bmig-accounts", error = ex.Message }); }
            // Mirror to the data dir so a non-IPC fallback path is possible.
            try
            {
                // Same .tmp-then-swap scheme as Publish, so the fallback reader never sees a
                // partial file.
                string mirror = System.IO.Path.Combine(DataDir(), "bmig-accounts.json");
                string tmp = mirror + ".tmp";
                System.IO.File.WriteAllText(tmp, json);
                if (System.IO.File.Exists(mirror)) System.IO.File.Delete(mirror);
                System.IO.File.Move(tmp, mirror);
            }
            catch { /* best effort */ }
            // Only the length is logged, never the profile paths themselves.
            if (log != null) log("[bmig] accounts response len=" + json.Length);
            return json;
        }

        /// <summary>Returns the data-dir mirror path so the panel can
        /// attempt a non-IPC fallback read.</summary>
        public static string AccountsMirrorPath()
        {
            // Returns null when the path cannot be built.
            try { return System.IO.Path.Combine(DataDir(), "bmig-accounts.json"); } catch { return null; }
        }

        public static string OpenJson(string pkgDir)
        {
            string manifest = BackupPackage.ReadManifestJson(pkgDir ?? "");
            // Both tests must hold, so only a reply that begins with an "error" key counts as a
            // failure. A manifest that merely contains an "error" field elsewhere passes through.
            if (manifest.IndexOf("\"error\"", StringComparison.Ordinal) >= 0
                && manifest.TrimStart().StartsWith("{\"error"))
                return J.Serialize(new { type = "bmig-open", ok = false, error = manifest });
            // The manifest is spliced in raw, so it must already be a complete JSON value.
            return "{\"type\":\"bmig-open\",\"ok\":true,\"manifest\":" + manifest + "}";
        }

        // ----------------------------------------------------------------
        // Progress: engine callbacks -> bmig-status.json.
        // ----------------------------------------------------------------

        /// <summary>{"type":"bmig-status", op, running, done, error, files,
        /// bytes, total, current, skippedBig, skippedBigBytes,
        /// skippedNames}.</summary>
        public static string StatusJson()
        {
            try
            {
                string p = StatusPath();
                if (File.Exists(p))
                {
                    string s = File.ReadAllText(p);
                    // Content is returned only if it holds a "type" key. An empty or unreadable
                    // file falls through to the idle default.
                    if (s.IndexOf("\"type\"", StringComparison.Ordinal) >= 0) return s;
                }
            }
            catch { }
            return J.Serialize(new { type = "bmig-status", op = "", running = false, done = false, files = 0, bytes = 0, total = 0, current = "" });
        }

        /// <summary>
        /// The limit is raised to 64 * 1024 * 1024 = 67,108,864 characters. The serializer's
        /// default is far smaller, and account lists or skippedNames can be long.
        /// </summary>
        static readonly JavaScriptSerializer J = new JavaScriptSerializer() { MaxJsonLength = 64 * 1024 * 1024 };

        // ----------------------------------------------------------------
        // Backup / restore ops - run the engine on a worker thread so the
        // wire handler returns at once ({busy} if already running); progress
        // + final error/done are published through the status file.
        // ----------------------------------------------------------------

        // Whether ProfileBackup is licensed for this machine. Re-read on
        // EVERY Start, NOT cached statically, so a license change takes
        // effect for the next backup or restore without a restart. A denied
        // Start returns {busy:false, error:"unlicensed"}.
        static bool ProfileBackupLicensed()
        {
            return BrateLin.Engine.LicenseManager.HasFeature(BrateLin.Engine.FeatureId.ProfileBackup);
        }

        private static int _busy;
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentThread();
        [DllImport("kernel32.dll")] private static extern bool SetThreadPriority(IntPtr h, int p);
        private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000, THREAD_MODE_BACKGROUND_END = 0x00020000;

        public static string StartBackup(string jobJson, Action<string> log)
        {
            if (!ProfileBackupLicensed())
                return J.Serialize(new { type = "bmig-backup", busy = false, error = "unlicensed" });
            return Start("backup", () => BackupPackage.Write(jobJson, Publish, log), log);
        }

        public static string StartRestore(string reqJson, Action<string> log)
        {
            if (!ProfileBackupLicensed())
                return J.Serialize(new { type = "bmig-restore", busy = false, error = "unlicensed" });
            return Start("restore", () => BackupPackage.Restore(reqJson, Publish, log), log);
        }

        static string Start(string opName, Action work, Action<string> log)
        {
            // CompareExchange moves _busy from 0 to 1 atomically, so only one backup or restore
            // runs at a time. StartAutoBackup shares the same flag. Only the worker's finally
            // clears it, so it stays set for the whole run.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return J.Serialize(new { type = "bmig-" + opName, busy = false, error = "busy" });
            // Running is published before the thread starts. A poll that comes right after the
            // "started" reply then sees running=true, not the done state of an earlier run.
            Publish(new BackupPackage.Progress { Op = opName, Running = true });
            // An engine exception is caught here so the status file still ends with done=true and
            // the message. The finally releases _busy even then. On success the final status is
            // whatever the engine last published.
            var t = new Thread(() => { try { work(); } catch (Exception ex) { if (log != null) log("[bmig] " + opName + " thread error: " + ex.Message); Publish(new BackupPackage.Progress { Op = opName, Running = false, Done = true, Error = ex.Message }); } finally { Interlocked.Exchange(ref _busy, 0); } });
            // A background thread does not keep the process alive when it shuts down.
            t.IsBackground = true; t.Priority = ThreadPriority.BelowNormal; t.Start();
            return J.Serialize(new { type = "bmig-" + opName, busy = true, error = "started" });
        }

        /// <summary>Backup work is CPU/disk-heavy. Run it with the thread
        /// flagged as thread-mode background where the OS supports it (a
        /// no-op failure otherwise), restoring the mode afterwards.</summary>
        private static void RunLowPriority(Action body)
        {
            bool bg = false;
            // bg records whether BEGIN succeeded, and END is sent only in that case.
            // GetCurrentThread is a pseudo-handle for the calling thread, so body must run on this
            // same thread.
            try { bg = SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN); } catch { }
            try { body(); }
            finally { if (bg) { try { SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_END); } catch { } } }
        }

        // ----------------------------------------------------------------
        // Automatic (scheduled) backup. The destination is the configured
        // one if its drive is ready, else a fixed drive other than the
        // system drive (the one with the most free space), under a shared
        // root folder with a per-machine subfolder <root>\<computer name>.
        // ----------------------------------------------------------------
        private static string StampPath()
        {
            return System.IO.Path.Combine(DataDir(), "bmig-auto-last.txt");
        }

        // Backups live inside a root FOLDER on the destination drive; each
        // computer's backups go in their own subfolder of that root:
        // <drive>\<root>\<PC name>\.
        public static string AutoRootFolderName()
        {
            try { return "edrbk"; } catch { return "treeiqbk"; }
        }

        // Auto-mode target root: configured destination, else a non-system
        // fixed drive, root folder, then a per-machine subfolder <root>\<PC name>.
        public static string ResolveAutoDest(BrateLinSettings s)
        {
            try
            {
                string manual = (s.BmigAutoDest ?? "").Trim();
                // A configured destination is used as-is, with no per-machine subfolder, but only
                // if its drive root is ready. Otherwise the automatic choice below applies.
                if (manual.Length > 0) { try { string mr = System.IO.Path.GetPathRoot(manual); if (!string.IsNullOrEmpty(mr) && new System.IO.DriveInfo(mr).IsReady) return manual; } catch { } }
                string sys = null; try { sys = System.IO.Path.GetPathRoot(Environment.SystemDirectory); } catch { }
                System.IO.DriveInfo best = null;
                foreach (var di in System.IO.DriveInfo.GetDrives())
                {
                    try
                    {
                        if (di.DriveType != System.IO.DriveType.Fixed) continue;     // fixed drives only
                        if (!di.IsReady) continue;
                        // This skips the system drive. Both names are roots such as "C:\", so a
                        // case-insensitive compare matches them.
                        if (sys != null && string.Equals(di.Name, sys, StringComparison.OrdinalIgnoreCase)) continue;
                        if (best == null || di.AvailableFreeSpace > best.AvailableFreeSpace) best = di;
                    }
                    catch { }
                }
                // With no other ready fixed drive, the system drive is used, or "C:\" if even that
                // is unknown.
                string driveName = best != null ? best.Name : (sys ?? "C:\\");
                string leaf = SafeLeaf(Environment.MachineName);
                // Example: best drive "D:\" and machine "PC-01" give D:\<root>\PC-01. Its parent,
                // D:\<root>, is the folder that gets protected.
                return System.IO.Path.Combine(driveName, AutoRootFolderName(), leaf);
            }
            catch { return System.IO.Path.Combine("C:\\", AutoRootFolderName(), SafeLeaf(Environment.MachineName)); }
        }

        private static string SafeLeaf(string s)
        {
            if (String.IsNullOrEmpty(s)) return "PC";
            // Characters invalid in a file name become '_', so "A:B" becomes "A_B". An empty or
            // all-blank result becomes "PC".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim().Length > 0 ? s.Trim() : "PC";
        }

        // Dashboard widget: on/off + destination + schedule + stamps + drives.
        public static string AutoInfoJson()
        {
            try
            {
                BrateLinSettings s = BrateLinSettings.Load();
                // "Auto backup" must match the job name in StartAutoBackup, since the manifest is
                // looked up under that folder.
                string dest = ResolveAutoDest(s), autoFolder = System.IO.Path.Combine(dest, "Auto backup");
                bool has = System.IO.File.Exists(System.IO.Path.Combine(autoFolder, "BackupInfo.json"));
                string last = ""; try { if (System.IO.File.Exists(StampPath())) last = System.IO.File.ReadAllText(StampPath()).Trim(); } catch { }
                var drives = new System.Collections.Generic.List<object>();
                // 1073741824 = 2^30, so free space is shown in GiB to one decimal. 53,687,091,200
                // bytes shows as 50.
                try { foreach (var di in System.IO.DriveInfo.GetDrives()) { try { if (di.DriveType == System.IO.DriveType.Fixed && di.IsReady) drives.Add(new { name = di.Name, freeGB = Math.Round(di.AvailableFreeSpace / 1073741824.0, 1) }); } catch { } } } catch { }
                return J.Serialize(new {
                    type = "bmig-auto", enabled = s.BmigAutoEnabled, destUi = s.BmigAutoDest ?? "", destLive = dest,
                    autoFolder = autoFolder, hasBackup = has, last = last, interval = s.BmigAutoIntervalHours,
                    time = s.BmigAutoTime ?? "13:30", day = s.BmigAutoDay, encrypt = s.BmigAutoEncrypt,
                    protect = s.BmigAutoProtect, appData = s.BmigAutoAppData, drives = drives
                });
            }
            catch (Exception ex) { return J.Serialize(new { type = "bmig-auto", error = ex.Message }); }
        }
        /// <summary>Is an auto backup due? Hourly: at least 55 minutes since the
        /// last run. Weekly (168 h or more): on the set weekday at/after the set
        /// time unless one ran in the last 6.5 days, or always after 7 days.
        /// Otherwise once per day, on the first pass at/after the set time.</summary>
        public static bool AutoDue(BrateLinSettings s)
        {
            if (!s.BmigAutoEnabled) return false;
            DateTime last = DateTime.MinValue;
            // Stamp writes UTC in "o" format, and RoundtripKind keeps that Kind so UtcNow - last
            // compares like with like. A missing or unparsable stamp leaves MinValue, which always
            // reads as due.
            try { if (System.IO.File.Exists(StampPath())) DateTime.TryParse(System.IO.File.ReadAllText(StampPath()).Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind, out last); } catch { }
            DateTime now = DateTime.Now;
            int h = s.BmigAutoIntervalHours;
            // Allowing 55 minutes instead of 60 lets a pass that arrives a little before the full
            // hour still run.
            if (h == 1) return (DateTime.UtcNow - last).TotalMinutes >= 55;
            int hh = 13, mm = 30;
            // On a malformed time, the parts parsed before the failure are kept, so "9:xx" gives
            // 9:30.
            try { var tp = (s.BmigAutoTime ?? "13:30").Split(':'); hh = int.Parse(tp[0]); mm = int.Parse(tp[1]); } catch { }
            DateTime at = new DateTime(now.Year, now.Month, now.Day, hh, mm, 0);
            if (h >= 168)
            {
                // Example: set day Sunday (0) at 13:30, last run 6.99 days ago. ranThisWeek is
                // false because 6.99 >= 6.5, so it runs. A weekly schedule that has never run
                // waits for the set day, because forcedCatchup needs a stamp.
                bool ranThisWeek = last != DateTime.MinValue && (DateTime.UtcNow - last).TotalDays < 6.5;
                bool dueScheduled = (int)now.DayOfWeek == s.BmigAutoDay && now >= at;
                bool forcedCatchup = last != DateTime.MinValue && (DateTime.UtcNow - last).TotalDays >= 7;
                return (!ranThisWeek && dueScheduled) || forcedCatchup;
            }
            // Daily: due once the set time has passed and no stamp falls on today's local date.
            // The UTC stamp is converted before the date compare.
            return !(last != DateTime.MinValue && last.ToLocalTime().Date == now.Date) && now >= at;
        }
        private static void Stamp()
        {
            // The "o" round-trip format is what AutoDue parses with RoundtripKind.
            try { System.IO.File.WriteAllText(StampPath(), DateTime.UtcNow.ToString("o")); } catch { }
        }

        public static string StartAutoBackup(Action<string> log)
        {
            if (!ProfileBackupLicensed())
                return J.Serialize(new { type = "bmig-backup", busy = false, error = "unlicensed" });
            // Same single-run guard as Start. The finally inside the worker clears it.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return J.Serialize(new { type = "bmig-backup", busy = false, error = "busy" });
            Publish(new BackupPackage.Progress { Op = "backup", Running = true });
            var t = new Thread(() =>
            {
                RunLowPriority(() =>
                {
                    try
                    {
                        var s = BrateLinSettings.Load();
                        string dest = ResolveAutoDest(s);
                        // Restore SYSTEM + Administrators access to an existing
                        // (possibly protected) folder FIRST so the backup can
                        // write into it. Protection is applied only after a
                        // successful backup below.
                        try { string pn = System.IO.Directory.GetParent(dest)?.FullName; if (!string.IsNullOrEmpty(pn) && System.IO.Directory.Exists(pn)) Icacls(pn, "/grant *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /T /C /Q"); } catch { }
                        System.IO.Directory.CreateDirectory(dest);
                        // Only ids are sent. The folder list comes from the enumerator, with
                        // AppData included per setting.
                        var accs = ProfileEnumerator.List(s.BmigAutoAppData, log).Select(a => (object)new {
                            id = a.Id,
                            folders = a.Folders.Select(f => f.Id).ToArray()
                        }).ToArray();
                        // "copyNewOnly", "skipSystem" and "skipHidden" are fixed for auto runs.
                        // Only encryption, AppData and the size cap come from settings.
                        var job = new System.Collections.Generic.Dictionary<string, object> {
                            { "name", "Auto backup" }, { "dest", dest }, { "encrypt", s.BmigAutoEncrypt },
                            { "copyNewOnly", true }, { "skipSystem", true }, { "skipHidden", true },
                            { "includeAppData", s.BmigAutoAppData }, { "trigger", "auto" },
                            { "maxFileMB", s.BmigMaxFileMB },
                            { "accounts", accs }, { "additional", new object[0] }
                        };
                        if (log != null) log("[bmig] auto backup starting -> " + dest + " accounts=" + accs.Length + " protect=" + s.BmigAutoProtect);
                        BackupPackage.Write(J.Serialize(job), Publish, log);
                        // Stamp is written only when Write returns normally. A throw skips it, so
                        // AutoDue keeps reporting the backup as due.
                        Stamp();
                        // Copy the result manifest next to the daemon's own stamp so the
                        // dashboard reads it from its own folder.
                        try
                        {
                            string man = System.IO.Path.Combine(dest, "Auto backup", "BackupInfo.json");
                            if (System.IO.File.Exists(man)) System.IO.File.Copy(man, System.IO.Path.Combine(DataDir(), "bmig-auto-manifest.json"), true);
                        }
                        catch { }
                        // Protection goes on the parent folder, so every machine subfolder under
                        // the root is covered.
                        if (s.BmigAutoProtect)
                        {
                            try { string pdir = System.IO.Directory.GetParent(dest)?.FullName; if (!string.IsNullOrEmpty(pdir)) SetFolderProtection(pdir, log); } catch { }
                        }
                    }
                    catch (Exception ex) { if (log != null) log("[bmig] auto backup error: " + ex.Message); Publish(new BackupPackage.Progress { Op = "backup", Running = false, Done = true, Error = ex.Message }); }
                    finally { Interlocked.Exchange(ref _busy, 0); }
                });
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            t.Start();
            return J.Serialize(new { type = "bmig-backup", busy = true, error = "started" });
        }

        /// <summary>Delete a saved backup-package folder tree (recursive) - bmig-delete.</summary>
        public static string DeleteJson(string pkg, Action<string> log)
        {
            try
            {
                pkg = (pkg ?? "").Trim();
                // Safety: only delete folders that really are backup packages (contain BackupInfo.json).
                if (pkg.Length == 0 || !System.IO.File.Exists(System.IO.Path.Combine(pkg, "BackupInfo.json")))
                    return J.Serialize(new { type = "bmig-delete", ok = false, error = "not a backup folder" });
                // The guard checks only for BackupInfo.json at the top of pkg. Everything below it
                // is then removed recursively.
                System.IO.Directory.Delete(pkg, true);
                if (log != null) log("[bmig] deleted backup: " + pkg);
                return J.Serialize(new { type = "bmig-delete", ok = true });
            }
            catch (Exception ex)
            {
                if (log != null) log("[bmig] delete failed: " + ex.Message);
                return J.Serialize(new { type = "bmig-delete", ok = false, error = ex.Message });
            }
        }

        /// <summary>Restore access to the existing auto-backup folder (fully
        /// unlocked when protection is off in settings) and mirror the newest
        /// manifest into the data dir.</summary>
        public static void HealAutoFolder(Action<string> log)
        {
            try
            {
                BrateLinSettings s = BrateLinSettings.Load();
                string dest = ResolveAutoDest(s);
                // Restore access to the backup parent (and everything
                // under it) so the next backup can WRITE.
                string pdir = System.IO.Directory.GetParent(dest)?.FullName;
                // A missing parent folder means there is nothing to heal, and the method returns
                // silently.
                if (string.IsNullOrEmpty(pdir) || !System.IO.Directory.Exists(pdir)) return;
                try { Icacls(pdir, "/grant *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /T /C /Q"); } catch { }
                // When protection is disabled in settings, fully unlock
                // (/reset) so admins can delete the backup.
                if (!s.BmigAutoProtect)
                {
                    // /reset replaces the explicit entries with inherited ones, undoing
                    // SetFolderProtection entirely.
                    try { Icacls(pdir, "/reset /T /C /Q"); if (log != null) log("[bmig] auto folder unlocked (protection off): " + pdir); } catch { }
                }
                // Mirror the newest manifest into the daemon's own folder so
                // the dashboard can show last-backup size even when the
                // backup folder is protected.
                try { string man = System.IO.Path.Combine(dest, "Auto backup", "BackupInfo.json"); if (System.IO.File.Exists(man)) System.IO.File.Copy(man, System.IO.Path.Combine(DataDir(), "bmig-auto-manifest.json"), true); } catch { }
            }
            catch (Exception ex) { if (log != null) log("[bmig] heal auto folder failed: " + ex.Message); }
        }

        /// <summary>bmig-auto-unlock (wire op) - removes the protection lock
        /// (inheritance back on, Users read/execute) so the backup tree can
        /// be managed from Explorer.</summary>
        public static string AutoUnlockJson(Action<string> log)
        {
            try
            {
                BrateLinSettings s = BrateLinSettings.Load();
                string pdir = System.IO.Directory.GetParent(ResolveAutoDest(s))?.FullName;
                if (!string.IsNullOrEmpty(pdir)) ClearFolderProtection(pdir, log);
                return J.Serialize(new { type = "bmig-auto-unlock", ok = true });
            }
            catch (Exception ex) { return J.Serialize(new { type = "bmig-auto-unlock", ok = false, error = ex.Message }); }
        }

        public static void SetFolderProtection(string dir, Action<string> log)
        {
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return;
            try
            {
                // SYSTEM + local Administrators full control first, then
                // inheritance off, the grant again, and targeted removal of
                // BUILTIN\Users (S-1-5-32-545), Everyone (S-1-1-0) and
                // Authenticated Users (S-1-5-11).
                Icacls(dir, "/grant *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /T /C /Q");
                // /inheritance:r drops inherited entries. Without the grant just before it, SYSTEM
                // and Administrators could lose access partway down the tree.
                Icacls(dir, "/inheritance:r /T /C /Q");
                // The grant is repeated after inheritance is cut, so both groups hold explicit
                // entries on every item.
                Icacls(dir, "/grant *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F /T /C /Q");
                // The groups are removed only after the grants, so the folder is never left with
                // no one able to open it.
                Icacls(dir, "/remove:g *S-1-5-32-545 *S-1-1-0 *S-1-5-11 /T /C /Q");
                if (log != null) log("[bmig] protected backup folder (SYSTEM+Admins only): " + dir);
            }
            catch (Exception ex) { if (log != null) log("[bmig] protect folder failed: " + ex.Message); }
        }

        public static void ClearFolderProtection(string dir, Action<string> log)
        {
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir)) return;
            try
            {
                // Re-enable inheritance and give Users read + execute back.
                Icacls(dir, "/inheritance:e /grant *S-1-5-32-545:(OI)(CI)RX /T /C /Q");
                if (log != null) log("[bmig] unlocked backup folder: " + dir);
            }
            catch (Exception ex) { if (log != null) log("[bmig] unlock folder failed: " + ex.Message); }
        }

        private static void Icacls(string dir, string args)
        {
            // dir is quoted because it may contain spaces. /T recurses, /C continues past errors
            // and /Q suppresses success messages.
            var psi = new ProcessStartInfo("icacls", "\"" + dir + "\" " + args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (var p = Process.Start(psi))
            {
                if (p == null) return;
                // Reading both streams asynchronously drains the pipes, so icacls cannot block on
                // a full output buffer.
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // There is a 30 s cap per call. The exit code is not read, so a failed icacls goes
                // unreported.
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } }
            }
        }

        private static void Publish(BackupPackage.Progress pr)
        {
            try
            {
                var obj = new
                {
                    type = "bmig-status", op = pr.Op, running = pr.Running, done = pr.Done,
                    error = pr.Error ?? "", files = pr.Files, bytes = pr.Bytes, total = pr.Total,
                    current = pr.Current ?? "", skippedBig = pr.SkippedBig, skippedBigBytes = pr.SkippedBigBytes,
                    skippedNames = pr.SkippedNames ?? ""
                };
                // The status is written to a .tmp file and swapped in, so a reader never sees a
                // half-written file. File.Move will not overwrite, hence the Delete first. Between
                // Delete and Move a reader finds no file, and StatusJson answers with its idle
                // default.
                string tmp = StatusPath() + ".tmp";
                System.IO.File.WriteAllText(tmp, J.Serialize(obj));
                if (System.IO.File.Exists(StatusPath())) System.IO.File.Delete(StatusPath());
                System.IO.File.Move(tmp, StatusPath());
            }
            catch { }
        }

        private static string DataDir()
        {
            // If settings cannot supply the data dir, CommonApplicationData\EAgent is used.
            try { return BrateLinSettings.DataDir; }
            catch { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent"); }
        }
        private static string StatusPath() { return System.IO.Path.Combine(DataDir(), "bmig-status.json"); }
    }
}
