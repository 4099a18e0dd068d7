using BrateLin.Engine;

namespace BrateLin.Service
{
    public sealed partial class AntivirusCore
    {
        /// <summary>
        /// A system-guard part runs when its own switch and the System Guard master switch are on
        /// and the licence grants System Guard (the same gate ForceUnlock applies).
        /// </summary>
        private bool SystemGuardOn(bool partSwitch)
        {
            if (!_settings.SysGuardEnabled || !partSwitch) return false;
            try { return LicenseManager.HasFeature(FeatureId.SystemGuard); }
            catch { return false; }
        }
    }
}
