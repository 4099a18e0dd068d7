/*
 * Holds the build version as a single compile-time string constant.
 */
namespace BrateLin.Engine
{
    public static class BuildInfo
    {
        /// <summary>
        /// Being const, referencing assemblies embed this value when they compile.
        /// </summary>
        public const string Version = "1.0.9.471";
    }
}
