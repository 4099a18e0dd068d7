using System;
using System.IO;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Puts the vault lock on the folder store where it lives now: the vault folder is made
    /// SYSTEM-only (VaultLockdown), so only the service can read or change backups. Applied
    /// again whenever the store moves.
    /// </summary>
    public static class VaultLockDriver
    {
        public static void ApplyLock(Action<string> log)
        {
            string dataDir;
            try { dataDir = BrateLinSettings.DataDir; }
            catch { dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent"); }
            string vaultDir = Path.Combine(VaultLocationResolver.CurrentStoreParent(dataDir), "vault");
            if (!Directory.Exists(vaultDir))
            {
                if (log != null) log("[vault-lock] no vault at " + vaultDir + " yet — nothing to lock");
                return;
            }
            VaultLockdown.Lock(vaultDir, log);
        }
    }
}
