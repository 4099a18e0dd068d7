using System;

using System.IO;



namespace BrateLin.Engine

{

    /// <summary>

    /// Filesystem flag that says "an uninstall is in progress right now —

    /// don't try to recover or restart anything."

    ///

    /// The flag is a single timestamped file at:

    ///   %ProgramData%\&lt;DataDir&gt;\uninstall-in-progress.flag

    /// written before the uninstall starts and removed when it ends.

    /// Recovery code checks <see cref="IsActive"/> and backs off while the

    /// flag is present.

    ///

    /// Staleness window: 30 minutes. Past that the flag is treated as

    /// abandoned (uninstall killed mid-run) and recovery proceeds normally.

    /// </summary>

    public static class UninstallMarker

    {

        public const string FileName = "uninstall-in-progress.flag";

        // The data folder may be the current ProgramData\EAgent or the
        // pre-rename folder. Check both.
    private static string ProgramData { get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData); } }
    private static string PathFor(string dataDir) { return System.IO.Path.Combine(ProgramData, dataDir, FileName); }

        /// <summary>
        /// Write the flag (refreshes mtime on re-call). Idempotent.
        /// </summary>
        public static void Set()
        {

      // Only data folders that already exist get the flag; this never creates a folder.
      foreach (string dataDirName in DataDirNames)
      {
        try
        {
          string dir = System.IO.Path.Combine(ProgramData, dataDirName);
          if (!System.IO.Directory.Exists(dir)) continue;
          System.IO.File.WriteAllText(
            System.IO.Path.Combine(dir, FileName),

            DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }
      }
        }

        /// <summary>True if the flag exists AND hasn't gone stale.</summary>
        public static bool IsActive()
        {

      foreach (string dataDirName in DataDirNames)
      {
        try
        {
          string path = PathFor(dataDirName);
          if (!File.Exists(path)) continue;
          DateTime when;
          // RoundtripKind keeps the UTC kind of the "o" string written by Set, so the age is not
          // shifted by the local time zone.
          if (!DateTime.TryParse(
            SafeRead(path),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out when))
          {
            // Fallback: trust mtime if file content is unparseable.
            when = File.GetLastWriteTimeUtc(path);
          }
          // The flag in any one of the folders is enough. A time in the future gives a negative
          // age, so that flag counts as active.
          if (DateTime.UtcNow - when.ToUniversalTime() <= MaxAge) return true;
        }
        catch { }
      }
      return false;
        }

        /// <summary>Best-effort delete of the flag. Safe to call repeatedly.</summary>
        public static void Clear()
        {

      foreach (string dataDirName in DataDirNames)
      {
        try
        {
          string path = PathFor(dataDirName);
          if (File.Exists(path)) File.Delete(path);
        }
        catch { }
      }
        }

        private static string SafeRead(string p)

        {

            try { return File.ReadAllText(p).Trim(); } catch { return ""; }

        }

        /// <summary>
        /// Holds the current folder and the pre-rename one, in that order. It has to match
        /// ProductInfo.DataFolder.
        /// </summary>
        private static readonly string[] DataDirNames = { "EAgent", "BRATELIN" };

        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);
    }
}
