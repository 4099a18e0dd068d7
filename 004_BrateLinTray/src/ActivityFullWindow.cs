using System.Windows;                          // Window

namespace BrateLin.Tray
{
    /// <summary>
    /// Full Recent-Activity window. A normal titled, resizable window that
    /// closes via CloseAsk; the opener may call <see cref="Refresh"/>.
    /// </summary>
    public sealed class ActivityFullWindow : WebNotifyWindow
    {
        /// <summary>
        /// Unlike the toasts, this window has no auto-close timer; it closes only when asked or by
        /// the user.
        /// </summary>
        public ActivityFullWindow(RtBridge bridge)
            : base("rt-activity.html", bridge)
        {
            // A real window with a titlebar (close box / drag / resize), so it is
            // never "stuck" floating off-center as an undecorated panel.
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = true;
            Width = 1040; Height = 640; MinWidth = 820; MinHeight = 460;
            Title = App.ProdName();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The page's close request comes from the bridge, so it is marshalled onto the UI
            // thread.
            bridge.OnCloseAsk = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
        }
        /// <summary>Brings the window to the front and asks the page to
        /// re-push its data.</summary>
        public void Refresh()
        {
            try { Activate(); } catch { }
            // The page does the reload itself; this message only asks it to.
            Post("{\"type\":\"refresh\"}");
        }
    }
}
