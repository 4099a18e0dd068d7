using BrateLin.Engine;

namespace BrateLin.Service
{
    public sealed partial class AntivirusCore
    {
        private bool? _systemGuardLicensed;

        /// <summary>
        /// A system-guard part runs when its own switch and the System Guard master switch are on
        /// and the licence grants System Guard (the same gate ForceUnlock applies).
        /// </summary>
        private bool SystemGuardOn(bool partSwitch)
        {
            if (!_settings.SysGuardEnabled || !partSwitch) return false;
            if (_systemGuardLicensed == null)
            {
                try { _systemGuardLicensed = LicenseManager.HasFeature(FeatureId.SystemGuard); }
                catch { _systemGuardLicensed = false; }
                if (_systemGuardLicensed == false) Logger.Info("[core] system guard not started: the licence does not include System Guard.");
            }
            return _systemGuardLicensed.Value;
        }
    }
}
