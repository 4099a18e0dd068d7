/*
 * Holds a file's signature result: signed or not, validity, publisher and thumbprint.
 */
namespace BrateLin.Engine
{
    public sealed class SignerInfo
    {
        public bool IsSigned { get; set; }
        public bool IsValid { get; set; }
        public string Publisher { get; set; } = "";
        public string Thumbprint { get; set; } = "";
    }
}
