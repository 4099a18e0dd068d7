/*
 * Builds a borderless, topmost popup menu in code from a Model snapshot: a header coloured by
 * protection state, optional guard toggle rows, action rows wired to the model's callbacks, and a
 * footer with the version. The caller fills a Model, constructs the window, then calls
 * ShowNearTray, which shows it, measures it and pins it to the bottom-right of the work area. Each
 * action row closes the flyout before running its callback. Guard rows keep it open and restyle
 * their pill in place. Losing activation or pressing Escape also closes it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using FontFamily = System.Windows.Media.FontFamily;
using Brush = System.Windows.Media.Brush;

namespace BrateLin.Tray
{
    // ---- TrayFlyout ---- styled replacement for the native grey WinForms context menu.
    public sealed class TrayFlyout : Window
    {
        /// <summary>
        /// Toggle applies the change and returns the resulting state. When Toggle is null, a click
        /// only flips On locally, with no other effect.
        /// </summary>
        public sealed class Guard { public string Name; public bool On; public Func<bool> Toggle; }
        /// <summary>
        /// Read once by the constructor, so later edits don't reach an open flyout. The one
        /// exception is Guard.On, which GuardRow writes back. A null QuickScan, SyncNow,
        /// AdminAccess or ExitApp hides its row. The OpenDashboard and CheckUpdates rows are always
        /// added and simply do nothing if their callback is null.
        /// </summary>
        public sealed class Model {
            public string Product, Version, StatusText;
            public bool   Protected, Admin;
            public List<Guard> Guards = new List<Guard>();
            public Action OpenDashboard, QuickScan, CheckUpdates, SyncNow, AdminAccess, ExitApp;
        }
        // the IDENTICAL cool-white Fluent card as the notification + every BRATELIN window:
        // near-white #FF · grey border #D9 · dark #1A · grey secondary #6B · blue accent #2563EB.
        private static readonly Brush Bg      = Hex("#FFFFFF"),  Line   = Hex("#ECEFF2"), Border0 = Hex("#D9DDE2"),
                                      Text1   = Hex("#1A1D21"),  Text2  = Hex("#6B7280"), Text3   = Hex("#9AA0A6"), Accent = Hex("#2563EB"),
                                      OkBg    = Hex("#DCFCE7"),  OkFg   = Hex("#15803D"), OffBg   = Hex("#F1F3F5"),
                                      Hover   = Hex("#F3F5F7"),
                                      HeadGood= Hex("#188038"),  HeadRed= Hex("#DC2626"),
                                      HeadText= Hex("#FFFFFF"),  HeadSubGood = Hex("#CFEAD7"), HeadSubRed = Hex("#FBE0E0");
        /// <summary>
        /// Called from the static field initializers, so an unparsable colour string throws while
        /// the type initializes and makes every later use of TrayFlyout fail.
        /// </summary>
        private static Brush Hex(string h) => (Brush)new BrushConverter().ConvertFromString(h);
        /// <summary>
        /// Returns a new brush on each call rather than a shared static one.
        /// </summary>
        private static Brush BadgeFill() => new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)); // rgba(255,255,255,.20)

        public TrayFlyout(Model m)
        {
            // WPF throws if AllowsTransparency is set to true while WindowStyle is not None, so
            // WindowStyle must be set first. Width is fixed at 276; height follows the content.
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true; Background = Brushes.Transparent; ShowInTaskbar = false;
            Topmost = true; Width = 276; SizeToContent = SizeToContent.Height; Title = App.ProdName();

            // The 10 px margin leaves room inside the transparent window for the drop shadow, so
            // the shadow isn't clipped at the window edge.
            var razi = new Border {
                Background = Bg, BorderBrush = Border0, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0), Margin = new Thickness(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Opacity = .20, Color = Colors.Black },
                SnapsToDevicePixels = true };
            // col stacks the header, the body and the footer in that order.
            var col = new StackPanel(); razi.Child = col;

            // ---- header band (green when protected, red when not) with a shield badge ----
            var head = new Border {
                Background = m.Protected ? HeadGood : HeadRed,
                CornerRadius = new CornerRadius(0), Padding = new Thickness(15, 13, 15, 13) };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // Shows a drawn check mark when protected and a bold "!" otherwise.
            var badge = new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = BadgeFill(), VerticalAlignment = VerticalAlignment.Center,
                Child = m.Protected ? (UIElement)CheckMark(HeadText)
                    : new TextBlock { Text = "!", FontWeight = FontWeights.Bold, FontSize = 18, Foreground = HeadText, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            var txt = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock { Text = m.Product, Foreground = HeadText, FontSize = 14, FontWeight = FontWeights.Medium });
            var sub = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
            sub.Children.Add(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = HeadText, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            sub.Children.Add(new TextBlock { Text = m.StatusText, Foreground = m.Protected ? HeadSubGood : HeadSubRed, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            txt.Children.Add(sub);
            row.Children.Add(badge); row.Children.Add(txt); head.Child = row; col.Children.Add(head);

            var body = new StackPanel { Margin = new Thickness(6, 6, 6, 6) };
            col.Children.Add(body);

            // ---- Protection guards ----
            if (m.Admin && m.Guards.Count > 0)
            {
                body.Children.Add(SectionLabel("Protection"));
                foreach (var g in m.Guards) body.Children.Add(GuardRow(g));
                body.Children.Add(Divider());
            }
            // Each handler calls Close() before the callback, so the flyout is gone before
            // anything the callback opens. Exceptions thrown by callbacks are swallowed inside
            // ActionRow.
            body.Children.Add(ActionRow("Open dashboard", () => { Close(); m.OpenDashboard?.Invoke(); }));
            if (m.QuickScan != null) body.Children.Add(ActionRow("Run quick scan", () => { Close(); m.QuickScan?.Invoke(); }));
            body.Children.Add(ActionRow("Check for updates", () => { Close(); m.CheckUpdates?.Invoke(); }));
            if (m.SyncNow != null) body.Children.Add(ActionRow("Sync now", () => { Close(); m.SyncNow?.Invoke(); }));
            // Each divider is added only together with the row it separates, so no divider is left
            // dangling.
            if (!m.Admin && m.AdminAccess != null) { body.Children.Add(Divider()); body.Children.Add(ActionRow("Administrator access…", () => { Close(); m.AdminAccess?.Invoke(); }, Accent)); }
            if (m.ExitApp != null) { body.Children.Add(Divider()); body.Children.Add(ActionRow("Exit", () => { Close(); m.ExitApp?.Invoke(); }, Text2)); }

            // ---- footer status line ----
            var foot = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(15, 7, 15, 7),
                Child = new TextBlock { Text = ("v" + m.Version + (m.Admin ? " · admin session" : " · virus DB up to date")), Foreground = Text3, FontSize = 11 } };
            col.Children.Add(foot);

            Content = razi;
            // Clicking anywhere outside closes the flyout, like a native menu. The try guards
            // Close being re-entered while the window is already closing.
            Deactivated += (s, e) => { try { Close(); } catch { } };
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
        }

        // check-mark glyph drawn as a path
        private static UIElement CheckMark(Brush fg)
        {
            // The coordinates fit a 20×20 box; Stretch.None draws them at their raw size, centred
            // in the badge.
            return new Path { Data = Geometry.Parse("M 5 10 L 9 14 L 15 6"), Stroke = fg,
                StrokeThickness = 2.2, StrokeEndLineCap = PenLineCap.Round, StrokeStartLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Width = 20, Height = 20, Stretch = Stretch.None };
        }

        private static TextBlock SectionLabel(string t) => new TextBlock {
            Text = t.ToUpperInvariant(), Foreground = Text3, FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(11, 6, 11, 3) };
        private static Border Divider() => new Border { Height = 1, Background = Line, Margin = new Thickness(8, 5, 8, 5) };

        /// <summary>
        /// Fires on left-button release over the row, and the row tints while the pointer is over
        /// it. Colour defaults to Text1.
        /// </summary>
        private Border ActionRow(string label, Action onClick, Brush color = null)
        {
            var border = new Border { CornerRadius = new System.Windows.CornerRadius(0), Padding = new System.Windows.Thickness(12, 9, 12, 9), Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Child = new TextBlock { Text = label, Foreground = color ?? Text1, FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center } };
            border.MouseEnter += (s,e)=>{ border.Background = Hover; };
            border.MouseLeave += (s,e)=>{ border.Background = Brushes.Transparent; };
            // Swallowing exceptions keeps a failing callback from propagating into the WPF
            // dispatcher.
            border.MouseLeftButtonUp += (s,e)=> { try { onClick(); } catch {} };
            return border;
        }

        /// <summary>
        /// A two-column grid: the name takes the star column and the pill sizes to its content on
        /// the right.
        /// </summary>
        private Border GuardRow(Guard g)
        {
            var border = new Border { CornerRadius = new System.Windows.CornerRadius(0), Padding = new System.Windows.Thickness(12, 8, 12, 8), Cursor = Cursors.Hand,
                Background = Brushes.Transparent };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition(){ Width = new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition(){ Width = System.Windows.GridLength.Auto});
            var nm = new System.Windows.Controls.TextBlock { Text = g.Name, Foreground = Text1, FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(nm, 0);
            var pill = MakePill(g.On); pill.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(pill, 1);
            grid.Children.Add(nm); grid.Children.Add(pill);
            border.Child = grid;
            border.MouseEnter += (s,e)=>{ border.Background = Hover; };
            border.MouseLeave += (s,e)=>{ border.Background = Brushes.Transparent; };
            border.MouseLeftButtonUp += (s,e) => {
                // Toggle's return value decides the shown state, and g.On is updated so the Model
                // agrees with it. If Toggle throws, both On and the pill stay unchanged.
                try { bool nv = g.Toggle != null ? g.Toggle() : !g.On; g.On = nv; StylePill(pill, nv); } catch {}
            };
            return border;
        }

        /// <summary>
        /// The child is created as an empty TextBlock that StylePill fills. StylePill casts Child
        /// to TextBlock, so the pill's child must stay a TextBlock.
        /// </summary>
        private static Border MakePill(bool on)
        {
            var p = new Border { CornerRadius = new System.Windows.CornerRadius(20), Padding = new System.Windows.Thickness(9, 2, 9, 2),
                Child = new System.Windows.Controls.TextBlock { FontSize = 11, FontWeight = System.Windows.FontWeights.Medium } };
            StylePill(p, on);
            return p;
        }
        private static void StylePill(Border p, bool on)
        {
            // On: green fill with no visible border. Off: grey fill with a 1 px grey border.
            p.Background = on ? OkBg : OffBg;
            p.BorderBrush = on ? OkBg : Border0;
            p.BorderThickness = new System.Windows.Thickness(on ? 0 : 1);
            var tb = (System.Windows.Controls.TextBlock)p.Child;
            tb.Text = on ? "On" : "Off";
            tb.Foreground = on ? OkFg : Text3;
        }

        // position above the notification-area corner (bottom-right of the work area) and show
        public void ShowNearTray()
        {
            // ActualWidth and ActualHeight stay 0 until the window has been shown and laid out, so
            // Show and UpdateLayout must come before positioning. The 4 px offset is added to the
            // card's own 10 px transparent margin.
            Show();
            try
            {
                UpdateLayout();
                var wa = System.Windows.SystemParameters.WorkArea;
                Left = wa.Right  - ActualWidth  - 4;
                Top  = wa.Bottom - ActualHeight - 4;
            } catch {}
            // Activation gives the window focus, which the Deactivated close and the Escape key
            // handler both depend on.
            try { Activate(); } catch {}
        }
    }
}
