// Test harness: starts the program as its user does (Program.Main, on a UI thread of its own),
// opens more FrmBrowser windows on that thread, and plays the web app's page through the
// WebView2 stand-in's page-side calls. Each run has its own HOME, XDG_DATA_HOME and USERPROFILE.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ElraRex.classes;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Xunit;

namespace ElraRex.Tests
{
    /// <summary>
    /// All tests in the "ui" collection run one at a time; xUnit creates this fixture once and
    /// disposes it after the collection's last test.
    /// </summary>
    [CollectionDefinition("ui", DisableParallelization = true)]
    public class UiCollection : ICollectionFixture<UiCollection>, IDisposable
    {
        /// <summary>After the last test the program's windows go and its message loop ends, so the run can exit.</summary>
        public void Dispose()
        {
            // Waits, for the default 15 seconds before a TimeoutException, until no modal form is
            // left open.
            H.WaitFor(() => !Application.OpenForms.Cast<Form>().Any(o => o.Modal), "dialogs closed");
            H.Ui(() =>
            {
                // The list is copied first because disposing a form removes it from
                // Application.OpenForms while the loop runs.
                foreach (Form o in Application.OpenForms.Cast<Form>().ToList()) o.Dispose();
                Application.ExitThread();
            });
        }
    }

    /// <summary>
    /// The first use of any member runs the static constructor, which starts the program once for
    /// the whole test process.
    /// </summary>
    public static class H
    {
        /// <summary>
        /// The eight hex characters from a fresh GUID give each run its own folder under the system
        /// temp path.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "calvarix-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public static readonly string Home = Path.Combine(Root, "home");
        public static readonly string Downloads = Path.Combine(Home, "Downloads");
        public static readonly Server Web;
        /// <summary>
        /// Found by polling; Ui and every helper built on it marshal through this window, so they
        /// all need it to be non-null.
        /// </summary>
        public static readonly FrmBrowser Main;
        /// <summary>The log as the start left it, before any test.</summary>
        public static readonly string StartLog;

