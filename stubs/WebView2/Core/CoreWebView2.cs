// Stand-in for the WebView2 runtime, which needs Windows (it is Microsoft Edge). It fetches the page over
// HTTP, hands its text to the control, and finds the page's chrome.webview.postMessage(...) and
// window.open('...') calls by their text; it runs no other script.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // The folders and options are ignored and nothing is checked here, whereas WebView2
            // builds its runtime environment from them and fails when no runtime is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        /// <summary>
        /// This stub never reads Handled, so a request left unhandled opens no window, unlike
        /// WebView2, which then opens a popup window.
        /// </summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly Action<string> _show;
        readonly SynchronizationContext _ui;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // show puts the page's text on the control; events are raised on the thread that created this object.
        internal CoreWebView2(Action<string> show)
        {
            _show = show;
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public void Navigate(string uri)
        {
            Task.Run(() => {
                string html = null, error = null;
                try {
                    using (var wc = new WebClient { Encoding = Encoding.UTF8 }) html = wc.DownloadString(uri);
                } catch (Exception ex) { error = ex.Message; }
                _ui.Post(_ => Loaded(uri, html, error), null);
            });
        }

        void Loaded(string uri, string html, string error)
        {
            if (html == null) { _show(error); return; }
            string text = Regex.Replace(html, @"<(head|script|style)\b.*?</\1>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            _show(Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim(), @"\s*\n\s*", "\r\n"));
            foreach (Match m in Regex.Matches(html, @"chrome\.webview\.postMessage\(\s*(.*?)\s*\)"))
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = m.Groups[1].Value });
            foreach (Match m in Regex.Matches(html, @"window\.open\(\s*'([^']*)'"))
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = new Uri(new Uri(uri), m.Groups[1].Value).ToString() });
        }
    }
}
