/*
 * Holds one quarantine record as plain string fields and derives a file name and two status flags
 * from them.
 */
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace BrateLin.Engine
{
    // One quarantine entry.
    public sealed class QuarantineItem
    {
        public string Id;
        public string Time;
        public string OriginalPath;
        public string Malware;
        public string Category;
        public string QuarantinedAs;
        public string Status;
        public string Source;
        public string Killed;
        public string Md5;
        public string Sha1;
        public string Sha256;
        public bool   InPlace;

        public string FileName
        {
            get
            {
                // Gives "" instead of null when no original path is set, otherwise only the last
                // path segment.
                return !string.IsNullOrEmpty(OriginalPath)
                    ? Path.GetFileName(OriginalPath) : "";
            }
        }
        public bool NeedsReview { get { return Status == "review"; } }
        /// <summary>
        /// A "review" item counts as both needing review and in the vault; matches are exact and
        /// case-sensitive.
        /// </summary>
        public bool InVault     { get { return Status == "quarantined" || Status == "review"; } }
    }
}
