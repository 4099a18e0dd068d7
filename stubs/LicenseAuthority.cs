// STAND-IN (stubs/): the vendor's licence signing authority. A licence file is valid only with
// the vendor's signature over its fields, and the vendor's key is not part of this code, so this
// stand-in verifies nothing: every licence signature is refused and the machine stays on the
// unlicensed (free) tier. It is compiled into BrateLin.Engine.

namespace BrateLin.Engine
{
    internal static class LicenseAuthority
    {
        /// <summary>Always false: no licence signature can be verified here.</summary>
        public static bool Verify(string payload, string signature)
        {
            return false;
        }
    }
}
