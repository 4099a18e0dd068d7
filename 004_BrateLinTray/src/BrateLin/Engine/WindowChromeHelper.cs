using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrateLin.Engine
{
    /// <summary>
    /// Title-bar chrome of the WPF windows (tray and main window): dark or light caption through
    /// DWM, and square or round corners. <see cref="AutoSync"/> keeps a window's chrome on the
    /// current theme; <see cref="RaiseThemeChanged"/> re-applies it on every synced window.
    /// </summary>
    public static class WindowChromeHelper
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;   // Windows 10 before 20H1
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;      // Windows 11
        private const int DWMWCP_DONOTROUND = 1, DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // Windows kept in sync with the theme; a theme change may come from a bridge thread.
        private static readonly List<Window> _synced = new List<Window>();

        /// <summary>Applies dark or light chrome to a window that has its handle (Loaded or
        /// later); <paramref name="round"/> picks round corners over square ones.</summary>
        public static void ApplyChrome(Window w, bool dark, bool round)
        {
            if (w == null) return;
            IntPtr h = new WindowInteropHelper(w).Handle;
            if (h == IntPtr.Zero) return;
            try
            {
                int on = dark ? 1 : 0;
                // Older Windows 10 builds know the attribute only under its earlier number.
                if (DwmSetWindowAttribute(h, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int)) != 0)
                    DwmSetWindowAttribute(h, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref on, sizeof(int));
                int corner = round ? DWMWCP_ROUND : DWMWCP_DONOTROUND;
                DwmSetWindowAttribute(h, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
            }
            catch { /* no DWM (older Windows, or not Windows) */ }
        }

        /// <summary>Applies the chrome for <paramref name="isDark"/> once the window has its
        /// handle, and again on every theme change until the window closes.</summary>
        public static void AutoSync(Window w, Func<bool> isDark)
        {
            if (w == null) return;
            Action apply = () =>
            {
                bool dark = false;
                try { dark = isDark != null && isDark(); } catch { }
                ApplyChrome(w, dark, true);
            };
            w.SourceInitialized += (s, e) => apply();
            lock (_synced) _synced.Add(w);
            w.Closed += (s, e) => { lock (_synced) _synced.Remove(w); };
        }

        /// <summary>Re-applies the chrome of every synced window for the new theme.</summary>
        public static void RaiseThemeChanged(bool dark)
        {
            Window[] all;
            lock (_synced) all = _synced.ToArray();
            foreach (Window w in all)
            {
                try { w.Dispatcher.BeginInvoke(new Action(() => ApplyChrome(w, dark, true))); } catch { }
            }
        }
    }
}
