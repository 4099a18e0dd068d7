using System;                                  // TimeSpan
using System.Text;                             // StringBuilder
using System.Windows;                          // SystemParameters.WorkArea
using System.Windows.Threading;                // DispatcherTimer

namespace BrateLin.Tray
{
    /// <summary>
    /// Bottom-right prompt shown when a removable USB drive is plugged in,
    /// asking whether to scan it. Topmost and non-activating; closes itself
    /// after just under two minutes if the user does not answer.
    /// </summary>
    public sealed class UsbAskToast : WebNotifyWindow
    {
        private readonly string _root, _label;
        public UsbAskToast(RtBridge bridge, string root, string label)
            : base("usb-ask.html", bridge)
        {
            // Null root or label becomes empty, so the JSON always holds strings.
            _root = root ?? ""; _label = label ?? "";
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = false; Background = System.Windows.Media.Brushes.White; ShowInTaskbar = false; ShowActivated = false; Topmost = true;
            Width = 350; Height = 178; Title = App.ProdName();
            // The page drives the size; height is floored at 90 so the buttons stay visible, then
            // the card is re-anchored bottom-right.
            bridge.OnResizeTo = (w, h) => Dispatcher.Invoke(() => { Width = w; Height = System.Math.Max(90, h); Reposition(); });
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
            Loaded += (s, e) => { Show(); Reposition(); PushPayload(); };
            // An unanswered prompt closes after 115 s and no scan is started from here.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(115) };  // just under two minutes
            t.Tick += (s, e) => { t.Stop(); try { Close(); } catch { } };
            t.Start();
        }

        private void PushPayload()
        {
            // Minimal JSON builder (the bridge Post channel takes a single
            // string).
            var sb = new StringBuilder("{\"type\":\"usb-ask\"");
            sb.Append(",\"root\":").Append(J(_root));
            sb.Append(",\"label\":").Append(J(_label));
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
                // Uses Width/Height, not ActualWidth, so the anchor is right before layout has
                // run.
                Left = wa.Right - Width - 4;
                Top = wa.Bottom - Height - 4;
            }
            catch { }
        }
    }
}
