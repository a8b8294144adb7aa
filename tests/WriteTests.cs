using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CylaTo.Utility;
using Xunit;
using static FlashWriter.Tests.FormAccess;

namespace FlashWriter.Tests
{
    public class WriteTests
    {
        const string SampleModelCode = "5853313233";

        /// <summary>
        /// Chooses the board's port, the model (0 is PT-Series with .mhx, 1 is NT-Series with .mot)
        /// and the first write mode. It puts the sample's path straight into _filename, requires
        /// the family's check to accept it, then enables Write by hand.
        /// </summary>
        static CylaTo.FormMain FormFor(int model, string file)
        {
            var form = NewForm();
            Get<ComboBox>(form, "comboBoxComPort").SelectedItem = Board.Port;
            Assert.Equal(Board.Port, Get<ComboBox>(form, "comboBoxComPort").Text);
            Get<ComboBox>(form, "comboBoxModel").SelectedIndex = model;
            Get<ComboBox>(form, "comboBoxWriteMode").SelectedIndex = 0;
            string path = Sample(file);
            Set(form, "_filename", path);
            Assert.True((bool)Call(form, model == 0 ? "EP_CheckHexFile" : "NIS_CheckHexFile", path));
            Get<Button>(form, "buttonWrite").Enabled = true;
            return form;
        }

        static byte[] Hex(string digits)
        {
            int discarded;
            return HexEncoding.GetBytes(digits, out discarded);
        }

        [Fact]
        public void NTSeries_EmergencyWrite_SendsEachPageAfterItsAddress()
        {
            using (var board = new Board("0000000000"))
            using (var form = FormFor(1, "sample.mot"))
            {
                // Enter, through FormMain_KeyDown, starts the write just as the button does in the
                // other tests.
                Call(form, "FormMain_KeyDown", form, new KeyEventArgs(Keys.Enter));
                Assert.Equal("Successful", WaitForWrite(form));
                Assert.Equal(100, Get<ProgressBar>(form, "progressBar1").Value);
                form.Close();

                // The sample's records lie where the form places them: from 0x4000 one after
                // another, and from 0xFE00 at their own addresses, the rest 0xFF.
                byte[] image = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
                foreach (string line in File.ReadLines(Sample("sample.mot")).Where(l => l.StartsWith("S2")))
                {
                    // An S2 line is "S2", two count digits, six address digits, data and two
                    // checksum digits; dropping the first four digits and the last two leaves
                    // three address bytes and then the data.
                    byte[] record = Hex(line.Substring(4, line.Length - 6));
                    // Only the lower two address bytes place the data, so address 00FE00 lands at
                    // image index 0xFE00.
                    Array.Copy(record, 3, image, (record[1] << 8) | record[2], record.Length - 3);
                }
                var expected = new List<byte>();
                foreach (int page in new[] { 0x4000, 0xFE00 })
                {
                    // Each page goes as 0x41, its address high and low bytes (0x4000 gives 41 40
                    // 00), its 256 image bytes, then 0x70.
                    expected.AddRange(new byte[] { 0x41, (byte)(page >> 8), (byte)page });
                    expected.AddRange(image.Skip(page).Take(256));
                    expected.Add(0x70);
                }
                byte[] capture = board.Stop();
                // Only the tail of the capture is compared, so whatever comes before the two pages
                // is not checked.
                Assert.Equal(expected, capture.Skip(capture.Length - expected.Count));
            }
        }

        [Fact]
        public void PTSeries_BasicWrite_SendsModelCodeBootImageAndUsedBlocks()
        {
            using (var board = new Board(SampleModelCode))
            using (var form = FormFor(0, "sample.mhx"))
            {
                Call(form, "buttonWrite_Click", form, EventArgs.Empty);
                Assert.Equal("Successful", WaitForWrite(form));
                form.Close();

                byte[] capture = board.Stop();
                // The first five bytes received must be SampleModelCode's ten hex digits read as
                // bytes.
                Assert.Equal(Hex(SampleModelCode), capture.Take(5));

                byte[] boot = File.ReadAllBytes(Path.Combine(Output, "flash.dat"));
                // The boot image must appear whole in the capture, as flash.dat with its byte at
                // index 3 set to 0x04.
                boot[3] = 0x04;
                string captured = BitConverter.ToString(capture);
                Assert.Contains(BitConverter.ToString(boot), captured);

                // Block 0 is sent to the file's address 0x8000; block 1, all 0xFF, is not sent.
                byte[] block = File.ReadLines(Sample("sample.mhx")).Skip(1).Take(16)
                    .SelectMany(l => Hex(l.Substring(12, 32))).ToArray();
                // The 16 lines after the header each give 16 bytes from digits 12 to 43, making a
                // 256-byte block; its CRC ends the frame, high byte first.
                ushort crc = Crc16.ComputeChecksum(block);
                byte[] expected = new byte[] { 0x08, 0x80, 0x00 }.Concat(block).Concat(new[] { (byte)(crc >> 8), (byte)crc }).ToArray();
                Assert.Equal(expected, capture.Skip(capture.Length - expected.Length));
            }
        }

        [Fact]
        public void NTSeries_EmergencyWrite_FailsWhenThePortCantBeOpened()
        {
            using (var board = new Board("0000000000"))
            using (var form = FormFor(1, "sample.mot"))
            {
                // Ending the stand-in removes the port's link, so opening it throws in the work.
                board.Stop();
                Call(form, "buttonWrite_Click", form, EventArgs.Empty);
                Assert.Equal("Writing Fail", WaitForWrite(form));
                form.Close();
            }
        }

        [Fact]
        public void PTSeries_BasicWrite_FailsWhenTheBoardIsAnotherModel()
        {
            using (new Board("5853393939"))
            using (var form = FormFor(0, "sample.mhx"))
            {
                Call(form, "buttonWrite_Click", form, EventArgs.Empty);
                Assert.Equal("Writing Fail", WaitForWrite(form));
                form.Close();
            }
        }
    }
}
