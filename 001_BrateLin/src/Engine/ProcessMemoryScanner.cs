using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrateLin.Engine
{
    /// <summary>
    /// Fileless-threat check: reads the committed, private, executable memory of a process
    /// (where injected shellcode and reflectively loaded PEs live; image-backed code is
    /// covered by the file scan) and passes each region to the engine's buffer scan.
    /// Returns the threat name, or null when nothing matched or the process could not be read.
    /// </summary>
    public static class ProcessMemoryScanner
    {
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint PROCESS_VM_READ = 0x0010;
        private const uint MEM_COMMIT = 0x1000;
        private const uint MEM_PRIVATE = 0x20000;
        private const uint PAGE_GUARD = 0x100;
        private const uint PAGE_NOACCESS = 0x01;
        private const uint PAGE_EXECUTE_ANY = 0x10 | 0x20 | 0x40 | 0x80; // EXECUTE, _READ, _READWRITE, _WRITECOPY
        // Bounds keep one scan short: a region is read up to 16 MB, a process up to 64 MB.
        private const long MaxRegionBytes = 16L * 1024 * 1024;
        private const long MaxTotalBytes = 64L * 1024 * 1024;

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress;
            public IntPtr AllocationBase;
            public uint AllocationProtect;
            public IntPtr RegionSize;
            public uint State;
            public uint Protect;
            public uint Type;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualQueryEx(IntPtr hProcess, IntPtr address, out MEMORY_BASIC_INFORMATION info, IntPtr length);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        public static string ScanPrivateExec(int pid, TQScanEngine engine, string scanCfg, Action<string> log)
        {
            if (engine == null || pid <= 4) return null;
            log = log ?? delegate { };
            try { if (pid == Process.GetCurrentProcess().Id) return null; } catch { }
            IntPtr h = IntPtr.Zero;
            try
            {
                h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
                if (h == IntPtr.Zero) return null;
                long total = 0;
                long addr = 0;
                int infoSize = Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION));
                while (total < MaxTotalBytes)
                {
                    MEMORY_BASIC_INFORMATION mbi;
                    if (VirtualQueryEx(h, new IntPtr(addr), out mbi, new IntPtr(infoSize)) == IntPtr.Zero) break;
                    long regionSize = mbi.RegionSize.ToInt64();
                    if (regionSize <= 0) break;
                    bool candidate = mbi.State == MEM_COMMIT && mbi.Type == MEM_PRIVATE
                                  && (mbi.Protect & PAGE_EXECUTE_ANY) != 0
                                  && (mbi.Protect & (PAGE_GUARD | PAGE_NOACCESS)) == 0;
                    if (candidate)
                    {
                        long len = Math.Min(Math.Min(regionSize, MaxRegionBytes), MaxTotalBytes - total);
                        byte[] buf = new byte[len];
                        IntPtr read;
                        if (ReadProcessMemory(h, mbi.BaseAddress, buf, new IntPtr(len), out read) && read.ToInt64() > 0)
                        {
                            long got = read.ToInt64();
                            if (got < len) Array.Resize(ref buf, (int)got);
                            total += got;
                            ScanResult r = engine.ScanBuffer(buf, scanCfg, "pid" + pid + "@0x" + mbi.BaseAddress.ToInt64().ToString("x"));
                            if (r != null && r.Verdict == ScanVerdict.Infected)
                            {
                                log("[mem] pid " + pid + ": " + r.MalwareName + " in private executable memory at 0x" + mbi.BaseAddress.ToInt64().ToString("x"));
                                return string.IsNullOrEmpty(r.MalwareName) ? "Fileless.Malware" : r.MalwareName;
                            }
                        }
                    }
                    long next = mbi.BaseAddress.ToInt64() + regionSize;
                    if (next <= addr) break;
                    addr = next;
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // No Windows memory API on this host.
            }
            catch (Exception ex) { log("[mem] pid " + pid + " scan error: " + ex.Message); }
            finally { if (h != IntPtr.Zero) { try { CloseHandle(h); } catch { } } }
            return null;
        }
    }
}
