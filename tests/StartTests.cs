using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElraRex.Tests
{
    public class StartTests : UiTest
    {
        private static string AllLog()
        {
            return string.Concat(new[] { "log.2.txt", "log.1.txt", "log.txt" }
                .Select(n => Path.Combine(Path.GetDirectoryName(FrmBrowser.LogPath), n))
                .Where(File.Exists).Select(File.ReadAllText));
        }

        [Fact]
        public void J1_ProgramMain_WritesSettings_OpensMaximizedTitledWindow_NavigatesAndLogsBanner()
        {
            FrmBrowser main = H.Main;
            Assert.NotNull(main);
            string settings = Path.Combine(H.Root, "data", "CalvaRix Browser", "settings.json");
            Assert.True(File.Exists(settings));
            H.WaitFor(() => H.Core(main)?.Source == "https://apphost.example/session/signin", "navigation to webAddress");
            Assert.Equal(" CalvaRix v1.0.0 - apphost.example", H.Ui(() => main.Text));
            var settingsMenu = (ToolStripMenuItem)H.Ui(() => main.MainMenuStrip.Items[0]);
            Assert.Equal("Settings", settingsMenu.Text);
            Assert.Equal("Application Settings", H.Ui(() => settingsMenu.DropDownItems[0].Text));
            string log = AllLog();
            Assert.Contains("settings file written from the defaults", log);
            Assert.Contains("===== CalvaRix Browser 1.0.0 | ", log);
            // The adapters are checked once per process, however many windows open.
            Open();
            Assert.Single(AllLog().Split('\n'), l => l.Contains("adapters: ") && l.Contains(" found"));
        }

        [Fact]
        public void J23_UnhandledException_IsLoggedAndShown()
        {
            long mark = H.LogMark();
            // A handler that throws while the window paints: nothing in between catches it.
            H.Ui(() =>
            {
                PaintEventHandler fault = null;
                fault = (s, e) => { H.Main.Paint -= fault; throw new InvalidOperationException("boom in a handler"); };
                H.Main.Paint += fault;
                H.Main.Invalidate();
            });
            string text = H.Answer(DialogResult.OK, "hit a problem");
            Assert.Contains("boom in a handler", text);
            Assert.Contains("UNHANDLED (UI thread): System.InvalidOperationException: boom in a handler", H.LogSince(mark));
        }
    }
}
