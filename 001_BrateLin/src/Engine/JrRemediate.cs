using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace BrateLin.Engine
{
    /// <summary>
    /// Persistence remediation for one detected file: finds every autostart that launches it
    /// (Run/RunOnce keys of the machine and of each loaded user, Winlogon Shell/Userinit,
    /// services, IFEO debuggers, AppInit_DLLs, Startup-folder items, scheduled tasks, WMI event
    /// consumers) and removes them, drops Defender exclusions that cover it and, when the file
    /// could not be removed now, deletes it at the next reboot. With a file we handled
    /// (<c>knownOurs</c>) it also sweeps malicious non-file autostarts, hosts-file redirects of
    /// security sites and browser hijacks. When the file is not ours and still in place (e.g.
    /// the action was "log"), the hooks are only reported.
    /// Windows system files, critical images, runtime dependencies and the product's own files
    /// are never remediated: hooks that name them are not the threat's.
    /// </summary>
    public static class JrRemediate
    {
        private static readonly object _lock = new object();

        private static readonly string[] MachineRun = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServices",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServicesOnce",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
        };
        private static readonly string[] UserRun = {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
        };

        // Sites malware blocks or redirects in the hosts file to keep security tools from
        // updating; any hosts line for them is removed.
        private static readonly string[] SecurityDomains = {
            "virustotal.com", "kaspersky.com", "eset.com", "avast.com", "avg.com", "mcafee.com", "symantec.com",
            "norton.com", "malwarebytes.com", "bitdefender.com", "sophos.com", "trendmicro.com", "f-secure.com",
            "drweb.com", "avira.com", "comodo.com", "emsisoft.com", "hitmanpro.com", "windowsupdate.com",
            "update.microsoft.com", "wdcp.microsoft.com", "wdcpalt.microsoft.com", "definitionupdates.microsoft.com",
            "smartscreen.microsoft.com",
        };

        /// <summary>Remediates with the policy of the saved settings.</summary>
        public static RemediationResult ForFile(string path, string malwareName, bool knownOurs, Action<string> log)
        {
            BrateLinSettings s = null;
            try { s = BrateLinSettings.Load(); } catch { }
            return ForFile(path, malwareName, knownOurs, RemediationPolicy.FromSettings(s, true), log);
        }

        public static RemediationResult ForFile(string path, string malwareName, bool knownOurs, RemediationPolicy pol, Action<string> log)
        {
            var r = new RemediationResult();
            log = log ?? delegate { };
            if (string.IsNullOrEmpty(path)) return r;
            pol = pol ?? RemediationPolicy.FromSettings(null, true);
            string mal = string.IsNullOrEmpty(malwareName) ? "Malware" : malwareName;
            try
            {
                if (OwnFileGuard.IsOwn(path) || SystemFileProtectionGate.IsProtectedSystemFile(path)
                    || ProtectionPolicy.IsSystemCritical(path) || DestructiveActionGate.IsRuntimeDependency(path))
                {
                    log("[remediate] skipped (protected/own image, its hooks are not the threat's): " + path);
                    return r;
                }
                bool present = false;
                try { present = File.Exists(path); } catch { }
                // A file that is gone (quarantined or deleted) leaves only dead hooks, which are
                // removed even when the caller did not take the file itself.
                bool mayRemove = knownOurs || !present;
                lock (_lock)
                {
                    if (pol.DoPersistence) Persistence(path, mayRemove, r, log);
                    if (pol.DoExclusions) DefenderExclusions(path, mayRemove, r, log);
                    if (knownOurs)
                    {
                        if (pol.DoBadAutostart) { try { BadAutostartSweeper.Sweep(r, log); } catch (Exception ex) { log("[remediate] bad-autostart sweep error: " + ex.Message); } }
                        if (pol.DoHosts) Hosts(r, log);
                        if (pol.DoBrowser) { try { BrowserHijackSanitizer.Sanitize(r, log); } catch (Exception ex) { log("[remediate] browser sweep error: " + ex.Message); } }
                    }
                    if (knownOurs && pol.DoReboot && present && File.Exists(path))
                    {
                        bool reboot;
                        if (FileEraser.Erase(path, out reboot)) log("[remediate] deleted remaining file " + path);
                        else if (reboot)
                        {
                            r.RebootNeeded = true;
                            try { RebootFlag.Set(mal); } catch { }
                            log("[remediate] file locked — queued for delete at reboot: " + path);
                        }
                        else log("[remediate] could not delete or queue " + path);
                    }
                }
                if (r.Any) log("[remediate] " + mal + ": " + r.Summary());
            }
            catch (Exception ex) { log("[remediate] error for " + path + ": " + ex.Message); }
            // One line per run in <DataDir>/remediation_log.jsonl; the main window shows the last.
            try
            {
                string line = "{\"ts\":" + Quarantine.J(DateTime.UtcNow.ToString("o")) + ",\"path\":" + Quarantine.J(path) + ",\"threat\":" + Quarantine.J(mal)
                            + ",\"removed\":[" + string.Join(",", r.Removed.ConvertAll(Quarantine.J)) + "],\"reboot\":" + (r.RebootNeeded ? "true" : "false") + "}";
                lock (_lock) File.AppendAllText(Path.Combine(BrateLinSettings.DataDir, "remediation_log.jsonl"), line + Environment.NewLine);
            }
            catch { }
            return r;
        }

        // ------------------------------------------------------------------ persistence

        private static void Persistence(string path, bool mayRemove, RemediationResult r, Action<string> log)
        {
            try
            {
                ForEachRunKey((key, label) =>
                {
                    foreach (string vn in key.GetValueNames())
                    {
                        r.PersistenceScanned++;
                        if (!Refs(key.GetValue(vn) as string, path)) continue;
                        string name = vn;
                        Act(r, mayRemove, "Run key: " + label + "::" + name, () => key.DeleteValue(name, false), log);
                    }
                });
            }
            catch (Exception ex) { log("[remediate] run-key error: " + ex.Message); }
            try { Winlogon(path, mayRemove, r, log); } catch (Exception ex) { log("[remediate] winlogon error: " + ex.Message); }
            try { Services(path, mayRemove, r, log); } catch (Exception ex) { log("[remediate] service error: " + ex.Message); }
            try { Ifeo(path, mayRemove, r, log); } catch (Exception ex) { log("[remediate] IFEO error: " + ex.Message); }
            try { AppInit(path, mayRemove, r, log); } catch (Exception ex) { log("[remediate] AppInit error: " + ex.Message); }
            try { StartupFolders(path, mayRemove, r, log); } catch (Exception ex) { log("[remediate] startup error: " + ex.Message); }
            try { ScheduledTasks(path, mayRemove, r, log); } catch (Exception ex) { log("[remediate] task error: " + ex.Message); }
            if (mayRemove) { try { WmiPersistence.RemoveReferencing(path, r, log); } catch (Exception ex) { log("[remediate] WMI error: " + ex.Message); } }
        }

        /// <summary>Calls <paramref name="body"/> with each existing Run-type key (opened for
        /// writing where allowed): the machine's in both registry views, the current user's and
        /// every loaded user hive's.</summary>
        internal static void ForEachRunKey(Action<RegistryKey, string> body)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        foreach (string p in MachineRun) Visit(hklm, p, "HKLM\\" + p, body);
                }
                catch { }
            }
            try { foreach (string p in UserRun) Visit(Registry.CurrentUser, p, "HKCU\\" + p, body); } catch { }
            try
            {
                using (var hku = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                {
                    foreach (string sid in hku.GetSubKeyNames())
                    {
                        if (!sid.StartsWith("S-1-5-21", StringComparison.OrdinalIgnoreCase) || sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                        foreach (string p in UserRun) Visit(hku, sid + "\\" + p, "HKU\\" + sid + "\\" + p, body);
                    }
                }
            }
            catch { }
        }

        private static void Visit(RegistryKey root, string sub, string label, Action<RegistryKey, string> body)
        {
            RegistryKey k = null;
            try { k = root.OpenSubKey(sub, true); } catch { }
            if (k == null) { try { k = root.OpenSubKey(sub, false); } catch { } }
            if (k == null) return;
            using (k) { try { body(k, label); } catch { } }
        }

        private static void Winlogon(string path, bool mayRemove, RemediationResult r, Action<string> log)
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var wl = OpenRw(hklm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            {
                if (wl == null) return;
                foreach (string vn in new[] { "Shell", "Userinit" })
                {
                    string v = wl.GetValue(vn) as string;
                    if (string.IsNullOrEmpty(v)) continue;
                    r.PersistenceScanned++;
                    if (!Refs(v, path)) continue;
                    var keep = new List<string>();
                    foreach (string part in v.Split(','))
                        if (part.Trim().Length > 0 && !Refs(part, path)) keep.Add(part.Trim());
                    string fixedValue = keep.Count > 0 ? string.Join(",", keep)
                        : vn == "Shell" ? "explorer.exe" : SystemFileProtectionGate.WindowsDir + @"\system32\userinit.exe";
                    if (vn == "Userinit" && !fixedValue.EndsWith(",")) fixedValue += ",";
                    string name = vn;
                    Act(r, mayRemove, "Winlogon " + name + " entry", () => wl.SetValue(name, fixedValue, RegistryValueKind.String), log);
                }
            }
        }

        private static void Services(string path, bool mayRemove, RemediationResult r, Action<string> log)
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var services = OpenRw(hklm, @"SYSTEM\CurrentControlSet\Services"))
            {
                if (services == null) return;
                foreach (string name in services.GetSubKeyNames())
                {
                    string image = null, dll = null;
                    try
                    {
                        using (var svc = services.OpenSubKey(name))
                        {
                            if (svc == null) continue;
                            image = svc.GetValue("ImagePath") as string;
                            using (var p = svc.OpenSubKey("Parameters")) dll = p?.GetValue("ServiceDll") as string;
                        }
                    }
                    catch { continue; }
                    if (image == null && dll == null) continue;
                    r.PersistenceScanned++;
                    if (!Refs(image, path) && !Refs(dll, path)) continue;
                    string svcName = name;
                    Act(r, mayRemove, "Service: " + svcName, () =>
                    {
                        // Disabled first, so it cannot start again even if the key cannot go.
                        using (var svc = services.OpenSubKey(svcName, true)) svc?.SetValue("Start", 4, RegistryValueKind.DWord);
                        services.DeleteSubKeyTree(svcName, false);
                    }, log);
                }
            }
        }

        private static void Ifeo(string path, bool mayRemove, RemediationResult r, Action<string> log)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var ifeo = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"))
                {
                    if (ifeo == null) continue;
                    foreach (string name in ifeo.GetSubKeyNames())
                    {
                        string dbg = null;
                        try { using (var k = ifeo.OpenSubKey(name)) dbg = k?.GetValue("Debugger") as string; } catch { }
                        if (dbg == null) continue;
                        r.PersistenceScanned++;
                        if (!Refs(dbg, path)) continue;
                        string image = name;
                        Act(r, mayRemove, "IFEO debugger: " + image, () =>
                        {
                            using (var k = ifeo.OpenSubKey(image, true)) k?.DeleteValue("Debugger", false);
                        }, log);
                    }
                }
            }
        }

        private static void AppInit(string path, bool mayRemove, RemediationResult r, Action<string> log)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var win = OpenRw(hklm, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows"))
                {
                    string v = win?.GetValue("AppInit_DLLs") as string;
                    if (string.IsNullOrWhiteSpace(v)) continue;
                    r.PersistenceScanned++;
                    if (!Refs(v, path)) continue;
                    var keep = new List<string>();
                    foreach (string part in v.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        if (!Refs(part, path)) keep.Add(part);
                    Act(r, mayRemove, "AppInit DLL: " + path, () => win.SetValue("AppInit_DLLs", string.Join(" ", keep), RegistryValueKind.String), log);
                }
            }
        }

        private static void StartupFolders(string path, bool mayRemove, RemediationResult r, Action<string> log)
        {
            var dirs = new List<string>();
            try
            {
                string profiles = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (!string.IsNullOrEmpty(profiles) && Directory.Exists(profiles))
                    foreach (string d in Directory.GetDirectories(profiles))
                        dirs.Add(Path.Combine(d, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"));
            }
            catch { }
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.Startup)); } catch { }
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)); } catch { }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in dirs)
            {
                if (string.IsNullOrEmpty(dir) || !seen.Add(dir) || !Directory.Exists(dir)) continue;
                string[] files;
                try { files = Directory.GetFiles(dir); } catch { continue; }
                foreach (string f in files)
                {
                    r.PersistenceScanned++;
                    bool hit = string.Equals(f, path, StringComparison.OrdinalIgnoreCase);
                    if (!hit) hit = Refs(StartupCommand(f), path);
                    if (!hit) continue;
                    string item = f;
                    Act(r, mayRemove, "Startup item: " + Path.GetFileName(item), () => { File.SetAttributes(item, FileAttributes.Normal); File.Delete(item); }, log);
                }
            }
        }

        // What a Startup-folder item launches: a shortcut's command, or the text of a small
        // script (a .bat/.vbs that starts the payload).
        private static string StartupCommand(string file)
        {
            try
            {
                if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    var link = LnkParser.Parse(File.ReadAllBytes(file));
                    return link?.EffectiveCommand();
                }
                var fi = new FileInfo(file);
                if (fi.Length > 0 && fi.Length <= 64 * 1024) return File.ReadAllText(file);
            }
            catch { }
            return null;
        }

        private static void ScheduledTasks(string path, bool mayRemove, RemediationResult r, Action<string> log)
        {
            string root = Path.Combine(SystemFileProtectionGate.WindowsDir, @"System32\Tasks");
            if (!Directory.Exists(root)) return;
            string[] files;
            try { files = Directory.GetFiles(root, "*", SearchOption.AllDirectories); } catch { return; }
            foreach (string f in files)
            {
                string xml;
                try { xml = File.ReadAllText(f); } catch { continue; }
                r.PersistenceScanned++;
                if (!Refs(xml.Replace("&amp;", "&"), path)) continue;
                string task = f.Substring(root.Length).TrimStart('\\');
                string taskFile = f;
                Act(r, mayRemove, "Scheduled task: " + task, () =>
                {
                    // The task scheduler keeps its own cache, so the task is deleted through it;
                    // the file alone goes only when schtasks cannot run.
                    if (!SchtasksDelete(task)) File.Delete(taskFile);
                }, log);
            }
        }

        private static bool SchtasksDelete(string task)
        {
            try
            {
                var psi = new ProcessStartInfo("schtasks.exe", "/Delete /TN \"\\" + task.Replace("\"", "") + "\" /F")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return false;
                    p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return false; }
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------ exclusions / hosts

        private static void DefenderExclusions(string path, bool mayRemove, RemediationResult r, Action<string> log)
        {
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    string np = path.Replace('/', '\\');
                    string file = np.Substring(np.LastIndexOf('\\') + 1);
                    string ext = Path.GetExtension(file);
                    foreach (string kind in new[] { "Paths", "Processes", "Extensions" })
                    {
                        using (var k = OpenRw(hklm, @"SOFTWARE\Microsoft\Windows Defender\Exclusions\" + kind))
                        {
                            if (k == null) continue;
                            foreach (string vn in k.GetValueNames())
                            {
                                r.ExclusionsScanned++;
                                string x = vn.Trim().TrimEnd('\\');
                                if (x.Length == 0) continue;
                                bool covers = kind == "Paths"
                                    ? path.Equals(x, StringComparison.OrdinalIgnoreCase) || path.StartsWith(x + "\\", StringComparison.OrdinalIgnoreCase)
                                    : kind == "Processes"
                                        ? x.Equals(path, StringComparison.OrdinalIgnoreCase) || x.Equals(file, StringComparison.OrdinalIgnoreCase)
                                        : !string.IsNullOrEmpty(ext) && x.TrimStart('.').Equals(ext.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
                                if (!covers) continue;
                                string name = vn;
                                Act(r, mayRemove, "Defender exclusion (" + kind + "): " + name, () => k.DeleteValue(name, false), log);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { log("[remediate] exclusion error: " + ex.Message); }
        }

        private static void Hosts(RemediationResult r, Action<string> log)
        {
            try
            {
                r.HostsScanned++;
                string hosts = Path.Combine(SystemFileProtectionGate.WindowsDir, @"System32\drivers\etc\hosts");
                if (!File.Exists(hosts)) return;
                string[] lines = File.ReadAllLines(hosts);
                var keep = new List<string>(lines.Length);
                var removed = new List<string>();
                foreach (string ln in lines)
                {
                    string t = ln.Trim();
                    int hash = t.IndexOf('#');
                    if (hash >= 0) t = t.Substring(0, hash).Trim();
                    string[] tok = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    string bad = null;
                    for (int i = 1; i < tok.Length && bad == null; i++)
                        if (IsSecurityHost(tok[i])) bad = tok[i];
                    if (bad == null) { keep.Add(ln); continue; }
                    removed.Add("hosts: " + bad + " -> " + tok[0]);
                }
                if (removed.Count == 0) return;
                try { File.SetAttributes(hosts, FileAttributes.Normal); } catch { }
                File.WriteAllLines(hosts, keep.ToArray(), new UTF8Encoding(false));
                foreach (string x in removed) { r.Removed.Add(x); log("[remediate] removed " + x); }
            }
            catch (Exception ex) { log("[remediate] hosts error: " + ex.Message); }
        }

        private static bool IsSecurityHost(string host)
        {
            string h = host.Trim().TrimEnd('.').ToLowerInvariant();
            foreach (string d in SecurityDomains)
                if (h == d || h.EndsWith("." + d, StringComparison.Ordinal)) return true;
            foreach (string d in ProductInfo.BrandAllowDomains)
                if (h == d || h.EndsWith("." + d, StringComparison.Ordinal)) return true;
            return false;
        }

        // ------------------------------------------------------------------ helpers

        private static void Act(RemediationResult r, bool mayRemove, string what, Action remove, Action<string> log)
        {
            if (!mayRemove) { log("[remediate] found " + what + " (left in place: the file was not taken)"); return; }
            try
            {
                remove();
                r.Removed.Add(what);
                log("[remediate] removed " + what);
            }
            catch (Exception ex) { log("[remediate] could not remove " + what + ": " + ex.Message); }
        }

        private static RegistryKey OpenRw(RegistryKey root, string sub)
        {
            try { var k = root.OpenSubKey(sub, true); if (k != null) return k; } catch { }
            try { return root.OpenSubKey(sub, false); } catch { return null; }
        }

        // True when the command or data names the file (quotes dropped, variables expanded).
        private static bool Refs(string data, string path)
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(path)) return false;
            string d = data.Replace("\"", string.Empty);
            if (d.IndexOf(path, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                string ex = Environment.ExpandEnvironmentVariables(d);
                if (!string.Equals(ex, d, StringComparison.Ordinal) && ex.IndexOf(path, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch { }
            return false;
        }
    }
}
