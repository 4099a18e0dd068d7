/*
 * Defines the HTML tool windows, the helper that connects each page to a new Bridge, and the
 * registry that opens tools by name, along with private Bridge helpers, JSON data shapes and Win32
 * interop structs. A tool name passed to ToolWindows.TryOpen is marshalled to the UI thread, where
 * OpenOnUi either reuses the registered window or asks Build to construct one. Each window
 * constructor sets its title and size, then ToolWindowHost.Attach loads its page into a SciterView
 * and links it to a Bridge. JSON sent by that Bridge is posted back to the view on the window's
 * dispatcher. Open windows stay in a shared dictionary until their Closed event removes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

using BrateLin.Engine;

namespace MisaTro.AntiMalware
{
    public partial class Bridge : IDisposable
    {
        // tiny JSON string-value pickup
        private static string StrOf(string json, string key)
        {
            // Pulls the first "key": "value" string pair out of raw JSON with a regex and returns
            // "" when nothing matches or an error occurs. The key is placed into the pattern as
            // given, and the value stops at the first double quote.
            try
            {
                Match m = Regex.Match(json ?? "", "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return "";
        }

        // host normalize
        private static string NormHost(string h)
        {
            h = (h ?? "").Trim().ToLowerInvariant();
            if (h.StartsWith("http://")) h = h.Substring(7);
            if (h.StartsWith("https://")) h = h.Substring(8);
            int s = h.IndexOf('/');
            if (s >= 0) h = h.Substring(0, s);
            if (h.StartsWith("www.")) h = h.Substring(4);
            return h;
        }

        // ------ Web Protection ------
        private static string WpRead(string path)
        {
            // FileShare.ReadWrite allows reading a file that another process still has open for
            // writing; any failure returns null instead of throwing.
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                    return sr.ReadToEnd();
            }
            catch { return null; }
        }
        /// <summary>
        /// Reads the whole file line by line and keeps only the last n lines; fewer than n lines
        /// returns them all. Open or read errors are not caught here and reach the caller.
        /// </summary>
        private static List<string> WpTail(string path, int n)
        {
            List<string> all = new List<string>();
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs)) { string l; while ((l = sr.ReadLine()) != null) all.Add(l); }
            if (all.Count <= n) return all;
            return all.GetRange(all.Count - n, n);
        }
        /// <summary>
        /// Makes text safe inside a JSON string literal: escapes backslashes and quotes, drops CR
        /// and turns LF into a space, so the output stays on one line; null or empty gives "".
        /// </summary>
        private static string JStr(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
        }
        /// <summary>
        /// Static lock object shared by every Bridge instance.
        /// </summary>
        private static readonly object _scanHistLock = new object();

        /// <summary>
        /// Shared static map whose string keys compare ordinal case-insensitively; it is not
        /// synchronised by itself.
        /// </summary>
        private static readonly Dictionary<string, string> _cureBackups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Another static lock, separate from the one above so the two areas do not block each
        /// other.
        /// </summary>
        private static readonly object _mirrorLock = new object();

        /// <summary>
        /// One version entry in the mirror JSON; DataMember names fix the JSON property names used
        /// by DataContractJsonSerializer.
        /// </summary>
        [DataContract] private class MirVer { [DataMember(Name = "snapUtc")] public long snapUtc; [DataMember(Name = "bytes")] public long bytes; [DataMember(Name = "hash")] public string hash; }
        /// <summary>
        /// One file entry in the mirror JSON, holding its versions in the vers array.
        /// </summary>
        [DataContract] private class MirFile { [DataMember(Name = "path")] public string path; [DataMember(Name = "name")] public string name; [DataMember(Name = "dir")] public string dir; [DataMember(Name = "cat")] public string cat; [DataMember(Name = "versions")] public int versions; [DataMember(Name = "latestBytes")] public long latestBytes; [DataMember(Name = "vers")] public MirVer[] vers;
            /// <summary>
            /// The snapshot time and hash of vers[0], or 0 and "" when there are no versions, so
            /// callers never index an empty array.
            /// </summary>
            public long Snap { get { return vers != null && vers.Length > 0 ? vers[0].snapUtc : 0; } }
            public string Hash { get { return vers != null && vers.Length > 0 ? (vers[0].hash ?? "") : ""; } }
            /// <summary>
            /// A missing or empty category reads as "Miscellaneous".
            /// </summary>
            public string Cat { get { return string.IsNullOrEmpty(cat) ? "Miscellaneous" : cat; } }
        }
        /// <summary>
        /// Root object of the mirror JSON, holding a single files array.
        /// </summary>
        [DataContract] private class MirRoot { [DataMember(Name = "files")] public MirFile[] files; }

        // ------ Web Protection categories ------
        private static readonly string[][] WpCats = new string[][]
        {
            new string[] { "malware",     "Malware & phishing", "blocklists\\malware.txt", "1" },
            new string[] { "trackers",    "Trackers & privacy", "blocklists\\trackers.txt", "1" },
            new string[] { "ads",         "Ads",                "blocklists\\ads.txt",      "1" },
            new string[] { "annoyances",  "Annoyances",         "blocklists\\annoyances.txt", "1" },
            new string[] { "adult",       "Adult content",      "blocklists\\adult.txt",    "1" },
        };

        // ------ Whitelist ------
        private sealed class WlItem { public string Type; public string Added; public string Path; }

        // ------ app & window plumbing ------

        private sealed class Win32Owner : System.Windows.Forms.IWin32Window
        {
            /// <summary>
            /// Wraps a raw window handle as a WinForms IWin32Window so WinForms APIs that take an
            /// owner can use a handle from elsewhere.
            /// </summary>
            public Win32Owner(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; }
        }
        /// <summary>
        /// Sequential layout keeps the field order of the native MEMORYSTATUSEX struct; that API
        /// expects dwLength to hold the struct's size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength; public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }
        /// <summary>
        /// Managed form of the shell SHFILEOPSTRUCT with Unicode strings. In that API, pFrom and
        /// pTo are lists of paths, each ending in a null character, with one extra null at the very
        /// end.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd; public uint wFunc;
            [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
            [MarshalAs(UnmanagedType.LPWStr)] public string pTo;
            /// <summary>
            /// Declared as ushort to match the native 16-bit flags field; a wider type would shift
            /// every field after it.
            /// </summary>
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszProgressTitle;
        }
    }

    public sealed class CureScanWindow : Window
    {
        public CureScanWindow()
        {
            // Every tool window follows this pattern: display-name title, theme-synced chrome,
            // fixed and minimum sizes, centred on screen, then Attach for its page.
            Title = Bridge.ResolveDisplayName();
            // The callback counts the "carbon" theme as dark; if settings fail to load, it falls
            // back to the light theme.
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1040;
            Height = 680;
            MinWidth = 820;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Attach replaces the window's Content with the page view, so it runs after the size
            // settings.
            ToolWindowHost.Attach(this, "cure-scan.htm");
        }
    }

    public sealed class DefenderControlWindow : Window
    {
        /// <summary>
        /// Points to the most recently built instance, so other code can reach the open window
        /// without holding a reference.
        /// </summary>
        public static DefenderControlWindow Current { get; private set; }

        public DefenderControlWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Antivirus Mode";
            Width = 760;
            Height = 640;
            MinWidth = 720;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "defender-control.htm");
            // Clears Current only if it still points here, so closing an older window cannot erase
            // a newer one.
            Closed += (_, __) => { if (Current == this) Current = null; };
            // Escape closes through the same path that page script uses.
            PreviewKeyDown += (_, k) => { if (k.Key == Key.Escape) { CloseFromScript(); k.Handled = true; } };
            // Assigned last, once the page is attached and the handlers are in place.
            Current = this;
        }

        public void CloseFromScript()
        {
            // Dispatcher.Invoke lets callers on other threads close the window; a failure is
            // swallowed.
            try { Dispatcher.Invoke(Close); } catch { }
        }

        public void MinimizeForExternalOp()
        {
            // Minimises on the UI thread from any caller thread; a failure is swallowed.
            try { Dispatcher.Invoke(() => { WindowState = WindowState.Minimized; }); } catch { }
        }
    }

    public sealed class HardenWizardWindow : Window
    {
        public static HardenWizardWindow Current { get; private set; }

        private readonly bool _kioskMode;

        public HardenWizardWindow(bool kioskMode)
        {
            _kioskMode = kioskMode;
            Title = Bridge.ResolveDisplayName() + " — Harden";
            Width = 760;
            Height = 600;
            MinWidth = 720;
            MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Kiosk mode keeps the wizard in the taskbar, allows only minimising rather than
            // resizing, and keeps it below topmost windows.
            if (kioskMode)
            {
                ShowInTaskbar = true;
                ResizeMode = ResizeMode.CanMinimize;
                Topmost = false;
            }
            ToolWindowHost.Attach(this, "harden.htm");
            // Same Current handling as DefenderControlWindow: it is cleared only when this
            // instance closes while still current.
            Closed += (_, __) => { if (Current == this) Current = null; };
            PreviewKeyDown += (_, k) => { if (k.Key == Key.Escape) { CloseFromScript(); k.Handled = true; } };
            Current = this;
        }

        public void CloseFromScript()
        {
            // Safe to call from a non-UI thread because the close runs on the window's dispatcher.
            try { Dispatcher.Invoke(Close); } catch { }
        }

        public void MinimizeForExternalOp()
        {
            try { Dispatcher.Invoke(() => { WindowState = WindowState.Minimized; }); } catch { }
        }
    }
    public sealed class LogsWindow : Window
    {
        public LogsWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Logs";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1100; Height = 720; MinWidth = 860; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Attach returns the Bridge it created, so this window can set handlers on it.
            var b = ToolWindowHost.Attach(this, "logs.htm");
            b.OnOpenScanWindowReadonly = delegate (string runId) { };
        }
    }
    public sealed class QuarantineWindow : Window
    {
        public QuarantineWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Quarantine";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1100; Height = 720; MinWidth = 860; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "quarantine.htm");
        }
    }

    public sealed class RansomCleanupWindow : Window
    {
        public RansomCleanupWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Ransomware Cleanup";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1060; Height = 700; MinWidth = 860; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "ransom-cleanup.htm");
        }
    }
    public sealed class RestoreWindow : Window
    {
        public RestoreWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Restore files";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1100; Height = 720; MinWidth = 860; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "restore.htm");
        }
    }
    public sealed class StartupWindow : Window
    {
        public StartupWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Startup Manager";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1040; Height = 680; MinWidth = 820; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "startup.htm");
        }
    }
    public sealed class UsbDlpWindow : Window
    {
        public UsbDlpWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — USB device control";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 780; Height = 720; MinWidth = 640; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "usb-dlp.htm");
        }
    }
    public sealed class VaultHistoryWindow : Window
    {
        public VaultHistoryWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Backup History";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 980; Height = 720; MinWidth = 820; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "vault-history.htm");
        }
    }
    public sealed class VaultRestoreWindow : Window
    {
        public VaultRestoreWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Restore Files";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1080; Height = 780; MinWidth = 900; MinHeight = 580;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "vault-restore.htm");
        }
    }
    public sealed class VaultWindow : Window
    {
        public VaultWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Ransom Vault";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1040; Height = 760; MinWidth = 860; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "vault.htm");
        }
    }
    public sealed class WebProtectWindow : Window
    {
        public WebProtectWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Web Protection settings";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1100; Height = 720; MinWidth = 860; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "webprotect.htm");
        }
    }
    public sealed class WhitelistWindow : Window
    {
        public WhitelistWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Whitelist";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1050; Height = 700; MinWidth = 820; MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "whitelist.htm");
        }
    }

    // Hosts a SciterView for the htm page, wired to a fresh Bridge.
    internal static class ToolWindowHost
    {
        /// <summary>
        /// Reads the theme once, paints a matching background, creates a SciterView for htmFile and
        /// a Bridge, and returns the Bridge to the caller.
        /// </summary>
        public static Bridge Attach(Window win, string htmFile)
        {
            bool dark = false;
            try { dark = BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { }
            // Dark theme uses RGB(13,14,16); any other theme, or a settings load failure, gives
            // white.
            win.Background = dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 14, 16)) : System.Windows.Media.Brushes.White;
            // Declared before the Bridge so the callback below can capture it; it is assigned only
            // after the Bridge exists.
            BrateLin.Tray.SciterView view = null;
            var b = new Bridge(json =>
            {
                // Outgoing JSON is marshalled onto the window's UI thread before it is posted; the
                // null check drops messages sent before the view is assigned, and every failure is
                // swallowed.
                try { win.Dispatcher.Invoke(delegate { try { view?.Post(json); } catch { } }); } catch { }
            });
            // The view receives the same Bridge that posts back to it, so page calls and bridge
            // messages share one pair.
            view = new BrateLin.Tray.SciterView(htmFile, b);
            win.Content = view;
            // The theme is pushed to the page only after the window loads, using the value read at
            // the top.
            win.Loaded += (s, e) => { try { view.SetTheme(dark); } catch { } };
            // Registers theme syncing for the window chrome; errors are ignored so a failure does
            // not stop the window from opening.
            try { BrateLin.Engine.WindowChromeHelper.AutoSync(win, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            }); } catch { }
            return b;
        }
    }

    // ============================================================
    //  Opens named tool windows, one instance per tool.
    // ============================================================
    internal static class ToolWindows
    {
        /// <summary>
        /// Maps each lowercased tool name to its open window; it is read and changed only from
        /// OpenOnUi, on the UI thread.
        /// </summary>
        private static readonly Dictionary<string, Window> _open = new Dictionary<string, Window>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true when the tool window was shown or brought to front. It returns false when
        /// there is no running application or dispatcher, when the name is unknown or blocked, or
        /// when an exception occurs.
        /// </summary>
        public static bool TryOpen(string tool)
        {
            try
            {
                System.Windows.Application app = System.Windows.Application.Current;
                if (app == null) return false;
                System.Windows.Threading.Dispatcher d = app.Dispatcher;
                if (d == null) return false;
                bool handled = false;
                // Bridge runs off the UI thread; windows must be created on the UI thread.
                d.Invoke(delegate { handled = OpenOnUi(tool); });
                return handled;
            }
            catch { return false; }
        }

        private static bool OpenOnUi(string tool)
        {
            // Lowercasing makes names such as "Logs" and "logs" map to the same window.
            tool = (tool ?? "").ToLowerInvariant();
            System.Windows.Application app = System.Windows.Application.Current;
            // Tool windows open only once the main window exists.
            if (app == null || app.MainWindow == null) return false;

            Window w;
            // A second request for an open tool raises the existing window instead of building
            // another one.
            if (_open.TryGetValue(tool, out w) && w != null)
            {
                BringToFront(w);
                return true;
            }
            Window fresh = Build(tool);
            // Unknown names, and a quarantine request that is not unlocked, produce no window and
            // return false.
            if (fresh == null) return false;
            _open[tool] = fresh;
            // Removes the entry when the window closes, so the next request builds a new one.
            fresh.Closed += delegate { try { _open.Remove(tool); } catch { } };
            fresh.Show();
            BringToFront(fresh);
            return true;
        }

        private static Window Build(string tool)
        {
            // Quarantine opens only when the admin-unlocked.flag file exists in the data
            // directory; without it the result is null, just as for an unknown name.
            if (tool == "quarantine" && !AdminUnlocked()) return null;
            switch (tool)
            {
                case "logs":           return new LogsWindow();
                case "quarantine":     return new QuarantineWindow();
                case "whitelist":      return new WhitelistWindow();
                case "restore":        return new RestoreWindow();
                case "startup":        return new StartupWindow();
                case "cure":           return new CureScanWindow();
                case "webprotect":     return new WebProtectWindow();
                case "usb-dlp":        return new UsbDlpWindow();
                case "app-service":    return new AppServiceWindow();
                case "ransom-cleanup": return new RansomCleanupWindow();
                case "vault":          return new VaultWindow();
                case "vault-restore":  return new VaultRestoreWindow();
                case "vault-history":  return new VaultHistoryWindow();
                case "backup-migrate": return new BackupMigrateWindow();
                default: return null;
            }
        }

        private static bool AdminUnlocked()
        {
            // Only the file's existence is checked; an exception counts as locked.
            try { return File.Exists(Path.Combine(BrateLinSettings.DataDir, "admin-unlocked.flag")); } catch { return false; }
        }

        /// <summary>
        /// Restores a minimised window and activates it, then raises it with focus.
        /// </summary>
        private static void BringToFront(Window w)
        {
            try
            {
                if (w.WindowState == System.Windows.WindowState.Minimized) w.WindowState = System.Windows.WindowState.Normal;
                w.Activate();
                // Setting Topmost on and then off brings the window above others without leaving
                // it pinned on top.
                w.Topmost = true;
                w.Topmost = false;
                w.Focus();
            }
            catch { }
        }
    }
}
