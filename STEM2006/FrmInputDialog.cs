/*
 * Shows a fixed-size dialog with one text box and OK and Cancel buttons, with Enter and Esc mapped
 * to them. OK first passes the typed text to TextHandler, if one is set, and then sets
 * DialogResult to OK. Cancel only sets Cancel, so the handler never sees text from a cancelled
 * dialog.
 */
using System.Windows.Forms;

namespace STEM2006
{
    /// <summary>
    /// Asks for one line of text; OK hands it to TextHandler, Cancel does not.
    /// </summary>
    public class FrmInputDialog : Form
    {
        public delegate void TextEventHandler(string text);
        public TextEventHandler TextHandler;

        private TextBox m_text = new TextBox();

        public FrmInputDialog()
        {
            Button ok = new Button();
            Button cancel = new Button();
            m_text.SetBounds(12, 12, 260, 20);
            ok.SetBounds(116, 44, 75, 23);
            ok.Text = "OK";
            ok.Click += (s, e) =>
            {
                if (TextHandler != null) TextHandler(m_text.Text);
                DialogResult = DialogResult.OK;
            };
            cancel.SetBounds(197, 44, 75, 23);
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            Text = "Input";
            ClientSize = new System.Drawing.Size(284, 79);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { m_text, ok, cancel });
        }
    }
}
