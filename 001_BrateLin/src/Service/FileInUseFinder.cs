/*
 * Asks the Windows Restart Manager which processes hold any of a set of files open, and returns
 * their PIDs with image paths. FindHolders opens a session and registers the non-empty paths. It
 * then queries the list once to learn the size needed and again to fill an array, filters and
 * deduplicates PIDs, and ends the session on every path after it opens. Failures return whatever
 * was collected so far, often an empty list, rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrateLin.Service
{
    internal static class FileInUseFinder
    {
        /// <summary>
        /// Field order and types follow the native structure so that RmGetList can fill an array of
        /// them. Each string length adds one for the terminating null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        private const int RM_INVALID_SESSION = -1;
        private const int CCH_RM_SESSION_KEY = 32;
        private const int CCH_RM_MAX_APP_NAME = 255;
        private const int CCH_RM_MAX_SVC_NAME = 63;
        private const int ERROR_MORE_DATA = 234;
        private const int RmRebootReasonNone = 0;

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(
            out uint pSessionHandle,
            int dwSessionFlags,
            string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(
            uint pSessionHandle,
            uint nFiles, string[] rgsFilenames,
            uint nApplications, [In] object[] rgApplications,
            uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(
            uint dwSessionHandle,
            out uint pnProcInfoNeeded,
            ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
            ref uint lpdwRebootReasons);

        /// <summary>
        /// ImagePath is null when neither the main module nor ProcessKiller yields a path.
        /// </summary>
        public sealed class Candidate
        {
            public int Pid;
            public string ImagePath;
        }

        // Returns every PID holding any of `paths`, via the Restart Manager API.
        // System processes (PID <= 4) are skipped.
        public static List<Candidate> FindHolders(params string[] paths)
        {
            var result = new List<Candidate>();
            var seen = new HashSet<int>();
            if (paths == null) return result;

            var valid = new List<string>();
            foreach (string p in paths)
                if (!string.IsNullOrEmpty(p)) valid.Add(p);
            if (valid.Count == 0) return result;

            uint handle;
            int ret;
            // A GUID in N format is 32 hex digits, so the whole GUID becomes a fresh session key
            // of the length the API expects.
            string sessionKey = Guid.NewGuid().ToString("N").Substring(0, CCH_RM_SESSION_KEY);
            ret = RmStartSession(out handle, 0, sessionKey);
            if (ret != 0) return result;

            try
            {
                ret = RmRegisterResources(
                    handle,
                    (uint)valid.Count, valid.ToArray(),
                    0, null, 0, null);
                if (ret != 0) return result;

                uint needed = 0, count = 0, reboot = 0;
                // This is a sizing call with count 0 and no array. ERROR_MORE_DATA means holders
                // exist, with their number in needed; a 0 return means none, and the method ends
                // with an empty list.
                ret = RmGetList(handle, out needed, ref count, null, ref reboot);
                if (ret != ERROR_MORE_DATA || needed == 0)
                    return result;

                RM_PROCESS_INFO[] procs = new RM_PROCESS_INFO[needed];
                count = needed;
                // If the set of holders grows between the two calls, this call does not return 0
                // and the method returns nothing.
                ret = RmGetList(handle, out needed, ref count, procs, ref reboot);
                if (ret != 0) return result;

                for (int i = 0; i < count; i++)
                {
                    int pid = procs[i].Process.dwProcessId;
                    if (pid <= 4) continue;
                    // seen drops any PID reported more than once.
                    if (!seen.Add(pid)) continue;

                    result.Add(new Candidate
                    {
                        Pid = pid,
                        ImagePath = SafeImage(pid)
                    });
                }
            }
            catch { }
            finally
            {
                // The session ends in finally, including after the early returns inside try.
                try { RmEndSession(handle); } catch { }
            }

            return result;
        }

        /// <summary>
        /// MainModule can fail for processes in other sessions or of other bitness, so
        /// ProcessKiller's lookup is tried next, and null is returned if both fail.
        /// </summary>
        private static string SafeImage(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid))
                    return p.MainModule?.FileName;
            }
            catch
            {
                // Fallback when the main module can't be read.
                try { return BrateLin.Engine.ProcessKiller.ImagePathForPid(pid); }
                catch { return null; }
            }
        }
    }
}
