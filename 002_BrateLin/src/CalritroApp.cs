using System;
using System.Windows;

namespace MisaTro.AntiMalware
{
    // CALRITRO.exe: the main window, or one window picked by the command line:
    //   --tool=<name>   a tool window on its own (ToolWindows names; SpawnTool's fallback)
    //   --harden        the hardening wizard (OpenHardenWizard)
    //   --quickscan     the main window with a quick scan opened (the tray's "Quick scan")
    public sealed class CalritroApp : Application
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var app = new CalritroApp();
            return app.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string tool = null;
            bool harden = false, quick = false;
            foreach (var a in e.Args ?? new string[0])
            {
                if (a.StartsWith("--tool=", StringComparison.OrdinalIgnoreCase)) tool = a.Substring(7);
                else if (a.Equals("--harden", StringComparison.OrdinalIgnoreCase)) harden = true;
                else if (a.Equals("--quickscan", StringComparison.OrdinalIgnoreCase)) quick = true;
            }

            if (harden)
            {
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                var w = new HardenWizardWindow(true);
                MainWindow = w;
                w.Show();
                return;
            }

            if (!string.IsNullOrEmpty(tool))
            {
                // ToolWindows opens only under a main window: a hidden host stands in,
                // and the tool window takes its place once open.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var host = new Window { ShowInTaskbar = false };
                MainWindow = host;
                Window opened = null;
                if (ToolWindows.TryOpen(tool))
                {
                    foreach (Window w in Windows)
                        if (w != host) { opened = w; break; }
                }
                host.Close();
                if (opened == null) { Shutdown(); return; }
                MainWindow = opened;
                opened.Closed += delegate { Shutdown(); };
                return;
            }

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var main = new MainWindow();
            MainWindow = main;
            main.Show();
            if (quick) main.Bridge.OpenScanWindow("quick", "");
        }
    }

    // The dashboard: the main page with its Bridge; scans open in their own window.
    public sealed class MainWindow : Window
    {
        public Bridge Bridge { get; private set; }
        private ScanWindow _scan;

        public MainWindow()
        {
            Title = Bridge.ResolveDisplayName();
            Width = 1200; Height = 780; MinWidth = 980; MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Bridge = ToolWindowHost.Attach(this, "main.htm");
            // Bridge calls arrive off the UI thread; windows are made on it.
            Bridge.OnOpenScanWindow = (mode, path, force) =>
                Dispatcher.Invoke(() => OpenScan("scan.htm?mode=" + Uri.EscapeDataString(mode ?? "quick")
                                                 + "&path=" + Uri.EscapeDataString(path ?? ""), force));
            Bridge.OnOpenScanWindowReadonly = runId =>
                Dispatcher.Invoke(() => OpenScan("scan.htm?run=" + Uri.EscapeDataString(runId ?? ""), true));
            Closed += delegate
            {
                try { _scan?.Close(); } catch { }
                try { Bridge.Dispose(); } catch { }
            };
        }

        // One scan window: an open one is raised, or replaced when a fresh one is asked for.
        private void OpenScan(string page, bool fresh)
        {
            if (_scan != null)
            {
                if (!fresh)
                {
                    if (_scan.WindowState == WindowState.Minimized) _scan.WindowState = WindowState.Normal;
                    _scan.Activate();
                    return;
                }
                try { _scan.Close(); } catch { }
                _scan = null;
            }
            var w = new ScanWindow(page) { Owner = this };
            _scan = w;
            w.Closed += delegate { if (_scan == w) _scan = null; };
            w.Show();
        }
    }

    // Hosts scan.htm; the request (mode and path, or the run to replay) rides in the
    // page address. Closing the window stops the scan its Bridge runs.
    public sealed class ScanWindow : Window
    {
        public ScanWindow(string page)
        {
            Title = Bridge.ResolveDisplayName() + " — Scan";
            Width = 1040; Height = 700; MinWidth = 820; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var b = ToolWindowHost.Attach(this, page);
            Closed += delegate { try { b.Dispose(); } catch { } };
        }
    }
}
