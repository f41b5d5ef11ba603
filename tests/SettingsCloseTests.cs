/*
 * Drives the settings dialog and the close path of the browser window, then checks the window
 * state, the stored settings, the log and the messages posted to the page. Clicks and closes are
 * posted with BeginInvoke so the test thread stays free to answer the message boxes they raise.
 * The first test saves a changed address. It then reopens the dialog from a page message to
 * refresh the page and reset the download permission; the second test checks the Allow decision,
 * stored at start, that this reset clears. The close tests cover the exit prompt, the
 * unsaved-changes prompt with its sign-out and log hand-off, and a page whose title lets the
 * window close without asking.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace ElraRex.Tests
{
    public class SettingsCloseTests : UiTest
    {
        /// <summary>
        /// Matches only a visible frmSettings, so a settings window that is closing or already
        /// hidden is not picked up again.
        /// </summary>
        private static Form WaitSettings() => H.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(o => o is frmSettings && o.Visible), "settings window");

        /// <summary>Clicks a button of the settings window (posted: a click may open a message box).</summary>
        private static void Press(Form s, string button) => s.BeginInvoke(new Action(() => ((Button)s.Controls[button]).PerformClick()));

        [Fact]
        public void J15_SettingsWindow_FromMenuAndPage_SaveApplies_RefreshReloads_ResetShowsResult()
        {
            FrmBrowser f = Open();
            // The first item of the first menu is the Application Settings entry, as the start
            // test checks.
            var item = H.Ui(() => ((ToolStripMenuItem)f.MainMenuStrip.Items[0]).DropDownItems[0]);
            f.BeginInvoke(new Action(item.PerformClick));
            Form s = WaitSettings();
            // The dialog shows the current web address, which at this point is the test server's
            // signin URL.
            Assert.Equal(H.Web.Url("/session/signin"), H.Ui(() => s.Controls["txtWebAddress"].Text));
            string address = H.Web.Url("/session/signin").Replace("127.0.0.1", "localhost");
            H.Ui(() => s.Controls["txtWebAddress"].Text = address);
            Press(s, "btnSave");
            H.WaitFor(() => s.IsDisposed, "settings window closed");
            Assert.Equal(address, MessageTests.Setting("webAddress"));
            // The title ends in the host of the saved address, here localhost, so the save was
            // applied to the open window and not only written to the file.
            Assert.Equal(" CalvaRix v1.0.0 - localhost", H.Ui(() => f.Text));
            Assert.Equal(address, H.Ui(() => H.Core(f).Source));

            // The page opens it too.
            f.BeginInvoke(new Action(() => H.Core(f).PagePostMessage("{\"type\":\"opensettings\"}")));
            s = WaitSettings();
            // The mark is taken before Refresh so the log waits match entries from this refresh
            // rather than from earlier navigations.
            long mark = H.LogMark();
            Press(s, "btnRefresh");
            H.WaitLog(mark, "page refreshed from Settings");
            H.WaitLog(mark, "navigation starting: " + address);
            Press(s, "btnResetPermission");
            // The one stored decision cleared is the Allow for the app origin that J19 shows is
            // recorded at start.
            Assert.StartsWith("Download permission reset (1 stored decision cleared).", H.Answer(DialogResult.OK, "Download permission"));
            // After the reset the profile holds no non-default permission settings at all.
            Assert.Empty(H.Ui(() => H.Core(f).Profile.GetNonDefaultPermissionSettingsAsync().Result));
            // Cancel closes and disposes the dialog, as Save did.
            Press(s, "btnCancel");
            H.WaitFor(() => s.IsDisposed, "settings window closed");
        }

        [Fact]
        public void J19_DownloadPermission_AllowedWithoutPrompt_AllowStoredForTheAppOriginAtStart()
        {
            FrmBrowser f = Open();
            // A request for multiple automatic downloads from a file URL on the app's server is
            // answered Allow with no prompt shown.
            Assert.Equal(CoreWebView2PermissionState.Allow,
                H.Ui(() => H.Core(f).PageRequestPermission(CoreWebView2PermissionKind.MultipleAutomaticDownloads, H.Web.Url("/files/a.nc"))));
            CoreWebView2PermissionSetting stored = Assert.Single(H.Ui(() => H.Core(f).Profile.GetNonDefaultPermissionSettingsAsync().Result));
            // The single stored setting is keyed to the server's origin, not to the file URL that
            // made the request.
            Assert.Equal(H.Web.Url(""), stored.PermissionOrigin);
            Assert.Equal(CoreWebView2PermissionState.Allow, stored.PermissionState);
        }

        /// <summary>The window's close button, pressed while the page has the focus (Mono validates the focused control first).</summary>
        private static void CloseButton(FrmBrowser f)
        {
            H.Ui(() => f.ActiveControl = f.webView);
            // Close is posted rather than called so the test thread can answer the exit prompt
            // that Close raises.
            f.BeginInvoke(new Action(f.Close));
        }

        // Turning Wi-Fi back on can't run here: this machine has no wireless adapter, so the start turned none off.
        [Fact]
        public void J20_Close_AsksFirst_NoStaysOpen_YesPostsLogAndSignOutThenCloses()
        {
            FrmBrowser f = Open();
            CloseButton(f);
            // Answering No cancels the close, and the window stays shown.
            Assert.Equal("Are you sure you want to exit the application?", H.Answer(DialogResult.No));
            // Mono pumps messages while the prompt goes away: a click then would fall into the first close.
            H.WaitFor(() => !(bool)typeof(Form).GetField("close_raised", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f), "first close over");
            Assert.True(H.Ui(() => f.Visible && !f.IsDisposed));
            CoreWebView2 core = H.Core(f);
            // Making the page report projectDirty as the JSON string true switches the second
            // close to the unsaved-changes prompt.
            H.Ui(() => core.ScriptResults["localStorage.getItem('projectDirty')"] = "\"true\"");
            long mark = H.LogMark();
            CloseButton(f);
            Assert.StartsWith("Looks like you have unsaved changes.", H.Answer(DialogResult.Yes));
            // Once Yes is answered, the page is told to sign out before the window goes.
            H.WaitFor(() => core.PostedMessagesSnapshot().Contains("sb-signOut"), "sb-signOut");
            // The page's browserlogdone reply is what the closing window waits for.
            H.Send(f, new { type = "browserlogdone" });
            H.WaitFor(() => f.IsDisposed, "window closed", 5000);
            // Exactly one browserlog message was posted, and it carries the closing reason.
            Assert.Contains("\"reason\":\"closing\"", core.PostedMessagesSnapshot().Single(m => m.Contains("\"browserlog\"")));
            // The pattern [23]\d{3} accepts a recorded wait of 2000 to 3999 ms, e.g. 2480, and the
            // line must also show that the browserlogdone reply arrived.
            Assert.Matches(@"close: waited [23]\d{3} ms, browserlogdone=True", H.WaitLog(mark, "close: waited "));
        }

        [Fact]
        public void J20_Close_PageWithoutCalvaRixInItsTitle_ClosesWithoutThePrompt()
        {
            // The page's title lacks CalvaRix, which is what lets the close skip the prompt; with
            // waitLoaded off, the title is awaited on the next line instead.
            FrmBrowser f = Open(address: H.Web.File("elsewhere.html", "<html><head><title>Elsewhere</title></head></html>"), waitLoaded: false);
            H.WaitFor(() => H.Core(f)?.DocumentTitle == "Elsewhere", "page loaded");
            CloseButton(f);
            // Disposal within 5000 ms with no answer given shows that no prompt was raised.
            H.WaitFor(() => f.IsDisposed, "window closed without a prompt", 5000);
        }
    }
}
