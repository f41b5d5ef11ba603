using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using ElraRex.classes;
using System.Diagnostics;

namespace ElraRex
{
    public partial class FrmBrowser : Form
    {
        private bool EvaluatePostProcessor(string? clPath)
        {
            // The configured post-processor must exist on this machine.
            if (!File.Exists(clPath))
            {
                Log("post-processor not found: " + clPath);
                MessageBox.Show(this, "Post-processor program not found:\n" + clPath +
                    "\n\nThe export file was saved, but the post-processor could not be started.",
                    "Post-processor not found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Only programs. Anything else would just re-open itself in Notepad.
            string? ext = Path.GetExtension(clPath).ToLowerInvariant();
            if (ext != ".exe" && ext != ".bat" && ext != ".cmd")
            {
                Log("post-processor refused (extension " + ext + "): " + clPath);
                MessageBox.Show(this, "The post-processor must be a program (.exe, .bat or .cmd):\n" + clPath,
                    "Post-processor refused", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // A program downloaded from the internet carries Windows' download
            // mark and may be blocked. Catch it here instead of letting it fail silently.
            if (HasZoneIdentifier(clPath))
            {
                Log("post-processor blocked by Windows (Zone.Identifier): " + clPath);
                MessageBox.Show(this, "Windows is blocking this post-processor because it was downloaded from the internet:\n" +
                    clPath + "\n\nRight-click the file > Properties > tick Unblock, then export again.",
                    "Post-processor blocked", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // Ask only ONCE per program, and again if the program itself
            // changes (hash mismatch).
            string? hash = Sha256Of(clPath!);
            string? approved = clsSettings.ApprovedPostProcessorHash(clPath!);
            // A match skips the prompt entirely; any change to the program's bytes gives a
            // different hash and asks again, with wording that says it changed.
            if (approved != null && approved == hash)
            {
                return true;
            }
            string? why = approved == null
                ? "CalvaRix wants to run this program as the CNC post-processor:"
                : "The CNC post-processor program has CHANGED since you approved it:";
            if (MessageBox.Show(this, why + "\n\n" + clPath + "\n\nAllow it on this PC?",
                    "CalvaRix Browser", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                Log("post-processor refused by user: " + clPath);
                return false;
            }
            // The approval is stored only after the user chose Yes, together with the hash of the
            // file as it is now.
            clsSettings.ApprovePostProcessor(clPath!, hash);
            Log("post-processor approved: " + clPath + " sha256=" + hash);
            return true;
        }

        // Messages from the web app are only accepted from the app's own hosts.
        private bool IsAllowedMessageSource(string source)
        {
            try
            {
                string? host = new Uri(source).Host.ToLowerInvariant();
                // The app's own domain and all of its subdomains are accepted. The leading dot in
                // the suffix check keeps a host that merely ends in the same letters from
                // matching.
                if (host == "apphost.example" || host.EndsWith(".apphost.example"))
                {
                    return true;
                }
                if (Array.IndexOf(AllowedMessageHosts, host) >= 0)
                {
                    return true;
                }
                // The configured web address is tried last and in its own try, so an unparsable
                // setting only skips this check instead of rejecting sources already matched
                // above.
                try { if (string.Equals(host, new Uri(clsSettings.sWebAddress).Host, StringComparison.OrdinalIgnoreCase)) return true; } catch { }
                return false;
            }
            catch
            {
                return false;
            }
        }

        // A file name from a message or from the app's own database: just a
        // name, never a path that could escape the destination folder.
        private static bool IsSafeFileName(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
            // Rejects anything with a directory part: for "a\b.nc" GetFileName gives "b.nc", which
            // differs from the input, so the name is refused. Invalid-character check runs first
            // so this comparison only sees plain names.
            return string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal);
        }

        // A folder from settings (post-processor directory); either empty or an
        // absolute path without ".." parts.
        private static bool IsSafeFolderPath(string? path)
        {
            // Empty means no folder is configured and is accepted as such.
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }
            try
            {
                if (!Path.IsPathRooted(path))
                {
                    return false;
                }
                // Both separators are split on because a settings value may mix "\" and "/". Only
                // whole ".." segments are refused; a name like "a..b" passes.
                foreach (string part in path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                {
                    if (part == "..")
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Tells the web app which browser, WebView2 runtime and Windows version
        // are hosting it, plus the update state.
        private void PostBrowserInfo()
        {
            try
            {
                if (webView.CoreWebView2 == null)
                {
                    return;
                }
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                // The heartbeat flag is true at most once per calendar day: the date is saved only
                // after the message was posted, so a failed post leaves it to be sent again next
                // time.
                bool heartbeat = clsSettings.HeartbeatDate != today;
                string webViewVersion = "";
                // An unavailable runtime version leaves the field empty rather than stopping the
                // message.
                try { webViewVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
                var info = new
                {
                    action = "browserinfo",
                    browser = "CalvaRixBrowser",
                    browserVersion = AppVersion,
                    webViewVersion = webViewVersion,
                    os = WindowsVersionText(),
                    updatePending = clsUpdater.IsUpdatePending ? clsUpdater.PendingVersion : null,
                    updateChecked = clsUpdater.LastCheckTime,
                    updateResult = clsUpdater.LastCheckResult,
                    heartbeat = heartbeat
                };
                webView.CoreWebView2.PostWebMessageAsString(Newtonsoft.Json.JsonConvert.SerializeObject(info));
                if (heartbeat)
                {
                    clsSettings.HeartbeatDate = today;
                    clsSettings.UpdateSettingValue("heartbeatDate", today);
                }
                Log("browserinfo posted (heartbeat=" + heartbeat + ")");
            }
            catch (Exception ex)
            {
                Log("browserinfo: " + ex.Message);
            }
        }

        // Lazily created tray icon used to surface balloon notifications.
        // Click opens the export's folder with the file selected.
        private void EnsureToastIcon()
        {
            if (_exportToast != null)
            {
                return;
            }
            _exportToast = new NotifyIcon();
            _exportToast.Icon = Icon ?? System.Drawing.SystemIcons.Information;
            _exportToast.Text = "CalvaRix Browser";
            // The click opens the folder of the last export only if that file still exists, with
            // the file selected.
            _exportToast.BalloonTipClicked += (s, e) =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(_lastExportPath) && File.Exists(_lastExportPath))
                    {
                        Process.Start("explorer.exe", "/select,\"" + _lastExportPath + "\"");
                    }
                }
                catch (Exception ex)
                {
                    Log("export toast click: " + ex.Message);
                }
            };
            // Hiding the icon after the balloon closes keeps an idle icon from staying in the
            // tray.
            _exportToast.BalloonTipClosed += (s, e) =>
            {
                try
                {
                    _exportToast.Visible = false;
                }
                catch (Exception ex)
                {
                    Log("export toast hide: " + ex.Message);
                }
            };
        }

        private void ShowToast(string title, string text, ToolTipIcon icon)
        {
            try
            {
                EnsureToastIcon();
                _exportToast.Visible = true;
                // 8000 ms is the requested display time for the balloon; Windows may show it for a
                // different time.
                _exportToast.ShowBalloonTip(8000, title, text, icon);
            }
            catch (Exception ex)
            {
                Log("toast: " + ex.Message);
            }
        }

        // Logs the value read before and after. A drive root is skipped,
        // Chromium refuses it for DefaultDownloadFolderPath.
        private void SetDefaultDownloadFolder(string? path, string site)
        {
            // A drive root is skipped before the profile is touched, so the earlier folder stays
            // in effect.
            if (IsDriveRoot(path))
            {
                Log("SKIP DefaultDownloadFolderPath (drive root, Chromium refuses it) site=[" + site + "] path=[" + path + "]");
                return;
            }
            string before = "";
            try
            {
                before = webView.CoreWebView2.Profile.DefaultDownloadFolderPath;
            }
            catch (Exception ex)
            {
                Log("read DefaultDownloadFolderPath: " + ex.Message);
            }
            Log("SET DefaultDownloadFolderPath site=[" + site + "] from=[" + before + "] to=[" + path + "]");
            try
            {
                // A failure is logged and the previous folder stays set; the download still
                // proceeds.
                webView.CoreWebView2.Profile.DefaultDownloadFolderPath = path;
            }
            catch (Exception ex)
            {
                Log("SET DefaultDownloadFolderPath FAILED site=[" + site + "] path=[" + path + "]: " + ex.Message);
            }
        }

        // "C:\" or "D:\" - a local drive root. Chromium silently refuses these.
        // UNC paths are not treated as roots.
        private static bool IsDriveRoot(string? path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }
                string full = Path.GetFullPath(path);
                // UNC paths start with two backslashes; their root is the share, which is not
                // treated as a drive root here.
                if (full.StartsWith("\\\\"))
                {
                    return false;
                }
                // A root compares equal to its own GetPathRoot: "C:\" gives "C:\" and matches,
                // "C:\cnc" gives "C:\" and does not. A relative path is resolved against the
                // current directory first.
                return string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // Only Save As mode writes the profile's download folder; direct mode
        // leaves it alone and just logs.
        private void SetDirectModeSafe(string? path, string site)
        {
            // Only Save As mode changes the profile folder through this path; direct mode sets
            // each file's path itself in DownloadStarting.
            if (clsSettings.bUseSaveAs)
            {
                SetDefaultDownloadFolder(path, site);
                return;
            }
            Log("SKIP DefaultDownloadFolderPath (direct mode) site=[" + site + "] path=[" + path + "]");
        }

        private static string GetUniqueFilePath(string folder, string fileName)
        {
            // Appends " (1)", " (2)" and so on before the extension until the name is free: with
            // "part.nc" and "part.nc" plus "part (1).nc" present, the result is "part (2).nc". The
            // loop only checks existence, so a file created between this check and the write is
            // not detected.
            string path = Path.Combine(folder, fileName);
            string name = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            int suffix = 1;
            while (File.Exists(path))
            {
                path = Path.Combine(folder, name + " (" + suffix + ")" + ext);
                suffix++;
            }
            return path;
        }

        public void SetNavigation()
        {
            webView.CoreWebView2.Navigate(clsSettings.sWebAddress);
        }
        private void webView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            ApplyUserAgentMarker(webView.CoreWebView2);
            // Renderer crash recovery. Attached when the engine exists,
            // not at navigate time.
            if (webView.CoreWebView2 != null)
            {
                // Removing the handler before adding it keeps a second initialization from
                // attaching it twice; the same pattern is used for every handler below.
                webView.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
            }
            // A deferral means this form was opened for a new-window request: the new engine is
            // handed to the request and the deferral completed, and no navigation of its own is
            // started.
            if (deferral != null)
            {
                eventArgs.NewWindow = webView.CoreWebView2;
                deferral.Complete();

                // The print dialog is shown once after this popup's first navigation; the handler
                // then removes itself.
                webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompletedDeferral;
                WindowState = FormWindowState.Normal;
                SetWindowSize();
            }
            else
            {
                if (webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
                    // window.chrome.webview messages between the web app and the browser.
                    webView.CoreWebView2.Settings.IsWebMessageEnabled = true;

                    // Related-files window, recreated if it was closed.
                    if (relatedFiles == null || relatedFiles.IsDisposed)
                    {
                        relatedFiles = new frmRelatedFiles(this);
                    }

                    webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                    webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    webView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
                    webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
                    webView.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStartingTrack;
                    webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStartingTrack;
                    webView.CoreWebView2.ContentLoading -= CoreWebView2_ContentLoadingTrack;
                    webView.CoreWebView2.ContentLoading += CoreWebView2_ContentLoadingTrack;
                    // Blank/dead page triage for support.
                    webView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationHealth;
                    webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationHealth;
                    // Clock check: the server's Date response header against the
                    // host clock. Once per app start.
                    if (!_clockChecked)
                    {
                        webView.CoreWebView2.WebResourceResponseReceived -= CoreWebView2_ClockCheck;
                        webView.CoreWebView2.WebResourceResponseReceived += CoreWebView2_ClockCheck;
                    }

                    webView.CoreWebView2.DownloadStarting -= CoreWebView2_DownloadStarting;
                    webView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
                    webView.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
                    webView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                    webView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
                    webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                    // Multi-file downloads are allowed without a prompt.
                    webView.CoreWebView2.PermissionRequested -= CoreWebView2_PermissionRequested;
                    webView.CoreWebView2.PermissionRequested += CoreWebView2_PermissionRequested;
                    // Logs the stored download decisions and stores Allow for
                    // the app origin; runs in the background.
                    _ = RescueDownloadPermissionAsync();
                    // Navigation comes last so all handlers are attached before the first page
                    // loads.
                    webView.CoreWebView2.Navigate(clsSettings.sWebAddress);
                }
            }
        }

        private async void GetCookies(
                object? sender,
                CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (SavedSessionId == null)
            {
                clsSettings.sWebAddress.Replace("session/signin" , "");
                CoreWebView2HttpRequestHeaders headers = e.Request.Headers;

                if (headers.Contains("Authorization"))
                {
                    string authHeaderValue = headers.GetHeader("Authorization");
                    SavedSessionId = authHeaderValue;

                    // Now you have the captured Authorization header
                    System.Console.WriteLine("Captured Authorization header.");
                }
            }
        }

        private void SetWindowSize()
        {
            int screenWidth = Screen.PrimaryScreen.Bounds.Width;
            int screenHeight = Screen.PrimaryScreen.Bounds.Height;

            // Calculate form width and height (75% of screen size)
            int formWidth = (int)(screenWidth * 0.75);
            int formHeight = (int)(screenHeight * 0.75);

            // Set the form width and height
            Width = formWidth;
            Height = formHeight;
        }
        private void CoreWebView2_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            Log("PermissionRequested kind=" + e.PermissionKind.ToString()
                + " uri=" + e.Uri
                + " userInitiated=" + e.IsUserInitiated.ToString());
            // Multi-file downloads are allowed; the answer is not stored in the profile.
            if (e.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads)
            {
                e.State = CoreWebView2PermissionState.Allow;
                e.SavesInProfile = false;
            }
        }

        private string DownloadOrigin()
        {
            try { return new Uri(clsSettings.sWebAddress).GetLeftPart(UriPartial.Authority); }
            catch { return ""; }
        }

        private async Task<string> DescribeStoredDownloadPermissionsAsync()
        {
            try
            {
                IReadOnlyList<CoreWebView2PermissionSetting> all = await webView.CoreWebView2.Profile.GetNonDefaultPermissionSettingsAsync();
                List<string> mine = new List<string>();
                foreach (CoreWebView2PermissionSetting s in all)
                {
                    if (s.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads)
                    {
                        mine.Add(s.PermissionOrigin + "=" + s.PermissionState.ToString());
                    }
                }
                // Only multi-download settings are listed, as "origin=State" joined by commas.
                return mine.Count == 0 ? "(none stored)" : string.Join(", ", mine);
            }
            catch (Exception ex)
            {
                return "(could not read: " + ex.Message + ")";
            }
        }

        // Startup: logs the stored multi-download decisions and stores Allow
        // for the app origin.
        private async Task RescueDownloadPermissionAsync()
        {
            try
            {
                if (webView.CoreWebView2 == null) return;
                string cur = await DescribeStoredDownloadPermissionsAsync();
                Log("download permission stored: " + cur);
                string origin = DownloadOrigin();
                if (origin != "")
                {
                    // Allow is stored for the app origin on every start, so a stored Block from an
                    // earlier prompt is overwritten.
                    await webView.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.MultipleAutomaticDownloads, origin, CoreWebView2PermissionState.Allow);
                    cur = await DescribeStoredDownloadPermissionsAsync();
                    Log("download permission set Allow for " + origin + "; now stored: " + cur);
                }
            }
            catch (Exception ex) { Log("RescueDownloadPermission: " + ex); }
        }

        // Resets the stored multi-download decisions to Default and reports
        // what was cleared.
        public async Task<string> ResetDownloadPermissionAsync()
        {
            try
            {
                if (webView.CoreWebView2 == null)
                {
                    return "The browser has not finished loading yet - try again in a moment.";
                }
                string before = await DescribeStoredDownloadPermissionsAsync();
                int cleared = 0;
                IReadOnlyList<CoreWebView2PermissionSetting> all = await webView.CoreWebView2.Profile.GetNonDefaultPermissionSettingsAsync();
                foreach (CoreWebView2PermissionSetting s in all)
                {
                    if (s.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads)
                    {
                        // Each stored decision is set back to Default, which removes it from the
                        // non-default list; the count reports how many there were.
                        await webView.CoreWebView2.Profile.SetPermissionStateAsync(s.PermissionKind, s.PermissionOrigin, CoreWebView2PermissionState.Default);
                        cleared++;
                    }
                }
                string origin = DownloadOrigin();
                if (origin != "")
                {
                    // The app origin is reset as well even when it was not among the stored
                    // decisions.
                    await webView.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.MultipleAutomaticDownloads, origin, CoreWebView2PermissionState.Default);
                }
                string after = await DescribeStoredDownloadPermissionsAsync();
                Log("download permission RESET by user: before [" + before + "] cleared=" + cleared.ToString()
                    + " after [" + after + "]");
                return "Download permission reset (" + cleared.ToString()
                    + " stored decision" + (cleared == 1 ? "" : "s") + " cleared)." + Environment.NewLine + Environment.NewLine + "The next multi-file export will be allowed automatically. If CalvaRix still asks, choose Allow.";
            }
            catch (Exception ex)
            {
                Log("ResetDownloadPermission: " + ex);
                return "Could not reset the download permission: " + ex.Message + Environment.NewLine + "Details are in the log.";
            }
        }

        private async void WriteUserAccountsToWebView()
        {
            // may need a better way to ensure the page has loaded
            await Task.Delay(TimeSpan.FromSeconds(1.5));

            // add userName to login page
            await InjectScriptAsync($"document.getElementById('email-login').value = {Newtonsoft.Json.JsonConvert.SerializeObject(clsSettings.UserName ?? "")};");
            await InjectScriptAsync("document.getElementById('email-login').blur()");
            await InjectScriptAsync($"document.getElementById('pw-login').value = {Newtonsoft.Json.JsonConvert.SerializeObject(clsSettings.PasswordEncrypt ?? "")};");
            await InjectScriptAsync("document.getElementById('pw-login').blur()");
            await InjectScriptAsync("document.body.style.zoom = '100%'");
        }

        private async Task InjectScriptAsync(string script)
        {
            try
            {
                await webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {


                // A script failure is shown to the user and the remaining scripts still run.
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void CoreWebView2_NavigationCompletedDeferral(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1.5));
                webView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
                webView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompletedDeferral;
            }
            catch (Exception ex)
            {
                Log("ShowPrintUI (print popup): " + ex);
            }
        }

        private void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // This handler removes itself on the first completed navigation.
            webView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
        }

        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // setting Handled to true indicates that you will take care of creating the new window yourself.
            e.Handled = true;
            // You may want to create a deferral before creating the new window
            // The deferral will delay the WebView2 from using the NewWindow as the opened window handler
            // until you complete the deferral
            var deferral = e.GetDeferral();

            // Create a new window and WebView+
            FrmBrowser newWindow = new FrmBrowser(e, deferral);
            newWindow.Show();
        }

        private async void CoreWebView2_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
        {
            isDownloadOngoing = true;
            string folderPath = GetCurrExportPath();
            string cncFileName = Path.GetFileName(e.DownloadOperation.ResultFilePath);
            string prefRead = "";
            try
            {
                prefRead = webView.CoreWebView2.Profile.DefaultDownloadFolderPath;
            }
            catch (Exception profileRead)
            {
                Log("read DefaultDownloadFolderPath: " + profileRead.Message);
            }
            Log("===> DownloadStarting file=[" + cncFileName + "] type=" + currActiveExportType.ToString()
                + " bUseSaveAs=" + clsSettings.bUseSaveAs.ToString() + " GetCurrExportPath=[" + folderPath + "]"
                + " DefaultDownloadFolderPath=[" + prefRead + "] uri=[" + e.DownloadOperation.Uri + "]");

            // The resolved folder is used below even when the current export path is empty.
            string resolvedPath = ResolveExportPathWithFallback(folderPath, "DownloadStarting");

            newelExportFileNameList.Add(cncFileName);
            if (clsSettings.bUseSaveAs)
            {
                // Save As mode: the dialog is seeded with the fallback folder only
                // when no export folder is known (never for CNC or laser).
                if (string.IsNullOrEmpty(folderPath)
                    && currActiveExportType != ExportType.cncExport
                    && currActiveExportType != ExportType.laserExport)
                {
                    SetDefaultDownloadFolder(resolvedPath, "DownloadStarting[saveas-fallback]");
                }
                // Save As mode clears the name list right away; only direct mode keeps names for
                // the completion handler.
                newelExportFileNameList = new List<string>() { };
            }
            else
            {
                // Direct mode: save straight into the resolved folder under a
                // unique name; the profile folder is the fallback.
                if (!string.IsNullOrEmpty(cncFileName))
                {
                    try
                    {
                        Directory.CreateDirectory(resolvedPath);
                        // Setting Handled suppresses the default download prompt, so the file goes
                        // straight to this unique path.
                        e.ResultFilePath = GetUniqueFilePath(resolvedPath, cncFileName);
                        e.Handled = true;
                        Log("DownloadStarting DIRECT route -> [" + e.ResultFilePath + "]");
                    }
                    catch (Exception ex)
                    {
                        // If the folder cannot be created or the name cannot be set, the profile
                        // download folder is set instead and the download continues there.
                        Log("DownloadStarting DIRECT route FAILED (" + ex.Message + ") -> profile-folder fallback");
                        SetDefaultDownloadFolder(resolvedPath, "DownloadStarting[direct-fallback]");
                    }
                }
                else
                {
                    SetDefaultDownloadFolder(resolvedPath, "DownloadStarting[direct-noname]");
                }
                webView.CoreWebView2.OpenDefaultDownloadDialog();
            }
            downloadOperation = e.DownloadOperation;
            // Snapshot this export's context so the completion handler uses
            // these values even after a later export has overwritten the
            // shared fields.
            ExportContext export = new ExportContext
            {
                ExportType = currActiveExportType,
                PostProcessArgument = postProcessArgument,
                PostProcessCLPath = postProcessCLPath,
                OrigFileName = origFileName,
                IsLaser = isLaser,
                ExportMode = exportMode,
                CncPath = cncPath,
            };
            // A handler is added to each new operation, with its own snapshot; the field holds
            // only the latest one.
            downloadOperation.StateChanged += (s, a) => DownloadOperation_StateChanged(s, a, export);

            // Arguments are queued only in direct mode; Save As mode builds its argument after
            // completion.
            if (!string.IsNullOrEmpty(postProcessCLPath) && !string.IsNullOrEmpty(postProcessArgument)
                && !clsSettings.bUseSaveAs)
            {
                postProcessArgumentList.Add(postProcessArgument);
            }
        }

        private async void DownloadOperation_StateChanged(object? sender, object e, ExportContext export)
        {
            // Restore this export's context for the whole completion handling.
            ApplyExportContext(export);
            if (!clsSettings.bUseSaveAs)
            {
                    try
                    {
                        // Do not process anything until the download completes.
                        if (((CoreWebView2DownloadOperation)sender).State.ToString() != "Completed")
                        {
                            return;
                        }

                        String baseName = Path.GetFileNameWithoutExtension(fileName);
                        bool nameQueued = false;
                        foreach (string s in newelExportFileNameList)
                        {
                            // Any name in the list that matches lets processing run.
                            nameQueued |= s.Contains(baseName);
                        }
                        if (nameQueued)
                        {
                            // This completion takes both lists for itself before its first await, so a
                            // download that starts or completes meanwhile neither changes them nor
                            // runs their entries again; the next export starts empty.
                            List<string> names = newelExportFileNameList, arguments = postProcessArgumentList;
                            newelExportFileNameList = new List<string>() { };
                            postProcessArgumentList = new List<string>() { };
                            int iCount = 0;
                            foreach (string element in names)
                            {
                                iCount += 1;
                                if (iCount == 1)
                                {
                                    // The save-as name is posted once, for the first entry only.
                                    PostCNCSaveAsFileName(fileName);
                                }
                                await Task.Delay(TimeSpan.FromSeconds(0.8));
                                if (arguments.Count != 0)
                                {
                                    // Each queued argument is used once, in order, with the export
                                    // name swapped for this piece's name and doubled backslashes
                                    // collapsed.
                                    string pieceArgument = arguments[0].Replace(fileName, element).Replace("\\\\", "\\");
                                    arguments.RemoveAt(0);

                                    // The allow check runs again for each piece, just before that
                                    // piece's start.
                                    if (PostProcessorAllowed(postProcessCLPath))
                                    {
                                        Log("post-processor start (per piece): " + NormalizeExePath(postProcessCLPath));
                                        using (var si = Process.Start(NormalizeExePath(postProcessCLPath), pieceArgument))
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Export post-processing failed: " + ex.Message);
                    }
            }
            else
            {
                var operation = (CoreWebView2DownloadOperation)sender;
                string state = operation.State.ToString();
                Log("---- StateChanged[saveas] state=" + state + " type=" + currActiveExportType.ToString()
                    + " ResultFilePath=[" + operation.ResultFilePath + "]");
                try
                {
                    if (state != "Completed")
                    {
                        return;
                    }
                    fileName = operation.ResultFilePath;
                    string exportFolder = Path.GetDirectoryName(fileName);
                    string finalName = Path.GetFileName(fileName);
                    // The snapshot is applied again because other handlers may have run and
                    // changed the shared fields while this one was paused.
                    ApplyExportContext(export);
                    GiveFilePermission(fileName);
                    if (currActiveExportType == ExportType.cncExport)
                    {
                        PostCNCSaveAsFileName(finalName);
                        double delay = 0.8;
                        double parsedDelay;
                        // The configured delay in seconds is used when it parses as a number;
                        // otherwise 0.8 s.
                        if (double.TryParse(clsSettings.sPostProcessorDelay, out parsedDelay))
                        {
                            delay = parsedDelay;
                        }
                        await Task.Delay(TimeSpan.FromSeconds(delay));
                        // Applied once more after the wait, for the same reason.
                        ApplyExportContext(export);
                        string gcodeFileName = string.IsNullOrEmpty(origFileName) ? finalName : origFileName;
                        string gcodeFilePath = "";
                        FixGCodeFilePathOnSaveAs(fileName, gcodeFileName, ref gcodeFilePath);
                        // When no export path is known, the folder the file was actually saved to
                        // is used.
                        string exportPath = GetCurrExportPath() ?? exportFolder;
                        string argument = (postProcessArgument ?? "").Replace("\\\\", "\\");
                        FixPostProcessArgumentOnSaveAs(exportPath, gcodeFilePath, origFileName, finalName, ref argument);
                        if (!isLaser)
                        {
                            webView.CoreWebView2.PostWebMessageAsString("hasLaserExport");
                            isLaser = false;
                        }
                        if (!string.IsNullOrEmpty(postProcessCLPath) && !string.IsNullOrEmpty(postProcessArgument))
                        {
                            TryStartPostProcess(postProcessCLPath, argument);
                        }
                        initialExportPath = exportFolder;
                        PostMessage("cncExport", exportFolder, 0, 0);
                    }
                    isDownloadOngoing = false;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        // Re-applies a snapshot onto the shared UI-field state. Called at the top
        // of DownloadOperation_StateChanged so that export N's completion handling
        // uses export N's values even after export N+1 has overwritten the fields.
        private void ApplyExportContext(ExportContext? ctx)
        {
            if (ctx == null)
            {
                return;
            }
            currActiveExportType = ctx.ExportType;
            postProcessArgument = ctx.PostProcessArgument;
            postProcessCLPath = ctx.PostProcessCLPath;
            origFileName = ctx.OrigFileName;
            isLaser = ctx.IsLaser;
            exportMode = ctx.ExportMode;
            cncPath = ctx.CncPath;
        }

        // Points a SaveFileDialog at a directory only when it is a real, absolute
        // path to an existing folder. FileName is pre-filled separately; setting
        // InitialDirectory to a bogus/unsupported string can make the common
        // dialog throw on some Windows builds.
        private static void SetSafeInitialDirectory(SaveFileDialog dlg, string? dir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return;
                }
                string full = Path.GetFullPath(dir);
                if (Directory.Exists(full))
                {
                    dlg.InitialDirectory = full;
                }
            }
            catch
            {
                // Leave InitialDirectory unset; FileName still carries the name.
            }
        }

        // Normalizes a post-processor exe path as entered/imported from another
        // machine: drops a wrapping quote pair and surrounding whitespace.
        // Deliberately does NOT expand %VAR%.
        private static string NormalizeExePath(string clPath)
        {
            if (string.IsNullOrWhiteSpace(clPath))
            {
                return clPath;
            }
            // Whitespace is trimmed first, then quotes: "  \"C:\\pp.exe\" " becomes C:\pp.exe.
            // Quotes inside the path are kept.
            return clPath.Trim().Trim('"');
        }

        // Starts the post-processor program. Paths pasted from Explorer may be
        // wrapped in quotes - accept both, and tell the user when the program
        // cannot be started at all.
        private void TryStartPostProcess(string? clPath, string args)
        {
            try
            {
                // An empty path means no post-processor is configured, and nothing is started.
                if (string.IsNullOrWhiteSpace(clPath))
                {
                    return;
                }
                clPath = NormalizeExePath(clPath);
                if (!PostProcessorAllowed(clPath))
                {
                    return;
                }
                Log("post-processor start: " + clPath);
                // Started without waiting for it to exit.
                Process.Start(clPath, args);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not start the post-processor:\n" + clPath +
                    "\n\n" + ex.Message, "Post-processor error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Path comparison tolerant of trailing slashes and case - SaveFileDialog
        // hands back backslashes, an import string may not match exactly.
        private static bool PathsEqual(string a, string b)
        {
            try
            {
                // An empty side never matches, even against another empty value.
                if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                {
                    return false;
                }
                // Both sides go through GetFullPath and drop one trailing separator, so "C:\cnc\"
                // and "c:\CNC" are equal.
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A path the host can no longer resolve makes Path.GetFullPath
                // throw; an unreadable value simply does not match.
                return false;
            }
        }
    }
}
