/*
 * Computes a 16-bit checksum by feeding each byte into the high bits and shifting it through eight
 * polynomial steps; an empty array yields 0.
 */
namespace CylaTo.Utility
{
    /// <summary>
    /// CRC-16/XMODEM: polynomial 0x1021, initial value 0, no reflection, no final xor.
    /// </summary>
    public static class Crc16
    {
        private const ushort Polynomial = 0x1021;

        public static ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                // Bytes enter the top eight bits because bits are processed most significant
                // first.
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    // A set top bit shifts out, so the polynomial is xored in; the ushort cast
                    // drops bit 16.
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ Polynomial) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
