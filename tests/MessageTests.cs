/*
 * Plays the web page's side of the message channel: each test opens a browser window, sends it
 * JSON messages, and checks what comes back through the window title, posted replies, the log
 * file, message boxes, the tray balloon and the settings file. The clock check is driven by
 * shifting the test server's Date header while a window loads. The once-a-day rules keep their
 * state in the settings file (clockWarnDate, heartbeatDate), so tests clear or set those keys
 * before opening a window, because the window reads its settings when it is created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElraRex.classes;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElraRex.Tests
{
    public class MessageTests : UiTest
    {
        /// <summary>
        /// Computed once, when the class is first used, in the yyyy-MM-dd form the settings file is
        /// compared against.
        /// </summary>
        private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>
        /// Reads the key from the settings file on disk rather than from memory, so an assert
        /// checks what was actually written; a missing key gives null.
        /// </summary>
        internal static string Setting(string key) => (string)JObject.Parse(File.ReadAllText(clsSettings.SettingsPath))[key];

        private static string Title(FrmBrowser f) => H.Ui(() => f.Text);

        /// <summary>A window whose page's Date header is <paramref name="off"/> from this PC's clock.</summary>
        private static FrmBrowser OpenClockOff(TimeSpan off)
        {
            // Setup resets DateOffset to zero, so the offset is set after it and only for this
            // load; it is reset once the page has loaded so later windows see the real time.
            H.Setup();
            H.Web.DateOffset = off;
            FrmBrowser f = H.Open();
            H.Web.DateOffset = TimeSpan.Zero;
            return f;
        }

        [Fact]
        public void J3_ClockCheck_ServerDateTenMinutesOff_WarnsAndSavesTheDay()
        {
            // Cleared so the once-a-day rule cannot hold back the warning.
            clsSettings.UpdateSettingValue("clockWarnDate", "");
            FrmBrowser f = OpenClockOff(TimeSpan.FromMinutes(10));
            Assert.Contains("clock is about 10 minutes off the server's time", H.Answer(DialogResult.OK, "clock"));
            Assert.Equal(Today, Setting("clockWarnDate"));
            H.Ui(() => f.Dispose());
        }

        [Fact]
        public void J3_ClockCheck_FiveMinutesOrLessIsQuiet_AndTheWarningComesOnceADay()
        {
            clsSettings.UpdateSettingValue("clockWarnDate", "");
            // The mark is taken before the window opens so WaitLog sees only this window's
            // clock-check line.
            long mark = H.LogMark();
            FrmBrowser quiet = OpenClockOff(TimeSpan.FromMinutes(5));
            // Waiting for the logged check proves the check ran before asserting that no date was
            // saved.
            H.WaitLog(mark, "clock check: ");
            Assert.Equal("", Setting("clockWarnDate"));
            // Already warned today (the date is in the settings file): a later start stays quiet.
            clsSettings.UpdateSettingValue("clockWarnDate", Today);
            mark = H.LogMark();
            FrmBrowser again = OpenClockOff(TimeSpan.FromMinutes(-30));
            // Thirty minutes is well past the limit, yet because today's date is already stored,
            // the check is only logged.
            H.WaitLog(mark, "off by 30");
            Assert.DoesNotContain(H.Ui(() => Application.OpenForms.Cast<Form>().ToList()), o => o.GetType().Name == "MessageBoxForm");
            // Windows from OpenClockOff bypass UiTest.Open, are not tracked for disposal, and are
            // closed here.
            H.Ui(() => { quiet.Dispose(); again.Dispose(); });
        }

        [Fact]
        public void J4_MessageFromUnlistedOrigin_IsIgnoredAndAudited()
        {
            FrmBrowser f = Open();
            string title = Title(f);
            long mark = H.LogMark();
            H.Send(f, new { type = "titlebar", text = "from elsewhere" }, "https://evil.example/page");
            H.WaitLog(mark, "AUDIT: web message from unlisted origin https://evil.example/page ignored");
            // An unchanged title shows that the message had no effect.
            Assert.Equal(title, Title(f));
        }

        [Fact]
        public void J4_MessageOrigins_LookAlikeHostsIgnored_AppHostSubdomainAccepted()
        {
            FrmBrowser f = Open();
            string title = Title(f);
            // One host only begins with the app host's name, and the other has it as a leading
            // label of a different domain; both must be ignored, while a real subdomain below is
            // accepted.
            foreach (string source in new[] { "https://evilapphost.example/", "https://apphost.example.evil.test/" })
            {
                H.Send(f, new { type = "titlebar", text = "look-alike" }, source);
                Assert.Equal(title, Title(f));
            }
            H.Send(f, new { type = "titlebar", text = "subdomain" }, "https://eu.apphost.example/jobs");
            Assert.EndsWith("  subdomain", Title(f));
        }

        [Fact]
        public void J11_TitleBar_AppendsTheText_EmptyTextGivesThePlainTitle()
        {
            FrmBrowser f = Open();
            H.Send(f, new { type = "titlebar", text = "Job 42 - Oak stair" });
            // The title is a leading space, the name and version, " - ", the host of the address,
            // then two spaces and the text.
            Assert.Equal(" CalvaRix v1.0.0 - 127.0.0.1  Job 42 - Oak stair", Title(f));
            H.Send(f, new { type = "titlebar", text = "" });
            // With empty text, both the two spaces and the text are dropped.
            Assert.Equal(" CalvaRix v1.0.0 - 127.0.0.1", Title(f));
        }

        [Fact]
        public void J12_CheckBrowser_PostsMarkerAndBrowserInfo_HeartbeatOnceADay()
        {
            // Cleared so the first checkbrowser of the day reports heartbeat true.
            clsSettings.UpdateSettingValue("heartbeatDate", "");
            FrmBrowser f = Open();
            H.Send(f, new { type = "checkbrowser" });
            // The marker is posted as a plain string, not as JSON.
            Assert.Equal("sb-isUsingBrowser", H.WaitPosted(f, "sb-"));
            JObject info = JObject.Parse(H.WaitPosted(f, "browserinfo"));
            // Names are compared in order, since Properties keeps the JSON order.
            Assert.Equal(new[] { "action", "browser", "browserVersion", "webViewVersion", "os", "updatePending", "updateChecked", "updateResult", "heartbeat" },
                info.Properties().Select(p => p.Name));
            Assert.Equal("CalvaRixBrowser 1.0.0", info["browser"] + " " + info["browserVersion"]);
            Assert.True((bool)info["heartbeat"]);
            Assert.Equal(Today, Setting("heartbeatDate"));
            // A later start the same day reads the date back from the settings file.
            FrmBrowser later = Open();
            H.Send(later, new { type = "checkbrowser" });
            Assert.False((bool)JObject.Parse(H.WaitPosted(later, "browserinfo"))["heartbeat"]);
        }

        [Fact]
        public void J13_SessionExpiring_ShowsTheTrayBalloon()
        {
            // No tray shows under Xvfb; Mono's balloon is a window of its own, which is what is checked.
            Form Balloon(string text) => H.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.GetType().Name == "BalloonWindow" && o.Visible
                && o.Text == text), "balloon " + text);
            FrmBrowser f = Open();
            H.Send(f, new { type = "sessionExpiring", minutes = 5 });
            Form balloon = Balloon("Your CalvaRix session expires in 5 minutes - save your work.");
            // Without minutes, once the first balloon is closed as its user does (Mono's tray shows one at a time).
            H.Ui(() => balloon.GetType().GetMethod("Close", Type.EmptyTypes).Invoke(balloon, null));
            H.Send(f, new { type = "sessionExpiring" });
            Balloon("Your CalvaRix session expires soon - save your work.");
        }

        [Fact]
        public void J14_GetCredentials_PostsTheSavedCredentialsAfterADelay()
        {
            // Stored before the window opens, which reads them from the settings.
            clsSettings.UpdateSettingValue("userName", "joiner@example.com");
            clsSettings.UpdateSettingValue("password", "s3cret");
            FrmBrowser f = Open();
            var sw = Stopwatch.StartNew();
            H.Send(f, new { type = "getCredentials" });
            Assert.Equal("{\"source\":\"sbcredentials\",\"username\":\"joiner@example.com\",\"password\":\"s3cret\"}", H.WaitPosted(f, "sbcredentials"));
            // The reply is expected between 1.4 and 5 seconds after the send, which includes the
            // 50 ms polling of WaitPosted.
            Assert.InRange(sw.ElapsedMilliseconds, 1400, 5000);
        }

        [Fact]
        public void J21_SigningOut_PostsTheLogTail()
        {
            FrmBrowser f = Open();
            H.Send(f, new { type = "signingout" });
            // The quoted form matches only the JSON value "browserlog" and not the word where it
            // appears inside escaped log text.
            JObject log = JObject.Parse(H.WaitPosted(f, "\"browserlog\""));
            Assert.Equal("signout", (string)log["reason"]);
            Assert.Equal("1.0.0", (string)log["version"]);
            // The tail already holds the line logged for this same message, so the program logs a
            // message before it reads the tail.
            Assert.Contains("WebMessage type=[signingout]", (string)log["text"]);
        }

        [Fact]
        public void J21_Log_RotatesAt2MBToLog1AndLog2_TailIsTheLast64KBFromALineStart()
        {
            FrmBrowser f = Open();
            string dir = Path.GetDirectoryName(FrmBrowser.LogPath);
            string Read(string name) => File.Exists(Path.Combine(dir, name)) ? File.ReadAllText(Path.Combine(dir, name)) : "";
            for (int round = 0; round < 3; round++)
            {
                // Each round writes a bit over 2 MiB, so the log write for the next message
                // triggers a rotation.
                File.WriteAllText(FrmBrowser.LogPath, "round " + round + new string('.', 2 * 1024 * 1024) + "\n");
                H.Send(f, new { type = "titlebar", text = "round " + round });
                Assert.StartsWith("round " + round, Read("log.1.txt"));
                // After rotation the current log is fresh: only a few lines, at least 1 and at
                // most 4096 bytes.
                Assert.InRange(new FileInfo(FrmBrowser.LogPath).Length, 1, 4096);
            }
            // After three rounds, log.2.txt holds round 1 and log.1.txt holds round 2, so rotation
            // shifts log.1 into log.2.
            Assert.StartsWith("round 1", Read("log.2.txt"));

            // 1000 lines of 100 bytes each (99 y's and a newline) give 100,000 bytes, more than
            // the 64 KiB tail.
            File.AppendAllText(FrmBrowser.LogPath, string.Concat(Enumerable.Repeat(new string('y', 99) + "\n", 1000)));
            H.Send(f, new { type = "signingout" });
            string tail = (string)JObject.Parse(H.WaitPosted(f, "\"browserlog\""))["text"];
            // The cut at 65536 bytes moves forward to the next line start and loses at most 99
            // bytes of a 100-byte line, so the size lies between 65436 and 65536.
            Assert.InRange(System.Text.Encoding.UTF8.GetByteCount(tail), 65536 - 100, 65536);
            Assert.Equal(new string('y', 99), tail.Split('\n')[0]);
            string now = Read("log.txt");
            // The byte just before the tail in the log is a newline, which proves the tail starts
            // at the beginning of a line.
            Assert.Equal('\n', now[now.IndexOf(tail) - 1]);
        }

        [Fact]
        public void J22_Updates_NotAVelopackInstall_NoBanner_ResultLoggedAndInBrowserInfo()
        {
            // The mark comes before Open because the updater logs its result while the window
            // starts.
            long mark = H.LogMark();
            FrmBrowser f = Open();
            H.WaitLog(mark, "updater: not a Velopack install, no update check");
            H.Send(f, new { type = "checkbrowser" });
            JObject info = JObject.Parse(H.WaitPosted(f, "browserinfo"));
            Assert.Equal("not a Velopack install, no update check", (string)info["updateResult"]);
            // updatePending is sent as JSON null, not left out.
            Assert.Equal(JTokenType.Null, info["updatePending"].Type);
            // No Panel on the form means no update banner was added.
            Assert.Empty(H.Ui(() => f.Controls.OfType<Panel>().ToList()));
        }
    }
}
