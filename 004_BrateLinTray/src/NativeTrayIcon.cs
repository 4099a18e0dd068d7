/*
 * Puts a notification-area icon on the shell through Shell_NotifyIcon, identified by a fixed GUID
 * rather than a window/ID pair. A message-only CallbackWindow owns the handle the shell posts to.
 * Its WndProc turns the callback message into MouseUp, DoubleClick and BalloonTipClicked events.
 * Add registers the icon, switches it to version-4 callbacks, and marks matching rows under the
 * user's NotifyIconSettings registry key as promoted. The Icon and Text setters and the balloons
 * send modify requests that reuse the identity built by Base.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BrateLin.Tray
{
    /// <summary>
    /// Shell notification-area icon via the classic Win32 NOTIFYICON API with
    /// GUID identity (NIF_GUID, shell v4). This lets us:
    ///   • force-promote the existing registry row (IsPromoted=1), matched by
    ///     GUID or by executable path,
    ///   • receive right-click (WM_CONTEXTMENU), double-click and
    ///     balloon-click (NIN_BALLOONUSERCLICK),
    ///   • re-add the icon on demand (ReAdd).
    /// </summary>
    internal sealed class NativeTrayIcon : IDisposable
    {
        private readonly CallbackWindow _win;
        /// <summary>
        /// Equals WM_APP + 100 (0x8064). The shell sends this message to the callback window for
        /// icon events, and WndProc compares against it.
        /// </summary>
        private readonly uint _callbackMsg;
        private Icon _icon;
        /// <summary>
        /// Becomes true once Add has run. Icon and Text changes are only sent to the shell while it
        /// is set.
        /// </summary>
        private bool _added;

        private const uint WM_APP = 0x8000;
        private const int WM_CONTEXTMENU = 0x007B;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int NIN_BALLOONUSERCLICK = 0x0405;

        private const uint NIM_ADD = 0;
        private const uint NIM_MODIFY = 1;
        private const uint NIM_DELETE = 2;
        private const uint NIM_SETVERSION = 4;

        private const uint NIF_MESSAGE = 0x01;
        private const uint NIF_ICON = 0x02;
        private const uint NIF_TIP = 0x04;
        private const uint NIF_INFO = 0x10;
        private const uint NIF_GUID = 0x20;
        private const uint NIF_SHOWTIP = 0x80;

        private const uint NOTIFYICON_VERSION_4 = 4;

        private static readonly Guid TrayGuid = new Guid("6F1B9C2A-3E7D-4B58-9A21-7C4E2D5F8B10");
        /// <summary>
        /// Using HWND_MESSAGE as the parent makes the callback window message-only: it has no UI
        /// and only receives messages.
        /// </summary>
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIcon", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpData);

        public event MouseEventHandler MouseUp;
        public event EventHandler DoubleClick;
        public event EventHandler BalloonTipClicked;

        /// <summary>
        /// Always null. Menus are not attached here; a right-click is raised as MouseUp instead.
        /// </summary>
        public ContextMenuStrip ContextMenuStrip { get { return null; } }

        private string _text = "";
        public string BalloonTipTitle = "";
        public string BalloonTipText = "";
        /// <summary>
        /// These balloon fields are the defaults used by the one-argument ShowBalloonTip.
        /// </summary>
        public ToolTipIcon BalloonTipIcon = ToolTipIcon.Info;

        public NativeTrayIcon()
        {
            _callbackMsg = WM_APP + 100;
            // The callback window is created during construction so its handle exists before any
            // Add builds data with it.
            _win = new CallbackWindow(this);
        }

        public Icon Icon
        {
            get { return _icon; }
            set
            {
                _icon = value;
                if (_added) Modify(NIF_ICON);
            }
        }

        public string Text
        {
            get { return _text; }
            set
            {
                _text = value ?? "";
                // szTip holds 128 UTF-16 characters including the terminator, so at most 127 are
                // kept.
                if (_text.Length > 127) _text = _text.Substring(0, 127);
                if (_added) Modify(NIF_TIP | NIF_SHOWTIP);
            }
        }

        public bool Visible
        {
            get { return _added; }
            set
            {
                // Setting true calls Add every time, even when the icon is already added. Setting
                // false removes it.
                if (value) { Add(); return; }
                Remove();
            }
        }

        /// <summary>
        /// Every request carries NIF_GUID, so the shell identifies the icon by guidItem and uID
        /// stays 0. cbSize comes from the managed layout and tells the shell which struct size it
        /// receives.
        /// </summary>
        private NOTIFYICONDATA Base(uint flags)
        {
            return new NOTIFYICONDATA
            {
                cbSize = (uint)Marshal.SizeOf(typeof(NOTIFYICONDATA)),
                hWnd = _win.Handle,
                uFlags = flags | NIF_GUID,
                guidItem = TrayGuid,
                uCallbackMessage = _callbackMsg,
                hIcon = _icon != null ? _icon.Handle : IntPtr.Zero,
                szTip = _text
            };
        }

        /// <summary>
        /// Identity alone is enough for a delete.
        /// </summary>
        private static NOTIFYICONDATA GuidOnly()
        {
            return new NOTIFYICONDATA
            {
                cbSize = (uint)Marshal.SizeOf(typeof(NOTIFYICONDATA)),
                uFlags = NIF_GUID,
                guidItem = TrayGuid
            };
        }

        public void Add()
        {
            try
            {
                NOTIFYICONDATA data = Base(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
                if (!Shell_NotifyIcon(NIM_ADD, ref data))
                {
                    // A stale icon with our GUID blocks the add: drop it and retry.
                    NOTIFYICONDATA stale = GuidOnly();
                    Shell_NotifyIcon(NIM_DELETE, ref stale);
                    data = Base(NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP);
                    Shell_NotifyIcon(NIM_ADD, ref data);
                }
                // Version 4 is set after the add. It makes the shell send WM_CONTEXTMENU and put
                // the notification code in the low word of lParam, which WndProc depends on.
                NOTIFYICONDATA version = Base(0);
                version.uTimeoutOrVersion = NOTIFYICON_VERSION_4;
                Shell_NotifyIcon(NIM_SETVERSION, ref version);
                _added = true;
                // Runs on every Add, so a promotion dropped from the registry is set again at each
                // re-add.
                PromoteByGuid();
            }
            catch { }
        }

        private void Remove()
        {
            try
            {
                if (!_added) return;
                NOTIFYICONDATA data = GuidOnly();
                Shell_NotifyIcon(NIM_DELETE, ref data);
                _added = false;
            }
            catch { }
        }

        private void Modify(uint flags)
        {
            try
            {
                NOTIFYICONDATA data = Base(flags);
                Shell_NotifyIcon(NIM_MODIFY, ref data);
            }
            catch { }
        }

        public void ReAdd()
        {
            try
            {
                // Clearing the flag does not remove the shell's entry. If that entry still exists,
                // Add's first NIM_ADD fails and its delete-and-retry path replaces it.
                _added = false;
                Add();
            }
            catch { }
        }

        public void ShowBalloonTip(int timeoutMs)
        {
            ShowBalloonTip(timeoutMs, BalloonTipTitle, BalloonTipText, BalloonTipIcon);
        }

        public void ShowBalloonTip(int timeoutMs, string title, string text, ToolTipIcon icon)
        {
            try
            {
                // A balloon needs a registered icon, so one is added first if missing.
                if (!_added) Add();
                // Only NIF_INFO (plus NIF_GUID) is set, so the tooltip and icon are left as they
                // are.
                NOTIFYICONDATA data = Base(NIF_INFO);
                data.szInfoTitle = title ?? "";
                data.szInfo = text ?? "";
                uint infoFlags;
                switch (icon)
                {
                    case ToolTipIcon.Error:   infoFlags = 3; break;   // NIIF_ERROR
                    case ToolTipIcon.Warning: infoFlags = 2; break;   // NIIF_WARNING
                    case ToolTipIcon.Info:    infoFlags = 1; break;   // NIIF_INFO
                    default:                  infoFlags = 0; break;   // NIIF_NONE
                }
                data.dwInfoFlags = infoFlags;
                Shell_NotifyIcon(NIM_MODIFY, ref data);
            }
            catch { }
        }

        private void PromoteByGuid()
        {
            try
            {
                string exePath = null;
                // If the module path can't be read, exePath stays null and only GUID matches
                // count.
                try { exePath = Process.GetCurrentProcess().MainModule.FileName; } catch { }
                // The "B" format gives braces and hyphens, which is the form compared against
                // IconGuid.
                string guidText = TrayGuid.ToString("B");
                // The key is opened writable. A missing key means there is nothing to promote.
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey("Control Panel\\NotifyIconSettings", true))
                {
                    if (root == null) return;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey entry = root.OpenSubKey(name, true))
                            {
                                if (entry == null) continue;
                                string iconGuid = entry.GetValue("IconGuid") as string;
                                string entryPath = entry.GetValue("ExecutablePath") as string;
                                bool guidMatch = !string.IsNullOrEmpty(iconGuid)
                                    && string.Equals(iconGuid, guidText, StringComparison.OrdinalIgnoreCase);
                                bool pathMatch = !string.IsNullOrEmpty(entryPath) && !string.IsNullOrEmpty(exePath)
                                    && string.Equals(entryPath, exePath, StringComparison.OrdinalIgnoreCase);
                                if (!guidMatch && !pathMatch) continue;
                                object promoted = entry.GetValue("IsPromoted");
                                // Written only when IsPromoted is absent, is not a DWORD, or is
                                // not 1.
                                if (!(promoted is int) || (int)promoted != 1)
                                    entry.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        public void Promote()
        {
            try { PromoteByGuid(); } catch { }
        }

        public void Dispose()
        {
            try { Remove(); } catch { }
            // Removal comes first, while the callback window's handle is still valid.
            try { _win?.Destroy(); } catch { }
        }

        /// <summary>Message-only window that receives the icon's callback messages.</summary>
        private sealed class CallbackWindow : NativeWindow
        {
            private readonly NativeTrayIcon _owner;

            public CallbackWindow(NativeTrayIcon owner)
            {
                _owner = owner;
                CreateParams cp = new CreateParams { Caption = "TQTrayIconMsg", Parent = HWND_MESSAGE };
                CreateHandle(cp);
            }

            public void Destroy()
            {
                try { DestroyHandle(); } catch { }
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == (int)_owner._callbackMsg)
                {
                    // Version 4: the notification code is in LOWORD(lParam).
                    int code = (int)((long)m.LParam & 0xFFFF);
                    try
                    {
                        // A right-click is reported as a synthesized right-button MouseUp at 0,0
                        // with one click; the pointer position is not passed on.
                        if (code == WM_CONTEXTMENU)
                            _owner.MouseUp?.Invoke(_owner, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
                        else if (code == WM_LBUTTONDBLCLK)
                            _owner.DoubleClick?.Invoke(_owner, EventArgs.Empty);
                        else if (code == NIN_BALLOONUSERCLICK)
                            _owner.BalloonTipClicked?.Invoke(_owner, EventArgs.Empty);
                    }
                    catch { }
                    // Callback messages are consumed here and never reach default handling.
                    return;
                }
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Field order and the Unicode fixed-size strings (128, 256 and 64 characters) follow
        /// NOTIFYICONDATAW. Changing either changes cbSize and the layout the shell reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            /// <summary>
            /// This slot is shared: it holds the version number for NIM_SETVERSION.
            /// </summary>
            public uint uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }
    }
}
