using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrateLin.Tray
{
    // ---- UsbScanWindow ---- the dedicated USB-drive scan window (tray-hosted web view of
    // usb-scan.html), built on the WebNotifyWindow machinery.
    // NOT topmost — opens NEXT TO the notification (not on top of it), so the user can still
    // see/click the notification while the window scans.
    // Resizable, has its own title bar + close X, can minimize like any normal window.
    public sealed class UsbScanWindow : WebNotifyWindow
    {
        public UsbScanWindow(RtBridge bridge)
            : base("usb-scan.html", bridge)
        {
            // Look like a NORMAL window (not the transparent always-on-top toast). The user
            // needs a title bar with a close X to dismiss it, and a taskbar button so it
            // appears alongside other apps.
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            // Must be false together with SingleBorderWindow; WPF does not allow transparency with
            // a standard frame.
            AllowsTransparency = false;
            Background = System.Windows.Media.Brushes.White;    // usb-scan is intentionally OPAQUE
            ShowInTaskbar = true;
            // ShowActivated false covers the normal Show call; ShowWithoutStealingFocus repeats
            // this for the first display.
            ShowActivated = false;              // don't steal focus when first appearing
            Topmost = false;                    // DON'T stack over the USB notification
            Width = 520;
            Height = 560;
            MinWidth = 420;
            MinHeight = 420;
            Title = App.ProdName();

            // RtBridge close/minimize callbacks — set AFTER base ctor so they bind to this window.
            bridge.OnCloseUsbScan = new Action(() =>
            {
                Dispatcher.Invoke(new Action(() => { try { Close(); } catch { } }));
            });
            bridge.OnMinimizeUsbScan = new Action(() =>
            {
                Dispatcher.Invoke(new Action(() => { try { WindowState = WindowState.Minimized; } catch { } }));
            });

            // Center on the work area once loaded, then show without taking focus.
            Loaded += (s, e) =>
            {
                try { CenterOnWorkArea(); }             catch { }
                try { ShowWithoutStealingFocus(); }     catch { }
            };
        }

        private void CenterOnWorkArea()
        {
            Rect wa = SystemParameters.WorkArea;
            // Math.Max keeps the window on screen when it is larger than the work area, so Left
            // never goes left of the work area.
            Left = wa.Left + Math.Max(0, (wa.Width  - Width)  / 2);
            Top  = wa.Top  + Math.Max(0, (wa.Height - Height) / 2);
        }

        // We want the window visible NEXT TO the notification without stealing focus from
        // whatever the user is doing. SWP_NOACTIVATE shows the window without activating it.
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
                                                int X, int Y, int cx, int cy, uint uFlags);

        private void ShowWithoutStealingFocus()
        {
            WindowInteropHelper h = new WindowInteropHelper(this);
            IntPtr hwnd = h.Handle;
            // A zero handle means no native window exists yet, so there is nothing to reposition.
            if (hwnd == IntPtr.Zero) return;
            // SWP_NOACTIVATE | SWP_SHOWWINDOW | SWP_NOMOVE | SWP_NOSIZE = 0x0053
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 0x0053);
        }
    }
}
