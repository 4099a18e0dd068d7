using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using BrateLin.Engine;
using BrateLin.WebProtect;

namespace BrateLin.Service
{
    /// <summary>
    /// Fail-OPEN watchdog for TQWebProtect, the local web-guard resolver.
    ///
    /// Every ~10 s, check (1) the ServiceController status and, if the service
    /// is not running, (2) whether anything holds UDP 127.0.0.1:53. If either is
    /// up -> healthy, refresh the up-stamp and clear the fail-open latch. If BOTH
    /// are down continuously for >= FailOpenAfter -> DnsSwitch.Restore() exactly
    /// once per blackout, so the host is never left without working DNS. A web
    /// outage must never strand the user with no connectivity.
    /// </summary>
    internal sealed class WebGuardWatchdog
    {
        /// <summary>How long both signals must stay down before fail-open.</summary>
        private static readonly TimeSpan FailOpenAfter = TimeSpan.FromSeconds(90);

        private const string SvcName = "TQWebProtect";
        /// <summary>
        /// Together with FailOpenAfter this means about nine consecutive down ticks before DNS is
        /// restored.
        /// </summary>
        private const int TickMs = 10000;

        private System.Threading.Timer _timer;

        // ---- state files (watchdog is stateless across ticks) ----
        private static string DataDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "EAgent");
            }
        }
        /// <summary>Last UTC ticks the resolver was observed up. Its recency bounds the "continuously down" window.</summary>
        private static string UpStampPath { get { return Path.Combine(DataDir, "webguard-up.txt"); } }
        /// <summary>One-shot latch: presence means fail-open already fired for the current blackout.</summary>
        private static string FailOpenMarker { get { return Path.Combine(DataDir, "webguard-failopen.flag"); } }
        /// <summary>The web-guard's own ON flag (user intent) — the watchdog only guards an enabled switch.</summary>
        private static string EnabledFlag
        {
            // Deleting this file turns the watchdog off and also clears any fail-open latch on the
            // next tick.
            get { return Path.Combine(DataDir, "WebProtect", "enabled.flag"); }
        }

        public void Start()
        {
            try
            {
                // First tick after 15 s, then every TickMs.
                _timer = new System.Threading.Timer(Tick, null,
                    TimeSpan.FromSeconds(15), TimeSpan.FromMilliseconds(TickMs));
            }
            catch (Exception e)
            {
                Logger.Info("[webguard] watchdog init failed: " + e.Message);
            }
        }
        public void Stop() { try { if (_timer != null) _timer.Dispose(); } catch { } }

        /// <summary>
        /// One evaluation. Catch-all inside the tick so a watchdog fault can never
        /// crash the hosting service.
        /// </summary>
        private void Tick(object state)
        {
            try
            {
                // Stand down while the product is being uninstalled.
                if (UninstallMarker.IsActive()) return;
                // Don't guard a switch the user deliberately turned off.
                if (!File.Exists(EnabledFlag)) { ClearFailOpenMarker(); return; }

                // ---- signal 1: service state ----
                bool svcPresent = true;
                // This starting value only matters when the service is missing, and serviceUp is
                // then false anyway.
                ServiceControllerStatus svcStatus = ServiceControllerStatus.Stopped;
                try
                {
                    using (ServiceController sc = new ServiceController(SvcName))
                    {
                        // Touching .Status on a nonexistent service throws
                        // InvalidOperationException — that is "no service", distinct
                        // from "present but stopped", so it must be caught here.
                        svcStatus = sc.Status;
                    }
                }
                catch (InvalidOperationException) { svcPresent = false; }
                // A runtime without a service manager has no service to query either.
                catch (NotImplementedException) { svcPresent = false; }

                // A service that is StartPending, Paused or StopPending does not count as up here,
                // so the port probe decides.
                bool serviceUp = svcPresent && svcStatus == ServiceControllerStatus.Running;

                // ---- signal 2: resolver liveness, only probed when the service is not running ----
                if (serviceUp || WebResolverAlive())
                {
                    // Healthy: stamp "up now", drop any stale fail-open latch so a
                    // LATER blackout can fail open again.
                    WriteUpStamp(DateTime.UtcNow.Ticks);
                    // Clearing the latch on every healthy tick is what re-arms fail-open for the
                    // next outage.
                    ClearFailOpenMarker();

                    // Service present but stopped while the resolver is still
                    // answering: request a start.
                    if (svcPresent && svcStatus == ServiceControllerStatus.Stopped)
                        TryStart();
                    return;
                }

                // Both down. If there is no up-stamp yet (fresh DataDir / first
                // tick), record "observed up" now and start the clock from here —
                // never fail open just because we have no history.
                long lastUp = ReadUpStamp();
                // Zero is also returned when the stamp is unreadable, so a corrupt stamp restarts
                // the clock and does not trigger fail-open.
                if (lastUp == 0L)
                {
                    WriteUpStamp(DateTime.UtcNow.Ticks);
                    // Even on the first sighting of "down", try to bring the
                    // service back: if it does, the stamp refreshes and no
                    // fail-open happens at all.
                    if (svcPresent) TryStart();
                    return;
                }

                // Keep trying to revive the service on every down tick.
                if (svcPresent) TryStart();

                // If the stamp is in the future, for example after the clock moved back, downFor
                // is negative and fail-open waits until real time passes it.
                TimeSpan downFor = DateTime.UtcNow - new DateTime(lastUp, DateTimeKind.Utc);
                // With a 90 s limit and 10 s ticks, a stamp written at 12:00:00 fires on the first
                // down tick at or after 12:01:30.
                if (downFor >= FailOpenAfter)
                    FailOpenOnce(svcPresent
                        ? "TQWebProtect down " + ((int)downFor.TotalSeconds) + "s (no :53)"
                        : "TQWebProtect deleted");
            }
            catch (Exception e)
            {
                Logger.Info("[webguard] tick error: " + e.Message);
            }
        }

        /// <summary>
        /// Request a service start. Swallowed on any failure: the service may be
        /// absent, disabled, or mid-stop. The next Tick re-evaluates regardless
        /// of this call's outcome.
        /// </summary>
        private void TryStart()
        {
            try
            {
                using (ServiceController sc = new ServiceController(SvcName))
                {
                    // Only a fully Stopped service is started, and Start does not wait, so the
                    // result is seen on a later tick.
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                        Logger.Info("[webguard] TQWebProtect was down — restart requested.");
                    }
                }
            }
            catch { /* can't start it; fail-open still guards connectivity */ }
        }

        /// <summary>
        /// Restore DNS to automatic ONCE per blackout. The latch file makes repeat
        /// ticks a no-op.
        /// </summary>
        private void FailOpenOnce(string reason)
        {
            // The check and the write are not atomic, which is acceptable only because one timer
            // callback runs at a time when ticks finish within 10 s.
            if (File.Exists(FailOpenMarker)) return; // already fired for this blackout
            try
            {
                DnsSwitch.Restore(delegate(string m) { Logger.Info("[webguard] " + m); });

                // Latch so later ticks of this blackout don't fire again.
                try { File.WriteAllText(FailOpenMarker, DateTime.UtcNow.ToString("o")); } catch { }
                Logger.Info("[webguard] FAIL-OPEN: " + reason + " — DNS restored to automatic so browsing keeps working.");
            }
            catch (Exception e)
            {
                Logger.Info("[webguard] fail-open error: " + e.Message);
            }
        }

        /// <summary>
        /// Is anything holding UDP 127.0.0.1:53? A bind attempt by US throws
        /// SocketException (address already in use) while the resolver is alive
        /// and succeeds (releasing the port immediately) when it is not. That
        /// turns "is it listening?" into a local-only check with no traffic on
        /// the wire.
        /// </summary>
        private static bool WebResolverAlive()
        {
            try
            {
                // Binding port 53 usually needs administrator rights, and in a non-elevated
                // process the bind fails with a SocketException, which reads as "up" and blocks
                // fail-open.
                using (new UdpClient(new IPEndPoint(IPAddress.Loopback, 53)))
                {
                }
                return false; // bind succeeded -> nothing was listening -> resolver DOWN
            }
            catch (SocketException) { return true; }  // address already in use -> resolver UP
            catch { return true; }                   // inconclusive -> fail TOWARD "up"
        }

        private static long ReadUpStamp()
        {
            try { long t; if (File.Exists(UpStampPath) && long.TryParse(File.ReadAllText(UpStampPath).Trim(), out t)) return t; } catch { }
            return 0L;
        }

        private static void WriteUpStamp(long ticks)
        {
            try { File.WriteAllText(UpStampPath, ticks.ToString()); } catch { }
        }

        private static void ClearFailOpenMarker()
        {
            try { if (File.Exists(FailOpenMarker)) File.Delete(FailOpenMarker); } catch { }
        }
    }
}
