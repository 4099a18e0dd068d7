using System;
using System.Text.RegularExpressions;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    /// <summary>
    /// Watches the licence manager's pending tier change (an edition upgrade recorded by the
    /// licence code and acknowledged by the main window's bubble). Polls every 5 s and raises
    /// <see cref="Changed"/>(fromName, toName) once for each new pending change; it never
    /// acknowledges the change itself, so the main window still shows its bubble.
    /// </summary>
    public sealed class TierChangeWatcher : IDisposable
    {
        private const int PollMs = 5000;
        private readonly object _lock = new object();
        private Timer _timer;
        private string _lastFired;

        public event Action<string, string> Changed;

        public void Start()
        {
            lock (_lock)
            {
                if (_timer != null) return;
                _timer = new Timer(_ => Poll(), null, 0, PollMs);
            }
        }

        private void Poll()
        {
            lock (_lock)
            {
                try
                {
                    string pending = LicenseManager.PeekTierChange();
                    if (string.IsNullOrEmpty(pending) || pending == "null") { _lastFired = null; return; }
                    if (pending == _lastFired) return;
                    string to = Str(pending, "toName");
                    // A change with no target edition is not announced.
                    if (to.Length == 0) return;
                    _lastFired = pending;
                    Changed?.Invoke(Str(pending, "fromName"), to);
                }
                catch { }
            }
        }

        private static string Str(string json, string key)
        {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
        }

        public void Dispose()
        {
            lock (_lock)
            {
                try { _timer?.Dispose(); } catch { }
                _timer = null;
            }
        }
    }
}
