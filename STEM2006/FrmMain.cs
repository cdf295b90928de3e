/*
 * Builds the main window around one TDCService and fills its boxes from the service's settings.
 * Start copies the address, both ports and the display options back into the service before
 * starting it, and Stop stops it. Key asks for text through InputDialog and stores it, with the
 * current time, through DatabaseClass.addencrypt. Every service event becomes one line in the
 * list, and the client and DC counts are refreshed with it.
 */
using System;
using System.Windows.Forms;
using STEM2006.CommonObjects;

namespace STEM2006
{
    /// <summary>
    /// Main window: the listen address and ports, the display options, Start, Stop, the code key,
    /// and one line per service event.
    /// </summary>
    public class FrmMain : Form
    {
        internal TDCService m_service = new TDCService();
        internal TextBox m_ip = new TextBox();
        internal TextBox m_clientPort = new TextBox();
        internal TextBox m_dcPort = new TextBox();
        internal CheckBox m_show = new CheckBox();
        internal CheckBox m_hex = new CheckBox();
        internal Button m_start = new Button();
        internal Button m_stop = new Button();
        internal Button m_key = new Button();
        internal ListBox m_events = new ListBox();
        internal Label m_counts = new Label();

        public FrmMain()
        {
            Text = "STEM2006";
            ClientSize = new System.Drawing.Size(640, 400);
            m_ip.SetBounds(10, 10, 120, 20);
            m_ip.Text = m_service.m_clientIP;
            m_clientPort.SetBounds(140, 10, 60, 20);
            m_clientPort.Text = m_service.m_clientPort.ToString();
            m_dcPort.SetBounds(210, 10, 60, 20);
            m_dcPort.Text = m_service.m_dcPort.ToString();
            m_show.SetBounds(280, 10, 90, 20);
            m_show.Text = "Show data";
            m_show.Checked = m_service.m_dispInfo;
            m_hex.SetBounds(370, 10, 60, 20);
            m_hex.Text = "Hex";
            // The Hex box is the inverse of m_ascii: checked means traffic is shown in hex, and
            // the Start handler writes it back the same way.
            m_hex.Checked = !m_service.m_ascii;
            m_start.SetBounds(10, 40, 75, 23);
            m_start.Text = "Start";
            m_start.Click += (s, e) =>
            {
                m_service.m_clientIP = m_ip.Text;
                // The same address is used for both the client listener and the DC listener.
                m_service.m_dcIP = m_ip.Text;
                // Both port boxes must hold whole numbers, because int.Parse throws on anything
                // else before Start is reached.
                m_service.m_clientPort = int.Parse(m_clientPort.Text);
                m_service.m_dcPort = int.Parse(m_dcPort.Text);
                m_service.m_dispInfo = m_show.Checked;
                m_service.m_ascii = !m_hex.Checked;
                m_service.Start();
            };
            m_stop.SetBounds(90, 40, 75, 23);
            m_stop.Text = "Stop";
            m_stop.Click += (s, e) => m_service.Stop();
            m_key.SetBounds(170, 40, 75, 23);
            m_key.Text = "Key...";
            m_key.Click += (s, e) =>
            {
                string key;
                // Cancel or an empty key stores nothing. DatabaseTests shows that addencrypt keeps
                // only the last key, so a new key replaces the old one.
                if (InputDialog.Show(out key) == DialogResult.OK && key.Length > 0)
                    DatabaseClass.addencrypt(key, DateTime.Now.ToString());
            };
            m_counts.SetBounds(260, 44, 370, 20);
            m_events.SetBounds(10, 70, 620, 320);
            m_events.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.AddRange(new Control[] { m_ip, m_clientPort, m_dcPort, m_show, m_hex, m_start, m_stop, m_key, m_counts, m_events });
            m_service.OnEvent += onServiceEvent;
        }

        private void onServiceEvent(TEnumEvent flag, TSocketInfo psi, string msg)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + " " + flag
                + (psi == null ? "" : " " + psi.m_ip + ":" + psi.m_port + " " + psi.m_dcid) + " " + msg;
            // BeginInvoke queues the list and count update on the window's thread and returns at
            // once; the counts are read when the update runs.
            BeginInvoke((MethodInvoker)(() =>
            {
                m_events.Items.Add(line);
                m_counts.Text = "Clients: " + m_service.GetClientServerCount() + "  DC: " + m_service.GetDCServerCount();
            }));
        }
    }
}
