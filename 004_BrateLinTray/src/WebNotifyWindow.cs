using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Security.Principal;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    /// <summary>Base for HTML notification windows. Each instance loads its own page
    /// into a <see cref="SciterView"/> and exposes a small API for the tray to push
    /// events (detection / remediation rows).
    /// </summary>
    public abstract class WebNotifyWindow : Window
    {
        protected readonly SciterView View;
        protected readonly RtBridge Bridge;
        private readonly List<string> _pending = new List<string>();

        protected WebNotifyWindow(string page, RtBridge bridge)
        {
            Bridge = bridge;
            View = new SciterView(MapPage(page), bridge);
            Content = View;
            // Window chrome and page theme are applied once the HWND exists (Loaded)
            // and re-applied on a 1 s dispatcher tick; lastDark guards against
            // per-tick re-applies.
            bool? lastDark = null;
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            Action applyChrome = () =>
            {
                try
                {
                    // dark is fixed at false, so after the first apply every tick returns at once
                    // and IsDark is not consulted.
                    bool dark = false;
                    if (lastDark == dark) return;
                    lastDark = dark;
                    WindowChromeHelper.ApplyChrome(this, dark, false);
                    try { View.SetTheme(dark); } catch { }
                }
                catch { }
            };
            Loaded += (s, e) => applyChrome();
            timer.Tick += (sender, e) => applyChrome();
            Loaded += (s, e) => { try { timer.Start(); } catch { } };
            Closed += (s, e) =>
            {
                try { timer.Stop(); } catch { }
                try { View?.Dispose(); } catch { }
            };
        }

        private static string MapPage(string page)
        {
            if (string.IsNullOrEmpty(page)) return page;
            // Page names given as .html are loaded from the matching .htm file; any other name is
            // used as given.
            if (page.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                return page.Substring(0, page.Length - 5) + ".htm";
            return page;
        }

        private static bool IsDark()
        {
            try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; }
            catch { return false; }
        }

        /// <summary>Send a JSON event to the page; failures are ignored.</summary>
        protected void Post(string json)
        {
            try { View.Post(json); }
            catch { }
        }

        protected static string J(string s)
        {
            // Returns the bare token null, so a null argument becomes JSON null, not an empty
            // string.
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

    }

    /// <summary>Real-time-protection notification toast — a bottom-right stack of detection cards.</summary>
    public sealed class ToastWindow : WebNotifyWindow
    {
        public ToastWindow(RtBridge bridge) : base("rt-toast.html", bridge)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = Brushes.White;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Width = 452; Height = 150;
            Title = App.ProdName();
            // The page reports its content size through the bridge; the window takes
            // it (height at least 60) and re-anchors to the bottom-right of the work area.
            bridge.OnResizeTo = (w, h) => Dispatcher.Invoke(() =>
            {
                // The window is resized before Reposition because the anchor uses the new Width
                // and Height.
                Width = w; Height = Math.Max(60, h);
                Reposition();
            });
            // The page can ask the host to hide the toast.
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Hide(); } catch { } });
        }

        /// <param name="pid">Target process PID, or null/"" when none is known;
        /// only forwarded to the page when present.</param>
        public void AddDetection(string malware, string file, string path, string source,
                                 string status, string category, string id, string pid,
                                 string preview = null)
        {
            StringBuilder sb = new StringBuilder("{\"type\":\"detection\"");
            sb.Append(",\"malware\":").Append(J(malware));
            sb.Append(",\"file\":").Append(J(file));
            sb.Append(",\"path\":").Append(J(path));
            sb.Append(",\"src\":").Append(J(source));
            sb.Append(",\"status\":").Append(J(status));
            sb.Append(",\"category\":").Append(J(category));
            sb.Append(",\"id\":").Append(J(id));
            if (!string.IsNullOrEmpty(pid)) sb.Append(",\"pid\":").Append(J(pid));
            if (!string.IsNullOrEmpty(preview)) sb.Append(",\"preview\":").Append(J(preview));
            sb.Append('}');
            // The toast is only positioned when it is first shown; a visible toast keeps its place
            // until the page reports a new size.
            if (!IsVisible) { Show(); Reposition(); }
            Post(sb.ToString());
        }

        /// <summary>Push a reboot reminder onto the toast stack, with the number of
        /// neutralized threats (at least 1).</summary>
        public void ShowReboot(int count)
        {
            if (!IsVisible) { Show(); Reposition(); }
            // A count below 1 is sent as 1, so the message never shows zero or a negative number.
            Post("{\"type\":\"reboot\",\"count\":" + (count < 1 ? 1 : count) + "}");
        }

        /// <summary>Push the cleanup-result lines for a detected file to the page.</summary>
        public void AddRemediation(string path, string remLines)
        {
            StringBuilder sb = new StringBuilder("{\"type\":\"remediation\"");
            sb.Append(",\"path\":").Append(J(path));
            sb.Append(",\"rem\":").Append(J(remLines));
            sb.Append('}');
            Post(sb.ToString());
        }

        private void Reposition()
        {
            try
            {
                Rect wa = SystemParameters.WorkArea;
                // Right and bottom edges sit 4 DIPs inside the primary work area, clear of the
                // taskbar.
                Left = wa.Right  - Width  - 4;
                Top  = wa.Bottom - Height - 4;
            }
            catch { }
        }
    }
}
