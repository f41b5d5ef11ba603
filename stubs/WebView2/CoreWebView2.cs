// Stand-in for Microsoft Edge WebView2 (stubs/WebView2): the browser core. Navigation really
// fetches http(s)/file pages off the UI thread; the "page side" (Page* methods, PostedMessages,
// ScriptResults) lets tests act as the web app. All events are raised on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly SynchronizationContext context;
        private readonly int uiThreadId;
        private readonly Action changed;
        private long navigationCounter;
        private volatile bool closed;

        internal CoreWebView2(SynchronizationContext context, Action changed)
        {
            this.context = context;
            this.changed = changed ?? (() => { });
            uiThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        // ---- page side: what the web app sees and does ----

        /// <summary>Every PostWebMessageAsString/AsJson message, in order. Lock on it to read.</summary>
        public List<string> PostedMessages { get; } = new List<string>();

        /// <summary>ExecuteScriptAsync answers (exact script text as key); missing scripts answer "null".</summary>
        public Dictionary<string, string> ScriptResults { get; } = new Dictionary<string, string>();

        public int PrintUICount { get; private set; }
        public int DownloadDialogCount { get; private set; }

        public string[] PostedMessagesSnapshot()
        {
            lock (PostedMessages)
            {
                return PostedMessages.ToArray();
            }
        }

        public void PagePostMessage(string json, string source = null)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source ?? Source, WebMessageAsJson = json });
        }

        public CoreWebView2DownloadOperation PageStartDownload(string uri)
        {
            string name = "";
            try
            {
                string path = new Uri(uri).AbsolutePath;
                name = Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1));
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(c, '_');
                }
            }
            catch
            {
            }
            name = name == "" ? "download" : name;
            // As a browser does, the proposed path is free in the download folder: " (1)", " (2)" ... before the extension.
            string proposed = Path.Combine(Profile.DefaultDownloadFolderPath, name);
            for (int n = 1; File.Exists(proposed); n++)
            {
                proposed = Path.Combine(Profile.DefaultDownloadFolderPath, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
            }
            var operation = new CoreWebView2DownloadOperation { Uri = uri, ResultFilePath = proposed };
            var args = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation, ResultFilePath = operation.ResultFilePath };
            // A deferral is used here as a run-once guard for the continuation.
            var resume = new CoreWebView2Deferral(() => ContinueDownload(operation, args));
            args.OnDeferralComplete = () => Post(resume.Complete);
            DownloadStarting?.Invoke(this, args);
            if (!args.DeferralTaken)
            {
                resume.Complete();
            }
            return operation;
        }

        public void PageOpenWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            var resume = new CoreWebView2Deferral(() => args.NewWindow?.Navigate(uri));
            args.OnDeferralComplete = () => Post(resume.Complete);
            NewWindowRequested?.Invoke(this, args);
            if (!args.DeferralTaken)
            {
                resume.Complete();
            }
        }

        public void PageProcessFailed(CoreWebView2ProcessFailedKind kind)
        {
            bool unresponsive = kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs
            {
                ProcessFailedKind = kind,
                Reason = unresponsive ? CoreWebView2ProcessFailedReason.Unresponsive : CoreWebView2ProcessFailedReason.Unexpected,
                ExitCode = unresponsive ? 0 : 1,
                ProcessDescription = ""
            });
        }

        /// <summary>Asks the host and returns the state its handler left (nothing is stored).</summary>
        public CoreWebView2PermissionState PageRequestPermission(CoreWebView2PermissionKind kind, string uri, bool userInitiated = false)
        {
            var args = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = kind, Uri = uri, IsUserInitiated = userInitiated };
            PermissionRequested?.Invoke(this, args);
            return args.State;
        }

        // ---- host side ----

        public void Navigate(string uri)
        {
            if (uri == null || !Uri.TryCreate(uri, UriKind.Absolute, out _))
            {
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            }
            // WebView2 throws InvalidOperationException when called off its UI thread; this stub
            // instead posts the call to the UI thread and returns at once.
            if (context != null && Thread.CurrentThread.ManagedThreadId != uiThreadId)
            {
                Post(() => Navigate(uri));
                return;
            }
            ulong id = (ulong)Interlocked.Increment(ref navigationCounter);
            string previous = Source;
            Source = uri;
            changed();
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = id };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                Source = previous;
                changed();
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled, NavigationId = id });
                return;
            }
            string userAgent = Settings.UserAgent;
            // Unlike WebView2, the page is only fetched for its status, headers and title. Nothing
            // is rendered and no script runs.
            RunOffUi(() => Load(uri, userAgent), result => FinishNavigation(id, uri, result));
        }

        public void Reload()
        {
            Navigate(Source);
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Keep(webMessageAsString);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Keep(webMessageAsJson);
        }

        /// <summary>
        /// Both PostWebMessage methods only store the message here; unlike WebView2, no page
        /// receives it.
        /// </summary>
        private void Keep(string message)
        {
            lock (PostedMessages)
            {
                PostedMessages.Add(message);
            }
        }

        /// <summary>Completes on the thread pool (never via the UI thread), so nested waits on the UI thread still end.</summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            string result;
            lock (ScriptResults)
            {
                // Unlike WebView2, the script is never run. The answer is the stored ScriptResults
                // entry for the exact text, or "null" when there is none.
                if (script == null || !ScriptResults.TryGetValue(script, out result))
                {
                    result = "null";
                }
            }
            return Task.Run(() => result);
        }

        public void ShowPrintUI(CoreWebView2PrintDialogKind kind)
        {
            // Only counts the call, where WebView2 would show a print dialog.
            PrintUICount++;
        }

        public void OpenDefaultDownloadDialog()
        {
            // Only counts the call, where WebView2 opens its download dialog.
            DownloadDialogCount++;
        }

        // ---- plumbing ----

        internal void Close()
        {
            closed = true;
        }

        private void Post(Action action)
        {
            if (context == null)
            {
                action();
            }
            else
            {
                context.Post(_ => action(), null);
            }
        }

        private void RunOffUi<T>(Func<T> work, Action<T> done)
        {
            Task.Run(work).ContinueWith(t => Post(() => done(t.Result)), TaskScheduler.Default);
        }

        private bool Current(ulong id)
        {
            return !closed && id == (ulong)Interlocked.Read(ref navigationCounter);
        }

        private void FinishNavigation(ulong id, string uri, LoadResult result)
        {
            if (!Current(id))
            {
                return;
            }
            if (result.Response != null)
            {
                var request = new CoreWebView2WebResourceRequest { Uri = uri, Headers = result.RequestHeaders };
                WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs { Request = request, Response = result.Response });
                if (!Current(id))
                {
                    return;
                }
            }
            if (result.Loaded)
            {
                ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs { NavigationId = id });
                if (!Current(id))
                {
                    return;
                }
                DocumentTitle = result.Title;
                changed();
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
            {
                IsSuccess = result.Loaded && result.Ok,
                WebErrorStatus = result.Error,
                HttpStatusCode = result.Status,
                NavigationId = id
            });
        }

        private void ContinueDownload(CoreWebView2DownloadOperation operation, CoreWebView2DownloadStartingEventArgs args)
        {
            if (args.Cancel)
            {
                operation.SetState(CoreWebView2DownloadState.Interrupted);
                return;
            }
            operation.ResultFilePath = args.ResultFilePath;
            string target = args.ResultFilePath;
            string userAgent = Settings.UserAgent;
            RunOffUi(() => Download(operation.Uri, target, userAgent),
                ok => operation.SetState(ok ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted));
        }

        private sealed class LoadResult
        {
            public CoreWebView2HttpRequestHeaders RequestHeaders = new CoreWebView2HttpRequestHeaders();
            public CoreWebView2WebResourceResponseView Response;
            public bool Loaded;
            public bool Ok;
            public int Status;
            public string Title = "";
            public CoreWebView2WebErrorStatus Error;
        }

        private static HttpWebRequest CreateRequest(Uri uri, string userAgent)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.UserAgent = userAgent;
            request.Accept = "text/html,application/xhtml+xml,*/*";
            return request;
        }

        private static LoadResult Load(string address, string userAgent)
        {
            var result = new LoadResult();
            try
            {
                var uri = new Uri(address);
                if (uri.Scheme == "about")
                {
                    result.Loaded = result.Ok = true;
                }
                else if (uri.IsFile)
                {
                    string html = File.ReadAllText(uri.LocalPath);
                    result.Response = new CoreWebView2WebResourceResponseView { StatusCode = 200, ReasonPhrase = "OK" };
                    result.Status = 200;
                    result.Loaded = result.Ok = true;
                    result.Title = TitleOf(html);
                }
                else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    HttpWebRequest request = CreateRequest(uri, userAgent);
                    result.RequestHeaders.Values["User-Agent"] = request.UserAgent;
                    result.RequestHeaders.Values["Accept"] = request.Accept;
                    HttpWebResponse response;
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException ex) when (ex.Response is HttpWebResponse)
                    {
                        response = (HttpWebResponse)ex.Response;
                    }
                    using (response)
                    {
                        result.Status = (int)response.StatusCode;
                        result.Response = new CoreWebView2WebResourceResponseView { StatusCode = result.Status, ReasonPhrase = response.StatusDescription };
                        foreach (string key in response.Headers.AllKeys)
                        {
                            result.Response.Headers.Values[key] = response.Headers[key];
                        }
                        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
                        {
                            var buffer = new char[262144];
                            result.Title = TitleOf(new string(buffer, 0, reader.ReadBlock(buffer, 0, buffer.Length)));
                        }
                        result.Loaded = true;
                        result.Ok = result.Status >= 200 && result.Status < 400;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Loaded = false;
                result.Error = ErrorOf(ex);
            }
            return result;
        }

        private static string TitleOf(string html)
        {
            Match match = Regex.Match(html ?? "", "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return match.Success ? Regex.Replace(WebUtility.HtmlDecode(match.Groups[1].Value), @"\s+", " ").Trim() : "";
        }

        private static CoreWebView2WebErrorStatus ErrorOf(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is WebException web)
                {
                    switch (web.Status)
                    {
                        case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                        case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.KeepAliveFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                        case WebExceptionStatus.ProtocolError:
                        case WebExceptionStatus.ServerProtocolViolation: return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                    }
                }
                else if (e is SocketException socket)
                {
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                        case SocketError.HostNotFound: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                        case SocketError.ConnectionReset: return CoreWebView2WebErrorStatus.ConnectionReset;
                    }
                }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        private static bool Download(string address, string target, string userAgent)
        {
            try
            {
                string folder = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                var uri = new Uri(address);
                if (uri.IsFile)
                {
                    File.Copy(uri.LocalPath, target, true);
                    return true;
                }
                using (var response = (HttpWebResponse)CreateRequest(uri, userAgent).GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(target))
                {
                    input.CopyTo(output);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
