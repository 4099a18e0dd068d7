/*
 * Builds the agent's configuration by merging three sources: the shared product settings (enabled
 * flag, console URL, license), the agent.json file under the common application data folder
 * (registration state, policy version, heartbeat), and a separate secret file encrypted with
 * machine-scoped DPAPI. Load fills a fresh instance and swallows each failure, so a missing or
 * unreadable source leaves its fields at their defaults. Save writes the registration fields and
 * the secret back. agent.json is written and read with small hand-made string helpers rather than
 * a JSON library, so the two sides must keep the same key names.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrateLin.Engine;

namespace BrateLin.Service {
    sealed class AgentCfg {
        public bool Enabled;
        /// <summary>
        /// HeartbeatSeconds keeps 180 unless agent.json holds a positive value; PolicyVersion falls
        /// to 0 when the key is missing or not an integer.
        /// </summary>
        public int PolicyVersion=0, HeartbeatSeconds=180;
        public string ConsoleUrl="", LicenseKey="", Channel="stable", DeviceId="", AgentSecret="", RegLicense="", RegConsole="", Hwid="";
        /// <summary>
        /// The directory is created on every access, so callers can write into it without a
        /// separate setup step; a creation failure is ignored and the path is still returned.
        /// </summary>
        public string Dir { get { var d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"EAgent","Business"); try{Directory.CreateDirectory(d);}catch{} return d; } }
        private string CfgPath { get { return Path.Combine(Dir,"agent.json"); } }
        private string SecPath { get { return Path.Combine(Dir,"agent-secret.bin"); } }
        /// <summary>
        /// Only the console URL decides this; the Enabled flag is not consulted.
        /// </summary>
        public bool IsActive() { return !string.IsNullOrWhiteSpace(ConsoleUrl); }

        // Normalize: trim, remove the ".exe" extension and one edition suffix ("-endpoint", "-edr", ...).
        internal static string NormalizeLicense(string raw) {
            var l = (raw ?? "").Trim();
            if (l.Length == 0) return l;
            // Example: "ABC-endpoint-advanced.exe" loses ".exe", then "-endpoint-advanced", giving
            // "ABC".
            if (l.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) l = l.Substring(0, l.Length - 4);
            // Longer suffixes come first, so "-endpoint-advanced" is not cut down to "-endpoint"
            // by matching "-advanced"; the break removes at most one suffix.
            foreach (var sfx in new[] { "-endpoint-advanced", "-endpoint", "-advanced", "-edr" }) {
                if (l.EndsWith(sfx, StringComparison.OrdinalIgnoreCase)) { l = l.Substring(0, l.Length - sfx.Length); break; }
            }
            return l.Trim();
        }

        public static AgentCfg Load() {
            var c = new AgentCfg();
            // If the fingerprint call throws, the machine name serves as the hardware id.
            try { c.Hwid = BrateLin.Engine.LicenseManager.MachineFingerprint(); } catch { c.Hwid = Environment.MachineName; }
            try { var S = BrateLinSettings.Load(); c.Enabled = S.EdrEnabled; c.ConsoleUrl = S.EdrConsoleUrl ?? ""; c.LicenseKey = NormalizeLicense(S.EdrLicense); } catch { }
            try {
                if (File.Exists(c.CfgPath)) {
                    var t = File.ReadAllText(c.CfgPath);
                    c.DeviceId = Get(t, "deviceId");
                    c.RegLicense = Get(t, "regLicense");
                    c.RegConsole = Get(t, "regConsole");
                    c.PolicyVersion = GetInt(t, "policyVersion");
                    // A zero or unparseable heartbeat leaves the default in place.
                    int hb = GetInt(t, "heartbeatSeconds"); if (hb > 0) c.HeartbeatSeconds = hb;
                }
                // The secret is read even when agent.json is absent, because it lives in its own
                // file.
                c.AgentSecret = ReadSecret(c.SecPath);
            } catch { }
            return c;
        }
        public void Save() {
            try {
                var sb = new StringBuilder();
                // Strings go through EdrAgent.J for quoting, while the two integers are written
                // bare, which is the form GetInt expects.
                sb.Append("{\n  \"deviceId\": ").Append(EdrAgent.J(DeviceId)).Append(",\n");
                sb.Append("  \"regLicense\": ").Append(EdrAgent.J(RegLicense)).Append(",\n");
                sb.Append("  \"regConsole\": ").Append(EdrAgent.J(RegConsole)).Append(",\n");
                sb.Append("  \"policyVersion\": ").Append(PolicyVersion).Append(",\n");
                sb.Append("  \"heartbeatSeconds\": ").Append(HeartbeatSeconds).Append("\n}\n");
                File.WriteAllText(CfgPath, sb.ToString());
                WriteSecret(SecPath, AgentSecret);
            } catch { }
        }
        private static string ReadSecret(string path) {
            try {
                if (!File.Exists(path)) return "";
                // LocalMachine scope means any process on this machine can decrypt the file, but
                // it cannot be decrypted on another machine.
                byte[] pt = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(pt);
            } catch { return ""; }
        }
        private static void WriteSecret(string path, string secret) {
            try {
                // An empty secret deletes the file, so a later Load returns "" instead of a stale
                // value.
                if (string.IsNullOrEmpty(secret)) { if (File.Exists(path)) File.Delete(path); return; }
                byte[] ct = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(path, ct);
            } catch { }
        }
        private static string Get(string t,string k){
            // Finds the quoted key, then the first quoted string after the following colon, and
            // undoes the \" and \\ escapes.
            int i=t.IndexOf("\""+k+"\"",StringComparison.Ordinal); if(i<0) return ""; int c=t.IndexOf(':',i); if(c<0) return "";
            int a=t.IndexOf('"',c); if(a<0) return ""; int b=t.IndexOf('"',a+1); if(b<0) return ""; return t.Substring(a+1,b-a-1).Replace("\\\"","\"").Replace("\\\\","\\"); }
        private static bool GetBool(string t,string k){
            int i=t.IndexOf("\""+k+"\"",StringComparison.Ordinal); if(i<0) return false; int c=t.IndexOf(':',i); if(c<0) return false;
            int e=t.IndexOfAny(new char[]{',','}'},c); if(e<0) e=t.Length; return t.Substring(c+1,e-c-1).Trim().ToLowerInvariant()=="true"; }
        private static int GetInt(string t,string k){
            int i=t.IndexOf("\""+k+"\"",StringComparison.Ordinal); if(i<0) return 0; int c=t.IndexOf(':',i); if(c<0) return 0;
            // Takes the text between the colon and the next comma or closing brace; for
            // "heartbeatSeconds": 60\n} that is "60".
            int e=t.IndexOfAny(new char[]{',','}'},c); if(e<0) e=t.Length; int v; return int.TryParse(t.Substring(c+1,e-c-1).Trim(),out v)?v:0; }
    }
}
