// SurfGuardDns - tray-icon UI (--tray), run as the logged-in user.
// A notify icon whose tooltip and menu show whether the local resolver on
// 127.0.0.1:53 answers, re-checked every 10 s; the menu's Exit closes it.
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace BrateLin.WebProtect
{
    public sealed class TrayApp : ApplicationContext
    {
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _status;
        private readonly Timer _timer;

        public TrayApp()
        {
            _status = new ToolStripMenuItem("Checking...") { Enabled = false };
            var menu = new ContextMenuStrip();
            menu.Items.Add(_status);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (s, e) => ExitThread());

            _icon = new NotifyIcon
            {
                Icon = SystemIcons.Shield,
                Text = "SurfGuardDns",
                ContextMenuStrip = menu,
                Visible = true
            };

            _timer = new Timer { Interval = 10000 };
            _timer.Tick += (s, e) => RefreshStatus();
            _timer.Start();
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            bool up = ResolverAnswers();
            string text = up ? "Web protection ON (127.0.0.1:53 answering)" : "Web protection OFF (no local resolver)";
            _status.Text = text;
            _icon.Text = "SurfGuardDns - " + (up ? "ON" : "OFF");
        }

        /// <summary>One A query for "localhost" to 127.0.0.1:53; any reply counts as up.</summary>
        private static bool ResolverAnswers()
        {
            byte[] q =
            {
                0x5A, 0x47, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0,
                9, (byte)'l', (byte)'o', (byte)'c', (byte)'a', (byte)'l', (byte)'h', (byte)'o', (byte)'s', (byte)'t', 0,
                0, 1, 0, 1
            };
            try
            {
                using (var u = new UdpClient())
                {
                    u.Client.ReceiveTimeout = 800;
                    u.Connect(IPAddress.Loopback, 53);
                    u.Send(q, q.Length);
                    IPEndPoint from = null;
                    byte[] r = u.Receive(ref from);
                    return r.Length >= 12 && r[0] == q[0] && r[1] == q[1];
                }
            }
            catch { return false; }
        }

        protected override void ExitThreadCore()
        {
            _timer.Stop();
            _timer.Dispose();
            _icon.Visible = false;
            _icon.Dispose();
            base.ExitThreadCore();
        }
    }
}
