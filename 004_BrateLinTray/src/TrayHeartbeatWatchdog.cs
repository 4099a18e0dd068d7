/*
 * Watches the service through a named-pipe heartbeat on a System.Threading.Timer: the first tick
 * comes 6 s after Start, then one every 3 s. Each tick sends "PING" and expects "PONG" within 500
 * ms. After three straight misses, MaybeRestartService asks SCM for the service state. A stopped
 * service is started. A Running or StartPending one is first given grace if its log file is fresh,
 * then counted as "deaf", and after five deaf checks it is stopped or its process killed and then
 * started. Restart checks are spaced at least 30 s apart and skipped while the uninstall marker is
 * active. Ticks run on pool threads, and a tick blocked in a forced restart can overlap later
 * ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace BrateLin.Tray
{
    /// <summary>
    /// Tray-side third watchdog for BrateLinService — completes the cross-cover watchdog matrix.
    /// Pings \\.\pipe\tq-hb-svc every 3 sec; on 3 consecutive misses, fires ServiceController.Start()
    /// so a manual `sc stop` doesn't permanently leave AV down (SCM's failure-actions ladder
    /// covers only crashes, not manual stops).
    /// </summary>
    public sealed class TrayHeartbeatWatchdog : IDisposable
    {
        /// <summary>
        /// The pipe name the service side must listen on.
        /// </summary>
        private const string PipeName        = "tq-hb-svc";
        private const string ServiceName     = "BrateLinService";
        private const int    PingIntervalMs  = 3000;
        private const int    PingTimeoutMs   = 500;
        /// <summary>
        /// At 3 s per ping, three misses means roughly 9 s without a reply before SCM is consulted.
        /// </summary>
        private const int    MissThreshold   = 3;     // misses before we start the svc

        private readonly Action<string> _log;
        private Timer _pingTimer;
        private int   _consecutiveMisses;
        /// <summary>
        /// Counts restart checks where SCM reported Running (or StartPending) but pings failed and
        /// the log was stale. It is reset by a fresh log or by a restart.
        /// </summary>
        private int   _runningButDeafCount;
        /// <summary>
        /// volatile so a Stop() called on another thread is seen by the timer callback.
        /// </summary>
        private volatile bool _stopped;
        /// <summary>
        /// MinValue ensures the first restart check is never throttled.
        /// </summary>
        private DateTime _lastRestartAttemptUtc = DateTime.MinValue;
        private const int RunningButDeafLimit = 5;  // deaf checks before a forced restart

        /// <summary>
        /// A null logger is replaced by a no-op, so later calls need no null check.
        /// </summary>
        public TrayHeartbeatWatchdog(Action<string> log) { _log = log ?? (_ => { }); }

        public void Start()
        {
            _pingTimer = new Timer(_ => SafePing(), null,
                                   TimeSpan.FromSeconds(6),                        // first ping after 6 sec — let svc boot
                                   TimeSpan.FromMilliseconds(PingIntervalMs));
            _log?.Invoke("[selfprotect/L2] tray heartbeat armed — pinging \\\\.\\pipe\\tq-hb-svc every 3 sec");
        }

        public void Stop()
        {
            // The flag is set before disposing, so a tick already queued returns at once.
            _stopped = true;
            try { _pingTimer?.Dispose(); } catch { }
            _pingTimer = null;
        }

        public void Dispose() => Stop();

        private void SafePing()
        {
            if (_stopped) return;
            try
            {
                bool ok = TryPing();
                if (ok)
                {
                    // Recovery is logged only when it ends a miss streak.
                    if (_consecutiveMisses > 0)
                        _log?.Invoke("[selfprotect/L2] service reachable again after " + _consecutiveMisses + " miss(es)");
                    _consecutiveMisses = 0;
                }
                else
                {
                    _consecutiveMisses++;
                    // Once past the threshold, every further miss calls in again; the 30 s
                    // throttle inside limits how often anything is actually done.
                    if (_consecutiveMisses >= MissThreshold) MaybeRestartService();
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke("[selfprotect/L2] ping tick threw: " + ex.Message);
            }
        }

        private bool TryPing()
        {
            try
            {
                // Asynchronous mode lets the ReadLineAsync below be abandoned after its timeout.
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                {
                    // Connect throws TimeoutException if no server instance accepts within 500 ms;
                    // the catch turns that into a miss.
                    pipe.Connect(PingTimeoutMs);    // synchronous with timeout
                    // No BOM, so the first bytes sent are the command itself. AutoFlush pushes it
                    // out at once. leaveOpen makes the outer using the only one that disposes the
                    // pipe.
                    using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 32, leaveOpen: true) { AutoFlush = true })
                    using (var reader = new StreamReader(pipe, Encoding.UTF8, false, 32, leaveOpen: true))
                    {
                        writer.WriteLine("PING");
                        var readTask = reader.ReadLineAsync();
                        // Bounds the reply wait. Worst case per tick is about 1 s: 500 ms to
                        // connect plus 500 ms to read.
                        if (!readTask.Wait(PingTimeoutMs)) return false;
                        var resp = readTask.Result;
                        // An exact, case-sensitive match is required. A null reply, meaning the
                        // pipe was closed, counts as a miss.
                        return string.Equals(resp, "PONG", StringComparison.Ordinal);
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>Pipe unreachable isn't proof of death. If the service log was written
        /// recently, the service is alive — don't kill it over a transient pipe miss.</summary>
        private static bool ServiceLoggedRecently()
        {
            try
            {
                string log = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "logs", "bratelin.log");
                if (!File.Exists(log)) return false;
                // For example, a log last written 90 s ago counts as alive; one written 130 s ago
                // does not. A missing file counts as not alive.
                return (DateTime.UtcNow - File.GetLastWriteTimeUtc(log)).TotalSeconds < 120;
            }
            catch { return false; }
        }

        private void MaybeRestartService()
        {
            // While an uninstall holds the marker, SCM Stop is the intended signal;
            // restarting now would race the service deletion.
            if (Engine.UninstallMarker.IsActive()) return;

            DateTime now = DateTime.UtcNow;
            // Don't spam Start() every ping — SCM needs a moment
            if ((now - _lastRestartAttemptUtc).TotalSeconds < 30) return;
            // The stamp is set before the SCM calls, so an attempt that throws still counts toward
            // the throttle.
            _lastRestartAttemptUtc = now;

            try
            {
                using (var sc = new ServiceController(ServiceName))
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending)
                    {
                        // File-activity grace: if bratelin.log was written recently the
                        // service IS working — reset counters instead of restarting.
                        if (ServiceLoggedRecently())
                        {
                            if (_runningButDeafCount != 0)
                                _log?.Invoke("[selfprotect/L2] pings late but service is actively logging — alive, not restarting");
                            _runningButDeafCount = 0;
                            _consecutiveMisses = 0;
                            return;
                        }

                        // Because of the 30 s throttle, deaf checks come about 30 s apart, so the
                        // fifth check and a forced restart arrive roughly two minutes after the
                        // first.
                        _runningButDeafCount++;
                        if (_runningButDeafCount < RunningButDeafLimit)
                        {
                            _log?.Invoke("[selfprotect/L2] SCM Running but pings failing ("
                                         + _runningButDeafCount + "/" + RunningButDeafLimit + ") — grace");
                            _consecutiveMisses = 0;
                            return;
                        }
                        _log?.Invoke("[selfprotect/L2] service Running but DEAF for " + _runningButDeafCount
                                     + " checks — FORCING restart");
                        // Stays false if CanStop is false or if Stop or WaitForStatus throws;
                        // WaitForStatus throws after waiting 15 s.
                        bool stoppedCleanly = false;
                        try
                        {
                            if (sc.CanStop)
                            {
                                sc.Stop();
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                                stoppedCleanly = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            _log?.Invoke("[selfprotect/L2] force-stop threw: " + ex.Message);
                        }
                        if (!stoppedCleanly)
                        {
                            // Hung service didn't accept Stop — kill TQKrn.exe then await SCM
                            try
                            {
                                // Every process with this name is killed, each in its own try so
                                // one failure doesn't skip the rest.
                                foreach (var p in Process.GetProcessesByName("TQKrn"))
                                {
                                    try { p.Kill(); } catch { }
                                }
                            } catch { }
                            // The pause gives SCM time to register the process exit before its
                            // status is read again.
                            try { System.Threading.Thread.Sleep(1500); } catch { }
                        }
                        try
                        {
                            sc.Refresh();
                            // Start is skipped if the service is already Running or StartPending
                            // again, since ServiceController.Start throws on a service that isn't
                            // stopped.
                            if (sc.Status != ServiceControllerStatus.Running &&
                                sc.Status != ServiceControllerStatus.StartPending)
                            {
                                sc.Start();
                            }
                        }
                        catch (Exception ex)
                        {
                            _log?.Invoke("[selfprotect/L2] force-start threw: " + ex.Message);
                        }
                        // The counters reset whether or not Start succeeded.
                        _runningButDeafCount = 0;
                        _consecutiveMisses = 0;
                        return;
                    }
                    _log?.Invoke("[selfprotect/L2] service reported " + sc.Status + " after "
                                 + _consecutiveMisses + " missed pings — issuing Start");
                    // Start throws InvalidOperationException for states that can't be started; the
                    // outer catch logs it and leaves the counters as they are.
                    sc.Start();
                    _runningButDeafCount = 0;
                    _consecutiveMisses = 0;
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke("[selfprotect/L2] service Start threw: " + ex.Message + " — SCM auto-restart triple (L1) will handle it");
            }
        }
    }
}
