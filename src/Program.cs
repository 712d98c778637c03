/*
 * Starts the camera wall: migrates an earlier profile on first start, runs the main window with the
 * stored settings, and on exit ends the shared V380 sessions that no window owns.
 */
using System;
using System.Windows.Forms;

namespace CalsaLor
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ProfileMigration.Initialize();
            Application.Run(new MainForm(Store.Load()));
            V380Hub.StopAll();
        }
    }
}
