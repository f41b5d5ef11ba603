/*
 * Checks the handling of failed navigation: a failure on the configured site's host shows a
 * "Cannot reach" panel with a Retry link, Retry logs a new navigation to the same address, a
 * successful navigation removes the panel, and a failure on any other host is only logged.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElraRex.Tests
{
    public class NavigationTests : UiTest
    {
        /// <summary>
        /// The panel is found by a label that begins with "Cannot reach"; this returns null when
        /// there is none, which is what WaitFor and the final assert test for.
        /// </summary>
        private static Panel ProblemPanel(FrmBrowser f)
        {
            return f.Controls.OfType<Panel>().FirstOrDefault(p => p.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Cannot reach")));
        }

        [Fact]
        public void J2_UnreachableSite_ShowsRetryPanel_RetryNavigatesAgain_SuccessHidesIt()
        {
            string address = H.ClosedPortUrl();
            // waitLoaded is false because nothing listens on the port, so the page title never
            // arrives.
            FrmBrowser f = Open(address: address, waitLoaded: false);
            Panel panel = H.WaitFor(() => ProblemPanel(f), "problem panel");
            Assert.Equal("Cannot reach 127.0.0.1. Check your internet connection or VPN, then retry.", H.Ui(() => panel.Controls.OfType<Label>().First().Text));
            long mark = H.LogMark();
            H.Click(H.Ui(() => panel.Controls.OfType<LinkLabel>().Single(l => l.Text == "Retry")));
            H.WaitLog(mark, "navigation starting: " + address);
            // The port is still closed, so the retry fails again and the panel stays.
            H.WaitFor(() => ProblemPanel(f), "problem panel after the retry");
            // The page reaches the site: the panel goes.
            H.Ui(() => H.Core(f).Navigate(H.Web.Url("/")));
            H.WaitFor(() => ProblemPanel(f) == null, "panel hidden");
            // A failure of another host is only logged.
            mark = H.LogMark();
            H.Ui(() => H.Core(f).Navigate(address.Replace("127.0.0.1", "localhost")));
            Assert.Contains("ours=False", H.WaitLog(mark, "navigation failed"));
            Assert.Null(H.Ui(() => ProblemPanel(f)));
        }
    }
}
