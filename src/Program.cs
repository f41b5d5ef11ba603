/*
 * Starts Velopack's startup handling, installs crash handlers that log through FrmBrowser and show
 * a message, then runs the FrmBrowser window. An exception that escapes startup or the message
 * loop is logged and reported as a failure to start.
 */
using System;
using System.Windows.Forms;

namespace ElraRex
{
    static class Program
    {
        /// <summary>
        /// Windows Forms and its dialogs need the UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Velopack must run at process startup so it can handle install/uninstall/update hooks.
            Velopack.VelopackApp.Build().Run();

            // Last-resort guards: turn otherwise silent crashes (blank/close with no visible
            // error and no log line) into a logged diagnostic + a user-visible message.
            Application.ThreadException += (s, e) =>
            {
                FrmBrowser.Log("UNHANDLED (UI thread): " + e.Exception?.ToString());
                // A failure while showing the dialog is swallowed so the handler cannot raise a
                // second exception.
                try
                {
                    MessageBox.Show("CalvaRix Browser hit a problem: " + e.Exception.Message
                        + Environment.NewLine + Environment.NewLine + "Details have been written to the log ("
                        + FrmBrowser.LogPath + ")." , "CalvaRix Browser",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch { }
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // This handler only logs; when IsTerminating is true the process still ends after
                // it returns.
                FrmBrowser.Log("UNHANDLED (fatal, terminating=" + e.IsTerminating + "): " + e.ExceptionObject?.ToString());
            };
            // CatchException sends UI-thread exceptions to the ThreadException handler instead of
            // ending the process, and it has to be set before any window is created, so it comes
            // before Application.Run.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FrmBrowser());
            }
            catch (Exception ex)
            {
                FrmBrowser.Log("UNHANDLED (Main): " + ex.ToString());
                MessageBox.Show("CalvaRix Browser could not start: " + ex.Message
                    + Environment.NewLine + Environment.NewLine + "Details have been written to the log ("
                    + FrmBrowser.LogPath + ").", "CalvaRix Browser",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
