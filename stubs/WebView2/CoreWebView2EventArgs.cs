// Stand-in for Microsoft Edge WebView2 (stubs/WebView2): event argument types raised by the
// stand-in CoreWebView2 and WebView2 control.
using System;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public Exception InitializationException { get; internal set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
        public ulong NavigationId { get; internal set; }
    }

    public class CoreWebView2ContentLoadingEventArgs : EventArgs
    {
        public bool IsErrorPage { get; internal set; }
        public ulong NavigationId { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public ulong NavigationId { get; internal set; }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponseView Response { get; internal set; }
    }

    /// <summary>Only here so callers compile; the stand-in never raises it.</summary>
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }

        /// <summary>The message if it is a JSON string; throws ArgumentException otherwise.</summary>
        public string TryGetWebMessageAsString()
        {
            string json = (WebMessageAsJson ?? "").Trim();
            if (json.Length < 2 || json[0] != '"' || json[json.Length - 1] != '"')
            {
                throw new ArgumentException("The web message is not a string.");
            }
            // JSON string escapes are a subset of what Regex.Unescape understands.
            return Regex.Unescape(json.Substring(1, json.Length - 2));
        }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
        public CoreWebView2ProcessFailedReason Reason { get; internal set; }
        public int ExitCode { get; internal set; }
        public string ProcessDescription { get; internal set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; } = true;
        public bool Handled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal Action OnDeferralComplete;
        internal bool DeferralTaken;

        public string Uri { get; internal set; }
        public CoreWebView2 NewWindow { get; set; }
        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            DeferralTaken = true;
            return new CoreWebView2Deferral(OnDeferralComplete);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal Action OnDeferralComplete;
        internal bool DeferralTaken;

        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            DeferralTaken = true;
            return new CoreWebView2Deferral(OnDeferralComplete);
        }
    }
}
