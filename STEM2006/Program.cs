/*
 * Opens the database file under the application data path, then runs the main window until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace STEM2006
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            DatabaseClass.init("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + DatabaseClass.AppDataPath() + "\\" + DatabaseClass.DEFAULT_DATABASE);
            Application.EnableVisualStyles();
            Application.Run(new FrmMain());
        }
    }
}
