/*
 * Watches kernel file ETW events and queues paths written over the network that look worth
 * scanning. A background thread runs a real-time TraceEvent session on
 * Microsoft-Windows-Kernel-File, and OnEvent filters each event. It remembers file names by file
 * key, because write events can arrive without a name. It converts NT device paths to drive or UNC
 * form, keeps only network paths, and rewrites UNC paths that point at this machine's own shares
 * to their local paths. It then passes on only files with watched extensions outside skipped
 * folders. A second thread logs the event counters every 30 seconds until Stop is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Session;

namespace BrateLin.Service
{
    internal sealed class KernelFileEtwWatcher
    {
        private readonly Action<string> _log;
        private readonly Action<string> _enqueue;
        private Thread _thread;
        private Thread _hb;
        private volatile bool _stop;
        private IDisposable _session;
        /// <summary>
        /// Counters read by the heartbeat. seen counts write, rename or set-information events,
        /// dropped counts those whose path could not be resolved, net counts network paths, deduped
        /// counts paths mapped back to a local share, and queued counts paths passed to the enqueue
        /// callback.
        /// </summary>
        private long _seen, _queued, _net, _dropped, _deduped;
        /// <summary>
        /// Maps an event's file key, or its file object if the key is zero, to the last name seen
        /// for it, so that later events without a FileName can still be resolved.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, string> _names = new ConcurrentDictionary<ulong, string>();

        public KernelFileEtwWatcher(Action<string> log, Action<string> enqueue)
        {
            _log = log ?? (_ => { });
            _enqueue = enqueue ?? (_ => { });
        }

        /// <summary>
        /// Should be called once. A second call would start another pair of threads against the
        /// same session name.
        /// </summary>
        public void Start()
        {
            _thread = new Thread(RunGuarded) { IsBackground = true, Name = "TQ-KFileEtw" };
            _thread.Start();
            _hb = new Thread(Heartbeat) { IsBackground = true, Name = "TQ-KFileEtw-HB" };
            _hb.Start();
        }

        /// <summary>
        /// Setting the flag stops the heartbeat and makes OnEvent ignore events. Disposing the
        /// session ends the blocking Process call in Run, which lets the worker thread finish.
        /// </summary>
        public void Stop() { _stop = true; try { if (_session != null) _session.Dispose(); } catch { } }

        private void Heartbeat()
        {
            while (!_stop)
            {
                // Sleeping in one-second steps lets Stop end the heartbeat within about a second
                // instead of 30.
                for (int i = 0; i < 30 && !_stop; i++) Thread.Sleep(1000);
                if (_stop) break;
                _log("[kfile-etw] heartbeat seen=" + Interlocked.Read(ref _seen) +
                     " queued=" + Interlocked.Read(ref _queued) +
                     " net=" + Interlocked.Read(ref _net) +
                     " dropped=" + Interlocked.Read(ref _dropped) +
                     " loopback=" + Interlocked.Read(ref _deduped) +
                     " nameMap=" + _names.Count);
            }
        }

        /// <summary>
        /// Any failure to create or run the session, for example missing rights, is logged once and
        /// the watcher stays off. Nothing is retried.
        /// </summary>
        private void RunGuarded()
        {
            try { Run(); }
            catch (Exception ex) { _log("[kfile-etw] disabled (network scan off): " + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// Lowercased path fragments. A path containing any of them is never queued, whatever its
        /// extension.
        /// </summary>
        private static readonly string[] SkipFragments = new string[]
        {
            "\\windows\\winsxs\\", "\\windows\\servicing\\", "\\windows\\softwaredistribution\\",
            "\\windows\\system32\\config\\", "\\windows\\system32\\logfiles\\",
            "\\$recycle.bin\\", "\\system volume information\\", "\\bratelin\\", "\\misatro",
            "\\programdata\\microsoft\\", "\\appdata\\local\\microsoft\\windows\\",
            "\\inetcache\\", "\\gpucache\\", "\\code cache\\", "\\service worker\\", "\\.tmp", "\\~$"
        };
        /// <summary>
        /// Only files with one of these extensions are queued. Files with no extension never are.
        /// </summary>
        private static readonly HashSet<string> WatchExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".scr", ".com", ".sys", ".ps1", ".vbs", ".js", ".jse", ".vbe", ".wsf",
            ".bat", ".cmd", ".hta", ".msi", ".lnk", ".doc", ".docx", ".docm", ".xls", ".xlsx", ".xlsm",
            ".ppt", ".pptx", ".pptm", ".pdf", ".rtf", ".jar", ".apk", ".zip", ".rar", ".7z", ".iso",
            ".img", ".one", ".reg", ".inf"
        };

        /// <summary>
        /// Blocks on Process() for the life of the session. The session is stored in _session so
        /// that Stop can dispose it from another thread.
        /// </summary>
        private void Run()
        {
            using (var session = new TraceEventSession("MisaTro-KFile", TraceEventSessionOptions.Create))
            {
                _session = session;
                session.StopOnDispose = true;
                session.EnableProvider("Microsoft-Windows-Kernel-File",
                    Microsoft.Diagnostics.Tracing.TraceEventLevel.Informational, 0x1A90ul);
                // Every event from the provider goes to OnEvent, not only write events, so
                // name-bearing events such as creates can fill the name map.
                session.Source.Dynamic.All += OnEvent;
                _log("[kfile-etw] file-write attribution active (measure mode)");
                session.Source.Process();
            }
        }

        /// <summary>
        /// Runs on the session thread for each event. All exceptions are swallowed, so one bad
        /// event cannot end processing.
        /// </summary>
        private void OnEvent(Microsoft.Diagnostics.Tracing.TraceEvent data)
        {
            try
            {
                if (_stop) return;
                string name = data.PayloadByName("FileName") as string;
                ulong fk = ToKey(data.PayloadByName("FileKey")), fo = ToKey(data.PayloadByName("FileObject"));
                ulong key = fk != 0 ? fk : fo;
                if (!string.IsNullOrEmpty(name) && key != 0)
                {
                    _names[key] = name;
                    // Caps memory by clearing the whole map past 40000 entries. After a clear,
                    // nameless events for older keys are counted as dropped until their name is
                    // seen again.
                    if (_names.Count > 40000) _names.Clear();
                }
                string ev = data.EventName ?? "";
                // Event names are matched by substring, so any event whose name contains Write,
                // Rename or SetInformation passes on.
                if (ev.IndexOf("Write", StringComparison.OrdinalIgnoreCase) < 0 &&
                    ev.IndexOf("Rename", StringComparison.OrdinalIgnoreCase) < 0 &&
                    ev.IndexOf("SetInformation", StringComparison.OrdinalIgnoreCase) < 0) return;
                Interlocked.Increment(ref _seen);
                string p = name;
                if (string.IsNullOrEmpty(p) && key != 0) _names.TryGetValue(key, out p);
                if (string.IsNullOrEmpty(p)) { Interlocked.Increment(ref _dropped); return; }
                bool isNet;
                // A null result covers unknown device prefixes and LanmanRedirector paths. Those
                // are dropped before the network counter is incremented.
                string dos = NtToDos(p, out isNet);
                if (string.IsNullOrEmpty(dos)) { Interlocked.Increment(ref _dropped); return; }
                if (isNet) Interlocked.Increment(ref _net);
                if (isNet)
                {
                    string localEq;
                    // A UNC path to one of this machine's own shares is rewritten to its local
                    // path and recorded in LoopbackShareMap. For example, \\localhost\data\x.exe
                    // becomes D:\Data\x.exe when share data points at D:\Data\.
                    if (MapLoopbackToLocal(dos, out localEq) && !string.IsNullOrEmpty(localEq))
                    {
                        LoopbackShareMap.Register(localEq, dos);
                        dos = localEq;
                        Interlocked.Increment(ref _deduped);
                    }
                }
                // isNet remains set after the loopback rewrite, so only paths that arrived as
                // network paths are checked further, including those now in local form.
                if (!isNet) return;
                if (!Interesting(dos)) return;
                _enqueue(dos);
                Interlocked.Increment(ref _queued);
            }
            catch { }
        }

        /// <summary>
        /// Payload values come boxed in different integer types. Each is widened to ulong, and any
        /// conversion failure yields 0, which callers treat as "no key".
        /// </summary>
        private static ulong ToKey(object o)
        {
            try
            {
                if (o == null) return 0;
                if (o is ulong) return (ulong)o;
                if (o is long) return (ulong)(long)o;
                if (o is IntPtr) return (ulong)((IntPtr)o).ToInt64();
                // Going through uint avoids sign extension. An int of -1 becomes 0xFFFFFFFF, not
                // 0xFFFFFFFFFFFFFFFF.
                if (o is int) return (ulong)(uint)(int)o;
                if (o is uint) return (uint)o;
                return Convert.ToUInt64(o);
            }
            catch { return 0; }
        }

        /// <summary>
        /// For example, \\srv\share\report.docm passes, while any path containing
        /// \appdata\local\microsoft\windows\ is rejected before its extension is checked.
        /// </summary>
        private static bool Interesting(string dos)
        {
            string low = dos.ToLowerInvariant();
            for (int i = 0; i < SkipFragments.Length; i++)
                if (low.IndexOf(SkipFragments[i], StringComparison.Ordinal) >= 0) return false;
            string ext = "";
            try { ext = System.IO.Path.GetExtension(low); } catch { }
            if (ext.Length == 0) return false;
            return WatchExt.Contains(ext);
        }

        // ---- NT path -> DOS path -------------------------------------------------
        private static Dictionary<string, string> _ntMap;
        /// <summary>
        /// Time of the last drive-map rebuild. EnsureMap rebuilds the map once it is 60 seconds
        /// old.
        /// </summary>
        private static DateTime _mapUtc;
        private static readonly object _mapGate = new object();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint QueryDosDeviceW(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        /// <summary>
        /// Paths starting with \\ or a drive letter are returned unchanged. \Device\Mup\srv\share\f
        /// becomes \\srv\share\f and is marked as network. Other \Device\ paths are translated
        /// through the drive map, for example \Device\HarddiskVolume3\x becomes C:\x. Anything else
        /// gives null.
        /// </summary>
        private static string NtToDos(string nt, out bool isNet)
        {
            isNet = false;
            if (string.IsNullOrEmpty(nt)) return null;
            if (nt.Length > 2 && nt[0] == '\\' && nt[1] == '\\') { isNet = true; return nt; }
            if (nt.Length > 1 && nt[1] == ':') return nt;
            string low = nt.ToLowerInvariant();
            if (low.StartsWith("\\device\\mup\\"))
            { isNet = true; return "\\\\" + nt.Substring("\\device\\mup\\".Length); }
            // Paths through this redirector are marked as network but cannot be turned into a UNC
            // path here, so they are dropped.
            if (low.StartsWith("\\device\\lanmanredirector\\")) { isNet = true; return null; }
            if (!low.StartsWith("\\device\\")) return null;
            EnsureMap();
            lock (_mapGate)
            {
                if (_ntMap != null)
                    foreach (var kv in _ntMap)
                        if (low.StartsWith(kv.Key, StringComparison.Ordinal))
                            return kv.Value + nt.Substring(kv.Key.Length);
            }
            return null;
        }

        /// <summary>
        /// Uses double-checked locking with a 60-second lifetime, so new or removed drives are
        /// picked up within a minute. A failed rebuild still publishes the partial or empty map and
        /// stamps the time.
        /// </summary>
        private static void EnsureMap()
        {
            if (_ntMap != null && (DateTime.UtcNow - _mapUtc).TotalSeconds < 60) return;
            lock (_mapGate)
            {
                if (_ntMap != null && (DateTime.UtcNow - _mapUtc).TotalSeconds < 60) return;
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    var drives = System.IO.DriveInfo.GetDrives();
                    var sb = new StringBuilder(512);
                    foreach (var d in drives)
                    {
                        try
                        {
                            string letter = d.Name.TrimEnd('\\');
                            sb.Length = 0;
                            // QueryDosDevice is called with the drive name without its backslash,
                            // for example "C:", and returns its NT device path.
                            if (QueryDosDeviceW(letter, sb, sb.Capacity) > 0)
                            {
                                string nt = sb.ToString();
                                // Keys are lowercased NT device paths ending in a backslash, and
                                // values are drive roots such as "C:\".
                                if (!string.IsNullOrEmpty(nt)) map[(nt + "\\").ToLowerInvariant()] = letter + "\\";
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                _ntMap = map;
                _mapUtc = DateTime.UtcNow;
            }
        }

        // ---- Local path -> our loopback UNC --------------------------------------
        public static bool TryLocalToShareUnc(string localPath, out string unc)
        {
            // Turns a local drive path into a \\MACHINE\Share\rest path by using the share whose
            // folder is the longest prefix of the path. Non-drive paths, an empty share list or no
            // match give false.
            unc = null;
            try
            {
                if (string.IsNullOrEmpty(localPath) || localPath.Length < 3 || localPath[1] != ':') return false;
                EnsureShareMap();
                string me = System.Environment.MachineName;
                lock (_shGate)
                {
                    if (_shareMap == null || _shareMap.Count == 0) return false;
                    string bestName = null, bestLocal = null;
                    foreach (var kv in _shareMap)
                    {
                        if (localPath.StartsWith(kv.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            // The longest prefix wins. With shares on D:\Data\ and D:\Data\Deep\,
                            // D:\Data\Deep\a.exe maps through the second share.
                            if (bestLocal == null || kv.Value.Length > bestLocal.Length) { bestLocal = kv.Value; bestName = kv.Key; }
                        }
                    }
                    if (bestName == null) return false;
                    // The share name keeps the case returned by the system, because map keys are
                    // lowercased.
                    string display = _shareNames != null && _shareNames.TryGetValue(bestName, out var sn) ? sn : bestName;
                    string rel = localPath.Substring(bestLocal.Length).TrimStart('\\');
                    unc = "\\\\" + me + "\\" + display + (rel.Length > 0 ? "\\" + rel : "");
                    return true;
                }
            }
            catch { unc = null; return false; }
        }

        /// <summary>
        /// The reverse of TryLocalToShareUnc. It splits \\host\share\rest and succeeds only when
        /// host is one of this machine's own names and share is known. Otherwise local stays null.
        /// </summary>
        public static bool MapLoopbackToLocal(string unc, out string local)
        {
            local = null;
            try
            {
                if (string.IsNullOrEmpty(unc) || unc.Length < 3 || unc[0] != '\\' || unc[1] != '\\') return false;
                string rest = unc.Substring(2);
                int s1 = rest.IndexOf('\\');
                if (s1 <= 0) return false;
                string host = rest.Substring(0, s1);
                string after = rest.Substring(s1 + 1);
                int s2 = after.IndexOf('\\');
                string share = s2 >= 0 ? after.Substring(0, s2) : after;
                string suffix = s2 >= 0 ? after.Substring(s2 + 1) : "";
                if (share.Length == 0) return false;
                EnsureShareMap();
                lock (_shGate)
                {
                    if (_selfNames == null || !_selfNames.Contains(host.ToLowerInvariant())) return false;
                    string lp;
                    if (_shareMap == null || !_shareMap.TryGetValue(share.ToLowerInvariant(), out lp)) return false;
                    // With no rest part, the share folder is returned without its trailing
                    // backslash. Otherwise the rest is appended to the folder, which already ends
                    // in one.
                    local = string.IsNullOrEmpty(suffix) ? lp.TrimEnd('\\') : lp + suffix;
                    return true;
                }
            }
            catch { return false; }
        }

        private static readonly object _shGate = new object();

        /// <summary>
        /// Rebuilds the machine's name set and its share list at most once every 60 seconds, using
        /// the same double-checked pattern as EnsureMap. If enumeration fails, empty maps are
        /// published and retried after the interval.
        /// </summary>
        private static void EnsureShareMap()
        {
            if (_shareMap != null && (DateTime.UtcNow - _shUtc).TotalSeconds < 60) return;
            lock (_shGate)
            {
                if (_shareMap != null && (DateTime.UtcNow - _shUtc).TotalSeconds < 60) return;
                var self = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "localhost", "127.0.0.1", "::1", "1" };
                try { self.Add(System.Environment.MachineName); } catch { }
                try { self.Add(System.Environment.GetEnvironmentVariable("COMPUTERNAME") ?? ""); } catch { }
                self.Remove("");
                _selfNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in self) _selfNames.Add(s.ToLowerInvariant());
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var displayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                IntPtr p = IntPtr.Zero;
                try
                {
                    int read, total, resume = 0;
                    // Level 2 returns SHARE_INFO_2 records, and a maximum length of -1 asks for
                    // all entries in one buffer. A non-zero result leaves the maps empty.
                    if (NetShareEnum(null, 2, out p, -1, out read, out total, ref resume) == 0 && p != IntPtr.Zero)
                    {
                        int sz = Marshal.SizeOf(typeof(SHARE_INFO_2));
                        for (int i = 0; i < read; i++)
                        {
                            var si = (SHARE_INFO_2)Marshal.PtrToStructure(p + i * sz, typeof(SHARE_INFO_2));
                            uint type = si.shi2_type & 0x7fffffffu;
                            // In the Windows share-type encoding, 0 is an ordinary disk share and
                            // the top bit marks special administrative shares such as C$. Only
                            // non-special disk shares are kept.
                            if (type != 0 || (si.shi2_type & 0x80000000u) != 0) continue;
                            if (string.IsNullOrEmpty(si.shi2_netname) || string.IsNullOrEmpty(si.shi2_path)) continue;
                            // A trailing backslash is added so that prefix matching respects
                            // folder boundaries and the suffix can be appended directly.
                            string path = si.shi2_path; if (!path.EndsWith("\\")) path += "\\";
                            string low = si.shi2_netname.ToLowerInvariant();
                            map[low] = path;
                            displayNames[low] = si.shi2_netname;
                        }
                    }
                }
                catch { }
                finally { if (p != IntPtr.Zero) try { NetApiBufferFree(p); } catch { } }
                // Both maps and the timestamp are replaced together under the lock, so readers
                // holding _shGate never see a new share map with old display names.
                _shareMap = map;
                _shareNames = displayNames;
                _shUtc = DateTime.UtcNow;
            }
        }

        private static Dictionary<string, string> _shareMap;
        private static Dictionary<string, string> _shareNames;
        private static HashSet<string> _selfNames;
        private static DateTime _shUtc;

        /// <summary>
        /// The field order must match the native SHARE_INFO_2 record, because entries are read
        /// straight from the returned buffer at i times its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHARE_INFO_2
        {
            public string shi2_netname;
            public uint shi2_type;
            public string shi2_remark;
            public uint shi2_permissions;
            public uint shi2_max_uses;
            public uint shi2_current_uses;
            public string shi2_path;
            public string shi2_passwd;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(string servername, int level, out IntPtr bufptr, int prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr Buffer);
    }
}
