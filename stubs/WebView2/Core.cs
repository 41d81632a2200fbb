/*
 * Stand-in for the WebView2 browser runtime (Microsoft.Web.WebView2.Core), which exists only on
 * Windows. It is no browser and runs no script. It serves the page and each src="..." and
 * href="..." it names from the folder mapped to the virtual host, raises the navigation and
 * resource events, and plays the page's side of the message channel on the console: each line on
 * standard input is one string message posted by the page, and each message posted to the page is
 * written as one line on standard output. Only the members the launcher calls are here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebResourceRequestSourceKinds { All }
    public enum CoreWebView2PermissionState { Deny }
    public enum CoreWebView2CapturePreviewImageFormat { Png }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    /// <summary>Never thrown here: the stand-in is always present.</summary>
    public class WebView2RuntimeNotFoundException : Exception { }

    /// <summary>The browser arguments are taken and dropped, since there is no browser to pass them to.</summary>
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        public string BrowserVersionString => "stand-in " + typeof(CoreWebView2Environment).Assembly.GetName().Version;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse(statusCode);
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(int statusCode) { StatusCode = statusCode; }
        public int StatusCode { get; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) { IsSuccess = isSuccess; WebErrorStatus = webErrorStatus; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 control;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Regex> filters = new List<Regex>();
        private Thread page;

        internal CoreWebView2(WinForms.WebView2 control) { this.control = control; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning disable CS0067 // No frames, windows, downloads, permissions or processes exist here to raise these.
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore CS0067

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        /// <summary>'*' in the pattern matches any run of characters.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
        }

        /// <summary>
        /// Runs on the UI thread after the call returns: NavigationStarting, the document's request,
        /// NavigationCompleted, then one request for each src and href of the document, and the
        /// navigation that a meta refresh in the document names. A cancelled navigation completes
        /// as OperationCanceled. After the first page that loads, the page's messages start to arrive.
        /// </summary>
        public void Navigate(string uri)
        {
            control.BeginInvoke(new Action(delegate
            {
                CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                {
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                    return;
                }
                byte[] document = Load(uri);
                Source = uri;
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(document != null, CoreWebView2WebErrorStatus.Unknown));
                if (document == null) { return; }
                string text = Encoding.UTF8.GetString(document);
                foreach (Match link in Regex.Matches(text, "(?:src|href)=\"([^\"]*)\""))
                {
                    if (Uri.TryCreate(new Uri(uri), link.Groups[1].Value, out Uri resource)) { Load(resource.AbsoluteUri); }
                }
                Match refresh = Regex.Match(text, "http-equiv=\"refresh\" content=\"\\d+;\\s*url=([^\"]*)\"", RegexOptions.IgnoreCase);
                if (refresh.Success && Uri.TryCreate(new Uri(uri), refresh.Groups[1].Value, out Uri next)) { Navigate(next.AbsoluteUri); }
                StartPage();
            }));
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.WriteLine(webMessageAsString);
        }

        /// <summary>Writes a PNG of the control as it paints itself.</summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (Bitmap bitmap = new Bitmap(control.Width, control.Height))
            {
                control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(imageStream, ImageFormat.Png);
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Raises WebResourceRequested where a filter matches; a response set by a handler blocks
        /// the request. Otherwise a URL on a mapped host is read from its folder. Null when blocked
        /// or not readable.
        /// </summary>
        private byte[] Load(string uri)
        {
            if (filters.Exists(filter => filter.IsMatch(uri)))
            {
                CoreWebView2WebResourceRequestedEventArgs requested = new CoreWebView2WebResourceRequestedEventArgs(uri);
                WebResourceRequested?.Invoke(this, requested);
                if (requested.Response != null) { return null; }
            }
            Uri address = new Uri(uri);
            if (address.Scheme != Uri.UriSchemeHttps || !folders.TryGetValue(address.Host, out string folder)) { return null; }
            string path = Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        /// <summary>
        /// Reads the page's messages from standard input on a background thread and raises each on
        /// the UI thread, until input ends or the control is gone.
        /// </summary>
        private void StartPage()
        {
            if (page != null) { return; }
            page = new Thread(delegate ()
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string message = line;
                    try
                    {
                        control.BeginInvoke(new Action(delegate
                        {
                            if (Settings.IsWebMessageEnabled) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message)); }
                        }));
                    }
                    catch (InvalidOperationException) { return; }
                }
            }) { IsBackground = true };
            page.Start();
        }
    }
}
