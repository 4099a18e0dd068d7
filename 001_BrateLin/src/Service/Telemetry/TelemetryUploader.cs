using System;
using System.Threading;

namespace BrateLin.Service.Telemetry
{
    /// <summary>
    /// Turns protection events into telemetry bundles: each reported event asks for a bundle of
    /// the logs written since the last one (<see cref="LogCollector"/>), built once the events
    /// have settled for a short while so a burst makes one bundle. The endpoint and the sending
    /// are the part CanSend/Send add (TelemetryUploader.Send.cs, through the EDR agent); a bundle
    /// that was not sent is dropped and its log positions rolled back, so the same lines go into
    /// the next one.
    /// </summary>
    public sealed partial class TelemetryUploader
    {
        private readonly LogCollector _collector;
        private readonly Action<string> _log;
        private readonly Timer _timer;
        private readonly object _lock = new object();
        private string _reason;
        private int _detections, _amsi, _ransom;

        // Events within this window go into one bundle.
        private const int SettleMs = 60000;

        public TelemetryUploader(string dataDir, Action<string> log)
        {
            _log = log ?? delegate(string _) { };
            _collector = new LogCollector(dataDir, _log);
            _timer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void ReportDetection()   { Note(ref _detections, "detection"); }
        public void ReportAmsiEvent()   { Note(ref _amsi, "amsi"); }
        // A ransomware event outranks the others as the bundle's reason.
        public void ReportRansomEvent() { Note(ref _ransom, "ransom"); }

        private void Note(ref int counter, string reason)
        {
            Interlocked.Increment(ref counter);
            lock (_lock)
            {
                if (_reason != "ransom") _reason = reason;
                try { _timer.Change(SettleMs, Timeout.Infinite); } catch (ObjectDisposedException) { }
            }
        }

        private void Flush()
        {
            string reason;
            lock (_lock) { reason = _reason; _reason = null; }
            if (reason == null) return;
            bool endpoint = false;
            CanSend(ref endpoint);
            if (!endpoint) return;
            string bundle = _collector.BuildBundle(reason, reason == "ransom");
            if (bundle == null) return;
            bool sent = false;
            try { Send(bundle, ref sent); } catch (Exception ex) { _log("[telemetry] send failed: " + ex.Message); }
            if (sent) _collector.CommitPositions();
            else _collector.RollbackPositions();
            try { System.IO.File.Delete(bundle); } catch { }
            _log("[telemetry] " + reason + " bundle " + (sent ? "sent" : "not sent") + " (detections " + _detections
                 + ", amsi " + _amsi + ", ransom " + _ransom + ").");
        }

        // Sets yes when a telemetry endpoint is configured; without one no bundle is built.
        partial void CanSend(ref bool yes);
        // Delivers one bundle to the telemetry endpoint; sets sent when it was accepted.
        partial void Send(string bundlePath, ref bool sent);

        public void Stop()
        {
            try { _timer.Dispose(); } catch { }
        }
    }
}
