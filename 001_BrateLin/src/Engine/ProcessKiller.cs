using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrateLin.Engine
{
    // What a kill pass did: the pids stopped, the pids that would not stop, and one
    // "pid (name)" line per stopped process.
    public sealed class KillResult
    {
        public readonly List<int> Killed = new List<int>();
        public readonly List<int> Resisted = new List<int>();
        public readonly List<string> Summary = new List<string>();

        public bool AnyKilled { get { return Killed.Count > 0; } }
        public bool AnyResisted { get { return Resisted.Count > 0; } }

        /// <summary>Short text for logs and quarantine entries, e.g. "killed 4120 (x.exe)";
        /// null when nothing was stopped.</summary>
        public string Note()
        {
            if (Killed.Count == 0) return null;
            return "killed " + (Summary.Count > 0 ? string.Join(", ", Summary) : string.Join(", ", Killed));
        }
    }

    /// <summary>
    /// Stops processes. Never the system pseudo-processes, this process, or a Windows-critical
    /// image. <see cref="KillByPid"/> also spares the genuine Windows binaries in the Windows
    /// folder (shared hosts such as powershell.exe); <see cref="KillByPidForce"/> is the call
    /// that clears those.
    /// </summary>
    public static class ProcessKiller
    {
        // Script interpreters: their image is a Windows binary, the code they run is not.
        private static readonly HashSet<string> ScriptHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "powershell.exe", "powershell_ise.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "cmd.exe",
        };

        // Hosts that run someone else's code and may be force-killed when that code is malicious.
        private static readonly HashSet<string> ForceKillableHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "powershell.exe", "powershell_ise.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe",
            "rundll32.exe", "regsvr32.exe", "cmd.exe", "wmic.exe", "installutil.exe", "hh.exe",
        };

        public static bool IsScriptHost(string imagePath)
        {
            string name = Leaf(imagePath);
            return name != null && ScriptHosts.Contains(name);
        }

        public static bool IsForceKillableHost(string imagePath)
        {
            string name = Leaf(imagePath);
            return name != null && ForceKillableHosts.Contains(name);
        }

        /// <summary>Stops one process. On success <paramref name="summary"/> is
        /// "pid (name)"; on refusal or failure it says why.</summary>
        public static bool KillByPid(int pid, out string summary)
        {
            return Kill(pid, false, out summary);
        }

        /// <summary>As <see cref="KillByPid"/>, but also stops a host whose image lies in the
        /// Windows folder. Critical images stay untouched.</summary>
        public static bool KillByPidForce(int pid, out string summary)
        {
            return Kill(pid, true, out summary);
        }

        /// <summary>Stops every process running the given image, each with its child tree.</summary>
        public static KillResult KillTreeForFile(string imagePath)
        {
            var result = new KillResult();
            if (string.IsNullOrEmpty(imagePath)) return result;
            string target = Normalize(imagePath);
            Dictionary<int, int> parents = ParentMap();
            foreach (Process p in SafeProcesses())
            {
                int pid;
                try { pid = p.Id; } catch { p.Dispose(); continue; }
                p.Dispose();
                string img = ImagePathForPid(pid);
                if (img == null || !string.Equals(Normalize(img), target, StringComparison.OrdinalIgnoreCase)) continue;
                KillTree(pid, parents, result);
            }
            return result;
        }

        /// <summary>Stops every process whose image file name matches, e.g. "x.exe".</summary>
        public static KillResult KillAllByImageName(string imageName)
        {
            var result = new KillResult();
            if (string.IsNullOrEmpty(imageName)) return result;
            string name = Path.GetFileNameWithoutExtension(imageName);
            Process[] procs;
            try { procs = Process.GetProcessesByName(name); } catch { return result; }
            foreach (Process p in procs)
            {
                int pid;
                try { pid = p.Id; } catch { p.Dispose(); continue; }
                p.Dispose();
                AddOutcome(result, pid);
            }
            return result;
        }

        /// <summary>The full image path of a running process, or null.</summary>
        public static string ImagePathForPid(int pid)
        {
            if (pid <= 0) return null;
            try
            {
                IntPtr h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
                if (h != IntPtr.Zero)
                {
                    try
                    {
                        var sb = new StringBuilder(1024);
                        int size = sb.Capacity;
                        if (QueryFullProcessImageName(h, 0, sb, ref size)) return sb.ToString(0, size);
                    }
                    finally { CloseHandle(h); }
                }
            }
            catch { /* not Windows: fall back to the managed view */ }
            try
            {
                using (Process p = Process.GetProcessById(pid))
                    return p.MainModule.FileName;
            }
            catch { return null; }
        }

        /// <summary>The parent pid of a process, or 0 when unknown.</summary>
        public static int GetParentPid(int pid)
        {
            if (pid <= 0) return 0;
            int parent;
            return ParentMap().TryGetValue(pid, out parent) ? parent : 0;
        }

        // ---- internals ----

        private static bool Kill(int pid, bool force, out string summary)
        {
            summary = null;
            if (pid <= 4) { summary = "refused: system process " + pid; return false; }
            int self;
            using (Process me = Process.GetCurrentProcess()) self = me.Id;
            if (pid == self) { summary = "refused: own process"; return false; }

            Process p;
            try { p = Process.GetProcessById(pid); }
            catch { summary = "no process with pid " + pid; return false; }
            using (p)
            {
                string img = ImagePathForPid(pid);
                string name = img != null ? Path.GetFileName(img) : SafeName(p);
                if (img != null && ProtectionPolicy.IsSystemCritical(img))
                { summary = "refused: critical system image " + img; return false; }
                if (!force && img != null && SystemFileProtectionGate.IsProtectedSystemFile(img)
                    && !DestructiveActionGate.IsForeignBinaryInWindowsDir(img))
                { summary = "refused: protected Windows host " + name; return false; }
                try
                {
                    p.Kill();
                    // Kill only asks; the wait confirms the process is gone.
                    if (!p.WaitForExit(3000)) { summary = "pid " + pid + " did not exit"; return false; }
                }
                catch (Exception ex)
                {
                    // The process may have ended on its own between lookup and kill.
                    bool gone = false;
                    try { gone = p.HasExited; } catch { }
                    if (!gone) { summary = ex.Message; return false; }
                }
                summary = pid + " (" + (name ?? "?") + ")";
                return true;
            }
        }

        // Children first, so a parent cannot respawn a child that is about to go.
        private static void KillTree(int pid, Dictionary<int, int> parents, KillResult result)
        {
            var seen = new HashSet<int>();
            var order = new List<int>();
            Collect(pid, parents, seen, order);
            order.Reverse();
            foreach (int p in order) AddOutcome(result, p);
        }

        private static void Collect(int pid, Dictionary<int, int> parents, HashSet<int> seen, List<int> order)
        {
            if (!seen.Add(pid)) return;
            order.Add(pid);
            foreach (var kv in parents)
                if (kv.Value == pid && kv.Key != pid) Collect(kv.Key, parents, seen, order);
        }

        private static void AddOutcome(KillResult result, int pid)
        {
            if (result.Killed.Contains(pid) || result.Resisted.Contains(pid)) return;
            string s;
            if (Kill(pid, false, out s)) { result.Killed.Add(pid); result.Summary.Add(s); }
            else if (!(s ?? "").StartsWith("no process", StringComparison.Ordinal)) result.Resisted.Add(pid);
        }

        // pid -> parent pid for every running process, from a Toolhelp snapshot.
        private static Dictionary<int, int> ParentMap()
        {
            var map = new Dictionary<int, int>();
            IntPtr snap = IntPtr.Zero;
            try
            {
                snap = CreateToolhelp32Snapshot(Th32csSnapProcess, 0);
                if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return map;
                var e = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                if (!Process32First(snap, ref e)) return map;
                do { map[(int)e.th32ProcessID] = (int)e.th32ParentProcessID; }
                while (Process32Next(snap, ref e));
            }
            catch { /* not Windows: no parent information */ }
            finally { if (snap != IntPtr.Zero && snap != new IntPtr(-1)) { try { CloseHandle(snap); } catch { } } }
            return map;
        }

        private static Process[] SafeProcesses()
        {
            try { return Process.GetProcesses(); } catch { return new Process[0]; }
        }

        private static string SafeName(Process p)
        {
            try { return p.ProcessName; } catch { return null; }
        }

        private static string Leaf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                string p = path.Trim().Trim('"');
                int slash = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
                return slash >= 0 ? p.Substring(slash + 1) : p;
            }
            catch { return null; }
        }

        private static string Normalize(string path)
        {
            try { return Path.GetFullPath(path.Trim().Trim('"')); } catch { return path; }
        }

        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint Th32csSnapProcess = 0x00000002;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")]
        private static extern bool Process32First(IntPtr snapshot, ref PROCESSENTRY32 entry);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")]
        private static extern bool Process32Next(IntPtr snapshot, ref PROCESSENTRY32 entry);
    }
}
