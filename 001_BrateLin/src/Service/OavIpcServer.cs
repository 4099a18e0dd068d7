using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // The on-open enforcement channel.
    //
    // The filter holds a file open and asks us one question: is this path malware?
    // Answer within its timeout with a verdict.
    public sealed class OavIpcServer
    {
        /// <summary>
        /// Clients connect as \\.\pipe\ followed by this name, so the filter side must use the same
        /// string.
        /// </summary>
        public const string PipeName = "TQ.AM.Oav";

        private readonly BrateLin.Engine.TQScanEngine _engine;
        private readonly BrateLin.Engine.Quarantine  _quarantine;
        private readonly BrateLin.Engine.PublisherGuard _guard;
        volatile bool _running;

        /// <summary>
        /// Every request starts with this 32-bit magic, read little-endian by BitConverter. A
        /// mismatch gets a clean reply and no scan.
        /// </summary>
        private const uint   ReqMagic     = 0x5451_4F41;
        private const uint   RspMagic     = 0x5451_4F52;
        /// <summary>
        /// This is both the thread count started in Start and the instance cap passed to the pipe
        /// constructor. A thirteenth simultaneous open fails with "all pipe instances are busy".
        /// </summary>
        private const int    MaxInstances = 12;
        private const int    MaxPathBytes = 64 * 1024;
        private const int    ReadTimeoutMs = 5000;

        /// <summary>
        /// Repeat opens of one path within 60 s cause at most one quarantine attempt. Every open is
        /// still answered as infected.
        /// </summary>
        private const int DedupMs = 60000;
        private readonly ConcurrentDictionary<string, int> _dedup =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public OavIpcServer(BrateLin.Engine.TQScanEngine engine, BrateLin.Engine.Quarantine quarantine,
                            BrateLin.Engine.PublisherGuard guard = null)
        {
            _engine = engine; _quarantine = quarantine; _guard = guard;
        }

        public void Start()
        {
            // Calling Start twice is a no-op, so the instance threads are never doubled past
            // MaxInstances.
            if (_running) return;
            _running = true;
            Logger.Info("[oav] on-open scan server ready (\\\\.\\pipe\\" + PipeName + ").");
            for (int i = 0; i < MaxInstances; i++)
            {
                var t = new Thread(InstanceLoop) { IsBackground = true, Name = "BrateLin-Oav-" + i };
                t.Start();
            }
        }

        /// <summary>
        /// Threads check the flag only between connections, so a thread stays blocked in
        /// WaitForConnection until the next client arrives.
        /// </summary>
        public void Stop() { _running = false; }

        private static NamedPipeServerStream CreatePipe()
        {
            if (!PipeFactory.AclsSupported) return PipeFactory.Create(PipeName, MaxInstances);
            var security = new PipeSecurity();
            // Authenticated users may read/write (send requests); LocalSystem has full control.
            security.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

            return new NamedPipeServerStream(
                PipeName, PipeDirection.InOut, MaxInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                4096, 4096, security);
        }

        private void InstanceLoop()
        {
            while (_running)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // A fresh instance per connection means one client's state or a broken pipe
                    // never carries over to the next request.
                    pipe = CreatePipe();
                    pipe.WaitForConnection();
                    HandleOne(pipe);
                }
                catch (Exception e)
                {
                    // "All pipe instances are busy" is transient: this loop re-creates the
                    // instance the moment it frees. Rate-limit the warning so a burst does not
                    // flood the log.
                    bool busy = e.Message.IndexOf("pipe instances are busy", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The subtraction stays correct across the TickCount wrap at about 24.9 days,
                    // because int arithmetic wraps too.
                    int now = Environment.TickCount;
                    lock (_errLogLock)
                    {
                        if (now - _lastErrLogTick > 30000)
                        {
                            Logger.Warn("[oav] instance error: " + e.Message + (busy ? " (pool busy)" : ""));
                            _lastErrLogTick = now;
                        }
                    }
                    // Busy waits longer (1 s) so twelve threads do not spin while the pool is
                    // full.
                    Thread.Sleep(busy ? 1000 : 200);
                }
                finally
                {
                    try { pipe?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Wire format: an 8-byte header (magic, then byte length), UTF-16LE path bytes, then an
        /// 8-byte reply. Every early failure after the header still replies 0 so the client is not
        /// left waiting.
        /// </summary>
        private void HandleOne(NamedPipeServerStream pipe)
        {
            var hdr = new byte[8];
            if (!ReadExact(pipe, hdr, 8)) return;
            if (BitConverter.ToUInt32(hdr, 0) != ReqMagic) { Respond(pipe, 0); return; }
            // A length of 0x80000000 or more casts to a negative int, and the len <= 0 test
            // rejects it.
            int len = (int)BitConverter.ToUInt32(hdr, 4);
            // An odd length cannot be whole UTF-16 characters. The 64 KiB cap bounds the
            // allocation that follows.
            if (len <= 0 || len > MaxPathBytes || (len & 1) != 0) { Respond(pipe, 0); return; }
            var buf = new byte[len];
            if (!ReadExact(pipe, buf, len)) { Respond(pipe, 0); return; }

            // The filter may send a terminating NUL, so it is stripped before the path is checked.
            string path = Encoding.Unicode.GetString(buf).TrimEnd('\0');
            uint verdict = 0; // SR_CLEAN — also what we return on ANY error (fail open)
            try { verdict = Evaluate(path); }
            catch (Exception e)
            {
                Logger.Warn("[oav] scan error: " + e.Message);
                verdict = 0; // point 37: fail OPEN. A scanner bug must not brick the user's PC.
            }
            Respond(pipe, verdict);
        }

        private uint Evaluate(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return 0;

            // Hardening — a path containing a newline is a malformed or crafted request;
            // never treat it as a real file.
            if (path.IndexOfAny(new[] { '\r', '\n' }) >= 0) return 0;
            // The 4096-character cap sits well under MaxPathBytes. A 64 KiB buffer holds 32768
            // characters, so the length check does add a limit.
            if (path.Length < 3 || path.Length > 4096) return 0;
            if (!File.Exists(path)) return 0;

            ScanResult r;
            try { r = _engine.ScanFile(path); } catch { return 0; }
            if (r == null || r.Verdict != ScanVerdict.Infected) return 0;

            // A confirmed malware signature still loses to a verified publisher:
            // a clean signed binary is never refused on a name match.
            string reason;
            // The suppression is reported before any log or quarantine happens, so a suppressed
            // file leaves no detection record.
            if (_guard != null && _guard.ShouldSuppress(r, out reason)) return 0;

            Logger.Info("[oav] BLOCK on-open " + r.MalwareName + " <- " + path);

            // Evidence first, then act.
            try
            {
                BrateLin.Engine.Detections.Log("On-open Guard", r.MalwareName ?? "Malware",
                                           r.Category ?? "Malware", path, "blocked");
            }
            catch { }

            // Dedup: repeated opens of the SAME infected path cost ONE quarantine attempt
            // per DedupMs window, not one per open.
            try
            {
                int now = Environment.TickCount;
                // The key is lowercased on top of the map's case-insensitive comparer, so
                // "C:\A.EXE" and "c:\a.exe" are one entry either way.
                string key = path.ToLowerInvariant();
                int last;
                bool seen = _dedup.TryGetValue(key, out last);
                if (!seen || (now - last) >= DedupMs)
                {
                    // The timestamp is written before quarantine is tried, so a failed Apply is
                    // not retried until the window expires.
                    _dedup[key] = now;
                    // opportunistic trim of stale entries so the map stays tiny
                    if (_dedup.Count > 200)
                    {
                        // ConcurrentDictionary enumeration tolerates removal during the loop. Only
                        // entries older than 5 minutes are dropped, and only once the map grows
                        // past 200.
                        foreach (var kv in _dedup)
                            if ((now - kv.Value) > 300000) { int junk; _dedup.TryRemove(kv.Key, out junk); }
                    }
                    if (_quarantine != null) _quarantine.Apply(r, "quarantine", "on-open", out reason);
                }
            }
            catch { }
            // Block is returned even when quarantine is skipped by dedup or throws. Enforcement
            // does not depend on quarantine succeeding.
            return 1; // SR_INFECTED
        }

        private static bool ReadExact(Stream s, byte[] buf, int len)
        {
            int got = 0;
            while (got < len)
            {
                int n;
                try
                {
                    // Each chunk read gets its own 5-second limit, so a slow sender that trickles
                    // bytes can hold an instance longer than 5 s in total.
                    using (var cts = new CancellationTokenSource(ReadTimeoutMs))
                        n = s.ReadAsync(buf, got, len - got, cts.Token).GetAwaiter().GetResult();
                }
                catch { return false; }
                // Zero bytes read means the client closed its end before the full length arrived.
                if (n == 0) return false;
                got += n;
            }
            return true;
        }

        private static void Respond(NamedPipeServerStream pipe, uint verdict)
        {
            try
            {
                var rsp = new byte[8];
                BitConverter.GetBytes(RspMagic).CopyTo(rsp, 0);
                BitConverter.GetBytes(verdict).CopyTo(rsp, 4);
                pipe.Write(rsp, 0, rsp.Length);
                pipe.Flush();

                // Wait until the client has read the reply before the instance is released.
                try { pipe.WaitForPipeDrain(); } catch { }
            }
            catch { }
        }

        // serialises the connect-error rate-limit (a transient burst otherwise spams the log)
        private static readonly object _errLogLock = new object();
        /// <summary>
        /// Starting at -60000 makes the first error after startup pass the 30 s check. 0 minus
        /// -60000 is 60000.
        /// </summary>
        private static int _lastErrLogTick = -60000;
    }
}
