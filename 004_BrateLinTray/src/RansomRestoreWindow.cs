/*
 * Hosts the restore-your-files page in a resizable, taskbar-visible window. It wires the bridge so
 * the page can close the window, and once loaded it applies the saved theme and centres itself.
 */
using System.Windows;
using System.Windows.Media;
using BrateLin.Engine;
namespace BrateLin.Tray
{
    public sealed class RansomRestoreWindow : Window
    {
        private readonly SciterView _view;
        public RansomRestoreWindow(RtBridge bridge)
        {
            WindowStyle = WindowStyle.SingleBorderWindow; ResizeMode = ResizeMode.CanResize; Background = Brushes.White;
            ShowInTaskbar = true; Topmost = false; Width = 520; Height = 480; MinWidth = 420; MinHeight = 380;
            Title = App.ProdName() + " · Restore your files";
            _view = new SciterView("ransom-restore.htm", bridge);
            Content = _view;
            bridge.OnCloseRansomRestore = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
            Loaded += (s, e) =>
            {
                // Dark theme is on only when the saved theme is exactly "carbon"; a failing load
                // keeps the default.
                try { _view.SetTheme("carbon" == BrateLinSettings.Load().Theme); } catch { }
                // Centre on the work area at the final size.
                Rect wa = SystemParameters.WorkArea;
                // Max pins an oversized window to the left or top edge instead of a negative
                // offset; e.g. width 520 on a 1920 work area gives offset 700.
                Left = wa.Left + System.Math.Max(0.0, (wa.Width - Width) / 2.0);
                Top = wa.Top + System.Math.Max(0.0, (wa.Height - Height) / 2.0);
            };
        }
    }
}
