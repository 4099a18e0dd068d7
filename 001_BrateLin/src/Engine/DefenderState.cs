using System;
using System.Text;
using Microsoft.Win32;

namespace BrateLin.Engine.Defender
{
    /// <summary>
    /// Microsoft Defender's state as the Defender control and hardening pages show it: read from
    /// WMI (MSFT_MpComputerStatus) when the Defender provider answers, else from the Defender
    /// registry keys. Both are Windows-only; elsewhere the state comes back as not available.
    /// </summary>
    public sealed class DefenderState
    {
        public bool Available;
        public string Source = "none";            // "wmi", "registry" or "none"
        public bool AntivirusEnabled;
        public bool RealTimeProtectionEnabled;
        public bool BehaviorMonitorEnabled;
        public bool TamperProtected;
        public bool PassiveMode;
        public string RunningMode = "";            // AMRunningMode: Normal, Passive, EDR Block Mode ...
        public string SignatureVersion = "";
        public string Error = "";

        public static DefenderState Read()
        {
            var st = new DefenderState();
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    @"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus"))
                {
                    foreach (System.Management.ManagementObject mo in searcher.Get())
                    {
                        using (mo)
                        {
                            st.AntivirusEnabled = AsBool(mo["AntivirusEnabled"]);
                            st.RealTimeProtectionEnabled = AsBool(mo["RealTimeProtectionEnabled"]);
                            st.BehaviorMonitorEnabled = AsBool(mo["BehaviorMonitorEnabled"]);
                            st.TamperProtected = AsBool(mo["IsTamperProtected"]);
                            st.RunningMode = Convert.ToString(mo["AMRunningMode"]) ?? "";
                            st.SignatureVersion = Convert.ToString(mo["AntivirusSignatureVersion"]) ?? "";
                            st.PassiveMode = st.RunningMode.IndexOf("passive", StringComparison.OrdinalIgnoreCase) >= 0;
                            st.Available = true;
                            st.Source = "wmi";
                            return st;
                        }
                    }
                }
            }
            catch (Exception ex) { st.Error = ex.Message; }

            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender"))
                {
                    if (k == null) return st;
                    st.Available = true;
                    st.Source = "registry";
                    st.AntivirusEnabled = Dword(k, "DisableAntiVirus") != 1 && Dword(k, "DisableAntiSpyware") != 1;
                    st.PassiveMode = Dword(k, "PassiveMode") == 1;
                    st.RunningMode = st.PassiveMode ? "Passive" : "Normal";
                    using (var rt = k.OpenSubKey("Real-Time Protection"))
                    {
                        st.RealTimeProtectionEnabled = st.AntivirusEnabled && (rt == null || Dword(rt, "DisableRealtimeMonitoring") != 1);
                        st.BehaviorMonitorEnabled = st.AntivirusEnabled && (rt == null || Dword(rt, "DisableBehaviorMonitoring") != 1);
                    }
                    // Features\TamperProtection: 5 = on, 4 = off.
                    using (var f = k.OpenSubKey("Features"))
                        st.TamperProtected = f != null && (Dword(f, "TamperProtection") & 1) == 1;
                    using (var sig = k.OpenSubKey("Signature Updates"))
                        if (sig != null) st.SignatureVersion = Convert.ToString(sig.GetValue("AVSignatureVersion")) ?? "";
                    st.Error = "";
                }
            }
            catch (Exception ex) { st.Error = ex.Message; }
            return st;
        }

        public static string ToJson(DefenderState s)
        {
            if (s == null) return "{\"available\":false}";
            var sb = new StringBuilder("{");
            sb.Append("\"available\":").Append(B(s.Available));
            sb.Append(",\"source\":").Append(Str(s.Source));
            sb.Append(",\"antivirusEnabled\":").Append(B(s.AntivirusEnabled));
            sb.Append(",\"realTimeProtectionEnabled\":").Append(B(s.RealTimeProtectionEnabled));
            sb.Append(",\"behaviorMonitorEnabled\":").Append(B(s.BehaviorMonitorEnabled));
            sb.Append(",\"tamperProtected\":").Append(B(s.TamperProtected));
            sb.Append(",\"passiveMode\":").Append(B(s.PassiveMode));
            sb.Append(",\"runningMode\":").Append(Str(s.RunningMode));
            sb.Append(",\"signatureVersion\":").Append(Str(s.SignatureVersion));
            if (!string.IsNullOrEmpty(s.Error)) sb.Append(",\"error\":").Append(Str(s.Error));
            return sb.Append('}').ToString();
        }

        private static bool AsBool(object o)
        {
            try { return o != null && Convert.ToBoolean(o); } catch { return false; }
        }

        private static int Dword(RegistryKey k, string name)
        {
            try { object v = k.GetValue(name); return v == null ? 0 : Convert.ToInt32(v); } catch { return 0; }
        }

        private static string B(bool v) { return v ? "true" : "false"; }

        private static string Str(string v)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in v ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
