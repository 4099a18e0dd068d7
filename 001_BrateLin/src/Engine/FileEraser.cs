using System.IO;
using System.Runtime.InteropServices;

namespace BrateLin.Engine
{
    /// <summary>
    /// Makes a malware file go away once it is safely defanged in quarantine:
    ///   1. Try a normal delete (works on unlocked files).
    ///   2. If that fails, queue the file for deletion at next boot with
    ///      MoveFileEx(MOVEFILE_DELAY_UNTIL_REBOOT).
    /// </summary>
    public static class FileEraser
    {
        private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileExW(string existing, string newName, uint flags);

        /// <summary>
        /// Returns true if the file is gone now; false otherwise.
        /// Sets <paramref name="rebootNeeded"/> when delete-on-reboot was queued.
        /// </summary>
        public static bool Erase(string path, out bool rebootNeeded)
        {
            rebootNeeded = false;
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // A file that is already absent counts as erased.
                if (!File.Exists(path)) return true;
                // Clearing attributes first lets a read-only file be deleted.
                try { File.SetAttributes(path, FileAttributes.Normal); } catch { /* best effort */ }
                File.Delete(path);
                return true;
            }
            catch
            {
                try
                {
                    // A null target with the delay flag asks Windows to delete the file at next
                    // boot; this usually needs administrator rights, and on failure it returns
                    // false.
                    rebootNeeded = MoveFileExW(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                }
                catch { rebootNeeded = false; }
                // False is returned even when the delete was queued, because the file still exists
                // now; callers check rebootNeeded.
                return false;
            }
        }
    }
}
