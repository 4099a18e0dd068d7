using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BrateLin.Engine;

namespace MisaTro.AntiMalware
{
    // The part of Bridge the other parts lean on: construction, the page post-back,
    // the service pipe, the small JSON helpers and the scan state.
    public partial class Bridge : IDisposable
    {
        // Pushes a JSON message to the hosting page; null when no page is attached
        // (then the async-capable calls answer synchronously).
        private readonly Action<string> _post;

        // Set by the hosting window: (mode, path, forceNew) opens the scan window,
        // runId opens it read-only on a past run.
        public Action<string, string, bool> OnOpenScanWindow;
        public Action<string> OnOpenScanWindowReadonly;

        private bool _disposed;

        // Scan state: the running scan's mode and counts feed scan-status.json,
        // the timer refreshes the scan-running.flag heartbeat.
        private volatile bool _scanActive;
        private int _scanCount;
        private int _scanThreats;
        private string _scanMode = "";
        private System.Threading.Timer _scanFlagTimer;

        // The CureCheck.exe stream-scan in flight, killed by CureStopScan.
        private volatile Process _cureScanProc;

        // Cache of the parsed vault-files.json manifest, keyed on path + write time.
        private static string _mirrorKey;
        private static MirFile[] _mirrorRows;

        public Bridge(Action<string> post)
        {
            _post = post;
        }

        // ------ service pipe ------
        // The service's command pipe (\\.\pipe\TQ.AM.Scan). One request per connection:
        // the request is ONE line of JSON {"op":"...",...}; the service answers with
        // lines of JSON, the answer carrying "type":"<reply type>" (or "type":"error"),
        // and closes the connection.
        public const string ScanPipeName = "TQ.AM.Scan";
        private const int PipeConnectMs = 5000;

        // Sends one request line and returns the first reply line of the given type
        // (or an error line). Null when the service closed the pipe without one;
        // throws when the pipe cannot be reached.
        private string PipeRoundTrip(string request, string replyType)
        {
            using (var pipe = new NamedPipeClientStream(".", ScanPipeName, PipeDirection.InOut))
            {
                pipe.Connect(PipeConnectMs);
                // No BOM, so the first byte the service reads is the request's '{'. The
                // reader and writer are left to the pipe's disposal: flushing a writer on a
                // pipe the service has closed would throw away the answer.
                var w = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                var r = new StreamReader(pipe, Encoding.UTF8);
                w.WriteLine(request);
                string want = "\"type\":\"" + replyType + "\"";
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    if (line.IndexOf(want, StringComparison.Ordinal) >= 0) return line;
                    if (line.IndexOf("\"type\":\"error\"", StringComparison.Ordinal) >= 0) return line;
                }
                return null;
            }
        }

