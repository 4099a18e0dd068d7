using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // Freezes the attributed ransomware writer in the kernel (NtSuspendProcess) the moment the
    // guard decides, so no further file is encrypted while the kill, tree kill and quarantine
    // run. With no pid, every live process of the image is frozen.
    public static class RansomKernelBlock
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint h);
        [DllImport("ntdll.dll")]
        private static extern int NtSuspendProcess(nint hProcess);
        private const uint PROCESS_SUSPEND_RESUME = 0x0800;

        public static void Block(int pid, string image, Action<string> log)
        {
            log = log ?? (_ => { });
            int frozen = 0;
            try
            {
                if (pid > 4 && Suspend(pid)) frozen++;
                if (!string.IsNullOrEmpty(image))
                {
                    string name = null;
                    try { name = System.IO.Path.GetFileNameWithoutExtension(image); } catch { }
                    if (!string.IsNullOrEmpty(name))
                    {
                        foreach (var p in Process.GetProcessesByName(name))
                        {
                            try
                            {
                                if (p.Id == pid || p.Id <= 4) continue;
                                string img = null;
                                try { img = ProcessKiller.ImagePathForPid(p.Id); } catch { }
                                if (!string.Equals(img, image, StringComparison.OrdinalIgnoreCase)) continue;
                                if (Suspend(p.Id)) frozen++;
                            }
                            catch { }
                            finally { try { p.Dispose(); } catch { } }
                        }
                    }
                }
                log(string.Format("[ransom-guard] kernel block: froze {0} process(es) pid={1} image={2}", frozen, pid, image ?? "?"));
            }
            catch (Exception ex)
            {
                log("[ransom-guard] kernel block unavailable: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static bool Suspend(int pid)
        {
            nint h = OpenProcess(PROCESS_SUSPEND_RESUME, false, pid);
            if (h == 0) return false;
            try { return NtSuspendProcess(h) >= 0; }
            finally { CloseHandle(h); }
        }
    }
}
