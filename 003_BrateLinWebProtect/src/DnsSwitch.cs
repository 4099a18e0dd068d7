// SurfGuardDns - adapter DNS switch.
// Restore() hands every IP-enabled adapter's DNS back to DHCP (automatic),
// so the host resolves through its network again instead of 127.0.0.1.
// Used by --reset-dns and by the service's fail-open WebGuardWatchdog.
using System;
using System.Management;

namespace BrateLin.WebProtect
{
    public static class DnsSwitch
    {
        /// <summary>
        /// Never throws: each adapter is reset on its own and every outcome goes to log.
        /// </summary>
        public static void Restore(Action<string> log)
        {
            int reset = 0, failed = 0;
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
                {
                    foreach (ManagementObject nic in searcher.Get())
                    {
                        string name = Convert.ToString(nic["Description"]);
                        try
                        {
                            // A null server list puts the adapter back on DHCP-supplied DNS.
                            object rc = nic.InvokeMethod("SetDNSServerSearchOrder", new object[] { null });
                            uint code = Convert.ToUInt32(rc);
                            if (code == 0 || code == 1) { reset++; Say(log, "DNS -> automatic (DHCP): " + name); }
                            else { failed++; Say(log, "DNS reset failed on " + name + " (code " + code + ")"); }
                        }
                        catch (Exception e) { failed++; Say(log, "DNS reset failed on " + name + ": " + e.Message); }
                        finally { nic.Dispose(); }
                    }
                }
            }
            catch (Exception e)
            {
                Say(log, "DNS reset unavailable: " + e.Message);
                return;
            }
            Say(log, "DNS restore done: " + reset + " adapter(s) reset, " + failed + " failed.");
        }

        private static void Say(Action<string> log, string m)
        {
            if (log == null) return;
            try { log(m); } catch { }
        }
    }
}
