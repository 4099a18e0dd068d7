using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BrateLin.Engine;

namespace MisaTro.AntiMalware
{
    // CALRITRO.exe: the main window, or one window picked by the command line:
    //   --tool=<name>   a tool window on its own (ToolWindows names; SpawnTool's fallback)
    //   --harden        the hardening wizard (OpenHardenWizard)
    //   --quickscan     the main window with a quick scan opened (the tray's "Quick scan")
    // The main window asks for the admin password when the tray left ui-admin-prompt.flag.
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

            string unlocked = Path.Combine(BrateLinSettings.DataDir, "admin-unlocked.flag");
            Bridge.ClearLeftoverAdminUnlock();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var main = new MainWindow();
            MainWindow = main;
            main.Show();
            // The flag is taken away, so the next start asks again only if the tray asks again;
            // an unlock lasts until this main window closes.
            string prompt = Path.Combine(BrateLinSettings.DataDir, "ui-admin-prompt.flag");
            if (File.Exists(prompt))
            {
                try { File.Delete(prompt); } catch { }
                var ask = new AdminPasswordWindow { Owner = main };
                ask.ShowDialog();
                if (ask.Unlocked)
                    main.Closed += delegate { try { File.Delete(unlocked); } catch { } };
            }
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

    // The admin password prompt: Bridge.TryAdminUnlock checks the password and writes the flag;
    // a wrong one may be tried again, Cancel leaves the window locked.
    public sealed class AdminPasswordWindow : Window
    {
        public bool Unlocked { get; private set; }

        public AdminPasswordWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Administrator";
            bool dark = false;
            try { dark = BrateLinSettings.Load().Theme == "carbon"; } catch { }
            WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 380; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The same background and text colours as the pages of the other windows.
            Background = dark ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 14, 16)) : System.Windows.Media.Brushes.White;
            Foreground = dark ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
            var note = new TextBlock { Text = "Enter the administrator password." };
            var box = new PasswordBox { Margin = new Thickness(0, 8, 0, 12) };
            var ok = new Button { Content = "Unlock", IsDefault = true, Width = 90 };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 90, Margin = new Thickness(8, 0, 0, 0) };
            ok.Click += delegate
            {
                Unlocked = Bridge.TryAdminUnlock(box.Password);
                if (Unlocked) { Close(); return; }
                note.Text = "Wrong password.";
                box.Clear();
                box.Focus();
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(note);
            panel.Children.Add(box);
            panel.Children.Add(buttons);
            Content = panel;
            Loaded += delegate { box.Focus(); };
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
