using System;
using System.Collections.Generic;
using System.IO;
using BrateLin.Engine;
using Microsoft.Win32;
using Xunit;

namespace BrateLin.Tests
{
    public class EngineSupportTests
    {
        [Fact]
        public void GateNeverTouchesOwnFilesButQuarantinedItemsAreNotOwn()
        {
            string own = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrateLin.Engine.dll");
            GateVerdict v = DestructiveActionGate.Evaluate(own, DestructiveAction.Quarantine, ActionEvidence.EngineDetection, "Trojan.Test");
            Assert.True(v.Blocked);
            Assert.Equal("MisaTro's own file", v.Reason);

            string tmp = Path.Combine(Path.GetTempPath(), "bl-gate-" + Guid.NewGuid().ToString("N") + ".exe");
            Assert.False(DestructiveActionGate.Evaluate(tmp, DestructiveAction.Quarantine, ActionEvidence.EngineDetection, "Trojan.Test").Blocked);
            Assert.False(DestructiveActionGate.Evaluate(tmp, DestructiveAction.Kill, ActionEvidence.HeuristicGuess).Blocked);

            // The vault lives in the data folder, yet what it holds is malware, not the product.
            string settings = Path.Combine(BrateLinSettings.DataDir, "settings.json");
            string vaulted = Path.Combine(BrateLinSettings.DataDir, "quarantine", "x.exe");
            Assert.True(OwnFileGuard.IsOwn(settings));
            Assert.False(OwnFileGuard.IsOwn(vaulted));
            Assert.True(OwnFileGuard.IsQuarantinedImage(vaulted));
            Assert.False(OwnFileGuard.IsOwnProcessImage(settings));
        }

        [Fact]
        public void ProtectedPathCoversSystemFoldersButNotWritableOnes()
        {
            string reason;
            Assert.True(DestructiveActionGate.IsProtectedPath(@"C:\Windows\System32\kernel32.dll", out reason));
            Assert.Equal("Windows system directory", reason);
            Assert.True(DestructiveActionGate.IsProtectedPath(@"C:\Windows\explorer.exe", out reason));
            Assert.False(DestructiveActionGate.IsProtectedPath(@"C:\Windows\Temp\drop.exe", out reason));
            Assert.False(DestructiveActionGate.IsProtectedPath(@"C:\Windows\System32\Tasks\Updater", out reason));
            Assert.False(DestructiveActionGate.IsProtectedPath(@"C:\Windows\svchost.exe", out reason));
        }

        // Run-key persistence of a detected file, in the current user's registry (Mono keeps an
        // emulated registry under the home folder).
        [Fact]
        public void RemediationRemovesRunKeyOnlyWhenTheFileWasTaken()
        {
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            string dir = Path.Combine(Path.GetTempPath(), "bl-rem-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "evil.exe");
            string value = "bl-test-" + Guid.NewGuid().ToString("N");
            var pol = new RemediationPolicy { DoPersistence = true, DoReboot = true };
            var log = new List<string>();
            using (new MainUiTests.Keep(Path.Combine(BrateLinSettings.DataDir, "remediation_log.jsonl")))
            try
            {
                File.WriteAllText(exe, "x");
                using (var k = Registry.CurrentUser.CreateSubKey(runKey)) k.SetValue(value, "\"" + exe + "\" --hidden");

                // File left in place (action "log"): the hook is reported, nothing removed.
                RemediationResult kept = JrRemediate.ForFile(exe, "Trojan.Test", false, pol, log.Add);
                Assert.Empty(kept.Removed);
                using (var k = Registry.CurrentUser.OpenSubKey(runKey)) Assert.NotNull(k.GetValue(value));
                Assert.True(File.Exists(exe));

                // File taken: the Run value goes and the leftover file is deleted.
                RemediationResult done = JrRemediate.ForFile(exe, "Trojan.Test", true, pol, log.Add);
                Assert.Contains(done.Removed, x => x.StartsWith("Run key: HKCU") && x.EndsWith(value));
                using (var k = Registry.CurrentUser.OpenSubKey(runKey)) Assert.Null(k.GetValue(value));
                Assert.False(File.Exists(exe));
                Assert.Contains("hook\tRemoved 1 startup hook — Run key", done.DisplayLines(0, false));
            }
            finally
            {
                try { using (var k = Registry.CurrentUser.OpenSubKey(runKey, true)) k?.DeleteValue(value, false); } catch { }
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void RemediationRefusesSystemImages()
        {
            var log = new List<string>();
            var pol = new RemediationPolicy { DoPersistence = true, DoReboot = true, DoHosts = true };
            RemediationResult r = JrRemediate.ForFile(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe", "Trojan.Test", true, pol, log.Add);
            Assert.False(r.Any);
            Assert.Equal(0, r.PersistenceScanned);
            Assert.Contains(log, l => l.Contains("skipped"));
        }
    }
}
