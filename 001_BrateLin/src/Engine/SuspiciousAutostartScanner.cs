/*
 * Collects autostart commands from several surfaces and reports the ones worth a flag. The
 * surfaces are the machine Run keys in both registry views, the Run keys of each loaded user hive,
 * service ImagePath values, two Winlogon values, Startup folders and scheduled task XML files.
 * Each surface scanner pushes entries into one sink delegate built in Scan. The sink resolves a
 * target path, drops repeats of an already flagged target by recording only an extra footprint,
 * and hands new entries to Classify, which returns a Hit or null. Each surface runs in its own try
 * block, so a failure is logged and the later surfaces still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BrateLin.Engine
{
    /// <summary>
    /// Persistence audit. Enumerates the common autostart surfaces (Run keys, services,
    /// Winlogon, Startup folders, scheduled tasks) and surfaces entries worth a flag — the point
    /// is catching signatureless loaders (a vbs/js/ps1 dropped into the user's Startup folder).
    ///
    /// This is a FLAGGER ONLY. It never deletes, blocks, or terminates anything. It reports:
    ///   • fake Windows process names outside System32/SysWOW64,
    ///   • malicious non-file commands and script hosts launching payloads from user folders,
    ///   • unsigned persistence located in a user-writable directory,
    /// while skipping our own files, default Winlogon values, whitelisted entries, trusted
    /// system paths and anything with a trusted signature.
    /// </summary>
    public static class SuspiciousAutostartScanner
    {
        /// <summary>
        /// Base names without extension, compared case-insensitively. A match matters to Classify
        /// only when the target has a directory outside System32 and SysWOW64 and is not
        /// trust-signed.
        /// </summary>
        static readonly HashSet<string> SystemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "svchost","runtimebroker","windowsservicehost","services","lsass","csrss","wininit",
            "smss","winlogon","taskhost","taskhostw","dllhost","conhost","spoolsv","explorer",
            "securityhealthservice","audiodg","sihost","ctfmon"
        };
        // Common auto-started well-known apps, never interesting on their own (NOT signature-trusted — just not noise).
        static readonly HashSet<string> GoodValueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SecurityHealth","WindowsDefender","OneDrive","VMware User Process","VMware VM3DService Process",
            "RTHDVCPL","MicrosoftEdgeAutoLaunch","com.squirrel.Teams.Teams","Discord","Spotify",
            "SunJavaUpdateSched","igfxTray","Greenshot"
        };

        /// <summary>
        /// Used two ways: Classify tests target paths with EndsWith, while the command checks test
        /// the whole command text with Contains.
        /// </summary>
        static readonly string[] ScriptExts = { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".ps1" };
        /// <summary>
        /// Opened from HKLM under both the 64-bit and 32-bit registry views.
        /// </summary>
        static readonly string[] MachineRun = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run"
        };
        /// <summary>
        /// Relative paths, prefixed with each user SID found under HKU.
        /// </summary>
        static readonly string[] UserRun = {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run"
        };

        /// <summary>
        /// One flagged target. Entries from other surfaces that resolve to the same target add to
        /// Footprints instead of creating a second Hit.
        /// </summary>
        public sealed class Hit
        {
            public string Kind;       // Run | Service | Startup | Task | Winlogon
            public string Location;   // registry key / startup folder / task name
            public string Command;    // full command line as stored
            public string Target;     // resolved exe/script path (best effort)
            public string Reason;     // why it was flagged
            public bool High;         // surface as High severity
            /// <summary>
            /// The first entry is the location where the target was classified. A location is never
            /// added twice.
            /// </summary>
            public readonly List<string> Footprints = new List<string>(); // every place the same target persisted
        }

        /// <summary>Enumerate persistence and return only the entries worth a flag. Never throws —
        /// a scan failure must never abort the rest of the pipeline, it just logs and returns what it has.</summary>
        public static List<Hit> Scan(Action<string> log)
        {
            // A no-op delegate replaces null so every later call, including those inside Classify,
            // can invoke log without a check.
            log = log ?? delegate { };
            // Holds only flagged entries, so a safe target that appears again is classified again
            // and counted in safe again.
            var byKey = new Dictionary<string, Hit>(StringComparer.OrdinalIgnoreCase);
            // total counts every non-blank command, including repeats of flagged targets, so total
            // can exceed hits plus safe.
            int total = 0, safe = 0;

            Sink add = (kind, location, valueName, command) =>
            {
                if (string.IsNullOrWhiteSpace(command)) return;
                total++;
                string target = null;
                // A failed extraction leaves target null, which sends the entry to the
                // command-text key below.
                try { target = AutorunEnumerator.ExtractExePath(command); } catch { }
                // Expansion turns %APPDATA%\x.exe into a real profile path, so the later substring
                // checks can see \appdata\.
                try { if (!string.IsNullOrEmpty(target)) target = Environment.ExpandEnvironmentVariables(target); } catch { }
                string key = !string.IsNullOrWhiteSpace(target) ? target.ToLowerInvariant() : ("cmd:" + command.ToLowerInvariant());

                Hit existing;
                // Two Run keys that launch the same flagged exe produce one Hit with two
                // footprints, logged later as "x2".
                if (byKey.TryGetValue(key, out existing))
                {
                    // Same target already flagged — just note the extra footprint.
                    if (!existing.Footprints.Contains(location)) existing.Footprints.Add(location);
                    return;
                }
                // Receives the expanded target but the command exactly as stored.
                var h = Classify(kind, location, valueName, command, target, log);
                if (h == null) { safe++; return; }
                h.Footprints.Add(location);
                byKey[key] = h;
            };

            // Surface order matters: the first surface to flag a target fixes its Kind and
            // Location, and later duplicates only add footprints.
            try { ScanRunKeys(add); }      catch (Exception ex) { log("[persist] run-key error: " + ex.Message); }
            try { ScanServicesKeys(add); } catch (Exception ex) { log("[persist] service error: " + ex.Message); }
            try { ScanWinlogon(add); }     catch (Exception ex) { log("[persist] winlogon error: " + ex.Message); }
            try { ScanStartupFolders(add); } catch (Exception ex) { log("[persist] startup error: " + ex.Message); }
            try { ScanScheduledTasks(add); } catch (Exception ex) { log("[persist] task error: " + ex.Message); }

            var hits = byKey.Values.ToList();
            // Reports hits as "not-safe"; safe includes repeats of unflagged targets.
            log("[persist] inspected " + total + " autostart entries: " + hits.Count + " not-safe, " + safe + " whitelisted/safe.");
            foreach (var h in hits)
                log("[persist] FLAG " + (h.High ? "High" : "Med") + " (" + h.Reason + ") x" + h.Footprints.Count + " -> " + (h.Target ?? h.Command));
            return hits;
        }

        // ------------------------------------------------------------------ classify

        /// <summary>Decide whether a single autostart command is a persistence hit or a safe
        /// entry to drop. Returns null when it should NOT be flagged (safe / whitelisted / signed).</summary>
        static Hit Classify(string kind, string location, string valueName, string command, string target, Action<string> log)
        {
            // tl is empty when no target was resolved, so every path rule below sees an empty
            // string instead of null.
            string tl  = (target ?? "").ToLowerInvariant();
            string cl  = command.ToLowerInvariant();

            // Runs before every other rule, so no entry whose target or command contains these
            // segments is ever flagged.
            if (tl.Contains("\\misatro") || tl.Contains("\\bratelin") || tl.Contains("\\valnorel") ||
                cl.Contains("\\misatro") || cl.Contains("\\valnorel")) return null;  // skip our own files

            // Applies only to Winlogon entries; a Shell or Userinit value holding just the stock
            // program is dropped here.
            if (string.Equals(kind, "Winlogon", StringComparison.OrdinalIgnoreCase) &&
                IsDefaultWinlogon(valueName, cl)) return null;

            bool signedDone = false, signedVal = false;
            // The signature check runs lazily and at most once per entry. It runs only if a rule
            // reaches it, and an exception or empty target counts as unsigned.
            Func<bool> isSigned = () =>
            {
                if (!signedDone) { signedDone = true; try { signedVal = !string.IsNullOrEmpty(target) && CatalogTrust.IsTrustedSigned(target); } catch { signedVal = false; } }
                return signedVal;
            };

            string baseName = "";
            try { baseName = Path.GetFileNameWithoutExtension(target ?? ""); } catch { }
            bool hasDir = false;
            try { hasDir = !string.IsNullOrEmpty(Path.GetDirectoryName(target ?? "")); } catch { }
            // Example: C:\Users\A\AppData\svchost.exe has the base name svchost and a directory
            // outside System32, so it is flagged High unless signed. A bare "svchost.exe" has no
            // directory and is skipped. The signature check sits last, so cheaper tests
            // short-circuit it.
            if (hasDir && baseName.Length > 0 && SystemNames.Contains(baseName) &&
                !string.IsNullOrEmpty(tl) && tl.IndexOf(@"\system32\", StringComparison.Ordinal) < 0 &&
                tl.IndexOf(@"\syswow64\", StringComparison.Ordinal) < 0 && !isSigned())
                return Make(kind, location, command, target, "impersonates a Windows process", true);

            string nonFileReason;
            // Checked before the whitelist and trusted-path rules, so it applies even to targets
            // under Program Files or System32.
            if (BadAutostartSweeper.IsMaliciousNonFileCommand(command, out nonFileReason))
                return Make(kind, location, command, target, nonFileReason, true);

            // Also runs before the whitelist and trusted-path rules. It catches script hosts whose
            // command names a user-folder payload even when the target is the host itself.
            if (IsScriptHostCommand(cl) && CommandReferencesUserWritablePayload(command))
                return Make(kind, location, command, target, "script host launches a payload from a user folder", true);

            // Needs both a listed value-name prefix and an install-rooted path. A "OneDrive" value
            // pointing into AppData is not whitelisted here.
            if (IsWhitelisted(valueName, tl)) return null;
            // Trusted locations are dropped without a signature check.
            if (IsTrustedSystemPath(tl))        return null;

            bool signed = isSigned();
            if (signed)
            {
                // Signed entries in user folders are logged so they stay visible without being
                // flagged.
                if (IsUserWritable(tl))
                    log("[persist] safe (signed) " + location + " -> " + target);
                return null;
            }

            // A script host loading its own script from a user-writable place is a textbook
            // fileless loader and is always worth surfacing.
            if ((cl.Contains("wscript") || cl.Contains("cscript") || cl.Contains("mshta")) &&
                ScriptExts.Any(e => cl.Contains(e)) &&
                IsUserWritable(tl))
                return Make(kind, location, command, target, "script loader from user folder", true);

            // The only Medium rule: an unsigned target in a user-writable folder ending in an
            // executable or script extension.
            if (!string.IsNullOrEmpty(tl) && IsUserWritable(tl) &&
                (tl.EndsWith(".exe") || tl.EndsWith(".scr") || tl.EndsWith(".com") || tl.EndsWith(".dll") || tl.EndsWith(".bat") || tl.EndsWith(".cmd") || ScriptExts.Any(e => tl.EndsWith(e))))
                return Make(kind, location, command, target, "unsigned autostart in a user folder", false);

            return null; // lives outside user-writable dirs or is not an executable/script — out of scope
        }

        /// <summary>Build a hit for a flagged autostart entry.</summary>
        static Hit Make(string kind, string location, string command, string target, string reason, bool high)
        {
            // A null target is stored as an empty string.
            return new Hit { Kind = kind, Location = location, Command = command, Target = target ?? "", Reason = reason, High = high };
        }

        static bool IsDefaultWinlogon(string valueName, string cl)
        {
            // cl is already lowercased, so the comparisons below use lowercase literals. Example:
            // "\"Explorer.exe\"" becomes explorer.exe and counts as default.
            string v = (cl ?? "").Trim().Trim('"').Trim();
            if (string.Equals(valueName, "Shell", StringComparison.OrdinalIgnoreCase))
            {
                return v == "explorer.exe" || v == "explorer";
            }
            if (string.Equals(valueName, "Userinit", StringComparison.OrdinalIgnoreCase))
            {
                string u = v.TrimEnd(',').Trim().Trim('"').Trim();
                return u == "userinit.exe" || u.EndsWith(@"\system32\userinit.exe", StringComparison.Ordinal) ||
                       u.EndsWith(@"\syswow64\userinit.exe", StringComparison.Ordinal);
            }
            // Any value other than Shell or Userinit is never treated as default.
            return false;
        }

        static bool IsWhitelisted(string valueName, string tl)
        {
            if (string.IsNullOrEmpty(valueName) || string.IsNullOrEmpty(tl)) return false;
            // Whitelisting applies only under System32, SysWOW64 or the Program Files folders.
            bool rooted = tl.Contains(@"\windows\system32\") || tl.Contains(@"\program files\") ||
                          tl.Contains(@"\program files (x86)\") || tl.Contains(@"\windows\syswow64\");
            if (!rooted) return false;
            // Prefix match, so a value named "OneDriveSetup" also matches "OneDrive".
            foreach (var good in GoodValueNames)
                if (valueName.StartsWith(good, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static bool IsTrustedSystemPath(string tl)
        {
            if (string.IsNullOrEmpty(tl)) return false;
            // Paths are lowercased, so these literals match any casing of the stored path.
            if (tl.Contains(@"\windows\system32\") || tl.Contains(@"\windows\syswow64\") || tl.Contains(@"\windows\winsxs\")) return true;
            // Example: c:\program files\vendor\app.exe is trusted here whatever its signature.
            if (tl.Contains(@"\program files\") || tl.Contains(@"\program files (x86)\")) return true;
            // ProgramData\Microsoft is treated as trusted.
            if (tl.Contains(@"\programdata\microsoft\")) return true;
            // Anything else under a drive's \windows\ root is trusted, except the temp, debug and tasks
            // subfolders.
            if (tl.Contains(@":\windows\") && !tl.Contains(@"\windows\temp\") && !tl.Contains(@"\windows\debug\") && !tl.Contains(@"\windows\tasks\")) return true;
            // Empty, unknown and user-profile paths end up here.
            return false;
        }

        static bool IsUserWritable(string tl)
        {
            // An empty target is never user-writable, so the Medium rule and the script-loader
            // rule need a resolved path.
            if (string.IsNullOrEmpty(tl)) return false;
            if (tl.Contains(@"\appdata\")) return true;
            if (tl.Contains(@"\users\public\")) return true;
            // Matches any path under a drive's Users folder, whichever profile or subfolder.
            if (tl.Contains(@":\users\")) return true; // any profile\<anything> — includes top-level dot-less folders
            if (tl.Contains(@"\temp\") || tl.Contains(@"\tmp\")) return true;
            if (tl.Contains(@"\windows\temp\") || tl.Contains(@"\windows\debug\")) return true;
            // ProgramData is user-writable except for its Microsoft subtree, mirroring
            // IsTrustedSystemPath.
            if (tl.Contains(@"\programdata\") && !tl.Contains(@"\programdata\microsoft\")) return true;
            if (tl.Contains(@"\$recycle") || tl.Contains(@"\recycler\")) return true;
            // Matches c:\x.exe but not c:\dir\x.exe, and only for the listed extensions.
            if (Regex.IsMatch(tl, @"^[a-z]:\\[^\\]+\.(exe|scr|com|bat|cmd|vbs|js)$")) return true; // directly under a drive root
            return false;
        }

        static bool IsScriptHostCommand(string cl)
        {
            if (string.IsNullOrEmpty(cl)) return false;
            // Substring tests on the lowercased command; "pwsh" covers the newer PowerShell
            // executable name.
            return cl.Contains("wscript") || cl.Contains("cscript") || cl.Contains("mshta") ||
                   cl.Contains("powershell") || cl.Contains("pwsh");
        }

        static bool CommandReferencesUserWritablePayload(string command)
        {
            string cl;
            // Expands variables in the whole command, so %TEMP% or %APPDATA% arguments become real
            // paths before matching.
            try { cl = Environment.ExpandEnvironmentVariables(command ?? ""); } catch { cl = command ?? ""; }
            cl = cl.ToLowerInvariant();
            // The same own-file exclusion as Classify, applied to the expanded text.
            if (cl.Contains("\\misatro") || cl.Contains("\\valnorel") || cl.Contains("\\bratelin")) return false;
            // Location and extension are tested anywhere in the command, not necessarily within
            // the same path.
            bool useful = cl.Contains("\\appdata\\") || cl.Contains("\\users\\public\\") ||
                          cl.Contains("\\temp\\") || cl.Contains("\\tmp\\") || cl.Contains("\\$recycle") ||
                          cl.Contains("\\windows\\temp\\") || cl.Contains(":\\users\\") ||
                          (cl.Contains("\\programdata\\") && !cl.Contains("\\programdata\\microsoft\\"));
            if (!useful) return false;
            // Example: "powershell -File %APPDATA%\a.ps1" expands to a path containing \appdata\
            // and .ps1, so this returns true.
            foreach (var ext in ScriptExts) if (cl.Contains(ext)) return true;
            return cl.Contains(".exe") || cl.Contains(".dll") || cl.Contains(".bat") || cl.Contains(".cmd") ||
                   cl.Contains(".scr") || cl.Contains(".com");
        }

        // ------------------------------------------------------------------ surfaces

        delegate void Sink(string kind, string location, string valueName, string command);

        static void ScanRunKeys(Sink add)
        {
            // Both views are read because 32-bit Run entries are stored separately. Both views use
            // the same label, so one target found in both yields a single footprint.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    foreach (string p in MachineRun)
                        ReadRun(hklm, p, "HKLM\\" + p, add);
                }
            }
            // HKU lists only the hives currently loaded, so profiles of users who are not logged
            // on are not read.
            using (var hku = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
            {
                string[] sids;
                // A failed enumeration yields no SIDs instead of aborting the machine-key results
                // already sent.
                try { sids = hku.GetSubKeyNames(); } catch { sids = new string[0]; }
                foreach (string sid in sids)
                {
                    // The _Classes subkeys hold class registrations, not the Software\...\Run
                    // trees.
                    if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string p in UserRun)
                        ReadRun(hku, sid + "\\" + p, "HKU\\" + sid + "\\" + p, add);
                }
            }
        }

        static void ReadRun(RegistryKey root, string subPath, string label, Sink add)
        {
            try
            {
                // A missing key returns null rather than throwing, and is skipped.
                using (var key = root.OpenSubKey(subPath))
                {
                    if (key == null) return;
                    // A non-string value becomes null and the sink drops it. RegistryKey.GetValue
                    // expands REG_EXPAND_SZ data before it arrives here. Locations look like
                    // "HKLM\...\Run::ValueName".
                    foreach (string vn in key.GetValueNames())
                        add("Run", label + "::" + vn, vn, key.GetValue(vn) as string);
                }
            }
            catch { }
        }

        static void ScanServicesKeys(Sink add)
        {
            // Services are read only from the 64-bit view.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var services = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                if (services == null) return;
                string[] names;
                // If the list of services cannot be read, the surface contributes nothing.
                try { names = services.GetSubKeyNames(); } catch { return; }
                foreach (string name in names)
                {
                    // Each service is wrapped on its own, so one unreadable subkey does not end
                    // the loop.
                    try
                    {
                        using (var sub = services.OpenSubKey(name))
                        {
                            string image = sub == null ? null : sub.GetValue("ImagePath") as string;
                            if (string.IsNullOrWhiteSpace(image)) continue; // services without an ImagePath are skipped
                            // The service name serves as the value name, so whitelist prefixes
                            // apply to service names too.
                            add("Service", @"HKLM\SYSTEM\CurrentControlSet\Services\" + name, name, image);
                        }
                    }
                    catch { }
                }
            }
        }

        static void ScanWinlogon(Sink add)
        {
            // Only the HKLM 64-bit Winlogon key is read.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            {
                if (key == null) return;
                // Only these two values are read; they reach IsDefaultWinlogon under these exact
                // names.
                foreach (string vn in new[] { "Userinit", "Shell" })
                {
                    string v = key.GetValue(vn) as string;
                    if (!string.IsNullOrWhiteSpace(v)) add("Winlogon", @"HKLM\...\Winlogon::" + vn, vn, v);
                }
            }
        }

        static void ScanStartupFolders(Sink add)
        {
            var dirs = new List<string>();
            try
            {
                // The parent of the current profile, e.g. C:\Users\A gives C:\Users. Every folder
                // under it then gets a Startup path, and folders without one are skipped below.
                string usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (usersRoot != null && Directory.Exists(usersRoot))
                    foreach (string p in Directory.GetDirectories(usersRoot))
                        dirs.Add(Path.Combine(p, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"));
            }
            catch { }
            // Adds the all-users Startup folder.
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)); } catch { }

            foreach (string dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                string[] files;
                try { files = Directory.GetFiles(dir); } catch { continue; }
                foreach (string f in files)
                {
                    // Shortcuts become their target command line; any other file is passed as its
                    // own path.
                    string target = f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ResolveShortcut(f) : f;
                    if (String.IsNullOrWhiteSpace(target)) continue;
                    // The file name without extension stands in for a value name for the whitelist
                    // prefix test.
                    add("Startup", f, Path.GetFileNameWithoutExtension(f), target);
                }
            }
        }

        static string ResolveShortcut(string lnkPath)
        {
            // Late binding: no reference to the WSH interop assembly is needed.
            object sh = null, lnk = null;
            try
            {
                // A missing ProgID means shortcuts cannot be resolved, and they are skipped.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                sh = Activator.CreateInstance(t);
                lnk = sh.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnkPath });
                // Read through reflection; a failure here lands in the outer catch and returns
                // null.
                string target = (string)lnk.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, lnk, null);
                string args = "";
                // Arguments are optional; a failure to read them still leaves the target usable.
                try { args = (string)lnk.GetType().InvokeMember("Arguments", System.Reflection.BindingFlags.GetProperty, null, lnk, null); } catch { }
                // Shortcuts with no file target, such as ones pointing at shell items, are
                // skipped.
                if (string.IsNullOrWhiteSpace(target)) return null;
                // Quoting the target keeps a path with spaces separate from the arguments after
                // it.
                return string.IsNullOrWhiteSpace(args) ? target : ("\"" + target + "\" " + args);
            }
            catch { return null; }
            finally
            {
                // Runs on every exit path so both COM objects are released even when resolution
                // fails.
                if (lnk != null) { try { Marshal.FinalReleaseComObject(lnk); } catch { } }
                if (sh  != null) { try { Marshal.FinalReleaseComObject(sh);  } catch { } }
            }
        }

        /// <summary>Walk %SystemRoot%\System32\Tasks and pull the &lt;Command&gt;/&lt;Arguments&gt;
        /// pair from every action of every task file.</summary>
        static void ScanScheduledTasks(Sink add)
        {
            string root;
            try { root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks"); } catch { return; }
            if (!Directory.Exists(root)) return;

            string[] files;
            // Task definitions are extensionless files in nested folders, hence "*" with
            // AllDirectories.
            try { files = Directory.GetFiles(root, "*", SearchOption.AllDirectories); } catch { return; }
            foreach (string f in files)
            {
                try
                {
                    // ReadAllText honors a byte-order mark, so UTF-16 task files decode correctly.
                    string xml = File.ReadAllText(f);
                    // Commands and arguments are paired by position: the i-th Command gets the
                    // i-th Arguments when one exists and is non-blank.
                    var cmds  = ExtractTags(xml, "Command").ToList();
                    var args  = ExtractTags(xml, "Arguments").ToList();
                    // Example: root C:\Windows\System32\Tasks and file ...\Tasks\Microsoft\Foo
                    // give the name "Microsoft\Foo".
                    string taskName = f.Length > root.Length ? f.Substring(root.Length).TrimStart('\\') : Path.GetFileName(f);
                    for (int i = 0; i < cmds.Count; i++)
                    {
                        string c = cmds[i];
                        if (String.IsNullOrWhiteSpace(c)) continue;
                        string full = (i < args.Count && !String.IsNullOrWhiteSpace(args[i]))
                            ? c + " " + args[i] : c;
                        // The task name serves as the value name, and every action of one task
                        // shares the same location.
                        add("Task", @"Scheduled Task: " + taskName, taskName, full);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// A plain text scan, not an XML parser. It matches only tags written exactly as
        /// &lt;Tag&gt;, in any case, and entities such as &amp;amp; stay undecoded.
        /// </summary>
        static IEnumerable<string> ExtractTags(string xml, string tag)
        {
            string open = "<" + tag + ">";
            string close = "</" + tag + ">";
            int i = 0;
            while (true)
            {
                int s = xml.IndexOf(open, i, StringComparison.OrdinalIgnoreCase);
                if (s < 0) yield break;
                // The search for the close tag starts at the open tag, so content runs to the
                // first matching close tag.
                int e = xml.IndexOf(close, s, StringComparison.OrdinalIgnoreCase);
                // A missing close tag ends the scan; no partial content is returned.
                if (e < 0) yield break;
                int start = s + open.Length;
                yield return xml.Substring(start, e - start).Trim();
                // Example: "<Command>a</Command><Command>b</Command>" yields "a" and then "b",
                // since the search resumes past each close tag.
                i = e + close.Length;
            }
        }
    }
}
