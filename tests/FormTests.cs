/*
 * Drives FormMain through FormAccess's reflection helpers rather than the mouse. The tests cover
 * the start state, the need for a COM port before writing, that the chosen port comes back on the
 * next start, and what a model switch does to the title, the write modes, the hex file box and
 * Write. They also check which hex files each family's check accepts.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CylaTo.Utility;
using Xunit;
using static FlashWriter.Tests.FormAccess;

namespace FlashWriter.Tests
{
    public class FormTests
    {
        [Fact]
        public void Start_ComesUpWithNTSeriesAndEmergencyWrite()
        {
            using (var form = NewForm())
            {
                // The NT-Series title ends in a space and the PT-Series one does not, so both are
                // matched exactly.
                Assert.Equal("FlashWriter  v1.0.0.0 _ NT-Series ", form.Text);
                Assert.Equal("NT-Series", Get<ComboBox>(form, "comboBoxModel").Text);
                Assert.Equal(new[] { "Emergency Write" }, Get<ComboBox>(form, "comboBoxWriteMode").Items.Cast<string>());
                Assert.Equal("Emergency Write", Get<ComboBox>(form, "comboBoxWriteMode").Text);
                form.Close();
            }
        }

        [Fact]
        public void ComPort_IsNeededForWrite_AndChosenPortIsChosenAgainByTheNextStart()
        {
            const string port = "/dev/ttyUSB9";
            // A symlink to /dev/null gives a /dev/ttyUSB* entry, which the stub's GetPortNames
            // lists, with no board behind it.
            Process.Start("ln", "-sf /dev/null " + port).WaitForExit();
            try
            {
                // With the saved ComPort value emptied, the first form must start with no port
                // selected.
                RegUtil.Write("ComPort", string.Empty);
                using (var form = NewForm())
                using (var closeBoxes = new Timer { Interval = 500 })
                {
                    Assert.Equal(-1, Get<ComboBox>(form, "comboBoxComPort").SelectedIndex);

                    // With no port chosen, Write shows a box, which the timer closes, and writes
                    // nothing.
                    closeBoxes.Tick += delegate
                    {
                        // The list is copied first because closing a form changes
                        // Application.OpenForms while it is enumerated; every window but the form
                        // itself is closed.
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) box.Close();
                    };
                    closeBoxes.Start();
                    Get<Button>(form, "buttonWrite").Enabled = true;
                    Call(form, "buttonWrite_Click", form, System.EventArgs.Empty);
                    // The worker not being busy shows that the click returned without starting a
                    // write.
                    Assert.False(Get<BackgroundWorker>(form, "backgroundWorker1").IsBusy);

                    // The second form must show this choice after the first one closes.
                    Get<ComboBox>(form, "comboBoxComPort").SelectedItem = port;
                    form.Close();
                }
                using (var form = NewForm())
                {
                    Assert.Equal(port, Get<ComboBox>(form, "comboBoxComPort").Text);
                    form.Close();
                }
            }
            finally
            {
                // This sits in finally, so the symlink is removed even when an assert fails.
                File.Delete(port);
            }
        }

        [Fact]
        public void ModelSwitch_SetsTitleAndWriteModes_AndEmptiesHexFileAndDisablesWrite()
        {
            using (var form = NewForm())
            {
                ComboBox model = Get<ComboBox>(form, "comboBoxModel");
                ComboBox modes = Get<ComboBox>(form, "comboBoxWriteMode");
                TextBox hexFile = Get<TextBox>(form, "textBoxHexFile");

                hexFile.Text = "sample.mot";
                Get<Button>(form, "buttonWrite").Enabled = true;
                // Index 0 is PT-Series with three write modes; index 1 is NT-Series with only
                // Emergency Write.
                model.SelectedIndex = 0;
                Assert.Equal("FlashWriter  v1.0.0.0 _ PT-Series", form.Text);
                Assert.Equal(new[] { "Basic Write", "Emergency Write", "Multi Write" }, modes.Items.Cast<string>());
                Assert.Equal("", hexFile.Text);
                Assert.False(Get<Button>(form, "buttonWrite").Enabled);

                // The box is filled again to show that the switch back to NT-Series empties it
                // too.
                hexFile.Text = "sample.mhx";
                model.SelectedIndex = 1;
                Assert.Equal("FlashWriter  v1.0.0.0 _ NT-Series ", form.Text);
                Assert.Equal(new[] { "Emergency Write" }, modes.Items.Cast<string>());
                Assert.Equal("", hexFile.Text);
                form.Close();
            }
        }

        [Fact]
        public void HexFileCheck_AcceptsEachFamilysFile_AndRefusesOthers()
        {
            string mhx = Sample("sample.mhx");
            string mot = Sample("sample.mot");
            string oneLine = Path.GetTempFileName();
            // A file of one S0 line, the way .mot files begin, which both checks must refuse.
            File.WriteAllText(oneLine, "S00600004844521B\n");
            using (var form = NewForm())
            {
                Assert.True((bool)Call(form, "EP_CheckHexFile", mhx));
                Assert.True((bool)Call(form, "NIS_CheckHexFile", mot));

                // Each family's second line lacks the other's marks.
                Assert.False((bool)Call(form, "EP_CheckHexFile", mot));
                Assert.False((bool)Call(form, "NIS_CheckHexFile", mhx));

                Assert.False((bool)Call(form, "EP_CheckHexFile", oneLine));
                Assert.False((bool)Call(form, "NIS_CheckHexFile", oneLine));
                form.Close();
            }
            File.Delete(oneLine);
        }
    }
}
