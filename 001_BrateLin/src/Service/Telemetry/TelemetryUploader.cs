using System;
using System.IO;
using System.Threading;

namespace BrateLin.Service.Telemetry
{
    /// <summary>
    /// Ships a log bundle (LogCollector, scrubbed by LogRedactor) to the management console after
    /// a detection, an AMSI block or a ransomware event. Reports in a burst are settled into one
    /// bundle, and bundles are at least MinGap apart. The collector's upload positions are
    /// committed only when the console took the bundle, so a failed upload is resent next time.
    /// </summary>
    internal sealed class TelemetryUploader
    {
        private const int SettleMs = 30000;
        private static readonly TimeSpan MinGap = TimeSpan.FromMinutes(10);

        private readonly LogCollector _collector;
        private readonly EdrAgent _agent;
        private readonly Action<string> _log;
        private readonly object _lock = new object();
        private string _pending;
        private Timer _timer;
        private DateTime _lastUploadUtc = DateTime.MinValue;

        public TelemetryUploader(LogCollector collector, EdrAgent agent, Action<string> log)
        {
            _collector = collector;
            _agent = agent;
            _log = log ?? delegate { };
        }

        public void ReportDetection() { Trigger("detection"); }
        public void ReportAmsiEvent() { Trigger("amsi"); }
        public void ReportRansomEvent() { Trigger("ransom"); }

        public void Stop()
        {
            lock (_lock) { try { if (_timer != null) _timer.Dispose(); } catch { } _timer = null; _pending = null; }
        }

        private void Trigger(string reason)
        {
            // Without a console there is nowhere to send a bundle, so none is built.
            if (_agent == null || !_agent.Active) return;
            lock (_lock)
            {
                // A ransomware event names the bundle even when it joins a pending one.
                if (_pending == null || reason == "ransom") _pending = reason;
                if (_timer != null) return;
                TimeSpan wait = _lastUploadUtc + MinGap - DateTime.UtcNow;
                int due = Math.Max(SettleMs, (int)Math.Min(int.MaxValue, Math.Max(0, wait.TotalMilliseconds)));
                _timer = new Timer(_ => { try { Upload(); } catch (Exception e) { _log("[telemetry] upload: " + e.Message); } }, null, due, Timeout.Infinite);
            }
        }

        /// <summary>Builds and sends the pending bundle; true when the console took it.</summary>
        internal bool Upload()
        {
            string reason;
            lock (_lock)
            {
                reason = _pending; _pending = null;
                try { if (_timer != null) _timer.Dispose(); } catch { }
                _timer = null;
            }
            if (reason == null) return false;
            _lastUploadUtc = DateTime.UtcNow;
            string zip = _collector.BuildBundle(reason, false);
            if (zip == null) return false;
            bool ok = false;
            try { ok = _agent.SendBundle(reason, File.ReadAllBytes(zip)); }
            catch (Exception e) { _log("[telemetry] send failed: " + e.Message); }
            if (ok) { _collector.CommitPositions(); _log("[telemetry] bundle uploaded · reason=" + reason); }
            else _collector.RollbackPositions();
            try { File.Delete(zip); } catch { }
            return ok;
        }
    }
}
