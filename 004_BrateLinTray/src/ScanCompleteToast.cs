/*
 * Shows a frameless, topmost bottom-right card reporting a finished scan. The constructor stores
 * the scan values, wires the bridge callbacks and starts a 15 s close timer. On Loaded the card
 * positions itself and posts the values to the page as one JSON message; the page may then resize
 * or hide it.
 */
using System;                                  // IntPtr
using System.Text;                             // StringBuilder
using System.Windows;                          // SystemParameters.WorkArea
using System.Windows.Threading;                // DispatcherTimer

namespace BrateLin.Tray
{
    /// <summary>
    /// Small transient "Scan complete" notification shown in the bottom-right
    /// corner when a scan finishes. Frameless, topmost, non-activating;
    /// auto-closes after 15 s.
    /// </summary>
    public sealed class ScanCompleteToast : WebNotifyWindow
    {
        private readonly int _count;
        private readonly string _breakdown, _mode, _hwnd;
        public ScanCompleteToast(RtBridge bridge, int count, string breakdown, string mode, IntPtr hwnd)
            : base("rt-scan-complete.html", bridge)
        {
            // Null strings become empty, and the handle is sent as decimal text; e.g. 0x1A2B
            // becomes "6699".
            _count = count; _breakdown = breakdown ?? ""; _mode = mode ?? ""; _hwnd = hwnd.ToInt64().ToString();
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = false; Background = System.Windows.Media.Brushes.White; ShowInTaskbar = false; ShowActivated = false; Topmost = true;
            Width = 452; Height = 130; Title = App.ProdName();
            // Heights under 60 are raised to 60, and the card is re-anchored so its bottom edge
            // stays put as it grows.
            bridge.OnResizeTo = (w, h) => Dispatcher.Invoke(() => { Width = w; Height = System.Math.Max(60, h); Reposition(); });
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
            Loaded += (s, e) => { Show(); Reposition(); PushPayload(); };
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            // The timer starts in the constructor rather than on Loaded, so the 15 s includes load
            // time.
            t.Tick += (s, e) => { t.Stop(); try { Close(); } catch { } };
            t.Start();
        }

        private void PushPayload()
        {
            // count goes out as a bare number; the string fields go through the base J helper.
            var sb = new StringBuilder("{\"type\":\"scan-complete\"");
            sb.Append(",\"count\":").Append(_count);
            sb.Append(",\"breakdown\":").Append(J(_breakdown));
            sb.Append(",\"mode\":").Append(J(_mode));
            sb.Append(",\"hwnd\":").Append(J(_hwnd));
            sb.Append('}');
            Post(sb.ToString());
        }
        // Anchor bottom-right of the work area from the Width/Height just
        // applied. Never depends on ActualWidth.
        private void Reposition()
        {
            try
            {
                Rect wa = SystemParameters.WorkArea;
                // The margin is 4 units; e.g. work-area right 1920 and width 452 give Left 1464.
                Left = wa.Right - Width - 4;
                Top = wa.Bottom - Height - 4;
            }
            catch { }
        }
    }
}
