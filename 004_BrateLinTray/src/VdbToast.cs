using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    /// <summary>
    /// Update-progress card: UpdateContent swaps its text while it is open, and its lifetime
    /// depends on the current kind.
    /// </summary>
    public sealed class VdbToast : WebNotifyWindow
    {
        private string _kind, _title, _sub;
        private DispatcherTimer _dismiss;   // auto-close scheduler (re-armed on every content update)
        public VdbToast(RtBridge bridge, string kind, string title, string sub)
            : base("rt-vdb-toast.html", bridge)
        {
            // Defaults apply only when the constructor gets null; later updates keep the old value
            // on null.
            _kind = kind ?? "downloading";
            _title = title ?? "Updating Virus Database";
            _sub = sub ?? "";
            // Same discipline as the other web toasts: no WPF window chrome and
            // no transparency.
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = false;
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA));  // match .wrap bg so no white flash
            ShowInTaskbar = false; ShowActivated = false;
            Topmost = true;
            Width = 380; Height = 130;
            Title = App.ProdName();
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
            // Only after Loaded is the page ready for the payload, and the timer starts then so
            // the full interval counts from when the card is shown.
            Loaded += (s, e) => { Reposition(); PushPayload(); ArmDismissTimer(); };
        }

        /// <summary>Called as the update progresses or finishes: replaces the
        /// shown content and re-arms the auto-close timer.</summary>
        public void UpdateContent(string kind, string title, string sub)
        {
            Dispatcher.Invoke(() =>
            {
                // A null argument keeps the current value, so a caller can change only the kind.
                _kind = kind ?? _kind; _title = title ?? _title; _sub = sub ?? _sub;
                PushPayload();
                ArmDismissTimer();
            });
        }

        private void ArmDismissTimer()
        {
            // Stops the old timer so only one timer can close the window; a stale one would cut a
            // fresh result short.
            try { _dismiss?.Stop(); } catch { }
            // Result states (reloaded / failed) close after 8 s; in-progress
            // states get a 60 s fallback until UpdateContent flips them.
            int sec = (_kind == "reloaded" || _kind == "failed") ? 8 : 60;
            _dismiss = new DispatcherTimer { Interval = TimeSpan.FromSeconds(sec) };
            // Stop runs before Close so the tick cannot fire again on a closing window.
            _dismiss.Tick += (s, e) => { try { _dismiss.Stop(); } catch { } ; try { Close(); } catch { } };
            _dismiss.Start();
        }
        private void PushPayload()
        {
            // A read failure leaves the version empty rather than failing the toast.
            string ver = "";
            try
            {
                // vdb-version.txt in the data dir, else in its engine subfolder.
                string dir = BrateLinSettings.DataDir;
                string mainPath = Path.Combine(dir, "vdb-version.txt");
                string enginePath = Path.Combine(dir, "engine", "vdb-version.txt");
                if (File.Exists(mainPath))
                    ver = File.ReadAllText(mainPath).Trim();
                else if (File.Exists(enginePath))
                    ver = File.ReadAllText(enginePath).Trim();
            }
            catch { }
            // No stamp file: fall back to the subtitle when it is all digits.
            if (string.IsNullOrEmpty(ver) && !string.IsNullOrEmpty(_sub) && Regex.IsMatch(_sub.Trim(), "^[0-9]+$"))
                ver = _sub.Trim();
            // Only kind and version go to the page; title and subtitle are not posted.
            var sb = new StringBuilder("{\"type\":\"vdb\"");
            sb.Append(",\"kind\":").Append(J(_kind));
            sb.Append(",\"version\":").Append(J(ver));
            sb.Append('}');
            Post(sb.ToString());
        }
        private void Reposition()
        {
            try
            {
                Rect wa = SystemParameters.WorkArea;
                Left = wa.Right - Width - 4;
                Top = wa.Bottom - Height - 4;
            }
            catch { }
        }
    }
}
