namespace BrateLin.Engine
{
    // The outcome of one scan: what was scanned, the verdict, and for a hit the threat name and
    // its category. RawJson is the engine's own report of the scan, kept as text.
    public sealed class ScanResult
    {
        public string FilePath { get; private set; }
        public ScanVerdict Verdict { get; private set; }
        public string MalwareName { get; private set; }
        public string RawJson { get; private set; }
        public string Category { get; private set; }

        public ScanResult(string filePath, ScanVerdict verdict, string malwareName, string rawJson, string category)
        {
            FilePath = filePath;
            Verdict = verdict;
            MalwareName = malwareName;
            RawJson = rawJson;
            Category = category;
        }
    }
}
