/*
 * Hosts a web page in a WebView2 control and keeps it usable: it seeds the settings file, loads
 * the page, logs diagnostics, explains failed navigations and recovers from crashed browser
 * processes. The constructor and Load run first, and Reload creates the core WebView2 object and
 * waits for its initialization event. The navigation-starting handler records _navigatingTo, which
 * the completion handler reads to decide whether a failure deserves an on-screen panel. Process
 * failures use _recoveredOnce and a shared watchdog timer, which the content-loading handler
 * stops, to choose between reloading, rebuilding the control and asking for a restart. All log
 * writes go through one static lock, so rotation, appends and tail reads never overlap.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json;
using ElraRex.classes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ElraRex
{
    public partial class FrmBrowser : Form
    {
        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Takes a wide-character path and returns INVALID_FILE_ATTRIBUTES when nothing exists at
        /// that path; HasZoneIdentifier relies on this to test for an alternate data stream.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributesW(string lpFileName);

        private const int HOTKEY_F2_ID = 9001;
        private const int HOTKEY_F3_ID = 9002;
        private const uint MOD_NONE = 0x0000;
        private const uint VK_F2 = 0x71;
        private const uint VK_F3 = 0x72;

        CoreWebView2DownloadOperation downloadOperation = null;
        public frmRelatedFiles relatedFiles = null;
        public ExportType currActiveExportType = ExportType.None;   
        bool isLaser = false;
        static public string AppVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        // Brand every WebView2 process's UA with the app version (one marker per process).
        private const string UserAgentMarker = "CalvaRixBrowser/";
        /// <summary>
        /// Idempotent: the Contains check stops a second call on the same core from appending the
        /// marker twice. A null user agent is treated as empty, so the result then starts with a
        /// space. Errors are only logged, so a failure here never stops page setup.
        /// </summary>
        private static void ApplyUserAgentMarker(CoreWebView2 core)
        {
            try
            {
                if (core == null) return;
                string ua = core.Settings.UserAgent ?? "";
                if (ua.Contains(UserAgentMarker)) return;
                core.Settings.UserAgent = ua + " " + UserAgentMarker + AppVersion;
            }
            catch (Exception ex) { Log("ApplyUserAgentMarker: " + ex); }
        }

        // Guards a re-Load from running the banner / update check twice.
        private bool _hasLoaded = false;

        /// <summary>
        /// Plain data holder that gathers the export values (mode, type, post-processor path and
        /// argument, original file name, laser flag, CNC path) into one object, along with a
        /// key-press time in milliseconds.
        /// </summary>
        private sealed class ExportContext
        {
            public long KeyPressMs;
            public string ExportMode;
            public ExportType ExportType;
            public string PostProcessArgument;
            public string PostProcessCLPath;
            public string OrigFileName;
            public bool IsLaser;
            public string CncPath;
        }

        //variables
        clsAdapters moAdapters = new clsAdapters();
        public clsSaveLocations moSaveLocations = new clsSaveLocations();
        public fileHelper moFileHelper = new fileHelper();
        private string cncExportPath = "";
        private string winxIsoPath = "";
        private string postProcessCLPath = "";
        public string postProcessArgument = "";
        string fileContent = "";
        string fileName = "";
        public string origFileName = "";
        string exportMode = "";
        public string relatedFileString = "";
        private List<string> postProcessArgumentList = new List<string>();
        private List<string> newelExportFileNameList = new List<string>();
        /// <summary>Url of the navigation in flight (Starting), for diagnosing failures when the event args no longer have it.</summary>
        private string _navigatingTo = "";
        /// <summary>Post-processor binary path -> allowed. Process-lifetime cache.</summary>
        private readonly Dictionary<string, bool> _postProcessorDecision = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        #region F3 Export
        string firstSaveAsFileName = "";
        string initialExportPath = "";
        private string _stickyCncFolder = "";
        private string _stickyCncJobKey = "";
        string printBedFileName = "";
        private string SavedSessionId;
        bool isDownloadOngoing = false;
        private string cncPath;
        bool printBedSaveAs = false;
        #endregion
        private NotifyIcon _exportToast = null;
        private string _lastExportPath = null;

        #region Close
        bool dirtyResult = false;
        bool forceClose = false;
        bool byPassCloseAlert = false;
        Timer closeTimer;

        private bool _closingInProgress;
        private const int CloseWaitMinMs = 2000;
        private const int CloseWaitMaxMs = 3000;
        private const int ScriptWaitMs = 3000;
        #endregion
        #region Designer

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public WebView2 webView;

        private MenuStrip menuStrip1;

        private ToolStripMenuItem settingsToolStripMenuItem;

        private ToolStripMenuItem ApplicationSettingsMenuItem;

        #endregion
        private CoreWebView2NewWindowRequestedEventArgs eventArgs;
        /// <summary>
        /// A non-null deferral marks this form as a popup created for a new-window request; Load
        /// then skips the startup log line, and a process failure closes the popup instead of
        /// recovering it.
        /// </summary>
        private CoreWebView2Deferral deferral;

        /// <summary>
        /// Non-modal notice shown when a newer version has been downloaded.
        /// Never blocks, no OK to click.
        /// </summary>
        private Panel _updateBanner = null;

        /// <summary>
        /// 2,097,152 bytes is 2 MiB; once log.txt reaches this size, the next write rotates it
        /// first.
        /// </summary>
        private const long LogRotateBytes = 2097152L;
        /// <summary>
        /// 64 KiB: the size of the log tail PostBrowserLog sends to the page.
        /// </summary>
        private const int LogUploadBytes = 65536;
        private volatile bool _browserLogAcked;
        private Panel _problemPanel;
        private bool _problemFromNavigation;
        /// <summary>
        /// Set by the first recovery attempt; once it is true, a later failure shows a restart
        /// notice instead of recovering again.
        /// </summary>
        private bool _recoveredOnce;
        /// <summary>
        /// Renderer-death watchdog: if no content starts loading within 2 s of the reload, the
        /// control is rebuilt.
        /// </summary>
        private const int RecoveryWatchdogMs = 2000;
        /// <summary>
        /// Longer grace period used after a user-requested refresh.
        /// </summary>
        private const int RefreshWatchdogMs = 5000;
        private Timer _recoveryWatchdog;
        /// <summary>
        /// Per-form flag that limits the clock comparison to the first response that carries a Date
        /// header.
        /// </summary>
        private bool _clockChecked;
        private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFFu;
        /// <summary>The network adapters are checked once per process; popup windows skip it.</summary>
        private static bool alreadySet = false;
        /// <summary>
        /// Static, so log writes from every form and thread are serialized against each other and
        /// against rotation.
        /// </summary>
        private static readonly object _logLock = new object();
        /// <summary>Other hosts of the app whose pages may post messages.</summary>
        private static readonly string[] AllowedMessageHosts = new string[0];

        /// <summary>
        /// Both constructors run this one, because the popup constructor chains to it. The settings
        /// file is seeded on every construction, but the copy returns early once the file exists.
        /// </summary>
        public FrmBrowser()
        {
            InitializeComponent();
            this.Text = " CalvaRix v" + AppVersion;
            if (!alreadySet)
            {
                moAdapters.CheckAdapters();
                alreadySet = true;
            }
            WriteSettingsToAppPath();
        }

        /// <summary>First start: the shipped default settings become the user's settings file.</summary>
        private static void WriteSettingsToAppPath()
        {
            try
            {
                // An existing settings file is never overwritten, so user changes survive
                // restarts.
                if (File.Exists(clsSettings.SettingsPath)) return;
                // File.Copy does not create missing parent folders, so the directory is created
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(clsSettings.SettingsPath));
                File.Copy(clsSettings.DefaultSettingsPath, clsSettings.SettingsPath);
                Log("settings file written from the defaults: " + clsSettings.SettingsPath);
            }
            catch (Exception ex) { Log("WriteSettingsToAppPath: " + ex.Message); }
        }

        /// <summary>
        /// Chaining to this() keeps initialization identical for popups; storing the deferral is
        /// what later marks this instance as a popup.
        /// </summary>
        public FrmBrowser(CoreWebView2NewWindowRequestedEventArgs e, CoreWebView2Deferral _deferral) : this()
        {
            eventArgs = e;
            deferral = _deferral;
        }

        private async void FrmBrowser_Load(object sender, EventArgs e)
        {
            // Guards against a second Load event running Reload and the update check again.
            if (_hasLoaded) return;
            _hasLoaded = true;
            if (deferral == null)
            {
                try { clsSettings.ReadSettingsValues(); }
                catch (Exception ex) { Log("ReadSettingsValues (banner): " + ex.Message); }
                LogStartupBanner();
            }
            // The page starts loading before the update check is awaited, so a slow download does
            // not delay the page.
            Reload();
            // The banner appears only when the updater reports a downloaded update; a false result
            // leaves the window unchanged.
            if (await clsUpdater.CheckAndDownloadAsync())
            {
                ShowUpdateBanner(clsUpdater.PendingVersion);
            }
        }

        /// <summary>
        /// Repeat calls do nothing while a banner is shown. WinForms docks children in reverse
        /// z-order, so putting the panel at index 1 docks it before the control at index 0, which
        /// RecreateWebView keeps as the fill-docked WebView. The WebView therefore takes only the
        /// space left below the bar.
        /// </summary>
        private void ShowUpdateBanner(string version)
        {
            if (_updateBanner != null) return;
            _updateBanner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 30,
                BackColor = Color.FromArgb(255, 244, 205),
                Padding = new Padding(8, 0, 8, 0)
            };
            var label = new Label
            {
                AutoSize = true,
                Location = new Point(10, 8),
                Text = string.IsNullOrEmpty(version) ? "An update is ready to install." : "CalvaRix Browser " + version + " is ready to install.",
                ForeColor = Color.FromArgb(70, 55, 0)
            };
            // Positioned 26 px past the label's preferred width so the link sits just after the
            // message text, whatever its length; the Later link follows 20 px after this one.
            var restartLink = new LinkLabel
            {
                AutoSize = true,
                Text = "Restart now",
                Location = new Point(label.PreferredWidth + 26, 8)
            };
            restartLink.LinkClicked += (s, e) => clsUpdater.ApplyAndRestart();
            var laterLink = new LinkLabel
            {
                AutoSize = true,
                Text = "Later",
                Location = new Point(restartLink.Location.X + restartLink.PreferredWidth + 20, 8)
            };
            laterLink.LinkClicked += (s, e) => HideUpdateBanner();
            _updateBanner.Controls.Add(label);
            _updateBanner.Controls.Add(restartLink);
            _updateBanner.Controls.Add(laterLink);
            this.Controls.Add(_updateBanner);
            this.Controls.SetChildIndex(_updateBanner, 1);
        }

        /// <summary>
        /// The null check makes repeat clicks on Later harmless, and clearing the field lets
        /// ShowUpdateBanner build a fresh banner later.
        /// </summary>
        private void HideUpdateBanner()
        {
            if (_updateBanner == null) return;
            this.Controls.Remove(_updateBanner);
            _updateBanner.Dispose();
            _updateBanner = null;
        }

        public void Reload()
        {
            // Settings are read again on every reload, so changes made in the settings dialog take
            // effect here. A read failure is logged and the previous values are kept.
            try { clsSettings.ReadSettingsValues(); }
            catch (Exception ex) { Log("ReadSettingsValues: " + ex.Message); }
            this.Text = BaseTitle();
            // Without the runtime, WebView2RuntimePresent has already shown its panel, and nothing
            // below could succeed.
            if (!WebView2RuntimePresent()) return;
            // Clears any earlier failure panel before a fresh start; RecreateWebView shows its
            // notice after this call for that reason.
            HideProblemPanel();
            // Creation properties only take effect before the core exists, so they are set only on
            // a control that has none yet. Every control therefore uses the same profile folder.
            if (webView.CreationProperties == null)
            {
                webView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = GetWebView2UserDataFolder() };
            }
            // Not awaited: the result arrives through the CoreWebView2InitializationCompleted
            // event attached below.
            webView.EnsureCoreWebView2Async(null);
            // Detaching before attaching keeps exactly one subscription however many times Reload
            // runs.
            webView.CoreWebView2InitializationCompleted -= webView_CoreWebView2InitializationCompleted;
            webView.CoreWebView2InitializationCompleted += webView_CoreWebView2InitializationCompleted;
        }

        /// <summary>
        /// With a live core only the page is reloaded, and the 5 s watchdog rebuilds the control if
        /// no new content starts loading. With no core yet, a full Reload creates one.
        /// </summary>
        public void RefreshPage()
        {
            try
            {
                if (webView != null && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Reload();
                    Log("page refreshed from Settings");
                    ArmRecoveryWatchdog(RefreshWatchdogMs);
                }
                else
                {
                    Reload();
                }
            }
            catch (Exception ex) { Log("RefreshPage failed: " + ex.Message); }
        }

        private static string GetWebView2UserDataFolder()
        {
            // Fixed folder under local app data, so cookies and storage persist between runs and
            // are shared by the main window and its popups.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaRix Browser", "WebView2");
        }

        private static string LogDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaRix Browser");

        public static string LogPath => Path.Combine(LogDirectory, "log.txt");

        /// <summary>
        /// Never throws: every failure is swallowed, so it is safe to call from catch blocks and
        /// from static code. Each line gets a millisecond timestamp, such as "2024-01-02
        /// 03:04:05.678  message".
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                lock (_logLock)
                {
                    RotateIfNeeded();
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// Called only while _logLock is held. Worked case: when log.txt reaches 2,097,152 bytes,
        /// log.2.txt is deleted, log.1.txt becomes log.2.txt and log.txt becomes log.1.txt. The
        /// next append then creates an empty log.txt, so at most three log files exist.
        /// </summary>
        private static void RotateIfNeeded()
        {
            var info = new FileInfo(LogPath);
            if (!info.Exists || info.Length < LogRotateBytes) return;
            string log1 = Path.Combine(LogDirectory, "log.1.txt");
            string log2 = Path.Combine(LogDirectory, "log.2.txt");
            if (File.Exists(log2)) File.Delete(log2);
            if (File.Exists(log1)) File.Move(log1, log2);
            File.Move(LogPath, log1);
        }

        /// <summary>Last <paramref name="maxBytes"/> of the log, starting at a line boundary.</summary>
        public static string ReadLogTail(int maxBytes)
        {
            try
            {
                // Holding the lock means no append or rotation can change the file while it is
                // read.
                lock (_logLock)
                {
                    if (!File.Exists(LogPath)) return "";
                    byte[] bytes = File.ReadAllBytes(LogPath);
                    // For a 100,000-byte log and maxBytes 65536, reading starts at byte 34,464.
                    int start = bytes.Length > maxBytes ? bytes.Length - maxBytes : 0;
                    if (start > 0)
                    {
                        // Moving past the next newline (byte 10) drops the partial first line and
                        // avoids splitting a multi-byte UTF-8 character. If no newline follows,
                        // start becomes the file length and the result is empty.
                        int newline = Array.IndexOf(bytes, (byte)10, start);
                        start = newline < 0 ? bytes.Length : newline + 1;
                    }
                    return Encoding.UTF8.GetString(bytes, start, bytes.Length - start);
                }
            }
            catch (Exception ex)
            {
                // Runs after the lock block has exited, so the log write inside the catch takes
                // the lock normally.
                Log("ReadLogTail: " + ex.Message);
                return "";
            }
        }

        private static string WindowsVersionText()
        {
            try
            {
                // The registry values report the real release; Environment.OSVersion can return an
                // older version to applications that do not declare newer Windows support in their
                // manifest.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (key == null) return Environment.OSVersion.Version.ToString();
                    string major = Convert.ToString(key.GetValue("CurrentMajorVersionNumber", ""));
                    string minor = Convert.ToString(key.GetValue("CurrentMinorVersionNumber", ""));
                    string build = Convert.ToString(key.GetValue("CurrentBuild", ""));
                    // DisplayVersion falls back to ReleaseId when the first is absent. For
                    // example, major 10, minor 0, build 12345 and display "X" give "10.0.12345
                    // (X)".
                    string display = Convert.ToString(key.GetValue("DisplayVersion", key.GetValue("ReleaseId", "")));
                    // An empty major number means the key lacks these values, so the runtime's own
                    // version string is used instead.
                    if (major == "") return Environment.OSVersion.Version.ToString();
                    return major + "." + minor + "." + build + (display != "" ? " (" + display + ")" : "");
                }
            }
            catch (Exception ex)
            {
                Log("WindowsVersionText: " + ex.Message);
                return Environment.OSVersion.Version.ToString();
            }
        }

        private static void LogStartupBanner()
        {
            try
            {
                // Each probe has its own try, so one failing value becomes a placeholder such as
                // "unavailable: ..." or "?" instead of losing the whole startup line.
                string webView2Version = "not installed";
                try { webView2Version = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                catch (Exception ex) { webView2Version = "unavailable: " + ex.Message; }
                string site = "";
                // Only the host of the configured address is logged, not its path or query.
                try { site = new Uri(clsSettings.sWebAddress).Host; }
                catch { site = "(invalid address)"; }
                string freeSpace = "";
                // Free bytes on the system drive divided by 1,048,576 give whole MiB; for example,
                // 5,368,709,120 bytes logs as "5120 MB".
                try { freeSpace = (new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).AvailableFreeSpace / 1048576L) + " MB"; }
                catch { freeSpace = "?"; }
                Log("===== CalvaRix Browser " + AppVersion
                    + " | Windows " + WindowsVersionText() + (Environment.Is64BitOperatingSystem ? " x64" : " x86")
                    + " | WebView2 " + webView2Version
                    + " | site " + site
                    + " | useSaveAs=" + clsSettings.bUseSaveAs
                    + " | postProcessorDelay=" + clsSettings.sPostProcessorDelay
                    + " | velopack=" + clsUpdater.IsVelopackInstall
                    + " | freeSystemDrive=" + freeSpace
                    + " | tz=" + TimeZoneInfo.Local.Id + " =====");
            }
            catch (Exception ex) { Log("StartupBanner: " + ex.Message); }
        }

        /// <summary>
        /// Sends the last 64 KiB of the log to the page as a JSON string message with type
        /// "browserlog", the given reason and the app version. Without a core, it only logs that
        /// nothing was posted.
        /// </summary>
        private void PostBrowserLog(string reason)
        {
            try
            {
                if (webView.CoreWebView2 == null) { Log("browserlog(" + reason + "): no CoreWebView2, not posted"); return; }
                string tail = ReadLogTail(LogUploadBytes);
                var msg = new
                {
                    type = "browserlog",
                    reason = reason,
                    version = AppVersion,
                    text = tail
                };
                webView.CoreWebView2.PostWebMessageAsString(JsonConvert.SerializeObject(msg));
                Log("browserlog(" + reason + "): posted " + tail.Length + " chars");
            }
            catch (Exception ex) { Log("browserlog(" + reason + ") failed: " + ex.Message); }
        }

        private void ShowProblemPanel(string text, string actionText, Action action)
        {
            // Calls from other threads are re-posted to the UI thread, because controls must be
            // created and added there.
            if (this.InvokeRequired) { this.BeginInvoke(new Action(() => ShowProblemPanel(text, actionText, action))); return; }
            // Only one problem panel exists at a time; a new message replaces the old one. This
            // also clears _problemFromNavigation, so callers that need the flag set it after this
            // call.
            HideProblemPanel();
            _problemPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 34,
                BackColor = Color.FromArgb(255, 226, 226),
                Padding = new Padding(8, 0, 8, 0)
            };
            var label = new Label
            {
                AutoSize = true,
                Location = new Point(10, 10),
                Text = text,
                ForeColor = Color.FromArgb(120, 0, 0)
            };
            _problemPanel.Controls.Add(label);
            // With a null action the panel is text only, as in the restart-required notices.
            if (action != null)
            {
                var link = new LinkLabel
                {
                    AutoSize = true,
                    Text = actionText,
                    Location = new Point(label.PreferredWidth + 26, 10)
                };
                // Exceptions from the action are logged rather than raised into the WinForms click
                // handler.
                link.LinkClicked += (s, e) => { try { action(); } catch (Exception ex) { Log("problem panel action: " + ex.Message); } };
                _problemPanel.Controls.Add(link);
            }
            this.Controls.Add(_problemPanel);
            this.Controls.SetChildIndex(_problemPanel, 1);
            Log("problem panel: " + text);
        }

        private void HideProblemPanel()
        {
            // Reset even when no panel exists, so a stale flag cannot let a later successful
            // navigation remove an unrelated panel.
            _problemFromNavigation = false;
            if (_problemPanel == null) return;
            this.Controls.Remove(_problemPanel);
            _problemPanel.Dispose();
            _problemPanel = null;
        }

        /// <summary>Without the WebView2 evergreen runtime the control throws inside Reload; say so instead of a silent blank window.</summary>
        private bool WebView2RuntimePresent()
        {
            try
            {
                // Only called for its side effect: it throws when no WebView2 runtime can be
                // found.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                return true;
            }
            catch (Exception ex)
            {
                Log("WebView2 runtime missing: " + ex.Message);
                ShowProblemPanel("CalvaRix Browser needs the Microsoft Edge WebView2 runtime, which is not installed on this PC.",
                    "Get it from Microsoft",
                    () => Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/"));
                return false;
            }
        }

        /// <summary>Remember the url being navigated to, so a failure can be explained in the log and the banner.</summary>
        private void CoreWebView2_NavigationStartingTrack(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // A missing Uri becomes an empty string, so later code never sees null.
            try { _navigatingTo = e.Uri ?? ""; } catch { }
            // Only the path part is logged, so query strings stay out of the log.
            Log("navigation starting: " + PathOnly(_navigatingTo));
        }

        /// <summary>Any content landing means the previous hang/navigation is over: stand the recovery watchdog down.</summary>
        private void CoreWebView2_ContentLoadingTrack(object sender, CoreWebView2ContentLoadingEventArgs e)
        {
            DisarmRecoveryWatchdog();
        }

        private static string PathOnly(string uri)
        {
            try { return new Uri(uri).GetLeftPart(UriPartial.Path); }
            catch { return string.IsNullOrEmpty(uri) ? "(none)" : "(unparsable)"; }
        }

        /// <summary>Did the failed navigation target our own site? (don't blame the site for a bad third-party frame.)</summary>
        private bool FailedNavigationWasOurSite()
        {
            try
            {
                // An empty or relative _navigatingTo makes the Uri constructor throw, which the
                // catch turns into false.
                var failed = new Uri(_navigatingTo);
                // Only http and https count, so failures of other schemes are never treated as the
                // site's fault.
                if (failed.Scheme != Uri.UriSchemeHttp && failed.Scheme != Uri.UriSchemeHttps) return false;
                return string.Equals(failed.Host, new Uri(clsSettings.sWebAddress).Host, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Clears a shown failure banner once a navigation succeeds; a failed navigation to our own
        /// site is logged and explained in a banner with a Retry link.
        /// </summary>
        private void CoreWebView2_NavigationHealth(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // Success hides only a panel that a failed navigation raised, leaving update,
                // restart and runtime notices in place.
                if (e.IsSuccess)
                {
                    // Only a panel that a failed navigation raised; the restart notice stays until Dismiss.
                    if (_problemFromNavigation) HideProblemPanel();
                    return;
                }
                string ourHost = "";
                // If the configured address does not parse, ourHost stays empty and the messages
                // below show a blank host.
                try { ourHost = new Uri(clsSettings.sWebAddress).Host; } catch { }
                bool failedWasOurSite = FailedNavigationWasOurSite();

                string problemText = null; // null = for logging only, no on-screen banner
                // Statuses not listed leave problemText null: the failure is logged but no panel
                // appears.
                switch (e.WebErrorStatus)
                {
                    case CoreWebView2WebErrorStatus.Timeout:
                    case CoreWebView2WebErrorStatus.ConnectionReset:
                    case CoreWebView2WebErrorStatus.Disconnected:
                    case CoreWebView2WebErrorStatus.CannotConnect:
                    case CoreWebView2WebErrorStatus.HostNameNotResolved:
                        problemText = "Cannot reach " + ourHost + ". Check your internet connection or VPN, then retry.";
                        break;
                    case CoreWebView2WebErrorStatus.Unknown:
                        // Only banner when our own site failed without any HTTP response.
                        if (failedWasOurSite && e.HttpStatusCode == 0)
                            problemText = "Cannot reach " + ourHost + " (connection refused). The server may be down - retry in a moment.";
                        break;
                    case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                    case CoreWebView2WebErrorStatus.CertificateExpired:
                    case CoreWebView2WebErrorStatus.ClientCertificateContainsErrors:
                    case CoreWebView2WebErrorStatus.CertificateRevoked:
                    case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                        problemText = "The security certificate for " + ourHost + " is not trusted on this PC (" + e.WebErrorStatus + ").";
                        break;
                    case CoreWebView2WebErrorStatus.ServerUnreachable:
                    case CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse:
                        problemText = ourHost + " is not responding properly (" + e.WebErrorStatus + "). Retry in a moment.";
                        break;
                }

                Log("navigation failed: " + e.WebErrorStatus + " http=" + e.HttpStatusCode + " uri=" + _navigatingTo
                    + " ours=" + failedWasOurSite + (problemText == null ? " (not shown)" : ""));

                // Even a recognised network error shows a panel only when the failed URL was on
                // the configured site, so a broken third-party navigation does not blame the site.
                if (problemText != null && failedWasOurSite)
                {
                    ShowProblemPanel(problemText, "Retry", () =>
                    {
                        HideProblemPanel();
                        // Retry goes to the configured start address, not to the URL that failed.
                        if (webView.CoreWebView2 != null) webView.CoreWebView2.Navigate(clsSettings.sWebAddress);
                    });
                    // Set after ShowProblemPanel because that call runs HideProblemPanel, which
                    // clears the flag.
                    _problemFromNavigation = true;
                }
            }
            catch (Exception ex) { Log("NavigationHealth: " + ex.Message); }
        }

        /// <summary>
        /// Recovers from a failed WebView2 process: a popup closes, the main window reloads or
        /// recreates the control once, and asks for a restart the second time.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            try
            {
                Log("ProcessFailed kind=" + e.ProcessFailedKind + " reason=" + e.Reason + " exit=" + e.ExitCode + " desc=" + e.ProcessDescription + " popup=" + (deferral != null));
                // An unresponsive renderer is logged only; it may recover by itself, and no reload
                // is forced.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) return;
                if (deferral != null)
                {
                    // A popup has no recovery path and simply closes. BeginInvoke defers the close
                    // until the event callback has returned.
                    BeginInvoke((System.Action)(() => { try { Close(); } catch { } }));
                    return;
                }
                // The second failure in the form's lifetime asks for a manual restart, which stops
                // reload loops.
                if (_recoveredOnce)
                {
                    ShowProblemPanel("The page stopped working twice. Please close and reopen CalvaRix Browser (unsaved work may be lost).", null, null);
                    return;
                }
                _recoveredOnce = true;
                // When the browser process itself is gone, the existing core is unusable, so the
                // whole control is rebuilt instead of reloaded.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    BeginInvoke((System.Action)RecreateWebView);
                }
                else
                {
                    // Only a renderer exit arms the watchdog; for other failure kinds a reload
                    // that stalls is left alone.
                    bool rendererDied = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited;
                    BeginInvoke((System.Action)(() =>
                    {
                        try
                        {
                            webView.CoreWebView2.Reload();
                            Log("renderer reloaded");
                            // If the reload itself never gets going (render process died again before new content),
                            // no further process failure event will fire: RecreateWebView has to happen anyway.
                            if (rendererDied) ArmRecoveryWatchdog();
                        }
                        catch (Exception ex) { Log("renderer reload failed: " + ex.Message); RecreateWebView(); }
                    }));
                }
            }
            catch (Exception ex) { Log("ProcessFailed handler: " + ex.Message); }
        }

        /// <summary>Re-arm the renderer-death recovery watchdog with the renderer watchdog's interval.</summary>
        private void ArmRecoveryWatchdog()
        {
            // Uses the 2 s renderer interval; RefreshPage passes its own 5 s value to the
            // overload.
            ArmRecoveryWatchdog(RecoveryWatchdogMs);
        }

        /// <summary>(Re-)arm the recovery watchdog for <paramref name="ms"/>.
        /// <see cref="CoreWebView2_ContentLoadingTrack"/> stands it down once a reload got going.</summary>
        private void ArmRecoveryWatchdog(int ms)
        {
            try
            {
                // Created lazily, once per form; later calls reuse the same timer and handler.
                if (_recoveryWatchdog == null)
                {
                    _recoveryWatchdog = new System.Windows.Forms.Timer();
                    _recoveryWatchdog.Tick += RecoveryWatchdog_Tick;
                }
                // Stopping before changing the interval restarts the countdown in full. For
                // example, a 2000 ms arm followed by RefreshPage leaves a fresh 5000 ms wait.
                _recoveryWatchdog.Stop();
                _recoveryWatchdog.Interval = ms;
                _recoveryWatchdog.Start();
                Log("recovery watchdog armed (" + ms + " ms)");
            }
            catch (Exception ex) { Log("ArmRecoveryWatchdog: " + ex.Message); }
        }

        /// <summary>A reload is real evidence: stand the watchdog down.</summary>
        private void DisarmRecoveryWatchdog()
        {
            try
            {
                // Does nothing when the timer is idle, so the frequent content-loading events add
                // no log lines.
                if (_recoveryWatchdog == null || !_recoveryWatchdog.Enabled) return;
                _recoveryWatchdog.Stop();
                Log("recovery watchdog disarmed");
            }
            catch (Exception ex) { Log("DisarmRecoveryWatchdog: " + ex.Message); }
        }

        private void RecoveryWatchdog_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopped first, so a WinForms timer acts as one-shot here and cannot fire again
                // while recovery runs.
                _recoveryWatchdog.Stop();
                if (IsDisposed || Disposing || _closingInProgress)
                {
                    // The form is going away - nothing to recover.
                    try { _recoveryWatchdog.Dispose(); } catch { }
                    _recoveryWatchdog = null;
                    return;
                }
                Log("reload never delivered a new document - recreating the control");
                RecreateWebView();
            }
            catch (Exception ex) { Log("RecoveryWatchdog_Tick: " + ex.Message); }
        }

        /// <summary>
        /// Tear the WebView2 control down and start again in place.
        /// </summary>
        private void RecreateWebView()
        {
            try
            {
                // Disarmed first so a pending tick cannot start a second rebuild on top of this
                // one.
                DisarmRecoveryWatchdog();
                Log("recreating WebView2 control");
                var old = webView;
                var replacement = new WebView2
                {
                    AllowExternalDrop = old.AllowExternalDrop,
                    DefaultBackgroundColor = old.DefaultBackgroundColor,
                    Dock = DockStyle.Fill,
                    Name = "webView",
                    TabIndex = 0,
                    ZoomFactor = 1D
                };
                // The new control starts with no handlers, so the four control-level handlers are
                // attached again by hand.
                replacement.DragDrop += new System.Windows.Forms.DragEventHandler(webView_DragDrop);
                replacement.KeyDown += new System.Windows.Forms.KeyEventHandler(webView_KeyDown);
                replacement.MouseDown += new System.Windows.Forms.MouseEventHandler(webView_MouseDown);
                replacement.Validating += new System.ComponentModel.CancelEventHandler(webView_Validating);
                this.Controls.Remove(old);
                try { old.Dispose(); } catch (Exception ex) { Log("dispose old WebView2: " + ex.Message); }
                webView = replacement;
                this.Controls.Add(replacement);
                // Index 0 makes the fill-docked control dock last, so it takes only the space left
                // after the top-docked bars.
                this.Controls.SetChildIndex(replacement, 0);
                // The new control has no creation properties, so Reload gives it the same profile
                // folder and starts initialization again.
                Reload();
                // Shown after Reload because Reload hides any panel. _problemFromNavigation stays
                // false, so only Dismiss removes this notice, not a later successful navigation.
                ShowProblemPanel("The page stopped working and was restarted. Unsaved work may be lost.", "Dismiss", HideProblemPanel);
            }
            catch (Exception ex)
            {
                Log("RecreateWebView failed: " + ex);
                ShowProblemPanel("The page stopped working and could not be restarted. Please close and reopen CalvaRix Browser.", null, null);
            }
        }

        /// <summary>
        /// Logging in is tied to the clock (tokens/tickets): warn once a day if this PC is far off the server's time.
        /// The Date header comes free on any response, main document or file - first one seen wins.
        /// </summary>
        private void CoreWebView2_ClockCheck(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                // Checked once per form: only the first response carrying a Date header counts.
                if (_clockChecked || e.Response == null) return;
                string dateHdr = null;
                try
                {
                    if (e.Response.Headers.Contains("Date")) dateHdr = e.Response.Headers.GetHeader("Date");
                }
                catch { }
                if (string.IsNullOrEmpty(dateHdr)) return;
                // Set before parsing, so an unparsable header still ends the check rather than
                // trying every later response.
                _clockChecked = true;
                // Unsubscribing stops the handler from running on every later resource response.
                if (webView.CoreWebView2 != null) webView.CoreWebView2.WebResourceResponseReceived -= CoreWebView2_ClockCheck;
                DateTimeOffset serverUtc;
                if (!DateTimeOffset.TryParse(dateHdr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out serverUtc)) return;
                // Worked example: server 12:00:00Z and local 12:07:30Z give 7.5 minutes off, which
                // is over the 5-minute limit and warns.
                double minutesOff = Math.Abs((DateTimeOffset.UtcNow - serverUtc.ToUniversalTime()).TotalMinutes);
                Log("clock check: server " + serverUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "Z, local " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z, off by " + Math.Round(minutesOff, 1) + " min");
                // A difference of 5 minutes or less, whether ahead or behind, is accepted
                // silently.
                if (minutesOff <= 5) return;
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                // The date of the last warning is kept in settings, so the warning appears at most
                // once per calendar day, even across restarts.
                if (clsSettings.ClockWarnDate == today) return;
                clsSettings.ClockWarnDate = today;
                clsSettings.UpdateSettingValue("clockWarnDate", today);
                // BeginInvoke lets the event handler return before the modal message box blocks
                // the UI thread.
                BeginInvoke((System.Action)(() => MessageBox.Show(this,
                    "This PC's clock is about " + Math.Round(minutesOff) + " minutes off the server's time.\r\n\r\n"
                    + "A wrong clock can stop you signing in to CalvaRix. Please check the date and time in Windows.",
                    "CalvaRix Browser", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
            }
            catch (Exception ex) { Log("clock check: " + ex.Message); }
        }

        /// <summary>Is there a Zone.Identifier (mark-of-the-web) alternate data stream on the file - i.e. did it come from the internet?</summary>
        private static bool HasZoneIdentifier(string path)
        {
            // Appending ":Zone.Identifier" names the NTFS alternate data stream; attributes come
            // back only if that stream exists. Volumes without streams therefore report false.
            try { return GetFileAttributesW(path + ":Zone.Identifier") != INVALID_FILE_ATTRIBUTES; }
            catch { return false; }
        }

        /// <summary>SHA-256 of the file, or "" if it can't be read.</summary>
        private static string Sha256Of(string path)
        {
            try
            {
                // Returns 64 uppercase hex characters, since BitConverter's dashes are removed;
                // any read failure is logged and gives "".
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = System.IO.File.OpenRead(path))
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            }
            catch (Exception ex) { Log("sha256 " + path + ": " + ex.Message); return ""; }
        }

        /// <summary>
        /// May we run this post-processor? One decision per path per process.
        /// </summary>
        private bool PostProcessorAllowed(string clPath)
        {
            try
            {
                // The normalized path is the cache key, so different spellings that normalize the
                // same share one decision.
                clPath = NormalizeExePath(clPath);
                // A blank path is refused at once and is not cached.
                if (string.IsNullOrWhiteSpace(clPath)) return false;
                bool cached;
                if (_postProcessorDecision.TryGetValue(clPath, out cached)) return cached;
                bool allowed = EvaluatePostProcessor(clPath);
                // Both allow and deny results are cached, so a path is evaluated at most once per
                // process. An exception returns false without caching, so the next call evaluates
                // again.
                _postProcessorDecision[clPath] = allowed;
                return allowed;
            }
            catch (Exception ex) { Log("PostProcessorAllowed " + clPath + ": " + ex); return false; }
        }
    }
}
