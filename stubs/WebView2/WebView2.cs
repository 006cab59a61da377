// Stand-in for the WebView2 browser control, compiled instead of the real package where Windows is
// absent (the real control cannot run under Mono). It renders no HTML and runs no script; it has no
// network. It shows, one line each, every navigation, every message posted to the page and every
// script it is asked to run (the same lines go to standard output), and has a one-line input box:
// JSON typed there and sent with Enter is raised as WebMessageReceived, as if the page had posted it.
// Only the members that the program calls are here.

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        readonly ListBox log = new() { Dock = DockStyle.Fill, IntegralHeight = false, BackColor = Color.FromArgb(7, 9, 16), ForeColor = Color.Gainsboro };
        readonly TextBox input = new() { Dock = DockStyle.Bottom };
        readonly List<string> lines = new();

        public WebView2()
        {
            Controls.Add(log);
            Controls.Add(input);
            input.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter || input.Text.Trim().Length == 0) return;
                e.SuppressKeyPress = true;
                PostFromPage(input.Text.Trim());
                input.Clear();
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public double ZoomFactor { get; set; } = 1.0;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // Like the real control, the core is ready only after the caller's current work returns.
            await Task.Yield();
            CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment(), Show, SynchronizationContext.Current);
        }

        /// <summary>Raises WebMessageReceived as if the page had posted this JSON.</summary>
        public void PostFromPage(string json) => CoreWebView2.RaiseWebMessage(json);

        /// <summary>Every line the control has shown, oldest first.</summary>
        public IReadOnlyList<string> Lines { get { lock (lines) return lines.ToArray(); } }

        void Show(string line)
        {
            lock (lines) lines.Add(line);
            Console.WriteLine(line);
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() => { if (!log.IsDisposed) log.TopIndex = log.Items.Add(line); }));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null)
            => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
            => new();
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        readonly Action<string> show;
        readonly SynchronizationContext? uiContext;

        internal CoreWebView2(CoreWebView2Environment environment, Action<string> show, SynchronizationContext? uiContext)
        {
            Environment = environment;
            this.show = show;
            this.uiContext = uiContext;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        /// <summary>Never raised: nothing here loads page resources.</summary>
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested { add { } remove { } }

        /// <summary>Succeeds only for a file: URI of an existing file; there is no network.</summary>
        public void Navigate(string uri)
        {
            show("navigate: " + uri);
            var ok = Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.IsFile && File.Exists(parsed.LocalPath);
            Complete(ok);
        }

        public void NavigateToString(string htmlContent)
        {
            show("navigate: inline page (" + htmlContent.Length + " characters)");
            Complete(true);
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => show("post: " + webMessageAsJson);

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            show("script: " + javaScript.Replace("\r", " ").Replace("\n", " "));
            return Task.FromResult("null");
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }

        internal void RaiseWebMessage(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));

        void Complete(bool isSuccess)
        {
            // Raised after the call returns, on the thread that created the control (the base
            // context, where there is none, posts to the thread pool).
            (uiContext ?? new SynchronizationContext()).Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess)), null);
        }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; } = "";
    }

    public sealed class CoreWebView2WebResourceResponse { }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
        public CoreWebView2Deferral GetDeferral() => new();
    }

    public sealed class CoreWebView2Deferral
    {
        public void Complete() { }
    }
}
