using System;
using System.IO;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // Engine-backed part of the ransomware guard (licence feature RansomGuardProHunt):
    // confirms a behaviour-attributed writer image with the scan engine, so the response can
    // act on engine evidence and name the family; and keeps the rollback cache clean, never
    // snapshotting a file that already looks encrypted or that the engine finds infected.
    public static class RansomGuardProHunt
    {
        public sealed class Result
        {
            public bool IsMalware;
            public string Family;
        }

        private const double EncryptedEntropy = 7.3;

        private static bool Licensed()
        {
            try { return LicenseManager.HasFeature(FeatureId.RansomGuardProHunt); }
            catch { return false; }
        }

        // Scans the writer image with the engine; null when there is nothing to confirm with
        // (no image, no engine, or the feature is not licensed).
        public static Result TryConfirmWriterImage(string image, Action<string> log)
        {
            if (string.IsNullOrEmpty(image)) return null;
            try
            {
                if (!File.Exists(image)) return null;
                if (!Licensed()) return null;
                var engine = AntivirusCore.EngineInstance;
                if (engine == null) return null;
                var r = engine.ScanFile(image);
                if (r == null) return null;
                var res = new Result
                {
                    IsMalware = r.Verdict == ScanVerdict.Infected,
                    Family = r.Verdict == ScanVerdict.Infected ? r.MalwareName : null,
                };
                if (res.IsMalware) log?.Invoke("[ransom-guard] pro-hunt: engine confirms writer " + image + " = " + (res.Family ?? "malware"));
                return res;
            }
            catch (Exception ex)
            {
                log?.Invoke("[ransom-guard] pro-hunt scan failed: " + ex.Message);
                return null;
            }
        }

        // Gate of the rollback cache. A copy of an encrypted-looking file would replace the
        // good "before" version, so high-entropy content in a format that is not compressed by
        // nature is refused. engineScan additionally refuses files the engine finds infected
        // (licensed only), so a restore never brings malware back.
        public static bool IsSafeToCache(string path, Action<string> log, bool engineScan)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                if (!RansomBehavior.IsHighEntropyByNature(path) && RansomBehavior.SampleEntropy(path) >= EncryptedEntropy)
                    return false;
                if (engineScan && Licensed())
                {
                    var engine = AntivirusCore.EngineInstance;
                    if (engine != null)
                    {
                        var r = engine.ScanFile(path);
                        if (r != null && r.Verdict == ScanVerdict.Infected)
                        {
                            log?.Invoke("[rollback] not cached (engine: " + (r.MalwareName ?? "infected") + "): " + path);
                            return false;
                        }
                    }
                }
                return true;
            }
            catch { return false; }
        }
    }
}
