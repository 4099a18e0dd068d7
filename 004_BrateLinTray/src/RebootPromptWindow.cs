using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrateLin.Engine;

namespace BrateLin.Tray
{
    /// <summary>
    /// "Restart to finish removing threats" prompt: lists the threats whose files were queued
    /// for delete-on-reboot (<see cref="RebootFlag"/>) and offers Restart now / Later.
    /// In <see cref="PreviewMode"/> (--reboot-test) Restart now only closes the prompt.
    /// </summary>
    public sealed class RebootPromptWindow : Window
    {
        private readonly TextBlock _body;
        private readonly ListBox _names;

        /// <summary>Preview of the prompt: nothing is restarted.</summary>
        public bool PreviewMode { get; set; }

        public RebootPromptWindow()
        {
            Title = App.ProdName() + " · Restart required";
            Width = 420; Height = 300;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            Background = Brushes.White;

            var root = new DockPanel { Margin = new Thickness(16) };
            var title = new TextBlock
            {
                Text = "Restart to finish removing threats",
                FontSize = 16, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            };
            DockPanel.SetDock(title, Dock.Top);
            root.Children.Add(title);

            _body = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(_body, Dock.Top);
            root.Children.Add(_body);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            var restart = new Button { Content = "Restart now", MinWidth = 100, Margin = new Thickness(0, 0, 6, 0) };
            restart.Click += (s, e) => RestartNow();
            var later = new Button { Content = "Later", MinWidth = 80 };
            later.Click += (s, e) => Close();
            buttons.Children.Add(restart);
            buttons.Children.Add(later);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            _names = new ListBox();
            root.Children.Add(_names);
            Content = root;
        }

        /// <summary>Shows the prompt for the threats now pending a reboot; does nothing when
        /// none is pending.</summary>
        public void ShowForPending()
        {
            string[] names = RebootFlag.Names();
            if (names.Length == 0) return;
            _names.Items.Clear();
            foreach (string n in names) _names.Items.Add(n);
            _body.Text = names.Length == 1
                ? "1 threat is removed when Windows restarts:"
                : names.Length + " threats are removed when Windows restarts:";
            if (!IsVisible) Show();
            try { Activate(); } catch { }
        }

        private void RestartNow()
        {
            if (!PreviewMode)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/r /t 0")
                    { UseShellExecute = false, CreateNoWindow = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Couldn't restart: " + ex.Message, App.ProdName());
                    return;
                }
            }
            Close();
        }
    }
}
