using System;                                  // IntPtr
using System.Runtime.InteropServices;          // DllImport
using System.Windows;                          // SystemParameters.WorkArea
using System.Windows.Interop;                  // WindowInteropHelper
using System.Windows.Threading;                // DispatcherTimer

namespace BrateLin.Tray
{
    /// <summary>
    /// Ransomware-blocked alert card, anchored bottom-right. It is raised to
    /// the front without taking focus and closes itself after 22 s if nobody
    /// dismisses it.
    /// </summary>
    public sealed class RansomAlertWindow : WebNotifyWindow
    {
        /// <summary>
        /// Win32 SetWindowPos flags: keep position and size, do not activate, and show.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002, SWP_NOSIZE = 0x0001, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
        private DispatcherTimer _autoClose;        // closes the alert if nobody acknowledges it
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        public RansomAlertWindow(RtBridge bridge)
            : base("ransom-alert.html", bridge)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = System.Windows.Media.Brushes.White;
            ShowInTaskbar = false;
            ShowActivated = false;            // never steal keyboard focus
            Topmost = false;                  // not pinned; ShowWithoutStealingFocus raises it once
            Width = 460; Height = 340;
            Title = App.ProdName() + " · Ransomware blocked";
            // The page's dismiss stops the timer first so the tick cannot call Close on a closed
            // window.
            bridge.OnCloseRansomAlert = () => Dispatcher.Invoke(() => { try { StopAutoClose(); Close(); } catch { } });
            // Each step has its own try so a failure in one does not skip the others, for example
            // the timer still starts if raising fails.
            Loaded += (s, e) => { try { AnchorBottomRight(); } catch { } ; try { ShowWithoutStealingFocus(); } catch { } ; try { StartAutoClose(); } catch { } };
            // Covers closing by other paths so no timer is left running.
            Closed += (s, e) => { try { StopAutoClose(); } catch { } };
        }

        // Arms a 22 s timer that closes the unacknowledged alert as if the user had dismissed it.
        private void StartAutoClose()
        {
            _autoClose = new DispatcherTimer { Interval = TimeSpan.FromSeconds(22) };
            _autoClose.Tick += (s, e) => { try { StopAutoClose(); Close(); } catch { } };
            _autoClose.Start();
        }
        private void StopAutoClose()
        {
            if (_autoClose != null)
            {
                try { _autoClose.Stop(); } catch { }
                _autoClose = null;
            }
        }

        // Lower-right, reserving the full toast on both axes so it cannot clip at the top or right.
        private void AnchorBottomRight()
        {
            Rect wa = SystemParameters.WorkArea;
            // A 16 px margin; e.g. a 1080-high work area and a 340 height give Top = 724.
            Left = wa.Right - Width - 16;
            Top = wa.Bottom - Height - 16;
        }

        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        private void ShowWithoutStealingFocus()
        {
            IntPtr h = new WindowInteropHelper(this).Handle;
            // With no handle yet there is nothing to raise.
            if (h == IntPtr.Zero) return;
            uint flags = SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW;
            // Raise it to the front, then drop back to non-topmost so it does not stay pinned over everything.
            SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, flags);
            // SWP_SHOWWINDOW is dropped on the second call because the window is already shown.
            SetWindowPos(h, HWND_NOTOPMOST, 0, 0, 0, 0, flags & ~SWP_SHOWWINDOW);
        }
    }
}
