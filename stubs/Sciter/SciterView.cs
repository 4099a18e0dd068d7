// STAND-IN for the Sciter HTML view. Sciter, the HTML engine both WPF programs host their pages
// in, is a renderer and is not rebuilt here. This plain WPF control shows the page name as text
// instead of the rendered page and hands the page's calls to its bridge through
// SciterBridgeDispatch; what the host posts to the page, and the theme, go nowhere.
using System;
using System.Windows.Controls;
using MisaTro.AntiMalware.Sciter;

namespace BrateLin.Tray
{
    public class SciterView : ContentControl, IDisposable
    {
        /// <summary>Folder of the page --sciter-page previews (no page is loaded here).</summary>
        public static string PreviewDirOverride { get; set; }

        private readonly SciterBridgeDispatch _dispatch;
        private bool _disposed;

        public SciterView(string page, object bridge)
        {
            _dispatch = bridge != null ? new SciterBridgeDispatch(bridge) : null;
            Content = new TextBlock { Text = page, Margin = new System.Windows.Thickness(12) };
        }

        /// <summary>A call from the page: the bridge method by name, its arguments as a JSON array.</summary>
        public string Call(string method, string argsJson)
        {
            if (_disposed || _dispatch == null) return "";
            return _dispatch.Invoke(method, argsJson);
        }

        /// <summary>Sends one JSON event to the page (no page is rendered here).</summary>
        public void Post(string json) { }

        public void SetTheme(bool dark) { }

        public void Dispose() { _disposed = true; }
    }
}
