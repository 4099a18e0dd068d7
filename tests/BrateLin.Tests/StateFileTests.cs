using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrateLin.Service;
using BrateLin.Service.Telemetry;
using Xunit;

namespace BrateLin.Tests
{
    /// <summary>
    /// State files that one part writes and another reads: the tray's "Sync now" flag answered
    /// by the EDR agent, and the per-drive USB scan state taken into the telemetry bundle.
    /// </summary>
    public class StateFileTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "statefile-" + Guid.NewGuid().ToString("N"));

        public StateFileTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // The tray drops edr-sync-now.flag and polls logs/sync-now.json: the agent's next pass
        // takes the flag and answers; a console that can't be reached gives "ok":false.
        [Fact]
        public void SyncNowFlagIsAnsweredInSyncResult()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var cfg = new AgentCfg { ConsoleUrl = "http://127.0.0.1:" + port, Hwid = "hw-test", DeviceId = "dev-1", AgentSecret = "s" };
            cfg.RegConsole = cfg.ConsoleUrl; cfg.RegLicense = cfg.LicenseKey;
            var agent = new EdrAgent(cfg, _dir, null);
            agent.Tick();
            string result = Path.Combine(_dir, "logs", "sync-now.json");
            Assert.False(File.Exists(result));   // no request, no answer

            string flag = Path.Combine(_dir, "edr-sync-now.flag");
            File.WriteAllText(flag, DateTime.UtcNow.ToString("o"));
            agent.Tick();
            Assert.False(File.Exists(flag));
            Assert.Contains("\"ok\":false", File.ReadAllText(result));
        }

        // UsbScanProgress publishes one state file per drive (usb-scan-state-<letter>.json);
        // the support bundle carries each of them.
        [Fact]
        public void BundleCarriesPerDriveUsbScanState()
        {
            var sb = new StringBuilder("{\"root\":\"E:\\\\\",\"note\":\"");
            for (int i = 0; i < 60; i++) sb.Append(Guid.NewGuid().ToString("N"));
            File.WriteAllText(Path.Combine(_dir, "usb-scan-state-E.json"), sb.Append("\"}").ToString());
            string zip = new LogCollector(_dir, null).BuildBundle("test", true);
            Assert.NotNull(zip);
            using (var z = ZipFile.OpenRead(zip))
                Assert.NotNull(z.GetEntry("state/usb-scan-state-E.json"));
        }
    }
}
