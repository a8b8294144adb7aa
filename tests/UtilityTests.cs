/*
 * Checks Crc16 against the CRC-16/XMODEM check value for "123456789" and on a 256-byte block of
 * 0xFF, and checks HexEncoding's odd-digit rule.
 */
using System.Text;
using CylaTo.Utility;
using Xunit;

namespace FlashWriter.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void Crc16_IsXmodem_AndKnowsTheBlankBlock()
        {
            byte[] blank = new byte[256];
            for (int i = 0; i < blank.Length; i++) blank[i] = 0xFF;

            Assert.Equal(0x1AC7, Crc16.ComputeChecksum(blank));
            Assert.Equal(0x31C3, Crc16.ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void HexEncoding_DropsAndCountsAnOddLastDigit()
        {
            int discarded;
            // Five digits: "1A" and "ff" become 0x1A and 0xFF, the last "7" is dropped, and
            // discarded is 5 % 2 = 1.
            Assert.Equal(new byte[] { 0x1A, 0xff }, HexEncoding.GetBytes("1Aff7", out discarded));
            Assert.Equal(1, discarded);
        }
    }
}
