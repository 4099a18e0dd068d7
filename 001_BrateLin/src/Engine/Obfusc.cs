namespace BrateLin.Engine
{
    // Each byte is masked with a value derived from its position; Reveal reverses it.
    internal static class Obfusc
    {
        /// <summary>
        /// Mask depends only on the index, so the same XOR both applies and removes it.
        /// </summary>
        private static byte Mask(int i) { unchecked { return (byte)((i * 31 + 87) ^ (i << 3) ^ ((i ^ 90) + 145)); } }

        public static byte[] Reveal(byte[] obfuscated)
        {
            byte[] o = new byte[obfuscated.Length];
            for (int i = 0; i < obfuscated.Length; i++) o[i] = (byte)(obfuscated[i] ^ Mask(i));
            return o;
        }

        public static byte[] Obfuscate(byte[] plain)
        {
            byte[] o = new byte[plain.Length];
            for (int i = 0; i < plain.Length; i++) o[i] = (byte)(plain[i] ^ Mask(i));
            return o;
        }
    }
}