        /// <summary>
        /// The folders and environment variables are set before the program starts, so it puts its
        /// settings and log under Root; the server starts first, so Setup can point at it.
        /// </summary>
        static H()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("USERPROFILE", Home);
            Web = new Server();
            // ExecuteAssembly runs the program's entry point in the current AppDomain, so the
            // tests share its static state (clsSettings, Application.OpenForms); the thread is a
            // background STA thread, as WinForms needs STA, and does not keep the process alive.
            var program = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(typeof(FrmBrowser).Assembly.Location)) { IsBackground = true };
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
            var sw = Stopwatch.StartNew();
            // Polls every 100 ms; the two waits share one 30-second budget, and if no window
            // appears Main stays null.
            while (Main == null && sw.ElapsedMilliseconds < 30000)
            {
                Thread.Sleep(100);
                Main = Application.OpenForms.OfType<FrmBrowser>().FirstOrDefault(f => f.IsHandleCreated);
            }
            // The start reads its settings and navigates before a test changes them.
            while (Main != null && Main.webView.CoreWebView2 == null && sw.ElapsedMilliseconds < 30000) Thread.Sleep(100);
            StartLog = File.ReadAllText(FrmBrowser.LogPath);
        }

        /// <summary>
        /// Control.Invoke runs f on Main's UI thread and blocks until it returns; the boxed result
        /// is cast back, and an exception thrown in f reaches the caller.
        /// </summary>
        public static T Ui<T>(Func<T> f) => (T)Main.Invoke(f);

        public static void Ui(Action a) => Main.Invoke(a);

        /// <summary>Polls <paramref name="probe"/> on the UI thread until it gives a non-default value.</summary>
        public static T WaitFor<T>(Func<T> probe, string what, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                T v = Ui(probe);
                if (!EqualityComparer<T>.Default.Equals(v, default(T))) return v;
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>Settings for the next window: the local test server, direct mode, no delay.</summary>
        public static void Setup(bool saveAs = false, string address = null)
        {
            // The window reads these settings when it is created; by default the address is the
            // test server's /session/signin.
            clsSettings.UpdateSettingValue("webAddress", address ?? Web.Url("/session/signin"));
            clsSettings.UpdateSettingValue("useSaveAs", saveAs);
            clsSettings.UpdateSettingValue("postProcessorDelay", "0");
            // Reset so an offset left by an earlier test does not shift this window's server
            // clock.
            Web.DateOffset = TimeSpan.Zero;
        }

        public static FrmBrowser Open(bool waitLoaded = true)
        {
            // Show is not modal, so Invoke returns as soon as the form is shown.
            FrmBrowser f = Ui(() => { var b = new FrmBrowser(); b.Show(); return b; });
            // ?. keeps the probe null until the WebView core exists; loaded means its title equals
            // the title the server serves on every unknown path.
            if (waitLoaded) WaitFor(() => Core(f)?.DocumentTitle == Server.Title, "page loaded");
            return f;
        }

        public static CoreWebView2 Core(FrmBrowser f) => f.webView.CoreWebView2;

        /// <summary>
        /// Json.NET turns the object, anonymous types included, into JSON text with its property
        /// names as keys; source is the origin the message claims to come from.
        /// </summary>
        public static void Send(FrmBrowser f, object message, string source = null)
        {
            Ui(() => Core(f).PagePostMessage(JsonConvert.SerializeObject(message), source));
        }

        public static string[] Posted(FrmBrowser f) => Ui(() => Core(f).PostedMessagesSnapshot());

        public static string WaitPosted(FrmBrowser f, string contains, int ms = 15000)
        {
            // Gives the first posted message that contains the text, so an earlier message with
            // the same text would win.
            return WaitFor(() => Core(f).PostedMessagesSnapshot().FirstOrDefault(m => m.Contains(contains)), "posted " + contains, ms);
        }

        /// <summary>
        /// The log's byte length, or 0 when there is no log, for use as a start point for LogSince.
        /// </summary>
        public static long LogMark() => File.Exists(FrmBrowser.LogPath) ? new FileInfo(FrmBrowser.LogPath).Length : 0;

        public static string LogSince(long mark)
        {
            if (!File.Exists(FrmBrowser.LogPath)) return "";
            byte[] all = File.ReadAllBytes(FrmBrowser.LogPath);
            // If the log has shrunk below the mark (rotated or rewritten), everything is read from
            // the start: with a mark of 5000 and a 300-byte file, all 300 bytes are returned.
            if (all.Length < mark) mark = 0;
            return Encoding.UTF8.GetString(all, (int)mark, all.Length - (int)mark);
        }

        public static string WaitLog(long mark, string contains, int ms = 15000)
        {
            // The probe returns the whole text since the mark only once it holds the wanted text,
            // and null before that, so WaitFor keeps polling.
            return WaitFor(() => LogSince(mark).Contains(contains) ? LogSince(mark) : null, "log " + contains, ms);
        }

        /// <summary>Answers the open message box (with that text) and gives its text.</summary>
        public static string Answer(DialogResult result, string contains = null, int ms = 15000)
        {
            return WaitFor(() =>
            {
                // This runs on the UI thread while the box is modal; Invoke still gets through
                // because the modal loop keeps pumping messages.
                foreach (Form o in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (o.GetType().Name != "MessageBoxForm") continue;
                    // The message box type and its text field are private members of the WinForms
                    // implementation in use, so both are reached by name through reflection.
                    string text = (string)o.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
                    if (contains != null && !text.Contains(contains)) continue;
                    // Setting DialogResult on a modal form closes it.
                    o.DialogResult = result;
                    return text;
                }
                return null;
            }, "message box " + contains, ms);
        }

        /// <summary>Answers the open Save dialog with <paramref name="path"/>, or cancels it when null; gives the name it offered.</summary>
        public static string SaveAs(string path, int ms = 15000)
        {
            return WaitFor(() =>
            {
                Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.Modal && o.Text == "Save As");
                if (d == null) return null;
                // Among controls whose exact type is ComboBox (subclasses excluded), the topmost
                // one is taken as the file-name box; its text is read before it is overwritten.
                ComboBox name = d.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).First();
                string offered = name.Text;
                if (path != null) name.Text = path;
                d.Controls.OfType<Button>().First(b => b.Text == (path == null ? "Cancel" : "Save")).PerformClick();
                return offered;
            }, "save dialog", ms);
        }

        /// <summary>Clicks a link as the user would.</summary>
        public static void Click(LinkLabel link)
        {
            // OnLinkClicked is protected, so it is called through reflection with the first link,
            // which raises LinkClicked as a real click would.
            Ui(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }));
        }

        /// <summary>A post-processor: an executable script named *.bat that appends its arguments to a file.</summary>
        public static string PostProcessor(string name, bool approve)
        {
            string path = Path.Combine(Root, name);
            // Despite the .bat name, this writes a sh script: "$*" joins all its arguments with
            // spaces, so each run appends one line to path + ".args".
            File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$*\" >> \"" + path + ".args\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            // When approve is set, the path is passed to ApprovePostProcessor together with its
            // SHA-256, taken after the script is written and made executable.
            if (approve) clsSettings.ApprovePostProcessor(path, Sha256(path));
            return path;
        }

        public static string Sha256(string path)
        {
            // BitConverter writes "AB-CD-..."; removing the dashes leaves 64 uppercase hex
            // characters.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        public static string[] Args(string postProcessor, int count)
        {
            // Waits until at least count runs are recorded and returns every line, so there may be
            // more than count.
            return WaitFor(() => File.Exists(postProcessor + ".args") && File.ReadAllLines(postProcessor + ".args").Length >= count
                ? File.ReadAllLines(postProcessor + ".args") : null, "post-processor run");
        }

        public static string ClosedPortUrl()
        {
            // Port 0 makes the OS pick a free port; stopping the listener leaves that port closed,
            // so navigation to the URL fails.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/session/signin";
        }
    }

    /// <summary>A tiny HTTP server on 127.0.0.1: the app's page (with a Date header) and files to download.</summary>
    public class Server
    {
        public const string Title = "CalvaRix test page";
        /// <summary>
        /// Added to the current UTC time in each response's Date header; Serve reads it on pool
        /// threads.
        /// </summary>
        public TimeSpan DateOffset = TimeSpan.Zero;
        /// <summary>
        /// Keyed by the exact request path; concurrent because requests are served on pool threads.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> Files = new ConcurrentDictionary<string, string>();
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public Server()
        {
            _listener.Start();
            // The accept loop never ends and runs on a background thread; each connection is
            // served on the thread pool.
            new Thread(() => { while (true) { TcpClient c = _listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } }) { IsBackground = true }.Start();
        }

        public string Url(string path) => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + path;

        /// <summary>Serves <paramref name="text"/> at /files/<paramref name="name"/> and gives its address.</summary>
        public string File(string name, string text)
        {
            Files["/files/" + name] = text;
            return Url("/files/" + name);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream s = client.GetStream())
            {
                var reader = new StreamReader(s);
                // A request line such as "GET /files/a.nc HTTP/1.1" gives "/files/a.nc"; any query
                // string stays part of the key.
                string path = reader.ReadLine().Split(' ')[1];
                // Header lines are read up to the blank line and ignored; a request body is never
                // read.
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                string text;
                if (!Files.TryGetValue(path, out text)) text = "<html><head><title>" + Title + "</title></head><body></body></html>";
                byte[] body = Encoding.UTF8.GetBytes(text);
                // The "r" format writes the RFC 1123 pattern in GMT; Content-Length and
                // Connection: close give one response per connection, and the using block closes
                // it.
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nDate: " + DateTime.UtcNow.Add(DateOffset).ToString("r")
                    + "\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                s.Write(head, 0, head.Length);
                s.Write(body, 0, body.Length);
            }
        }
    }

    /// <summary>Base of the tests: one at a time, and the windows a test opened are disposed after it.</summary>
    [Collection("ui")]
    public abstract class UiTest : IDisposable
    {
        /// <summary>
        /// Only windows opened through this Open are tracked; windows made with H.Open directly
        /// must be disposed by their test.
        /// </summary>
        private readonly List<FrmBrowser> _opened = new List<FrmBrowser>();

        protected FrmBrowser Open(bool saveAs = false, string address = null, bool waitLoaded = true)
        {
            H.Setup(saveAs, address);
            FrmBrowser f = H.Open(waitLoaded);
            _opened.Add(f);
            return f;
        }

        public void Dispose()
        {
            // Modal forms are cancelled first so a dialog a test left open cannot block; then only
            // this test's windows that are not yet disposed are disposed.
            H.Ui(() =>
            {
                foreach (Form o in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (o.Modal) o.DialogResult = DialogResult.Cancel;
                }
                foreach (FrmBrowser f in _opened.Where(f => !f.IsDisposed)) f.Dispose();
            });
        }
    }
}
