using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace STEM2006.Tests
{
    public class FormsTests
    {
        /// <summary>Shows InputDialog; once it is open, types text and presses OK or Cancel.</summary>
        private static DialogResult showInput(string typed, bool ok, out string text)
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                FrmInputDialog f = Application.OpenForms.OfType<FrmInputDialog>().FirstOrDefault();
                if (f == null) return;
                timer.Stop();
                f.Controls.OfType<TextBox>().Single().Text = typed;
                ((Button)(ok ? f.AcceptButton : f.CancelButton)).PerformClick();
            };
            timer.Start();
            DialogResult result = InputDialog.Show(out text);
            timer.Dispose();
            return result;
        }

        [Fact]
        public void InputDialog_OkReturnsText_CancelReturnsEmpty()
        {
            string text;
            Assert.Equal(DialogResult.OK, showInput("typed", true, out text));
            Assert.Equal("typed", text);
            Assert.Equal(DialogResult.Cancel, showInput("typed", false, out text));
            Assert.Equal("", text);
        }
    }
}
