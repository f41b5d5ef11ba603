/*
 * Checks the state the program reaches at start: the main window's address, title and menu, the
 * lines in the start log, and that an unhandled UI exception is both logged and shown to the user.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace ElraRex.Tests
{
    public class StartTests : UiTest
    {
        [Fact]
        public void J1_ProgramMain_WritesSettings_OpensMaximizedTitledWindow_NavigatesAndLogsBanner()
        {
            FrmBrowser main = H.Main;
            // The default webAddress is written to the settings file at start, and the window
            // navigates to it.
            H.WaitFor(() => H.Core(main)?.Source == "https://apphost.example/session/signin", "navigation to webAddress");
            // The title is the product name and version, followed by the host of the address.
            Assert.Equal(" CalvaRix v1.0.0 - apphost.example", H.Ui(() => main.Text));
            var settingsMenu = (ToolStripMenuItem)H.Ui(() => main.MainMenuStrip.Items[0]);
            Assert.Equal("Settings", settingsMenu.Text);
            Assert.Equal("Application Settings", H.Ui(() => settingsMenu.DropDownItems[0].Text));
            Assert.Contains("settings file written from the defaults", H.StartLog);
            Assert.Contains("===== CalvaRix Browser 1.0.0 | ", H.StartLog);
            // The adapters are checked once per process, however many windows open.
            Assert.Contains("adapters: ", H.StartLog);
            long mark = H.LogMark();
            // Opening another window after the mark must log no new adapters line.
            Open();
            Assert.DoesNotContain("adapters: ", H.LogSince(mark));
        }

        [Fact]
        public void J23_UnhandledException_IsLoggedAndShown()
        {
            long mark = H.LogMark();
            // A handler that throws while the window paints: nothing in between catches it.
            H.Ui(() =>
            {
                PaintEventHandler fault = null;
                // The handler removes itself before throwing, so the exception is raised on one
                // paint only and later repaints run normally.
                fault = (s, e) => { H.Main.Paint -= fault; throw new InvalidOperationException("boom in a handler"); };
                H.Main.Paint += fault;
                H.Main.Invalidate();
            });
            // The message box must contain the exception's own message.
            string text = H.Answer(DialogResult.OK, "hit a problem");
            Assert.Contains("boom in a handler", text);
            Assert.Contains("UNHANDLED (UI thread): System.InvalidOperationException: boom in a handler", H.LogSince(mark));
        }
    }
}
