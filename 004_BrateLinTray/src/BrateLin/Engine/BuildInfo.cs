namespace BrateLin.Engine
{
    /// <summary>Single source of truth for the build stamp.</summary>
    public static class BuildInfo
    {
        /// <summary>
        /// Kept as a const, so it is copied into every assembly that reads it at build time.
        /// </summary>
        public const string Version = "1.0.9.470";
    }
}
