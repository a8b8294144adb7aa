using System;

namespace CylaTo.Utility
{
    public static class HexEncoding
    {
        /// <summary>
        /// Turns every two hex digits into one byte. A last digit without a partner is dropped and
        /// counted in discarded.
        /// </summary>
        public static byte[] GetBytes(string hexString, out int discarded)
        {
            discarded = hexString.Length % 2;
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
