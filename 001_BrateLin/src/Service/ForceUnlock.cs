/*
 * Deletes a file that another process may be holding open, and prepares a path for removal by
 * disabling services and resetting permissions. TryUnlockAndDelete first runs a plain delete. If
 * that fails, it asks FileInUseFinder which processes hold the file, kills the holders that are
 * not protected, and then retries the delete. PrepareRemoval is a separate entry point. It stops
 * and deletes services whose binaries sit in the file's folder, then takes ownership of the file
 * and its folder and resets their ACLs through hidden sc.exe, takeown.exe and icacls.exe runs.
 * Both public methods check DestructiveActionGate before doing anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    internal static class ForceUnlock
    {
        /// <summary>
        /// Returns true when the file is gone, including when it was already missing, and false
        /// when the feature is off, the gate blocks, or the file is still locked. Any exception is
        /// logged and turned into false.
        /// </summary>
        public static bool TryUnlockAndDelete(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                try
                {
                    // All three must hold: SysGuardEnabled, SysGuardForceUnlock and the
                    // SystemGuard licence feature. If loading the settings throws, the method
                    // returns false rather than acting with unknown settings.
                    var s = BrateLinSettings.Load();
                    if (!s.SysGuardEnabled || !s.SysGuardForceUnlock || !LicenseManager.HasFeature(FeatureId.SystemGuard))
                        return false;
                } catch { return false; }
                // A missing file counts as success, and no gate check or process lookup is done
                // for it.
                if (!File.Exists(path)) return true;
                var gv = DestructiveActionGate.Evaluate(path, DestructiveAction.Quarantine, ActionEvidence.EngineDetection, null);
                if (gv.Blocked) { Logger.Info("[force-unlock] SKIP (safety gate) reason=" + gv.Reason + " path=" + path); return false; }
                // The plain delete comes first so that no process is killed when the file was not
                // actually locked.
                if (TryDelete(path)) { Logger.Info("[force-unlock] deleted (no lock) " + path); return true; }

                var holders = FileInUseFinder.FindHolders(new[] { path });
                int killed = 0;
                foreach (var h in holders)
                {
                    if (h == null || h.Pid <= 0) continue;
                    var img = h.ImagePath;
                    // When the holder record has no image path, it is looked up by PID so the
                    // protection check below still has something to test. If the lookup fails, the
                    // holder is treated as unprotected.
                    if (string.IsNullOrEmpty(img)) { try { img = ProcessKiller.ImagePathForPid(h.Pid); } catch {} }
                    // A protected holder is left running, so its lock can remain and the retries
                    // below may all fail.
                    string why; if (!string.IsNullOrEmpty(img) && DestructiveActionGate.IsProtectedFromHeuristics(img, out why)) { Logger.Info("[force-unlock] skip protected holder pid=" + h.Pid + " (" + why + ") " + img); continue; }
                    try
                    {
                        string reason;
                        if (ProcessKiller.KillByPid(h.Pid, out reason)) { killed++; Logger.Info("[force-unlock] killed holder pid=" + h.Pid + " (" + (img ?? "?") + ") " + reason); }
                    } catch { }
                }
                // Killed processes may take a moment to release their handles. Five attempts, each
                // followed by a 150 ms sleep, give up to 750 ms of waiting.
                for (int i = 0; i < 5; i++)
                {
                    if (TryDelete(path)) { Logger.Info("[force-unlock] removed " + path + " (killed " + killed + " holder(s))"); return true; }
                    Thread.Sleep(150);
                }
                Logger.Info("[force-unlock] still locked after killing " + killed + " holder(s): " + path);
                return false;
            }
            catch (Exception ex) { Logger.Info("[force-unlock] error: " + ex.Message); return false; }
        }

        /// <summary>
        /// Reports success by checking that the file no longer exists, so a delete that returns
        /// without removing the file still counts as a failure.
        /// </summary>
        private static bool TryDelete(string path)
        {
            try { if (!File.Exists(path)) return true; File.Delete(path); return !File.Exists(path); }
            catch { return false; }
        }

        /// <summary>
        /// Returns true if either step did something, and false on an empty path, a blocked gate or
        /// an exception.
        /// </summary>
        public static bool PrepareRemoval(string path)
        {
            bool did = false;
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                var gv = DestructiveActionGate.Evaluate(path, DestructiveAction.Quarantine, ActionEvidence.EngineDetection, null);
                if (gv.Blocked) { Logger.Info("[unlock] SKIP prepare (safety gate) reason=" + gv.Reason + " path=" + path); return false; }
                // The non-short-circuit |= makes the ACL reset run even when a service was
                // stopped, and also when none was.
                did |= StopServicesForImage(path);
                did |= ResetOwnershipAndAcl(path);
            }
            catch (Exception ex) { Logger.Info("[unlock] prepare error: " + ex.Message); return false; }
            return did;
        }

        /// <summary>
        /// Matches services by folder, not by exact file. Any service whose ImagePath executable or
        /// Parameters\ServiceDll lies in the file's directory or below is stopped, disabled and
        /// deleted.
        /// </summary>
        private static bool StopServicesForImage(string malwarePath)
        {
            bool did = false;
            string folder;
            try { folder = (Path.GetDirectoryName(malwarePath) ?? "").TrimEnd('\\').ToLowerInvariant(); }
            catch { return false; }
            // Rejects drive roots. For C:\x.exe the folder trims to "c:", which has length 2, so
            // services anywhere on the drive are never matched.
            if (folder.Length < 4) return false;
            try
            {
                using (var svcs = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    if (svcs == null) return false;
                    foreach (string name in svcs.GetSubKeyNames())
                    {
                        try
                        {
                            using (var k = svcs.OpenSubKey(name))
                            {
                                if (k == null) continue;
                                bool match = InFolder(ExtractExe(k.GetValue("ImagePath") as string ?? ""), folder);
                                if (!match)
                                {
                                    using (var p = k.OpenSubKey("Parameters"))
                                    {
                                        if (InFolder(ExpandEnv(p?.GetValue("ServiceDll") as string), folder)) match = true;
                                    }
                                }
                                if (!match) continue;
                                Logger.Info("[unlock] malware service '" + name + "' -> stop+disable+delete (binary in " + folder + ")");
                                // The service is stopped first, then set to disabled so it cannot
                                // start again, then deleted. Exit codes are not checked.
                                RunHidden("sc.exe", "stop \"" + name + "\"", 15000);
                                RunHidden("sc.exe", "config \"" + name + "\" start= disabled", 8000);
                                RunHidden("sc.exe", "delete \"" + name + "\"", 8000);
                                did = true;
                            }
                        } catch { }
                    }
                }
            }
            catch (Exception ex) { Logger.Info("[unlock] service scan error: " + ex.Message); }
            return did;
        }

        /// <summary>
        /// Returns true whenever no exception escapes, even if the tools failed, because RunHidden
        /// ignores their results.
        /// </summary>
        private static bool ResetOwnershipAndAcl(string path)
        {
            try
            {
                // Clears read-only and similar attributes so that the later delete is not refused
                // for that reason.
                try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
                RunHidden("takeown.exe", "/f \"" + path + "\" /a", 12000);
                RunHidden("icacls.exe", "\"" + path + "\" /reset /q", 12000);
                // Grants full control to the well-known SIDs for the local Administrators group
                // (S-1-5-32-544) and Local System (S-1-5-18).
                RunHidden("icacls.exe", "\"" + path + "\" /grant *S-1-5-32-544:(F) /grant *S-1-5-18:(F) /q", 12000);
                string dir = null;
                try { dir = Path.GetDirectoryName(path); } catch { }
                // The recursive takeover of the folder runs only when the folder is longer than a
                // drive root such as "C:" and the gate does not block the folder itself.
                if (!string.IsNullOrEmpty(dir) && dir.TrimEnd('\\').Length > 3 && !DestructiveActionGate.Evaluate(dir, DestructiveAction.Quarantine, ActionEvidence.EngineDetection, null).Blocked)
                {
                    RunHidden("takeown.exe", "/f \"" + dir + "\" /a /r /d y", 20000);
                    RunHidden("icacls.exe", "\"" + dir + "\" /reset /t /c /q", 20000);
                    RunHidden("icacls.exe", "\"" + dir + "\" /grant *S-1-5-32-544:(F) /grant *S-1-5-18:(F) /t /c /q", 20000);
                }
                Logger.Info("[unlock] ownership + ACL reset on " + path);
                return true;
            }
            catch (Exception ex) { Logger.Info("[unlock] acl reset error: " + ex.Message); return false; }
        }

        /// <summary>
        /// Reduces a service ImagePath to its executable. The input is first expanded and any \??\
        /// prefix is stripped. "\"C:\a b\s.exe\" -k x" gives C:\a b\s.exe. "C:\d\s.exe -k x" is cut
        /// after ".exe". Other forms are returned whole.
        /// </summary>
        private static string ExtractExe(string imagePath)
        {
            var s = ExpandEnv(imagePath);
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            if (s.StartsWith("\\??\\", StringComparison.Ordinal)) s = s.Substring(4);
            if (s.StartsWith("\""))
            {
                int end = s.IndexOf('"', 1);
                return end > 1 ? s.Substring(1, end - 1) : s.Substring(1);
            }
            int exe = s.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) return s.Substring(0, exe + 4);
            return s;
        }

        private static string ExpandEnv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try { return Environment.ExpandEnvironmentVariables(s); } catch { return s; }
        }

        /// <summary>
        /// Compares case-insensitively by lowercasing, and normalises forward slashes. Requiring
        /// folder + "\" means c:\tools does not match c:\toolsx\a.exe.
        /// </summary>
        private static bool InFolder(string exe, string folderLower)
        {
            if (string.IsNullOrEmpty(exe)) return false;
            try { return exe.Replace('/', '\\').ToLowerInvariant().StartsWith(folderLower + "\\", StringComparison.Ordinal); }
            catch { return false; }
        }

        /// <summary>
        /// Output and error are read asynchronously so the child cannot stall on a full pipe. On
        /// timeout the process is killed. All failures are ignored, and the caller never learns the
        /// exit code.
        /// </summary>
        private static void RunHidden(string exe, string args, int timeoutMs)
        {
            try
            {
                var si = new ProcessStartInfo(exe, args);
                si.CreateNoWindow = true; si.UseShellExecute = false; si.WindowStyle = ProcessWindowStyle.Hidden;
                si.RedirectStandardOutput = true; si.RedirectStandardError = true;
                using (var p = Process.Start(si))
                {
                    if (p == null) return;
                    try { p.BeginOutputReadLine(); p.BeginErrorReadLine(); } catch { }
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                }
            }
            catch { }
        }
    }
}
