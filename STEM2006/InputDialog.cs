/*
 * Shows a modal input form, returning its dialog result and any text the form reported through its
 * handler.
 */
using System.Windows.Forms;

namespace STEM2006
{
    class InputDialog
    {
        public static DialogResult Show(out string strText)
        {
            string strTemp = string.Empty;
            FrmInputDialog f = new FrmInputDialog();
            f.TextHandler = str => { strTemp = str; };
            DialogResult result = f.ShowDialog();
            // Stays empty when the form never called the handler.
            strText = strTemp;
            return result;
        }
    }
}
