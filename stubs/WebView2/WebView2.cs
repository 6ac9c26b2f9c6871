// Stand-in for the Edge WebView2 runtime and SDK (Microsoft.Web.WebView2), which exist only on Windows.
// It is no browser and runs no JavaScript: Navigate loads the document (a mapped folder's file or an
// http(s) GET) and reports the result; the page's side is played on standard input, one line an action:
// the text the page posts with chrome.webview.postMessage, or close / open URL / crash / permission.
// What the program posts back to the page is printed as "[page] JSON".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, NotFound }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion,
                                              bool allowSingleSignOnUsingOSPrimaryAccount, object customSchemeRegistrations)
        {
            // Only the browser arguments are kept here; the real options object also exposes
            // language, target version, single sign-on and custom schemes as properties.
            AdditionalBrowserArguments = additionalBrowserArguments;
        }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Fixed text here; the real environment reports the installed runtime's version.
        /// </summary>
        public string BrowserVersionString { get { return "stand-in (no browser)"; } }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Folders and options are ignored here; the real call starts a browser process on that
            // user data folder and can fail.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These all default to false here; in the real settings object they default to true.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string text;
        internal CoreWebView2WebMessageReceivedEventArgs(string text) { this.text = text; }
        // 页面 postMessage 的是字符串：JSON 形式是带引号转义的字符串
        public string WebMessageAsJson { get { return new JavaScriptSerializer().Serialize(text); } }
        public string TryGetWebMessageAsString() { return text; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
            Settings = new CoreWebView2Settings();
            Thread reader = new Thread(ReadPage);
            reader.IsBackground = true;
            reader.Start();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }
        public event EventHandler<object> DocumentTitleChanged, WindowCloseRequested, ProcessFailed;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored and every mapped file is served, whereas the real mapping
            // applies Deny, Allow or DenyCors.
            folders[hostName] = folderPath;
        }
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult("script");   // 这里不跑脚本
        }
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine("[page] " + webMessageAsJson);
        }
        public void OpenDevToolsWindow()
        {
            Console.WriteLine("[webview] devtools opened");
        }

        public void Navigate(string uri)
        {
            Uri u = new Uri(uri);
            view.Source = u;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string doc = "";
                CoreWebView2WebErrorStatus? error = Load(u, ref doc);
                view.BeginInvoke((MethodInvoker)delegate
                {
                    Console.WriteLine("[webview] " + uri + " -> " + (error == null ? "ok" : error.ToString()));
                    Match m = Regex.Match(doc, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    string title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "";
                    if (title != DocumentTitle) { DocumentTitle = title; DocumentTitleChanged?.Invoke(this, null); }
                    view.Invalidate();
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = error == null, WebErrorStatus = error ?? CoreWebView2WebErrorStatus.Unknown });
                });
            });
        }

        // null when the document loaded
        private CoreWebView2WebErrorStatus? Load(Uri u, ref string doc)
        {
            string folder;
            if (folders.TryGetValue(u.Host, out folder))
            {
                string path = Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                if (!File.Exists(path)) { return CoreWebView2WebErrorStatus.NotFound; }
                doc = File.ReadAllText(path);
                return null;
            }
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(u);
                r.Timeout = 10000;
                using (WebResponse resp = r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    doc = sr.ReadToEnd();
                }
                return null;
            }
            catch (WebException e)
            {
                switch (e.Status)
                {
                    case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                    case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                    case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                    case WebExceptionStatus.ProtocolError:
                        if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound) { return CoreWebView2WebErrorStatus.NotFound; }
                        break;
                }
                return CoreWebView2WebErrorStatus.Unknown;
            }
            catch (Exception)
            {
                return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        private void ReadPage()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string l = line.Trim();
                if (l.Length > 0) { view.BeginInvoke((MethodInvoker)delegate { Page(l); }); }
            }
        }
        private void Page(string line)
        {
            // Close and crash raise their events with null arguments here; the real ProcessFailed
            // supplies arguments describing the kind of failure.
            if (line == "close") { WindowCloseRequested?.Invoke(this, null); }
            else if (line == "crash") { ProcessFailed?.Invoke(this, null); }
            else if (line == "permission")
            {
                CoreWebView2PermissionRequestedEventArgs a = new CoreWebView2PermissionRequestedEventArgs();
                PermissionRequested?.Invoke(this, a);
                Console.WriteLine("[webview] permission -> " + a.State);
            }
            else if (line.StartsWith("open "))
            {
                CoreWebView2NewWindowRequestedEventArgs a = new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring(5).Trim() };
                NewWindowRequested?.Invoke(this, a);
                Console.WriteLine("[webview] new window " + a.Uri + (a.Handled ? " -> handled" : " -> not handled"));
            }
            else { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line)); }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // The control: paints its address and the document's title as plain text.
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; internal set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment is ignored here, and the view is usable at once, whereas the real
            // control becomes usable only after the browser has started.
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(0);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(Source + "\n" + (CoreWebView2 == null ? "" : CoreWebView2.DocumentTitle), Font, Brushes.Black, 8, 8);
        }
    }
}
