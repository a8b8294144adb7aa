using System.Linq;
using System.Windows.Forms;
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
                Assert.Equal("FlashWriter  v1.0.0.0 _ NT-Series ", form.Text);
                Assert.Equal("NT-Series", Get<ComboBox>(form, "comboBoxModel").Text);
                Assert.Equal(new[] { "Emergency Write" }, Get<ComboBox>(form, "comboBoxWriteMode").Items.Cast<string>());
                Assert.Equal("Emergency Write", Get<ComboBox>(form, "comboBoxWriteMode").Text);
                form.Close();
            }
        }
    }
}
