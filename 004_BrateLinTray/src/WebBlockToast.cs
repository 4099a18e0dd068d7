using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrateLin.Tray
{
    /// <summary>
    /// Web-protection block toast: a bottom-right card showing the block
    /// category, the blocked host and the blocking process. Auto-closes after
    /// 12 s; further blocked hosts can be added to an open card.
    /// </summary>
    public sealed class WebBlockToast : WebNotifyWindow
    {
        private readonly string _cat, _host, _proc;
        private readonly bool _killed;
        private DispatcherTimer _dismiss;   // auto-close scheduler (re-armed by AddHost)
        // cat  = block category (sent lower-cased)
        // host = the blocked hostname   proc = blocking process image
        public WebBlockToast(RtBridge bridge, string cat, string host, string proc = "", bool killed = false)
            : base("web-block-toast.html", bridge)
        {
            // The category is lower-cased once here, so the page matches it whatever the caller's
            // case.
            _cat = (cat ?? "").ToLowerInvariant(); _host = host ?? ""; _proc = proc ?? "";
            _killed = killed;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = false;
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF8, 0xFA));  // match .wrap bg
            ShowInTaskbar = false; ShowActivated = false; Topmost = true;
            Width = 380; Height = 168;
            Title = App.ProdName();
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
            // Positioning, payload and timer wait for Loaded, so the page gets data only when it
            // can receive it.
            Loaded += (s, e) => { Reposition(); PushPayload(); ArmDismiss(); };
        }
        private void PushPayload()
        {
            var sb = new System.Text.StringBuilder("{\"type\":\"webblock\"");
            sb.Append(",\"cat\":").Append(J(_cat));
            sb.Append(",\"host\":").Append(J(_host));
            sb.Append(",\"proc\":").Append(J(_proc));
            sb.Append(",\"killed\":").Append(_killed ? "true" : "false");
            // The policy flag is always posted as true.
            sb.Append(",\"policy\":").Append("true");
            sb.Append('}');
            Post(sb.ToString());
        }
        private void ArmDismiss()
        {
            // The old timer stops before a new one replaces it, so each call leaves exactly one
            // timer running.
            try { _dismiss?.Stop(); } catch { }
            _dismiss = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            _dismiss.Tick += (s, e) => { try { _dismiss.Stop(); } catch { }; try { Close(); } catch { } };
            _dismiss.Start();
        }
        /// <summary>Adds another blocked host to the open card and restarts the dismiss timer.</summary>
        public void AddHost(string cat, string host)
        {
            try
            {
                var sb = new System.Text.StringBuilder("{\"type\":\"webblock-add\"");
                // Added hosts get the same lower-casing as the first category so they group the
                // same way.
                sb.Append(",\"cat\":").Append(J((cat ?? "").ToLowerInvariant()));
                sb.Append(",\"host\":").Append(J(host ?? ""));
                sb.Append('}');
                Post(sb.ToString());
                // Each new host gives a fresh 12 s, so a burst of blocks keeps the card open until
                // 12 s after the last.
                ArmDismiss();   // fresh 12 s window
            }
            catch { }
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
