// SurfGuardDns - DNS-over-HTTPS group policies.
// The policy values below keep browsers and Windows on the system resolver
// (so every lookup reaches the local proxy); this program does not set them.
// Revert() deletes them, handing the choice back to the browser / OS
// defaults.
using System;
using Microsoft.Win32;

namespace BrateLin.WebProtect
{
    public static class DohPolicy
    {
        // (policy key under HKLM, value name). A null value name removes the whole key.
        private static readonly string[][] Policies =
        {
            new[] { @"SOFTWARE\Policies\Google\Chrome",                    "DnsOverHttpsMode" },
            new[] { @"SOFTWARE\Policies\Microsoft\Edge",                   "DnsOverHttpsMode" },
            new[] { @"SOFTWARE\Policies\BraveSoftware\Brave",              "DnsOverHttpsMode" },
            new[] { @"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS",     null },
            new[] { @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient",   "DoHPolicy" },
        };

        /// <summary>Never throws; reports each policy it removed, and failures, to log.</summary>
        public static void Revert(Action<string> log)
        {
            int removed = 0;
            foreach (var p in Policies)
            {
                try
                {
                    if (p[1] == null)
                    {
                        using (var k = Registry.LocalMachine.OpenSubKey(p[0], false))
                        {
                            if (k == null) continue;
                        }
                        Registry.LocalMachine.DeleteSubKeyTree(p[0], false);
                        removed++;
                        Say(log, "DoH policy removed: HKLM\\" + p[0]);
                    }
                    else
                    {
                        using (var k = Registry.LocalMachine.OpenSubKey(p[0], true))
                        {
                            if (k == null || k.GetValue(p[1]) == null) continue;
                            k.DeleteValue(p[1], false);
                        }
                        removed++;
                        Say(log, "DoH policy removed: HKLM\\" + p[0] + "\\" + p[1]);
                    }
                }
                catch (Exception e) { Say(log, "DoH policy " + p[0] + ": " + e.Message); }
            }
            Say(log, "DoH policies reverted: " + removed + " removed.");
        }

        private static void Say(Action<string> log, string m)
        {
            if (log == null) return;
            try { log(m); } catch { }
        }
    }
}
