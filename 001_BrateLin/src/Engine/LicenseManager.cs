using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace BrateLin.Engine
{
    /// <summary>
    /// Free: no licence installed, the free tier. Unregistered: a licence file that does not
    /// verify or belongs to another machine. Blocked: a licence the vendor revoked.
    /// </summary>
    public enum LicenseStatus { Free, Active, Expired, Blocked, Unregistered }

    // The licence in force on this machine.
    public sealed class LicenseInfo
    {
        public LicenseTier Tier = LicenseTier.Free;
        public LicenseStatus Status = LicenseStatus.Free;
        public string TierName;
        public string Kind;
        public DateTime ExpiresUtc = DateTime.MinValue;
        public int DaysRemaining;
    }

    /// <summary>
    /// Reads the installed licence (<c>license.json</c> in the data folder). A licence counts
    /// only when the vendor's signature over its fields verifies, it names this machine's
    /// fingerprint and it has not run out; anything else leaves the machine on the free tier.
    /// </summary>
    public static class LicenseManager
    {
        private static string LicensePath { get { return Path.Combine(BrateLinSettings.DataDir, "license.json"); } }
        private static string LastTierPath { get { return Path.Combine(BrateLinSettings.DataDir, "license-tier.txt"); } }
        private static string TierChangePath { get { return Path.Combine(BrateLinSettings.DataDir, "tier-change.json"); } }

        public static LicenseInfo Load()
        {
            LicenseInfo info = Read();
            NoteTier(info);
            return info;
        }

        public static bool IsExpired(LicenseInfo info)
        {
            return info != null && info.Status == LicenseStatus.Expired;
        }

        /// <summary>Real-time protection runs on the free tier and on a valid licence, not on
        /// a revoked, foreign or run-out one.</summary>
        public static bool RealtimeAllowed(LicenseInfo info)
        {
            return info != null && (info.Status == LicenseStatus.Free || info.Status == LicenseStatus.Active);
        }

        public static bool UpdatesAllowed(LicenseInfo info)
        {
            return info != null && info.Status != LicenseStatus.Expired && info.Status != LicenseStatus.Blocked;
        }

        public static bool HasFeature(FeatureId feature)
        {
            LicenseInfo info = Load();
            if (!RealtimeAllowed(info)) return false;
            return LicenseTierMap.FeaturesFor(info.Tier).Contains(feature);
        }

        /// <summary>The pending edition change as JSON, or null when there is none.</summary>
        public static string PeekTierChange()
        {
            try { return File.Exists(TierChangePath) ? File.ReadAllText(TierChangePath).Trim() : null; }
            catch { return null; }
        }

        public static void AckTierChange()
        {
            try { File.Delete(TierChangePath); } catch { }
        }

        /// <summary>A stable per-machine id: a hash of the machine name, the firmware UUID and
        /// the Windows machine GUID (a part that cannot be read counts as empty).</summary>
        public static string MachineFingerprint()
        {
            string uuid = "";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                    foreach (ManagementBaseObject o in searcher.Get()) { uuid = Convert.ToString(o["UUID"]) ?? ""; break; }
            }
            catch { }
            string guid = "";
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    guid = key != null ? Convert.ToString(key.GetValue("MachineGuid")) ?? "" : "";
            }
            catch { }
            string raw = (Environment.MachineName ?? "") + "|" + uuid.Trim() + "|" + guid.Trim();
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte x in h) sb.Append(x.ToString("X2"));
                return sb.ToString();
            }
        }

        // ---- internals ----

        private static LicenseInfo Read()
        {
            var info = new LicenseInfo();
            Dictionary<string, object> d;
            try
            {
                if (!File.Exists(LicensePath)) return info;
                d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(LicensePath)) as Dictionary<string, object>;
            }
            catch { d = null; }
            info.Status = LicenseStatus.Unregistered;
            if (d == null) return info;

            string tier = Str(d, "tier"), kind = Str(d, "kind"), expires = Str(d, "expiresUtc");
            string fingerprint = Str(d, "fingerprint"), sig = Str(d, "sig");
            string payload = string.Join("|", tier, kind, expires, fingerprint);
            if (string.IsNullOrEmpty(sig) || !LicenseAuthority.Verify(payload, sig)) return info;
            if (!string.Equals(fingerprint, MachineFingerprint(), StringComparison.OrdinalIgnoreCase)) return info;

            byte t;
            DateTime exp;
            if (!byte.TryParse(tier, out t) || !Enum.IsDefined(typeof(LicenseTier), t)) return info;
            if (!DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out exp)) return info;
            info.Tier = (LicenseTier)t;
            info.TierName = Str(d, "tierName");
            info.Kind = kind;
            info.ExpiresUtc = exp;
            info.DaysRemaining = Math.Max(0, (int)Math.Ceiling((exp - DateTime.UtcNow).TotalDays));
            if (string.Equals(Str(d, "status"), "blocked", StringComparison.OrdinalIgnoreCase)) info.Status = LicenseStatus.Blocked;
            else info.Status = exp > DateTime.UtcNow ? LicenseStatus.Active : LicenseStatus.Expired;
            return info;
        }

        // Records the edition in force; a change from the last one seen is kept for the
        // tier-change notice until acknowledged.
        private static void NoteTier(LicenseInfo info)
        {
            try
            {
                string last = File.Exists(LastTierPath) ? File.ReadAllText(LastTierPath).Trim() : null;
                string now = ((byte)info.Tier).ToString(CultureInfo.InvariantCulture);
                if (last == now) return;
                Directory.CreateDirectory(BrateLinSettings.DataDir);
                File.WriteAllText(LastTierPath, now);
                byte prev;
                if (last == null || !byte.TryParse(last, out prev)) return;
                var ser = new JavaScriptSerializer();
                File.WriteAllText(TierChangePath, ser.Serialize(new Dictionary<string, object>
                {
                    { "from", prev }, { "to", (byte)info.Tier },
                    { "fromName", ((LicenseTier)prev).ToString() }, { "toName", info.TierName ?? info.Tier.ToString() },
                    { "whenUtc", DateTime.UtcNow.ToString("o") },
                }));
            }
            catch { /* the notice is best effort */ }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }
    }
}
