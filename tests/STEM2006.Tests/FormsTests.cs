/*
 * Drives the input dialog and the main window from the test thread. showInput answers the modal
 * InputDialog from a Windows Forms timer, which ticks inside the dialog's message loop. The
 * FrmMain test starts the service from the form's own boxes and watches its event list and counts.
 */
using System.Linq;
using System.Net.Sockets;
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
                // Ticks before the dialog has opened do nothing, and the timer keeps polling every
                // 100 ms.
                if (f == null) return;
                // Stopped first so that the click, which closes the dialog, happens only once.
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
            // InputDialog hands back empty text on Cancel, even though text was typed.
            Assert.Equal("", text);
        }

        [Fact]
        public void FrmMain_StartShowsAcceptedClient_StopClosesPort()
        {
            using (FrmMain f = new FrmMain())
            {
                f.Show();
                int port = TestUtil.FreePort();
                f.m_ip.Text = TestUtil.Loopback;
                f.m_clientPort.Text = port.ToString();
                f.m_dcPort.Text = TestUtil.FreePort().ToString();
                f.m_start.PerformClick();
                using (TcpClient c = TestUtil.Connect(port))
                {
                    Assert.True(TestUtil.WaitFor(() => f.m_events.Items.Cast<string>().Any(l => l.Contains("sfAcceptClientConnection 127.0.0.1:"))));
                    Assert.StartsWith("Clients: 1 ", f.m_counts.Text);
                }
                f.m_stop.PerformClick();
                // After Stop nothing listens on the port, so connecting throws.
                Assert.Throws<SocketException>(() => TestUtil.Connect(port));
            }
        }
    }
}
