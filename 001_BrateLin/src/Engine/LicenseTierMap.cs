using System.Collections.Generic;

namespace BrateLin.Engine
{
    /// <summary>
    /// The licence matrix: which features each edition carries. Every edition carries the
    /// ones of the edition below it; the Free tier carries the core guards, scans, updates and
    /// the quarantine.
    /// </summary>
    public static class LicenseTierMap
    {
        private static readonly FeatureId[] FreeBand =
        {
            FeatureId.FileGuard, FeatureId.ProcessGuard, FeatureId.AmsiGuard, FeatureId.VdbAutoUpdate,
            FeatureId.OnDemandScan, FeatureId.QuarantineVault,
        };

        private static readonly FeatureId[] AvBand =
        {
            FeatureId.UsbGuard, FeatureId.BootScan, FeatureId.ScanCache, FeatureId.WeeklyRootSweep,
            FeatureId.HardenWizard,
            FeatureId.RansomGuardBehavior, FeatureId.RansomGuardProHunt, FeatureId.RansomRollback,
        };

        private static readonly FeatureId[] InternetBand =
        {
            FeatureId.Firewall, FeatureId.WebProtection, FeatureId.AntiPhishing, FeatureId.NetworkInspector,
            FeatureId.RansomAlertWindow, FeatureId.IpReputation, FeatureId.WebProtectionFull,
        };

        private static readonly FeatureId[] TotalBand =
        {
            FeatureId.WSL2Vault, FeatureId.ParentalControls, FeatureId.CloudBackup, FeatureId.PasswordManager,
            FeatureId.VPN, FeatureId.Optimizer, FeatureId.AntiTheft, FeatureId.ProfileBackup,
            FeatureId.SystemGuard, FeatureId.SysGuardDeepFileInspect, FeatureId.SysGuardForceUnlock,
            FeatureId.SysGuardPersistence, FeatureId.SysGuardRootkit, FeatureId.SysGuardDriverGuard,
        };

        private static readonly FeatureId[] ProBand = { FeatureId.ThreatIntel };

        public static IList<FeatureId> FeaturesFor(LicenseTier tier)
        {
            var list = new List<FeatureId>(FreeBand);
            switch (tier)
            {
                case LicenseTier.AV:
                    list.AddRange(AvBand);
                    break;
                case LicenseTier.InternetSecurity:
                    list.AddRange(AvBand); list.AddRange(InternetBand);
                    break;
                case LicenseTier.TotalSecurity:
                    list.AddRange(AvBand); list.AddRange(InternetBand); list.AddRange(TotalBand);
                    break;
                case LicenseTier.Enterprise:
                case LicenseTier.Business:
                case LicenseTier.Edr:
                case LicenseTier.EdrEnterprise:
                    list.AddRange(AvBand); list.AddRange(InternetBand); list.AddRange(TotalBand); list.AddRange(ProBand);
                    break;
            }
            return list;
        }
    }
}
