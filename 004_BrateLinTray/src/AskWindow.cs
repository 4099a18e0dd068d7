using System;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace BrateLin.Tray
{
    /// <summary>
    /// Interactive ask toast, bottom-right: real-time detections held for review wait here for
    /// the user's decision. The page acts on each entry through the bridge (restore / delete by
    /// id) and closes the toast through CloseAsk once every card is answered.
    /// </summary>
    public sealed class AskWindow : WebNotifyWindow
    {
        public AskWindow(RtBridge bridge) : base("rt-ask.html", bridge)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = false;
            Background = Brushes.White;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Width = 452; Height = 190;
            Title = App.ProdName();
            // The page reports its content size; the card keeps its bottom-right anchor.
            bridge.OnResizeTo = (w, h) => Dispatcher.Invoke(() =>
            {
                Width = w; Height = Math.Max(90, h);
                Reposition();
            });
            bridge.OnHide = () => Dispatcher.Invoke(() => { try { Hide(); } catch { } });
            bridge.OnCloseAsk = () => Dispatcher.Invoke(() => { try { Close(); } catch { } });
        }

        /// <summary>Adds one detection awaiting a decision; shows the toast if it is hidden.</summary>
        public void AddDetection(string malware, string file, string path, string source,
                                 string category, string id)
        {
            StringBuilder sb = new StringBuilder("{\"type\":\"ask\"");
            sb.Append(",\"malware\":").Append(J(malware));
            sb.Append(",\"file\":").Append(J(file));
            sb.Append(",\"path\":").Append(J(path));
            sb.Append(",\"src\":").Append(J(source));
            sb.Append(",\"category\":").Append(J(category));
            sb.Append(",\"id\":").Append(J(id));
            sb.Append('}');
            if (!IsVisible) { Show(); Reposition(); }
            Post(sb.ToString());
        }

        private void Reposition()
        {
            try
            {
                Rect wa = SystemParameters.WorkArea;
                Left = wa.Right - Width - 4;
                Top = wa.Bottom - Height - 4;
            }
            catch { }
        }
    }
}