        // Round trip that tries again while the service is starting; always answers
        // JSON of the reply type, with "error" when every attempt failed.
        private string PipeRetry(string request, string replyType)
        {
            string err = "no response";
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0) Thread.Sleep(500);
                try
                {
                    var resp = PipeRoundTrip(request, replyType);
                    if (resp != null) return resp;
                    err = "no response";
                }
                catch (Exception ex) { err = ex.Message; }
            }
            return "{\"type\":" + JsonStr(replyType) + ",\"error\":" + JsonStr(err) + "}";
        }

        // Asks the service (which runs elevated) to do a one-word job, e.g. "vdb-check"
        // or "defender-state"; results that take long land in files the caller polls.
        private string UpgradePipe(string op, string replyType)
        {
            return PipeRoundTrip("{\"op\":" + JsonStr(op) + "}", replyType);
        }

        // ------ JSON helpers ------
        // Quoted JSON string (control characters escaped).
        private static string J(string s) { return CureJ(s); }
        // Escaped text for splicing inside quotes.
        private static string WpJ(string s) { return JStr(s); }
        private static string EscapeJson(string s) { return JStr(s); }

        // A JSON array as one compact line (history files hold one object per line);
        // anything that is not an array becomes [].
        private static string SafeJsonArray(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return "[]";
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                object o = ser.DeserializeObject(json.Trim());
                if (!(o is object[])) return "[]";
                return ser.Serialize(o);
            }
            catch { return "[]"; }
        }

        // ------ paths, names, logging ------
        private static string ProgramDataDir()
        {
            return BrateLinSettings.DataDir;
        }

        // Product name for window titles: brand.json's product_name (or brand_name),
        // else the neutral default.
        public static string ResolveDisplayName()
        {
            try
            {
                string path = Path.Combine(BrateLinSettings.DataDir, "Business", "brand.json");
                if (File.Exists(path))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(path) ?? "",
                        "\"(product_name|brand_name)\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success && m.Groups[2].Value.Trim().Length > 0) return m.Groups[2].Value.Trim();
                }
            }
            catch { }
            return "Endpoint Agent";
        }

        // The admin password the main window asks for when the tray left ui-admin-prompt.flag.
        // The right one (ui_admin_password) writes admin-unlocked.flag, which ToolWindows and the
        // tray read by its existence alone; a wrong or empty one writes nothing.
        public static bool TryAdminUnlock(string password)
        {
            try
            {
                if (string.IsNullOrEmpty(password) || password != BrateLinSettings.Load().UiAdminPassword) return false;
                File.WriteAllText(Path.Combine(BrateLinSettings.DataDir, "admin-unlocked.flag"), "1");
                return true;
            }
            catch { return false; }
        }

        // The main window's start: an unlock left by a main window that never closed (killed) is
        // not taken over, one that another running CALRITRO holds stays (the tray's test of the flag).
        public static void ClearLeftoverAdminUnlock()
        {
            try
            {
                int self = Process.GetCurrentProcess().Id;
                var ps = Process.GetProcessesByName("CALRITRO");
                bool held = false;
                foreach (var p in ps) { try { held |= p.Id != self; p.Dispose(); } catch { } }
                if (!held) File.Delete(Path.Combine(BrateLinSettings.DataDir, "admin-unlocked.flag"));
            }
            catch { }
        }

        // Appends a timestamped line to DataDir\logs\ui-debug.log.
        private static void Dbg(string msg)
        {
            try
            {
                var dir = Path.Combine(BrateLinSettings.DataDir, "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "ui-debug.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [bridge] " + msg + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        // ------ scan ------
        // Stops the scan this bridge runs: the engine gets the cancel flag, the
        // heartbeat stops with Dispose.
        private void AbortScan()
        {
            if (!_scanActive) return;
            _scanActive = false;
            StopRunningScan();
        }

        // ------ web protect ------
        // Asks the web-protect companion to re-read its configuration.
        private static void RequestReload()
        {
            try
            {
                Directory.CreateDirectory(WpDir());
                File.WriteAllText(Path.Combine(WpDir(), "reload.flag"), DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }

        // True when a DNS server at ip answers a query (UDP 53, 3 s).
        private static bool WpValidateResolver(string ip)
        {
            try
            {
                IPAddress addr;
                if (!IPAddress.TryParse(ip ?? "", out addr)) return false;
                // Standard query, recursion desired, one question: example.com A IN.
                var q = new System.Collections.Generic.List<byte> { 0x42, 0x51, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
                foreach (var label in "example.com".Split('.'))
                {
                    q.Add((byte)label.Length);
                    q.AddRange(Encoding.ASCII.GetBytes(label));
                }
                q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
                using (var udp = new UdpClient(addr.AddressFamily))
                {
                    udp.Client.ReceiveTimeout = 3000;
                    udp.Send(q.ToArray(), q.Count, new IPEndPoint(addr, 53));
                    IPEndPoint from = null;
                    byte[] resp = udp.Receive(ref from);
                    // Same id, and the response bit set.
                    return resp != null && resp.Length >= 12 && resp[0] == 0x42 && resp[1] == 0x51 && (resp[2] & 0x80) != 0;
                }
            }
            catch { return false; }
        }
    }
}
