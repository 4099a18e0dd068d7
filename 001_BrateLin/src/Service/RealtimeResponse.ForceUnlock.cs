using System;
using System.IO;
using BrateLin.Engine;

namespace BrateLin.Service
{
    internal static partial class RealtimeResponse
    {
        /// <summary>
        /// A detection whose file the quarantine secured (or that was to be deleted) but could not
        /// remove: System Guard's force unlock kills the processes holding it and deletes it. When
        /// it still stays, the malware's services are stopped and its ownership and ACLs reset, and
        /// the delete is tried once more. Both steps run only with System Guard and its force-unlock
        /// switch on and the licence granting System Guard, as ForceUnlock itself checks.
        /// </summary>
        private static void RemoveLocked(string path, bool secured, Action<string> say)
        {
            try
            {
                // A quarantine that could not even read the file leaves no copy: nothing is forced.
                if (!secured || !File.Exists(path)) return;
                if (ForceUnlock.TryUnlockAndDelete(path)) return;
                BrateLinSettings s = BrateLinSettings.Load();
                if (!s.SysGuardEnabled || !s.SysGuardForceUnlock || !LicenseManager.HasFeature(FeatureId.SystemGuard)) return;
                if (ForceUnlock.PrepareRemoval(path)) ForceUnlock.TryUnlockAndDelete(path);
            }
            catch (Exception ex) { say("[force-unlock] " + path + ": " + ex.Message); }
        }
    }
}
