// STAND-IN for the Sciter HTML view. Sciter, the HTML engine both WPF programs host their pages
// in, is a renderer and is not rebuilt here. This plain WPF control keeps the page name (shown
// as text instead of the rendered page), hands the page's calls to its bridge through
// SciterBridgeDispatch, and keeps every message the host posts to the page, in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using MisaTro.AntiMalware.Sciter;

namespace BrateLin.Tray
{
    public class SciterView : ContentControl, IDisposable
    {
        /// <summary>Folder the pages are loaded from instead of the program's own (--sciter-page
        /// preview).</summary>
        public static string PreviewDirOverride { get; set; }

        private readonly SciterBridgeDispatch _dispatch;
        private readonly List<string> _posted = new List<string>();
        private bool _disposed;

        public string Page { get; }
        public bool Dark { get; private set; }

        public SciterView(string page, object bridge)
        {
            Page = page;
            _dispatch = bridge != null ? new SciterBridgeDispatch(bridge) : null;
            Content = new TextBlock { Text = page, Margin = new System.Windows.Thickness(12) };
        }

        /// <summary>Where the page file is read from.</summary>
        public string PagePath
        {
            get
            {
                string dir = !string.IsNullOrEmpty(PreviewDirOverride)
                    ? PreviewDirOverride
                    : AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(dir, Page ?? "");
            }
        }

        /// <summary>A call from the page: the bridge method by name, its arguments as a JSON array.</summary>
        public string Call(string method, string argsJson)
        {
            if (_disposed || _dispatch == null) return "";
            return _dispatch.Invoke(method, argsJson);
        }

        /// <summary>Sends one JSON event to the page.</summary>
        public void Post(string json)
        {
            if (_disposed) return;
            lock (_posted) _posted.Add(json);
        }

        /// <summary>Everything posted to the page so far.</summary>
        public string[] Posted
        {
            get { lock (_posted) return _posted.ToArray(); }
        }

        public void SetTheme(bool dark) { Dark = dark; }

        public void Dispose() { _disposed = true; }
    }
}
