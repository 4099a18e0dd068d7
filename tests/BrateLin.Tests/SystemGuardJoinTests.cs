using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrateLin.Service;
using Microsoft.Win32;
using Xunit;

namespace BrateLin.Tests
{
    public class SystemGuardJoinTests
    {
        // A service whose image takes a Windows process name outside System32 (a key the sweep's own
        // Run-key group never reads) is flagged by the autorun heuristics, and the weekly sweep then
        // takes its target among the files it scans, only while autorun_heur is on. The sweep's
        // target list is read directly: a whole sweep walks every drop zone of this machine.
        [Fact]
        public void WeeklySweepScansFlaggedAutostartTargetsOnlyWhenTheSettingIsOn()
        {
            string svcKey = @"SYSTEM\CurrentControlSet\Services\bl-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string dir = Path.Combine(Path.GetTempPath(), "bl-autorun-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "svchost.exe");
            try
            {
                File.WriteAllText(exe, "x");
                using (var k = Registry.LocalMachine.CreateSubKey(svcKey)) k.SetValue("ImagePath", "\"" + exe + "\" -k netsvcs");
                var log = new List<string>();
                var sweep = new WeeklyRootSweep(null, null, null, null, "", dir, log.Add);
                MethodInfo targets = typeof(WeeklyRootSweep).GetMethod("EnumerateTargets", BindingFlags.NonPublic | BindingFlags.Instance);
                Func<bool, List<string>> run = on => ((IEnumerable<string>)targets.Invoke(sweep,
                    new object[] { new HashSet<string>(StringComparer.OrdinalIgnoreCase), on })).ToList();

                Assert.DoesNotContain(exe, run(false));
                Assert.DoesNotContain(log, l => l.StartsWith("[persist]"));

                Assert.Contains(exe, run(true));
                Assert.Contains(log, l => l.StartsWith("[persist] FLAG High (impersonates a Windows process)") && l.EndsWith(exe));
            }
            finally
            {
                try { Registry.LocalMachine.DeleteSubKeyTree(svcKey); } catch { }
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
