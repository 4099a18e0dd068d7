/*
 * Gathers the files Windows is set to start by itself and returns them as a de-duplicated list of
 * paths that exist on disk. It can also delete WMI event subscriptions that point at a given file.
 * ResolvedTargetFiles runs one collector per autostart location, and all of them fill one shared
 * case-insensitive set. Most collectors pass raw command lines through AddResolved and
 * ExtractExePath; the startup-folder and WMI collectors call set.Add directly. Several registry
 * collectors read both the 64- and 32-bit views, the run-key and Winlogon collectors also read
 * each loaded user hive, and the run-key collector mounts ntuser.dat to reach profiles that are
 * not loaded. WmiPersistence feeds consumer paths into that set and, through RemoveReferencing,
 * deletes consumers, then their bindings, then their filters, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrateLin.Engine
{
    // Resolves currently-registered autorun entries (run keys, services, Winlogon,
    // debugger hijacks, AppInit_DLLs, startup folders, scheduled tasks and WMI
    // subscriptions) to the absolute paths of the programs they launch. Only
    // targets that exist on disk are returned.
    public static class AutorunEnumerator
    {
        /// <summary>
        /// Extensions that can end the program part of an unquoted command line. ExtractExePath
        /// cuts at whichever match ends first in the string, so the order of this array does not
        /// matter.
        /// </summary>
        private static readonly string[] ExeExts = {
            ".exe", ".dll", ".scr", ".com", ".bat", ".cmd", ".pif", ".sys",
            ".js", ".vbs", ".vbe", ".wsf", ".ps1", ".jar", ".ocx", ".cpl"
        };

        /// <summary>
        /// Machine-wide Run-style keys, read under HKLM once per registry view by RunKeys; a key
        /// absent in a view is skipped quietly by ReadValues.
        /// </summary>
        private static readonly string[] MachineRunPaths = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServices",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunServicesOnce",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
        };

        /// <summary>
        /// Per-user Run-style keys. RunKeys prefixes them with a SID for live hives under
        /// HKEY_USERS and uses them bare for offline hives mounted by ForEachOfflineHive.
        /// </summary>
        private static readonly string[] UserRunPaths = {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
        };

        /// <summary>
        /// Because this is an iterator, no registry, disk or WMI access happens until the caller
        /// starts enumerating. All collectors then run to completion before the first path is
        /// yielded, and enumerating twice repeats the whole scan.
        /// </summary>
        public static IEnumerable<string> ResolvedTargetFiles()
        {
            // Case-insensitive, so C:\Windows\x.exe and c:\windows\X.EXE found in different
            // locations count once.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            RunKeys(set);
            Services(set);
            Winlogon(set);
            ImageFileExecutionOptions(set);
            AppInitDlls(set);
            StartupFolders(set);
            ScheduledTasks(set);
            Wmi(set);
            // Existence is checked last, so a bare or relative name such as notepad survives
            // collection and is dropped here unless File.Exists resolves it against the current
            // directory. A File.Exists call that throws counts as missing.
            foreach (string f in set)
            {
                bool ex = false;
                try { ex = File.Exists(f); } catch { }
                if (ex) yield return f;
            }
        }

        // Single point where a command line becomes an autorun target.
        private static void AddResolved(HashSet<string> set, string command)
        {
            // Null, empty or whitespace commands yield nothing, so collectors can pass raw
            // GetValue results straight in.
            string f = ExtractExePath(command);
            if (!string.IsNullOrWhiteSpace(f)) set.Add(f);
        }

        // A command line reduced to the single file it launches: skip any leading
        // switches and quoting, expand environment variables (%SystemRoot%, ...),
        // then take everything up to the extension that ends the executable.
        internal static string ExtractExePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            string c = command.Trim();
            // Expansion runs before the quote test below, so a quoted %ProgramFiles% path is still
            // recognised; a failed expansion leaves the text unchanged.
            try { c = Environment.ExpandEnvironmentVariables(c); } catch { }
            // Strips the NT object-manager prefix used in some service ImagePath values, e.g.
            // \??\C:\x\y.sys becomes C:\x\y.sys.
            c = c.Replace(@"\??\", string.Empty);

            // Kernel NT form: \SystemRoot\System32\... → %SystemRoot%\System32\...
            // Environment.ExpandEnvironmentVariables does not map this token.
            string winRoot;
            try
            {
                winRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // If winRoot is C:\Windows, then \SystemRoot\System32\drivers\a.sys becomes
                // C:\Windows\System32\drivers\a.sys, and a bare System32\b.exe becomes
                // C:\Windows\System32\b.exe.
                if (c.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                    c = winRoot + c.Substring(@"\SystemRoot".Length);
                else if (c.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
                    c = Path.Combine(winRoot, c);
            }
            catch { }

            string exe;
            // In the quoted form the path is everything up to the next quote, e.g. "C:\A
            // B\app.exe" /x gives C:\A B\app.exe. An unmatched quote takes the rest of the string.
            if (c.StartsWith("\""))
            {
                int end = c.IndexOf('"', 1);
                exe = end > 0 ? c.Substring(1, end - 1) : c.Substring(1);
            }
            else
            {
                // In the unquoted form a space cannot mark the end of the path (C:\Program
                // Files\...), so the path ends where the earliest-ending known extension ends. For
                // C:\Program Files\App\app.exe -silent the .exe match puts cut just after app.exe.
                int cut = -1;
                string lower = c.ToLowerInvariant();
                foreach (string ext in ExeExts)
                {
                    int i = lower.IndexOf(ext, StringComparison.Ordinal);
                    if (i >= 0) { int e = i + ext.Length; if (cut == -1 || e < cut) cut = e; }
                }
                // With no known extension the first space ends the path, e.g. notepad foo gives
                // notepad; with no space the whole string is kept.
                if (cut > 0) exe = c.Substring(0, cut);
                else { int sp = c.IndexOf(' '); exe = sp > 0 ? c.Substring(0, sp) : c; }
            }

            // Removes stray quotes left when an extension match or an unmatched quote left one at
            // either end.
            exe = exe.Trim().Trim('"');

            // rundll32/regsvr32 hosts: the autorun target is the dll argument, not the host.
            try
            {
                // Path.GetFileName can throw on invalid path characters; the catch then falls
                // through to returning exe unchanged.
                string nm = Path.GetFileName(exe).ToLowerInvariant();
                if (nm == "rundll32.exe" || nm == "regsvr32.exe" || nm == "rundll32" || nm == "regsvr32")
                {
                    // The search runs over the full expanded command c. For rundll32.exe
                    // C:\x\y.dll,Entry it finds C:\x\y.dll, and passing exe as the exclusion stops
                    // the host itself from being returned.
                    string dll = FindTokenWithExt(c, new[] { ".dll", ".ocx", ".cpl" }, exe);
                    if (dll != null) return dll;
                }
            }
            catch { }
            return exe;
        }

        /// <summary>
        /// Checks each extension in exts in order, using only its first occurrence, and widens
        /// backwards from that match to the start of its token. If a quote directly follows the
        /// extension, only a quote ends the token, so spaces inside it are kept; otherwise a quote,
        /// comma or space ends it. For example, rundll32 "C:\A B\y.dll",Run yields C:\A B\y.dll. A
        /// candidate equal to exclude, or three characters or shorter, is rejected and the next
        /// extension is tried.
        /// </summary>
        private static string FindTokenWithExt(string full, string[] exts, string exclude)
        {
            string lower = full.ToLowerInvariant();
            foreach (string ext in exts)
            {
                int i = lower.IndexOf(ext, StringComparison.Ordinal);
                if (i < 0) continue;
                int end = i + ext.Length;
                int start = end - 1;
                string stops = end < full.Length && full[end] == '"' ? "\"" : "\", ";
                while (start > 0 && stops.IndexOf(full[start - 1]) < 0) start--;
                string cand = full.Substring(start, end - start).Trim().Trim('"', ',');
                if (!string.Equals(cand, exclude, StringComparison.OrdinalIgnoreCase) && cand.Length > 3)
                    return cand;
            }
            return null;
        }

        /// <summary>
        /// Reads run keys from three sources: HKLM in both views, where duplicates collapse in the
        /// set; each live user hive; and each offline user hive.
        /// </summary>
        private static void RunKeys(HashSet<string> set)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                foreach (string path in MachineRunPaths) ReadValues(lm, path, set);
                ReadRunOnceEx(lm, RunOnceExMachine, set);
            }
            // Live hives are reached through the HKEY_USERS root, so every path must carry the SID
            // as its first component.
            ForEachUserHive((hive, sid) =>
            {
                foreach (string path in UserRunPaths) ReadValues(hive, sid + "\\" + path, set);
                ReadRunOnceEx(hive, sid + "\\" + RunOnceExUser, set);
            });
            // Offline hives arrive already opened at their own root, so the same paths are used
            // without a SID.
            ForEachOfflineHive(root =>
            {
                foreach (string path in UserRunPaths) ReadValues(root, path, set);
                ReadRunOnceEx(root, RunOnceExUser, set);
            });
        }

        /// <summary>
        /// RunOnceEx holds commands in subkeys as well as in its own values, so ReadRunOnceEx walks
        /// one level of subkeys.
        /// </summary>
        private const string RunOnceExMachine = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnceEx";
        private const string RunOnceExUser = @"Software\Microsoft\Windows\CurrentVersion\RunOnceEx";

        /// <summary>
        /// Reads the values directly under subPath and under each immediate child key; deeper
        /// levels are not visited. A missing key returns early, and a registry error while listing
        /// children ends the walk for that root.
        /// </summary>
        private static void ReadRunOnceEx(RegistryKey root, string subPath, HashSet<string> set)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(subPath))
                {
                    if (k == null) return;
                    // Each level is reopened from root by path, so ReadValues opens and disposes
                    // its own key and a failing child does not affect its siblings.
                    ReadValues(root, subPath, set);
                    foreach (string sub in k.GetSubKeyNames())
                        ReadValues(root, subPath + "\\" + sub, set);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only string data reaches AddResolved as text. Multi-string and DWORD values are not
        /// strings, so the as cast turns them into null and AddResolved ignores them. Expandable
        /// strings come back from GetValue already expanded by default.
        /// </summary>
        private static void ReadValues(RegistryKey root, string subPath, HashSet<string> set)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(subPath))
                {
                    if (k == null) return;
                    foreach (string name in k.GetValueNames()) AddResolved(set, k.GetValue(name) as string);
                }
            }
            catch { }
        }

        // SYSTEM hive, read without regedit's \Registry\Machine\ prefix: the
        // registry API takes the top-level key as an enum and sub-keys as bare
        // paths. RegistryView.Registry64 pins the 64-bit view regardless of
        // whether this process runs as x86 under WOW64.
        private static void Services(HashSet<string> set)
        {
            // Each service key is read under its own try, so one unreadable service does not end
            // the scan.
            try
            {
                using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry64))
                using (RegistryKey services = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    if (services == null) return;
                    foreach (string name in services.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey svc = services.OpenSubKey(name))
                            {
                                if (svc == null) continue;
                                string image = svc.GetValue("ImagePath") as string;
                                // exe only decides which branch runs. The else branch passes the
                                // raw image, so AddResolved repeats the same extraction, and a key
                                // with no ImagePath adds nothing in either branch.
                                string exe = ExtractExePath(image);
                                // svchost-hosted services point at svchost.exe; the real
                                // target is the ServiceDll under their Parameters key.
                                if (exe != null && Path.GetFileName(exe).StartsWith("svchost", StringComparison.OrdinalIgnoreCase))
                                    using (RegistryKey p = svc.OpenSubKey("Parameters"))
                                        AddResolved(set, (p?.GetValue("ServiceDll")) as string);
                                else
                                    AddResolved(set, image);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Userinit and Shell hold comma-separated program lists that Winlogon starts at logon;
        /// each entry goes through ExtractExePath on its own.
        /// </summary>
        private static void Winlogon(HashSet<string> set)
        {
            try
            {
                using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey wl = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
                {
                    if (wl != null)
                    {
                        foreach (string e in SplitList(wl.GetValue("Userinit") as string)) AddResolved(set, e);
                        foreach (string e in SplitList(wl.GetValue("Shell") as string)) AddResolved(set, e);
                    }
                }
            }
            catch { }

            // Per-user value that overrides the machine default.
            ForEachUserHive((hive, sid) =>
            {
                try
                {
                    // Only Shell is read per user; Userinit is taken from the machine key alone.
                    using (RegistryKey wl = hive.OpenSubKey(sid + @"\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
                    {
                        if (wl == null) return;
                        foreach (string e in SplitList(wl.GetValue("Shell") as string)) AddResolved(set, e);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones; null or blank input yields
        /// nothing.
        /// </summary>
        private static IEnumerable<string> SplitList(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) yield break;
            foreach (string part in v.Split(','))
                if (!string.IsNullOrWhiteSpace(part)) yield return part.Trim();
        }

        // Debugger value under HKLM\...\Image File Execution Options\<image>:
        // executing the named program swaps in the Debugger, so a planted value
        // is a hijack. Read both 64- and 32-bit views.
        private static void ImageFileExecutionOptions(HashSet<string> set)
        {
            // Every image subkey is visited, but only those holding a Debugger string add
            // anything. When the key or value is absent, k?.GetValue gives null and AddResolved
            // ignores it.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey ifeo = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"))
                    {
                        // continue inside the using blocks still disposes lm and ifeo before the
                        // next view is opened.
                        if (ifeo == null) continue;
                        foreach (string name in ifeo.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey k = ifeo.OpenSubKey(name))
                                    AddResolved(set, k?.GetValue("Debugger") as string);
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }

        // AppInit_DLLs value: named libraries are force-loaded into every process
        // that loads user32.dll, so each listed dll is an autorun target.
        private static void AppInitDlls(HashSet<string> set)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey win = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows"))
                    {
                        string v = win?.GetValue("AppInit_DLLs") as string;
                        // An absent or blank value skips that view. Otherwise the value is split
                        // on spaces and commas, and each token is resolved as its own path.
                        if (string.IsNullOrWhiteSpace(v)) continue;
                        foreach (string part in v.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                            AddResolved(set, part);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a list of per-profile Startup folders plus the all-users one, then adds shortcut
        /// targets and plain files from each folder that exists. Unlike the registry collectors,
        /// these paths do not go through ExtractExePath.
        /// </summary>
        private static void StartupFolders(HashSet<string> set)
        {
            var dirs = new List<string>();
            try
            {
                // The profiles folder named in ProfileList, or else the parent of the current
                // user's profile, is taken as the folder that holds every
                // profile. Each subfolder is assumed to follow the same Startup layout, and
                // missing ones are skipped at 331.
                string profiles = null;
                using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey pl = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                    profiles = pl?.GetValue("ProfilesDirectory") as string;
                // Fallback example: if the current profile is C:\Users\name, its parent C:\Users
                // is used as the profiles folder.
                if (string.IsNullOrEmpty(profiles))
                    profiles = Path.GetDirectoryName(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                // Every subfolder is tried, including ones that are not user profiles; the
                // Directory.Exists test below drops those without a Startup folder.
                if (profiles != null && Directory.Exists(profiles))
                    foreach (string d in Directory.GetDirectories(profiles))
                        dirs.Add(Path.Combine(d, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"));
            }
            catch { }
            // The all-users Startup folder is added under its own try, so a failure while listing
            // profiles does not lose it.
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)); }
            catch { }

            foreach (string dir in dirs)
            {
                // GetFolderPath returns an empty string when a special folder is unavailable,
                // which is why empty entries are expected here.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                string[] files;
                // An unreadable folder is skipped, and the remaining folders are still listed.
                try { files = Directory.GetFiles(dir); }
                catch { continue; }
                foreach (string f in files)
                {
                    // Shortcut files: ResolveShortcut resolves the .lnk target before
                    // add; plain files pass through unchanged.
                    if (f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        string lnkTarget = ResolveShortcut(f);
                        if (!string.IsNullOrWhiteSpace(lnkTarget)) set.Add(lnkTarget);
                    }
                    else
                    {
                        // Every non-shortcut file is added as found, whatever its type.
                        set.Add(f);
                    }
                }
            }
        }

        // Resolves a shortcut (.lnk) file to its target executable via the WScript.Shell COM
        // object, so autorun .lnk persistence points are containable rather than ignored.
        // Returns null if unresolvable.
        private static string ResolveShortcut(string lnkPath)
        {
            // The WScript.Shell ProgID exposes the IWshShell methods through
            // dynamic dispatch.
            object shell = null; object lnk = null;
            try
            {
                // The ProgID lookup returns null where WScript.Shell is not registered, and that
                // is treated as unresolvable.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                shell = Activator.CreateInstance(t);
                // CreateShortcut on an existing path loads that .lnk. TargetPath is only read, and
                // Save is never called, so the file is not changed.
                lnk = ((dynamic)shell).CreateShortcut(lnkPath);
                string target = ((dynamic)lnk).TargetPath;
                // An empty target yields null, so the caller adds nothing for that shortcut.
                return string.IsNullOrWhiteSpace(target) ? null : target;
            }
            catch { return null; }
            finally
            {
                // Both COM wrappers are released in the finally on every path, the shortcut before
                // the shell that created it, so repeated calls do not keep COM objects alive until
                // finalisation.
                if (lnk != null) { try { Marshal.FinalReleaseComObject(lnk); } catch { } }
                if (shell != null) { try { Marshal.FinalReleaseComObject(shell); } catch { } }
            }
        }

        /// <summary>
        /// Reads the task definition files kept under the System folder's Tasks directory and
        /// resolves each Command element they contain.
        /// </summary>
        private static void ScheduledTasks(HashSet<string> set)
        {
            string root;
            // If the System folder path cannot be built, this collector ends without adding
            // anything.
            try { root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks"); }
            catch { return; }
            if (!Directory.Exists(root)) return;

            // An explicit stack rather than recursion, so one unreadable folder
            // does not stop the listing of its siblings.
            var defs = new List<string>();
            var dirs = new Stack<string>();
            dirs.Push(root);
            while (dirs.Count > 0)
            {
                string d = dirs.Pop();
                // Subfolders are pushed before the folder's own files are listed. Each step has
                // its own try, so a folder whose children cannot be listed still contributes its
                // files.
                try { foreach (string sub in Directory.GetDirectories(d)) dirs.Push(sub); }
                catch { }
                try { defs.AddRange(Directory.GetFiles(d)); }
                catch { }
            }

            // Every collected file is read whole as text, whatever its name. One that cannot be
            // read, or has no Command element, contributes nothing.
            foreach (string task in defs)
            {
                try
                {
                    // Every <Command> element of the task definition is a launched program.
                    foreach (string action in ExtractTags(File.ReadAllText(task), "Command"))
                    {
                        // Commands often use variables such as %windir%, which ExtractExePath
                        // expands before the path is cut.
                        AddResolved(set, action);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the trimmed text between each &lt;tag&gt; and the next &lt;/tag&gt;, matching
        /// tag names case-insensitively and resuming the search after each close tag. Only the
        /// exact open form &lt;tag&gt; is matched, so an element written with attributes is not
        /// found. For example, &lt;Command&gt;%windir%\a.exe&lt;/Command&gt; yields %windir%\a.exe.
        /// An open tag with no later close tag ends the scan.
        /// </summary>
        private static IEnumerable<string> ExtractTags(string xml, string tag)
        {
            string open = "<" + tag + ">", close = "</" + tag + ">";
            int pos = 0;
            for (;;)
            {
                int start = xml.IndexOf(open, pos, StringComparison.OrdinalIgnoreCase);
                if (start < 0) yield break;
                int end = xml.IndexOf(close, start, StringComparison.OrdinalIgnoreCase);
                if (end < 0) yield break;
                int cs = start + open.Length;
                yield return xml.Substring(cs, end - cs).Trim();
                pos = end + close.Length;
            }
        }

        // Event-consumer bindings fire on a WMI event, not a logon, so they are
        // a background-autostart vector even though no runkey names the action.
        private static void Wmi(HashSet<string> set)
        {
            // Paths from WmiPersistence were already reduced by ExtractExePath there, so they are
            // added directly.
            try
            {
                foreach (string f in WmiPersistence.ReferencedFiles())
                    if (!string.IsNullOrWhiteSpace(f)) set.Add(f);
            }
            catch { }
        }

        // HKEY_USERS enumeration that skips the _Classes hives, so a per-user
        // autorun under another profile's SID is read.
        private static void ForEachUserHive(Action<RegistryKey, string> body)
        {
            // Only SIDs with the S-1-5-21 prefix, the form used for local and domain user
            // accounts, are passed on, which leaves out service accounts such as S-1-5-18. The
            // _Classes check is needed because those keys carry the same prefix.
            try
            {
                using (RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                {
                    foreach (string sid in users.GetSubKeyNames())
                    {
                        if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!sid.StartsWith("S-1-5-21", StringComparison.OrdinalIgnoreCase)) continue;
                        // body receives the HKEY_USERS root plus the SID, and an exception in it
                        // skips only that user.
                        try { body(users, sid); } catch { }
                    }
                }
            }
            catch { }
        }

        // load the on-disk hive of offline (never-logged-on) user profiles under
        // a private HKEY_USERS name, read its Run/RunOnce keys, and always
        // unload. Hive files are raw exclusively-opened = unreadable until
        // loaded. SeBackup/SeRestore enabled so RegLoadKey works as the service.
        private static void EnablePriv(string name)
        {
            // Opens this process's token, looks up the LUID of the named privilege and enables it;
            // any failing step returns quietly. If enabling does not take effect, the later
            // RegLoadKeyW call fails and that profile is skipped.
            IntPtr tok = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), 0x28 /* TOKEN_ADJUST_PRIVILEGES(0x20)|TOKEN_QUERY(0x8) */, out tok)) return;
                long luid;
                if (!LookupPrivilegeValueW(null, name, out luid)) return;
                TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attr = 2 /* SE_PRIVILEGE_ENABLED */ };
                AdjustTokenPrivileges(tok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
            finally { if (tok != IntPtr.Zero) CloseHandle(tok); }
        }

        /// <summary>
        /// Native TOKEN_PRIVILEGES with exactly one LUID_AND_ATTRIBUTES entry. Pack = 4 keeps the
        /// 64-bit Luid at offset 4, as in the native layout where a LUID is two 32-bit halves;
        /// default packing would move it to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES { public int Count; public long Luid; public int Attr; }

        [DllImport("advapi32.dll", EntryPoint = "RegLoadKeyW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegLoadKeyW(IntPtr hKey, string lpSubKey, string lpFile);
        [DllImport("advapi32.dll", EntryPoint = "RegUnLoadKeyW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegUnLoadKeyW(IntPtr hKey, string lpSubKey);
        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, uint access, out IntPtr tok);
        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValueW(string sys, string name, out long luid);
        [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tok, bool disableAll, ref TOKEN_PRIVILEGES np, int len, IntPtr prev, IntPtr rl);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Predefined HKEY_USERS handle. The unchecked int cast sign-extends to the handle value
        /// Windows expects when IntPtr is 64 bits wide.
        /// </summary>
        private static readonly IntPtr HKEY_USERS_PTR = new IntPtr(unchecked((int)0x80000003));

        /// <summary>
        /// Mounts the ntuser.dat of each user profile that is listed in ProfileList but not present
        /// in HKEY_USERS. It passes the mounted root to body, then unloads the hive before moving
        /// to the next profile.
        /// </summary>
        private static void ForEachOfflineHive(Action<RegistryKey> body)
        {
            try
            {
                EnablePriv("SeBackupPrivilege");
                EnablePriv("SeRestorePrivilege");
                var loadedSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Stripping _Classes maps a classes-hive name back to its SID, so a user whose
                // only loaded key is the classes hive still counts as loaded.
                using (RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                    foreach (string sid in users.GetSubKeyNames())
                        loadedSids.Add(sid.Replace("_Classes", ""));
                using (RegistryKey profList = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    if (profList == null) return;
                    foreach (string sid in profList.GetSubKeyNames())
                    {
                        if (!sid.StartsWith("S-1-5-21", StringComparison.OrdinalIgnoreCase)) continue;
                        if (loadedSids.Contains(sid)) continue; // already active = in HKEY_USERS
                        string profile = null;
                        try { using (RegistryKey pk = profList.OpenSubKey(sid)) profile = pk?.GetValue("ProfileImagePath") as string; } catch { }
                        if (string.IsNullOrEmpty(profile)) continue;
                        // ProfileImagePath may hold variables such as %SystemDrive%, so it is
                        // expanded before ntuser.dat is appended.
                        string hivePath = Path.Combine(Environment.ExpandEnvironmentVariables(profile), "ntuser.dat");
                        if (!File.Exists(hivePath)) continue;
                        // The prefix keeps the mount name apart from live SID keys under
                        // HKEY_USERS. A non-zero RegLoadKeyW result, such as a locked hive or a
                        // missing privilege, skips the profile.
                        string mount = "TQOff_" + sid;
                        if (RegLoadKeyW(HKEY_USERS_PTR, mount, hivePath) != 0) continue;
                        try
                        {
                            try
                            {
                                // A fresh HKEY_USERS handle is opened after loading, and the using
                                // blocks close both keys before the finally runs, because
                                // unloading fails while handles into the hive are still open.
                                using (RegistryKey users2 = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                                using (RegistryKey hive = users2.OpenSubKey(mount))
                                    if (hive != null) body(hive);
                            }
                            catch { }
                        }
                        finally
                        {
                            // Unloading sits in the finally, so it is attempted even when body
                            // throws.
                            try { RegUnLoadKeyW(HKEY_USERS_PTR, mount); } catch { }
                        }
                    }
                }
            }
            catch { }
        }
    }

    // WMI persistence: __EventFilter + CommandLine/ActiveScriptEventConsumer fire
    // code on a system event, invisible to every autorun-dir / runkey / task check.
    internal static class WmiPersistence
    {
        /// <summary>
        /// Namespace that holds permanent event filters, consumers and bindings; each method below
        /// connects to it afresh.
        /// </summary>
        private const string ScopePath = @"\\.\root\subscription";

        /// <summary>
        /// Collects the executable paths and command templates of command-line consumers and the
        /// script file names of script consumers. Entries may repeat, and the caller's set removes
        /// duplicates. A connection failure returns the empty list.
        /// </summary>
        public static IEnumerable<string> ReferencedFiles()
        {
            var files = new List<string>();
            try
            {
                var scope = new ManagementScope(ScopePath);
                scope.Connect();
                ForEach(scope, "CommandLineEventConsumer", mo =>
                {
                    AddExe(files, mo["ExecutablePath"] as string);
                    AddExe(files, mo["CommandLineTemplate"] as string);
                });
                ForEach(scope, "ActiveScriptEventConsumer", mo =>
                {
                    AddExe(files, mo["ScriptFileName"] as string);
                });
            }
            catch { }
            return files;
        }

        /// <summary>
        /// Same reduction as AddResolved, but it appends to a list instead of a set.
        /// </summary>
        private static void AddExe(List<string> files, string cmd)
        {
            string f = AutorunEnumerator.ExtractExePath(cmd);
            if (!string.IsNullOrWhiteSpace(f)) files.Add(f);
        }

        /// <summary>
        /// Removal runs in three dependent passes. Consumers matching mal are deleted and their
        /// names kept; then bindings whose Consumer reference names one of them are deleted and
        /// their filter names kept; then those filters are deleted. Nothing happens if the
        /// namespace cannot be reached, and the later passes are skipped when no named consumer was
        /// deleted.
        /// </summary>
        public static void RemoveReferencing(string mal, RemediationResult r, Action<string> log)
        {
            // A null log becomes a no-op, so the body can call it without checks.
            if (log == null) log = _ => { };
            ManagementScope scope;
            try { scope = new ManagementScope(ScopePath); scope.Connect(); }
            catch { return; }

            var badConsumers = new List<string>();
            string[] consumerClasses = { "CommandLineEventConsumer", "ActiveScriptEventConsumer" };
            foreach (string cls in consumerClasses)
            {
                // Each class is queried separately with the same matching callback; closure
                // supplies the label used when a deleted consumer has no Name.
                string closure = cls;
                ForEach(scope, closure, mo =>
                {
                    string name = mo["Name"] as string;
                    // The fields are tested in turn, and the test stops at the first one that
                    // contains mal according to Refs. With no match the object is left alone.
                    if (!(Refs(mo["ExecutablePath"] as string, mal)
                        || Refs(mo["CommandLineTemplate"] as string, mal)
                        || Refs(mo["ScriptFileName"] as string, mal)
                        || Refs(mo["ScriptText"] as string, mal)))
                        return;
                    try
                    {
                        mo.Delete();
                        // Only named consumers are recorded, because the binding pass can match a
                        // consumer only by its name.
                        if (!string.IsNullOrEmpty(name)) badConsumers.Add(name);
                        r.Removed.Add("WMI consumer: " + (name ?? closure));
                        log("[remediate] removed WMI event consumer '" + name + "'");
                    }
                    catch (Exception ex) { log("[remediate] WMI consumer delete failed: " + ex.Message); }
                });
            }
            if (badConsumers.Count == 0) return;

            var badFilters = new List<string>();
            ForEach(scope, "__FilterToConsumerBinding", mo =>
            {
                // Consumer holds an object path such as
                // \\.\root\subscription:CommandLineEventConsumer.Name="X", so searching for the
                // quoted "X" finds the bindings of a deleted consumer X.
                string consumerRef = mo["Consumer"] as string ?? string.Empty;
                if (!badConsumers.Exists(n => consumerRef.IndexOf("\"" + n + "\"", StringComparison.OrdinalIgnoreCase) >= 0))
                    return;
                string filterRef = mo["Filter"] as string ?? string.Empty;
                try
                {
                    mo.Delete();
                    r.Removed.Add("WMI binding");
                    log("[remediate] removed WMI filter-to-consumer binding");
                    // The filter name is queued only after the binding delete succeeds.
                    string fname = ExtractRefName(filterRef);
                    if (fname != null) badFilters.Add(fname);
                }
                catch (Exception ex) { log("[remediate] WMI binding delete failed: " + ex.Message); }
            });

            foreach (string fname in badFilters)
            {
                try
                {
                    // The name goes into a single-quoted WQL literal, so backslashes are doubled
                    // and quotes escaped; for example, a'b becomes Name='a\'b'.
                    var q = new ObjectQuery("SELECT * FROM __EventFilter WHERE Name='" + fname.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                    using (var s = new ManagementObjectSearcher(scope, q))
                    using (var coll = s.Get())
                        foreach (ManagementObject mo in coll)
                            using (mo)
                            {
                                try
                                {
                                    // Each matching filter is deleted under its own try, and a
                                    // failed delete is neither recorded nor logged.
                                    mo.Delete();
                                    r.Removed.Add("WMI filter: " + fname);
                                    log("[remediate] removed WMI event filter '" + fname + "'");
                                }
                                catch { }
                            }
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs body on every instance of cls in scope and disposes each object afterwards. An
        /// exception from body affects only that instance, and a failed query means body is never
        /// called.
        /// </summary>
        private static void ForEach(ManagementScope scope, string cls, Action<ManagementObject> body)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + cls)))
                using (var coll = s.Get())
                    foreach (ManagementObject mo in coll)
                        using (mo)
                        {
                            try { body(mo); } catch { }
                        }
            }
            catch { }
        }

        // Pulls the object name out of a WMI object path, e.g.
        //   \\.\root\subscription:__EventFilter.Name="Foo" -> Foo
        // Used to resolve the Filter side of a deleted binding so the now-orphan
        // filter can be removed. Returns null when the path has no Name key.
        private static string ExtractRefName(string reference)
        {
            try
            {
                // A binding with no Filter passes an empty reference, which has no Name= and so
                // returns null.
                int i = reference.IndexOf("Name=", StringComparison.OrdinalIgnoreCase);
                if (i < 0) return null;
                int q1 = reference.IndexOf('"', i);
                if (q1 < 0) return null;
                int q2 = reference.IndexOf('"', q1 + 1);
                if (q2 < 0) return null;
                return reference.Substring(q1 + 1, q2 - q1 - 1);
            }
            catch { return null; }
        }

        /// <summary>
        /// Case-insensitive substring test of mal against data with its quotes removed, then
        /// against the environment-expanded form. For example, data %APPDATA%\x.exe with mal
        /// C:\Users\name\AppData\Roaming\x.exe fails the first test and passes the second if
        /// APPDATA expands to C:\Users\name\AppData\Roaming. Empty input on either side returns
        /// false.
        /// </summary>
        private static bool Refs(string data, string mal)
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(mal)) return false;
            string d = data.Replace("\"", string.Empty);
            if (d.IndexOf(mal, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                string ex = Environment.ExpandEnvironmentVariables(d);
                // The second search runs only when expansion changed the text, since otherwise it
                // would repeat the first.
                if (!string.Equals(ex, d, StringComparison.Ordinal)
                    && ex.IndexOf(mal, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch { }
            return false;
        }
    }
}
