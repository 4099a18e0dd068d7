/*
 * Adds the no-activate extended style to a WPF window's native handle, so the window can be shown
 * without taking keyboard focus; any failure is silently ignored.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrateLin.Tray
{
    /// <summary>
    /// Sets WS_EX_NOACTIVATE on a window so it never takes keyboard focus
    /// when shown.
    /// </summary>
    internal static class NoActivate
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(System.IntPtr h, int i);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(System.IntPtr h, int i, int v);
        public static void Apply(Window w)
        {
            try
            {
                System.IntPtr h = new WindowInteropHelper(w).Handle;
                // The current extended style is read and the flag ORed in, so existing bits are
                // kept; Handle is zero until the native window exists, so Apply belongs after that
                // point.
                SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
            }
            catch { }
        }
    }
}
