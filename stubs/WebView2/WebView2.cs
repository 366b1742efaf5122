// STAND-IN (stubs/WebView2): not Microsoft's WebView2. A plain renderer stand-in with only the
// members the desktop calls: a blank WinForms control whose CoreWebView2 runs no script and draws
// no page. Navigate raises NavigationStarting (Cancel honoured), sets Source and resolves the
// document through the WebResourceRequested handlers whose filters match; ExecuteScriptAsync
// answers "null"; CapturePreviewAsync writes a PNG of the control.
//
// Its page side can be played from outside: when HOMESECURITY_WEBVIEW2_PAGE_PORT names a port on
// 127.0.0.1, each CoreWebView2 connects there. Each JSON line received arrives as a web message from
// the current document (as the page's chrome.webview.postMessage would send it); a line
// "open <url>" is a user-initiated window.open. Each PostWebMessageAsJson goes out as a line, and
// each resolved document as {"document":<url>,"status":<code>}.
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { Microphone, Camera, Geolocation }
    public enum CoreWebView2PermissionState { Allow, Deny }
    public enum CoreWebView2WebResourceContext { All, Document }
    public enum CoreWebView2CapturePreviewImageFormat { Png }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }
    public enum CoreWebView2ProcessFailedReason { Unexpected }

    public sealed class CoreWebView2EnvironmentOptions
    {
        /// <summary>The stand-in starts no browser, so the arguments go nowhere.</summary>
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) { }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }
        /// <summary>
        /// Ignores browserExecutableFolder and options; WebView2 uses them to start the browser.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            if (userDataFolder is not null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) => new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
    {
        public Stream Content { get; } = content;
        public int StatusCode { get; } = statusCode;
        public string ReasonPhrase { get; } = reasonPhrase;
        public string Headers { get; } = headers;
    }

    public sealed class CoreWebView2WebResourceRequest(string uri) { public string Uri { get; } = uri; }

    public sealed class CoreWebView2WebResourceRequestedEventArgs(string uri) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new(uri);
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind) : EventArgs
    {
        public string Uri { get; } = uri;
        public CoreWebView2PermissionKind PermissionKind { get; } = kind;
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri, bool userInitiated) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool IsUserInitiated { get; } = userInitiated;
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        private readonly Control control;
        private readonly SynchronizationContext ui;
        private readonly List<Regex> filters = [];
        private readonly StreamWriter? page;
        private int scripts;

        internal CoreWebView2(Control control, CoreWebView2Environment environment)
        {
            this.control = control;
            Environment = environment;
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            if (!int.TryParse(System.Environment.GetEnvironmentVariable("HOMESECURITY_WEBVIEW2_PAGE_PORT"), out var port)) return;
            try
            {
                var socket = new TcpClient();
                socket.Connect(System.Net.IPAddress.Loopback, port);
                page = new StreamWriter(socket.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var lines = new StreamReader(socket.GetStream(), Encoding.UTF8);
                new Thread(() => { while (ReadLine(lines) is { } line) ui.Post(_ => FromPage(line), null); }) { IsBackground = true }.Start();
            }
            catch (SocketException) { page = null; }
        }

        private static string? ReadLine(StreamReader reader) { try { return reader.ReadLine(); } catch (IOException) { return null; } }

        private void FromPage(string line)
        {
            if (line.StartsWith("open ", StringComparison.Ordinal)) NewWindowRequested?.Invoke(this, new(line.Substring(5), true));
            else if (line.Trim().Length > 0) WebMessageReceived?.Invoke(this, new(Source, line));
        }

        private void ToPage(string line) { try { lock (filters) page?.WriteLine(line); } catch (IOException) { } }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        /// <summary>Filters are URI patterns where '*' stands for any text.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

        /// <summary>
        /// Raises NavigationStarting and resolves the document synchronously within this call; in
        /// WebView2, Navigate returns at once and the events follow later.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            var request = new CoreWebView2WebResourceRequestedEventArgs(uri);
            // Handlers see only the navigated document, whatever the filter's context; WebView2
            // also raises this for subresources.
            if (filters.Any(filter => filter.IsMatch(uri))) WebResourceRequested?.Invoke(this, request);
            // There is no network behind the stand-in: a document no handler answers is not found.
            ToPage(System.Text.Json.JsonSerializer.Serialize(new { document = uri, status = request.Response?.StatusCode ?? 404 }));
        }

        public void PostWebMessageAsJson(string json) => ToPage(json);
        /// <summary>
        /// Always answers "null" without running the script; WebView2 runs it in the page and
        /// returns its JSON result.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) => Task.FromResult("script-" + Interlocked.Increment(ref scripts));
        /// <summary>
        /// Always answers "{}"; WebView2 sends the method to the DevTools protocol and returns its
        /// reply.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string method, string parameters) => Task.FromResult("{}");

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream stream)
        {
            using var image = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height));
            control.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(stream, ImageFormat.Png);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>The control: blank, it shows no page.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment ?? CoreWebView2Environment.CreateAsync().Result);
            return Task.CompletedTask;
        }
    }
}
