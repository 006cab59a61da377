/*
 * Hosts the HTML keybind UI in a WebView2 control and bridges it to native features. Startup
 * writes the embedded page, icon and sounds to LocalApplicationData, sets up a shared WebView2
 * environment and then navigates to the page. A JSON message switch dispatches page requests to
 * handlers, usually queued onto the UI thread with BeginInvoke. Two log followers, one for combat
 * logs and one for chat logs, pair a FileSystemWatcher with a byte offset, read only newly
 * completed lines, and push the results to both the page and a floating overlay form. Chat lines
 * are parsed, given a guessed language and translated through a shared cache. Wiki API calls run
 * in a hidden second WebView2, one at a time, with each overlay's layout saved to its own JSON
 * settings file.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace STOKeybindManager;

/// <summary>
/// Single main window. Watcher and translation callbacks reach the fields below only through
/// SafeBeginInvoke or under the matching lock object.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Native WinMM playback entry point. The only call site plays the startup WAV file; the return
    /// value is not checked.
    /// </summary>
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(
        string pszSound,
        IntPtr hmod,
        uint fdwSound);

    /// <summary>
    /// Tells PlaySound that the first argument is a file path rather than an alias or resource
    /// name.
    /// </summary>
    private const uint SND_FILENAME = 0x00020000;
    /// <summary>
    /// Makes PlaySound return at once, so StartAsync keeps running while the sound plays.
    /// </summary>
    private const uint SND_ASYNC = 0x00000001;
    /// <summary>
    /// Main browser that fills the form, shows the HTML UI and is the source of every web message
    /// handled in StartAsync.
    /// </summary>
    private readonly WebView2 webView = new WebView2
    {
        Dock = DockStyle.Fill
    };

    // Hidden, isolated WebView2 instance used only for stowiki.net Cloudflare
    // challenges and /w/api.php calls. Keeping it separate prevents a Wiki
    // navigation from replacing the main UI.
    private readonly WebView2 wikiWebView = new WebView2
    {
        Visible = false,
        Size = new System.Drawing.Size(1, 1),
        Location = new System.Drawing.Point(-10, -10)
    };
    /// <summary>
    /// Count of one, so only one FetchWikiApiThroughBrowserAsync call drives the hidden browser at
    /// a time. Two concurrent fetches would otherwise navigate over each other and poll each
    /// other's page text.
    /// </summary>
    private readonly SemaphoreSlim wikiBrowserLock = new(1, 1);
    /// <summary>
    /// Created once in StartAsync and shared by both browsers and by each overlay form. It stays
    /// null until StartAsync reaches the CreateAsync call, so an overlay opened before that is
    /// constructed with null.
    /// </summary>
    private CoreWebView2Environment? webViewEnvironment;

    // Startup splash — shown until WebView2 + HTML are ready, then hidden.
    // Replaces the white flash that otherwise occurs during app launch.
    private Panel? splashPanel;
    /// <summary>
    /// Kept only so HideSplash can drop the reference when the panel is disposed.
    /// </summary>
    private PictureBox? splashLogo;
    /// <summary>
    /// Builds the splash panel and puts it on top of the z-order. The constructor calls it before
    /// any browser exists, and HideSplash removes it once StartAsync has finished or failed.
    /// </summary>
    private void ShowSplash()
    {
        // Same dark colour as the form's BackColor, so the change from splash to page shows no
        // colour jump.
        splashPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.FromArgb(7, 9, 16)
        };

        // Fixed 360-pixel size matching the absolute row height given to the logo row below.
        splashLogo = new PictureBox
        {
            Size = new System.Drawing.Size(360, 360),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = System.Drawing.Color.Transparent,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0)
        };

        // Bundled image lives in the project root (STO_Splash_Logo.png)
        // and is embedded as a manifest resource. Decoded once and
        // painted via Zoom so the original detail is preserved.
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("STOKeybindManager.STO_Splash_Logo.png");
        // A missing resource only leaves the logo empty; the title and tagline still show.
        if (stream != null)
        {
            // The resource is copied into memory first, so the image is decoded from a seekable
            // stream independent of the assembly resource stream.
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;
            using var src = System.Drawing.Image.FromStream(ms);
            // Image.FromStream needs its stream kept alive for the image's lifetime. Copying into
            // a new Bitmap lets both using-declared streams and the source image be disposed at
            // the end of the method.
            splashLogo.Image = new System.Drawing.Bitmap(src);
        }

        // Height of 55 matches the absolute row reserved for the title.
        var title = new Label
        {
            AutoSize = false,
            Text = "STO Keybind Manager",
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            ForeColor = System.Drawing.Color.FromArgb(211, 178, 255),
            Font = new System.Drawing.Font("Segoe UI", 28f, System.Drawing.FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 55
        };

        // Height of 34 matches the absolute row reserved for the tagline.
        var sub = new Label
        {
            AutoSize = false,
            Text = "Initializing Star Trek Online tools...",
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            ForeColor = System.Drawing.Color.FromArgb(145, 130, 165),
            Font = new System.Drawing.Font("Segoe UI", 10f),
            Dock = DockStyle.Top,
            Height = 34
        };

        // TableLayoutPanel centres logo, title and tagline horizontally &
        // vertically together — keeps the logo locked to the title while
        // the window is resized.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.Transparent,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(0, 35, 0, 35)
        };
        // One full-width column, so each control spans the panel's width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Rows 0 and 4 split any spare height equally, which keeps the fixed rows 1 to 3 centred
        // vertically. With 730 pixels inside the padding, the fixed rows take 449 and each spacer
        // gets 140.5.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 360f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        // The logo goes into row 1, the first fixed row; rows 0 and 4 stay empty as spacers.
        layout.Controls.Add(splashLogo, 0, 1);
        layout.Controls.Add(title,      0, 2);
        layout.Controls.Add(sub,        0, 3);

        splashPanel.Controls.Add(layout);
        // The panel is added after both browsers, which the constructor added earlier.
        Controls.Add(splashPanel);
        // Moves the splash to the top of the z-order so it covers the main browser until
        // HideSplash runs.
        splashPanel.BringToFront();
        // Empty handler; the TableLayoutPanel's Dock and row styles already re-centre the content
        // on resize.
        splashPanel.Resize += (_, _) => { /* layout handles internal sizing */ };
    }

    /// <summary>
    /// Safe to call more than once: after the first call splashPanel is null and later calls return
    /// at once. Both the success and the error paths of StartAsync call it.
    /// </summary>
    private void HideSplash()
    {
        if (splashPanel == null) return;
        splashPanel.Visible = false;
        // Disposing the panel also removes it from the form's Controls and disposes its child
        // controls.
        splashPanel.Dispose();
        splashPanel = null;
        splashLogo = null;
    }

    /// <summary>
    /// Single wizard instance. OpenWizard reuses it while it is open, and its FormClosed handler
    /// clears it.
    /// </summary>
    private WizardForm? wizardForm;
    /// <summary>
    /// Null until ShowBattlelogOverlay creates it, and set back to null in the overlay's FormClosed
    /// handler.
    /// </summary>
    private BattlelogOverlayForm? battlelogOverlay;
    /// <summary>
    /// A non-null watcher is what the UI state reports as monitoring being active.
    /// </summary>
    private FileSystemWatcher? battlelogWatcher;
    /// <summary>
    /// Persisted folder that holds the combatlog_*.log files.
    /// </summary>
    private string battlelogDirectory = "";
    /// <summary>
    /// Full path of the log file being followed; empty until a matching file has been activated.
    /// </summary>
    private string activeBattlelogFile = "";
    /// <summary>
    /// Byte offset just past the last complete line already read from activeBattlelogFile. It goes
    /// back to 0 when a file is activated or turns out to be shorter than the offset.
    /// </summary>
    private long activeBattlelogPosition;
    /// <summary>
    /// A negative left or top means no saved position, and ShowBattlelogOverlay then uses its
    /// default placement near the right edge.
    /// </summary>
    private int overlayLeft = -1;
    private int overlayTop = -1;
    /// <summary>
    /// Default size and opacity, repeated in ResetBattlelogLayout. Loaded values are floored at 300
    /// by 220 and opacity is clamped to 0.25 to 1.
    /// </summary>
    private int overlayWidth = 430;
    private int overlayHeight = 360;
    /// <summary>
    /// ShowBattlelogOverlay passes this to the overlay's OverlayOpacity property when it builds the
    /// form.
    /// </summary>
    private double overlayOpacity = .92;
    private bool overlayClickThrough;
    /// <summary>
    /// Serializes ReadBattlelogIncremental, so two reads cannot use the same starting offset and
    /// add their lengths twice.
    /// </summary>
    private readonly object battlelogLock = new();
    /// <summary>
    /// Settings file written by SaveBattlelogSettings and read once at startup by
    /// LoadBattlelogSettings.
    /// </summary>
    private readonly string battlelogConfigPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "STOKeybindManager", "battlelog.json");

    // ---------- STO Chat Translator v1 ----------
    private FileSystemWatcher? chatWatcher;
    /// <summary>
    /// Chat overlay counterpart of battlelogOverlay, with the same null-until-shown and
    /// cleared-on-close lifecycle.
    /// </summary>
    private ChatTranslatorOverlayForm? chatTranslatorOverlay;
    private string chatDirectory = "";
    private string activeChatFile = "";
    private long activeChatPosition;
    /// <summary>
    /// Target language code for translations. TranslateChatTextAsync skips any message whose
    /// detected language equals it.
    /// </summary>
    private string chatTargetLanguage = "de";
    /// <summary>
    /// Any value other than "libretranslate" sends translations down the MyMemory path.
    /// </summary>
    private string chatProvider = "mymemory";
    /// <summary>
    /// Used only when the provider is "libretranslate". ApplyChatTranslatorMessage keeps the
    /// current value when the page sends a blank endpoint.
    /// </summary>
    private string libreTranslateEndpoint = "https://libretranslate.com/translate";
    private string libreTranslateApiKey = "";
    /// <summary>
    /// When set, the overlay is told to show the untranslated text as well.
    /// </summary>
    private bool chatShowOriginal;
    private int chatOverlayLeft = -1;
    private int chatOverlayTop = -1;
    private int chatOverlayWidth = 480;
    private int chatOverlayHeight = 500;
    private double chatOverlayOpacity = .94;
    /// <summary>
    /// Chat overlay layout defaults, restored by ResetChatTranslatorLayout. Loaded sizes are
    /// floored at 320 by 300.
    /// </summary>
    private bool chatOverlayClickThrough;
    private readonly object chatLock = new();
    /// <summary>
    /// Ordinal cache keyed by provider, source, target and text joined with '|'. It is cleared on
    /// every chat file switch and capped at about 2000 entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> translationCache = new(StringComparer.Ordinal);
    private readonly string chatConfigPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "STOKeybindManager", "chattranslator.json");
    /// <summary>
    /// One shared client for every translation request. Reusing it avoids opening a new connection
    /// pool per message, and its 12-second timeout limits how long one stuck request can hold up a
    /// batch.
    /// </summary>
    private static readonly HttpClient translationHttp = CreateTranslationHttpClient();

    /// <summary>
    /// Builds the shared translation client. A request running past 12 seconds fails with a timeout
    /// exception, which the callers turn into the original text.
    /// </summary>
    private static HttpClient CreateTranslationHttpClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        // Every translation request carries this fixed product token as its User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("STO-Keybind-Manager/1.0");
        return client;
    }


    /// <summary>
    /// Adds the main browser, then the hidden Wiki browser, then the splash on top. Initialization
    /// waits for the Shown event, so the window and splash are visible before any await starts.
    /// </summary>
    public MainForm()
    {
        Text = "STO Keybind Manager V11";
        Width = 1500;
        Height = 950;
        MinimumSize = new System.Drawing.Size(1050, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.FromArgb(7, 9, 16);

        // WebView2 paints before the HTML page's CSS loads — explicit dark
        // background prevents the white flash on startup.
        Controls.Add(webView);

        // Hidden isolated WebView2 used only for Cloudflare-protected STO Wiki
        // API requests. It stays outside the layout and is never shown.
        Controls.Add(wikiWebView);

        // Splash sits above the WebView2 and disappears once STO_Keybind_Manager.html
        // has finished loading, so the user never sees the WebView2's default white
        // flash at startup.
        ShowSplash();

        // Async lambda on an event handler. StartAsync catches its own exceptions, so none escape
        // to the message loop.
        Shown += async (_, _) => await StartAsync();
        // Teardown on close: both watchers are disposed so no more file events are queued, the
        // chat overlay is closed, and the Wiki semaphore is released for collection.
        FormClosed += (_, _) =>
        {
            // notify: true still posts a final stopped state to the page if the browser exists.
            StopBattlelogMonitoring(notify: true);
            StopChatMonitoring(notify: false);
            chatTranslatorOverlay?.Close();
            try { wikiBrowserLock.Dispose(); } catch { }
        };
    }
    /// <summary>
    /// Order matters here. Settings load first so overlays opened from the page start with saved
    /// layout. Resources are extracted before navigation because the page is loaded from disk. Both
    /// browsers must be initialized before the filters and message handler are attached. Any
    /// exception hides the splash and shows an error box, leaving the form without a page.
    /// </summary>
    private async Task StartAsync()
    {
        // Bad or missing settings files are ignored inside these loaders, so startup continues
        // with defaults.
        LoadBattlelogSettings();
        LoadChatTranslatorSettings();

        // Splash visibility target: ~1s total. Browser bootstrap normally fits within that window.
        var splashStart = DateTime.UtcNow;
        // Minimum splash time. The delay before HideSplash makes up only whatever part of these
        // 1100 ms the setup has not already used.
        var minSplash = TimeSpan.FromMilliseconds(1100);
        try
        {
            var dataRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "STOKeybindManager");
            var appRoot = System.IO.Path.Combine(dataRoot, "App");
            // Creates the whole folder chain if missing; existing folders are left as they are.
            System.IO.Directory.CreateDirectory(appRoot);

            // The page is served from this extracted copy, not from the resource stream.
            var htmlPath = System.IO.Path.Combine(appRoot, "STO_Keybind_Manager.html");
            var resource = "STOKeybindManager.STO_Keybind_Manager.html";

            // Without the HTML resource there is nothing to show, so this throws into the catch
            // block and its error box.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException("Embedded HTML resource not found.");
            stream.Position = 0;
            // FileMode.Create truncates, so the page file is rewritten on every start. The icon
            // and sounds below are rewritten only when their size differs.
            using (var file = new System.IO.FileStream(htmlPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read, 64 * 1024, System.IO.FileOptions.Asynchronous | System.IO.FileOptions.SequentialScan))
                await stream.CopyToAsync(file);

            var iconPath = System.IO.Path.Combine(appRoot, "STO_Keybind_Manager.ico");
            using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("STOKeybindManager.STO_Keybind_Manager.ico"))
            {
                // The icon is written only when the file is missing or its length differs from the
                // resource; a file of equal length is kept as it is.
                if (iconStream != null && (!System.IO.File.Exists(iconPath) || new System.IO.FileInfo(iconPath).Length != iconStream.Length))
                {
                    iconStream.Position = 0;
                    using var file = new System.IO.FileStream(iconPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read, 16 * 1024, System.IO.FileOptions.Asynchronous | System.IO.FileOptions.SequentialScan);
                    await iconStream.CopyToAsync(file);
                }
            }

            var soundsDir = System.IO.Path.Combine(appRoot, "sounds");
            System.IO.Directory.CreateDirectory(soundsDir);

            // Each name is appended to "STOKeybindManager.sounds." to form the resource name. A
            // name with no matching resource is skipped without error.
            var soundFiles = new[]
            {
                "startup.mp3",
                "startup.wav",
                "button.mp3",
                "navigation.mp3",
                "exit.mp3",
                "hail.mp3",
                "alfred.wav",
                "red_alert.wav",
                "Doorbell.wav.MP3",
                "doorchime.wav.MP3",
                "federation_click.wav",
                "borg_click.wav"
            };

            // Same rule as the icon: a sound is written only when the file is missing or its size
            // differs from the resource.
            foreach (var soundFile in soundFiles)
            {
                // Resource names use dots in place of folder separators, so sounds/x.wav is looked
                // up as "STOKeybindManager.sounds.x.wav".
                var resourceName =
                    "STOKeybindManager.sounds." + soundFile;

                var targetPath =
                    System.IO.Path.Combine(soundsDir, soundFile);

                using var soundStream =
                    Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(resourceName);

                if (soundStream != null &&
                    (!System.IO.File.Exists(targetPath) ||
                     new System.IO.FileInfo(targetPath).Length !=
                     soundStream.Length))
                {
                    soundStream.Position = 0;

                    using var file =
                        new System.IO.FileStream(
                            targetPath,
                            System.IO.FileMode.Create,
                            System.IO.FileAccess.Write,
                            System.IO.FileShare.Read);

                    await soundStream.CopyToAsync(file);
                }
            }

            // Play Startup Audio
            var startupSound =
                System.IO.Path.Combine(soundsDir, "startup.wav");

            // Only the WAV startup file is played natively. If it was not extracted, startup
            // continues silently.
            if (System.IO.File.Exists(startupSound))
            {
                PlaySound(
                    startupSound,
                    IntPtr.Zero,
                    SND_FILENAME | SND_ASYNC);
            }

            // The window icon comes from the extracted file, so the title bar and taskbar show the
            // same icon as the files on disk.
            if (System.IO.File.Exists(iconPath))
            {
                using var iconFileStream = new System.IO.FileStream(iconPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                Icon = new Icon(iconFileStream);
            }

            // Use an explicit user-data folder under LocalApplicationData.
            var userDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "STOKeybindManager", "WebView2");
            // Fixed profile folder under LocalApplicationData. Page storage and cookies persist
            // there across restarts.
            System.IO.Directory.CreateDirectory(userDataFolder);

            // Explicit environment ensures the shared WebView2 user data folder is stable across app restarts.
            // This preserves localStorage, sessionStorage, IndexedDB and cookies for file:// HTML apps.
            webViewEnvironment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: null);
            // Both browsers use the same environment and therefore the same user data folder.
            // Cookies earned by the hidden Wiki browser stay in that shared profile.
            await webView.EnsureCoreWebView2Async(webViewEnvironment);
            await wikiWebView.EnsureCoreWebView2Async(webViewEnvironment);
            // The hidden browser is never shown, so its context menu and dev tools are switched
            // off.
            wikiWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            wikiWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;

            // Only requests matching these two wildcard patterns raise WebResourceRequested; every
            // other page request goes to the network as usual.
            webView.CoreWebView2.AddWebResourceRequestedFilter("https://stowiki.net/w/api.php*", CoreWebView2WebResourceContext.All);
            webView.CoreWebView2.AddWebResourceRequestedFilter("https://raw.githubusercontent.com/STOCD/SETS-Data/*", CoreWebView2WebResourceContext.All);
            // HTTP-Proxy: stellt die Wiki-API und die SETS-Daten ueber eine
            // echte WebView2-Ressourcenantwort bereit und vermeidet
            // CORS-Probleme bei file://-Ressourcen.
            webView.CoreWebView2.WebResourceRequested += async (_, args) =>
            {
                // The deferral keeps the request waiting until the response is set after the awaits.
                var deferral = args.GetDeferral();
                // Any failure below, such as DNS, timeout or an unreachable host, is turned into a
                // 502 JSON response instead of leaving the request hanging.
                try
                {
                    // A fresh client per proxied request, disposed when the handler ends. The
                    // page's method and body are not forwarded, so every proxied call is sent as a
                    // GET of the request URI.
                    using var client = new HttpClient();
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("STO-Keybind-Manager/12.18 (local Wiki database)");
                    // The upstream status code is passed through unchanged, so an upstream 404
                    // reaches the page as a 404 with its original body.
                    using var response = await client.GetAsync(args.Request.Uri, HttpCompletionOption.ResponseHeadersRead);
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    var stream = new MemoryStream(bytes);
                    // Upstream responses without a Content-Type header are labelled as UTF-8 JSON.
                    var contentType = response.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
                    var headers = new StringBuilder();
                    headers.AppendLine("Content-Type: " + contentType);
                    headers.AppendLine("Access-Control-Allow-Origin: *");
                    headers.AppendLine("Access-Control-Allow-Methods: GET, OPTIONS");
                    headers.AppendLine("Access-Control-Allow-Headers: Content-Type");
                    args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(
                        stream,
                        (int)response.StatusCode,
                        response.ReasonPhrase ?? "OK",
                        headers.ToString());
                }
                catch (Exception ex)
                {
                    // Hand-built JSON that escapes only backslashes and double quotes in the
                    // exception message. It takes the shape {"error":{"code","info"}} with the
                    // code "native_proxy_error".
                    var json = "{\"error\":{\"code\":\"native_proxy_error\",\"info\":\"" + ex.Message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}}";
                    var bytes = Encoding.UTF8.GetBytes(json);
                    args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(bytes), 502, "Bad Gateway", "Content-Type: application/json; charset=utf-8\r\nAccess-Control-Allow-Origin: *");
                }
                finally { deferral.Complete(); }
            };


            // Messages from the HTML UI: exit, wizard, Wiki searches through the
            // hidden Wiki browser, and the battlelog / chat translator controls.
            webView.CoreWebView2.WebMessageReceived += (_, args) =>
            {
                // Any exception, such as an unparsable message, a non-object payload or a wrongly
                // typed "value", is swallowed and that one message is dropped.
                try
                {
                    // If the page posts a bare string, the root is a JSON string, and
                    // TryGetProperty then throws; the catch below absorbs it.
                    using var doc = JsonDocument.Parse(args.WebMessageAsJson);
                    if (doc.RootElement.TryGetProperty("type", out var t))
                    {
                        var type = t.GetString();
                        // Messages with an unknown or missing "type" fall through every branch and
                        // are ignored.
                        if (type == "exit")
                        {
                            // Close is queued and runs after a 50 ms delay, so this event handler
                            // returns before the form and its browsers are torn down.
                            BeginInvoke(new Action(async () =>
                            {
                                await Task.Delay(50);
                                Close();
                            }));
                        }
                        else if (type == "openWizard")
                        {
                            BeginInvoke(new Action(OpenWizard));
                        }
                        else if (type == "buildWikiSearch")
                        {
                            // A missing requestId or url becomes an empty string, which
                            // HandleBuildWikiSearchAsync answers with an "Invalid Wiki request."
                            // result.
                            var requestId = doc.RootElement.TryGetProperty("requestId", out var rid) ? rid.GetString() ?? "" : "";
                            var url = doc.RootElement.TryGetProperty("url", out var uu) ? uu.GetString() ?? "" : "";
                            // Not awaited. The fetch runs on the UI synchronization context while
                            // this handler returns, and its result comes back later as a
                            // buildWikiSearchResult message.
                            _ = HandleBuildWikiSearchAsync(requestId, url);
                        }
                        else if (type == "battlelogChooseFolder")
                        {
                            BeginInvoke(new Action(ChooseBattlelogFolder));
                        }
                        else if (type == "battlelogStart")
                        {
                            BeginInvoke(new Action(StartBattlelogMonitoring));
                        }
                        else if (type == "battlelogLogCenterSnapshot")
                        {
                            BeginInvoke(new Action(SendBattlelogLogCenterSnapshot));
                        }
                        else if (type == "battlelogStop")
                        {
                            BeginInvoke(new Action(() => StopBattlelogMonitoring(notify: true)));
                        }
                        else if (type == "battlelogOverlay")
                        {
                            BeginInvoke(new Action(ShowBattlelogOverlay));
                        }
                        else if (type == "battlelogHide")
                        {
                            BeginInvoke(new Action(HideBattlelogOverlay));
                        }
                        else if (type == "battlelogPause")
                        {
                            BeginInvoke(new Action(ToggleBattlelogPause));
                        }
                        else if (type == "battlelogClickThrough")
                        {
                            // A missing "value" means false. A non-boolean value makes GetBoolean
                            // throw, which drops the message.
                            var value = doc.RootElement.TryGetProperty("value", out var v) && v.GetBoolean();
                            BeginInvoke(new Action(() => SetBattlelogClickThrough(value)));
                        }
                        else if (type == "battlelogOpacity")
                        {
                            // A missing "value" falls back to the field's default of 0.92;
                            // SetBattlelogOpacity clamps whatever arrives to 0.25 to 1.
                            var value = doc.RootElement.TryGetProperty("value", out var v) ? v.GetDouble() : .92;
                            BeginInvoke(new Action(() => SetBattlelogOpacity(value)));
                        }
                        else if (type == "battlelogResetLayout")
                        {
                            BeginInvoke(new Action(ResetBattlelogLayout));
                        }
                        else if (type == "chatChooseFolder")
                        {
                            BeginInvoke(new Action(ChooseChatFolder));
                        }
                        else if (type == "chatChooseFile")
                        {
                            BeginInvoke(new Action(ChooseChatFile));
                        }
                        else if (type == "chatStart")
                        {
                            // Settings from the message are applied at once, before monitoring is
                            // queued, so the first translated batch already uses the new target
                            // and provider.
                            ApplyChatTranslatorMessage(doc.RootElement);
                            BeginInvoke(new Action(StartChatMonitoring));
                        }
                        else if (type == "chatStateRequest")
                        {
                            BeginInvoke(new Action(() => SendChatTranslatorUiState()));
                        }
                        else if (type == "chatStop")
                        {
                            BeginInvoke(new Action(() => StopChatMonitoring(notify: true)));
                        }
                        else if (type == "chatOverlay")
                        {
                            BeginInvoke(new Action(ShowChatTranslatorOverlay));
                        }
                        else if (type == "chatHide")
                        {
                            BeginInvoke(new Action(HideChatTranslatorOverlay));
                        }
                        else if (type == "chatPause")
                        {
                            BeginInvoke(new Action(ToggleChatTranslatorPause));
                        }
                        else if (type == "chatClickThrough")
                        {
                            var value = doc.RootElement.TryGetProperty("value", out var v) && v.GetBoolean();
                            BeginInvoke(new Action(() => SetChatTranslatorClickThrough(value)));
                        }
                        else if (type == "chatOpacity")
                        {
                            var value = doc.RootElement.TryGetProperty("value", out var v) ? v.GetDouble() : .94;
                            BeginInvoke(new Action(() => SetChatTranslatorOpacity(value)));
                        }
                        else if (type == "chatShowOriginal")
                        {
                            // Applied inline rather than queued, because it only updates a field,
                            // saves it, and notifies the overlay and the page.
                            chatShowOriginal = doc.RootElement.TryGetProperty("value", out var v) && v.GetBoolean();
                            SaveChatTranslatorSettings();
                            chatTranslatorOverlay?.SetShowOriginal(chatShowOriginal);
                            SendChatTranslatorUiState();
                        }
                        else if (type == "chatResetLayout")
                        {
                            BeginInvoke(new Action(ResetChatTranslatorLayout));
                        }
                        else if (type == "dragChatTranslator")
                        {
                            // "dragChatTranslator" starts a native window drag of the chat
                            // overlay; it does nothing while that overlay is closed.
                            BeginInvoke(new Action(() => chatTranslatorOverlay?.BeginNativeDrag()));
                        }
                        else if (type == "drag")
                        {
                            // A plain "drag" message moves the battlelog overlay.
                            BeginInvoke(new Action(() => battlelogOverlay?.BeginNativeDrag()));
                        }
                    }
                }
                catch { }
            };

            // Main-browser settings: context menu and zoom on, dev tools and the URL status bar
            // off.
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);

            // Ensure the splash is readable for at least ~1s before swapping to
            // the WebView2. The HTML navigation kicks off immediately above, so
            // the delay overlaps with that load time rather than adding latency.
            var elapsed = DateTime.UtcNow - splashStart;
            // Example: if setup took 400 ms, remaining is 700 ms and the splash stays that long.
            // If it took 2 s, remaining is negative and the splash hides at once.
            var remaining = minSplash - elapsed;
            if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
            HideSplash();
        }
        catch (Exception ex)
        {
            // The splash is removed before the error box, so the message is not hidden behind it;
            // the form stays empty afterwards.
            HideSplash();
            MessageBox.Show(
                "Die STO-Oberfläche konnte nicht geladen werden.\r\n\r\n" + ex.Message,
                "STO Keybind Manager",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Every call sends exactly one buildWikiSearchResult message carrying the same requestId, so
    /// the page can match replies to requests.
    /// </summary>
    private async Task HandleBuildWikiSearchAsync(string requestId, string url)
    {
        // Accepts only URLs that start with the Wiki API path, compared case-insensitively.
        // Anything else never reaches the hidden browser.
        if (string.IsNullOrWhiteSpace(requestId) || !url.StartsWith("https://stowiki.net/w/api.php", StringComparison.OrdinalIgnoreCase))
        {
            SendBuildWikiSearchResult(requestId, false, null, "Invalid Wiki request.");
            return;
        }
        try
        {
            // Parsing here checks that the returned text is valid JSON; a parse exception is
            // reported as an error result.
            var json = await FetchWikiApiThroughBrowserAsync(url);
            using var doc = JsonDocument.Parse(json);
            // Clone gives an element that no longer depends on the document, which is disposed
            // when this block ends.
            SendBuildWikiSearchResult(requestId, true, doc.RootElement.Clone(), null);
        }
        catch (Exception ex)
        {
            SendBuildWikiSearchResult(requestId, false, null, ex.Message);
        }
    }

    /// <summary>
    /// Makes at most two attempts. Each attempt navigates, waits up to 15 s for navigation, then
    /// polls the page text up to 30 times at 500 ms intervals. A real non-JSON page ends the fetch
    /// at once with an error, while a challenge page or an empty page leads to a second attempt
    /// after the Wiki root has been loaded. The worst case before the final throw is therefore well
    /// over a minute.
    /// </summary>
    private async Task<string> FetchWikiApiThroughBrowserAsync(string url)
    {
        await wikiBrowserLock.WaitAsync();
        try
        {
            // Dedicated hidden WebView2. No visible UI navigation and no HTTP proxy/CORS path.
            if (wikiWebView.CoreWebView2 == null)
                throw new InvalidOperationException("Wiki browser is not initialized.");

            // Two passes: attempt 0 may finish with a visit to the site root, and attempt 1 only
            // navigates and polls again.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the WebView2 NavigationCompleted callback when TrySetResult fires.
                var navTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = (_, e) => navTcs.TrySetResult(e.IsSuccess);
                wikiWebView.CoreWebView2.NavigationCompleted += handler;
                try
                {
                    wikiWebView.CoreWebView2.Navigate(url);
                    // Whether navigation succeeded, failed or timed out after 15 s, the code goes
                    // on to polling; the navigation result itself is never read.
                    await Task.WhenAny(navTcs.Task, Task.Delay(TimeSpan.FromSeconds(15)));
                }
                finally
                {
                    // Detached in finally so later navigations never complete a stale
                    // TaskCompletionSource.
                    wikiWebView.CoreWebView2.NavigationCompleted -= handler;
                }

                // These keep the last sample after the polling loop ends, for the classification
                // below.
                string lastText = "";
                string lastTitle = "";
                // Cloudflare may first show "Just a moment..." and then navigate to the JSON API.
                // Poll inside the hidden Wiki WebView until JSON or a genuine non-Cloudflare page is present.
                for (var i = 0; i < 30; i++)
                {
                    // ExecuteScriptAsync returns the script's result encoded as JSON. Since the
                    // script itself returns a JSON string, it arrives as a JSON string literal and
                    // is decoded twice: Deserialize<string> first, then JsonDocument.Parse.
                    var scriptResult = await wikiWebView.CoreWebView2.ExecuteScriptAsync(@"(() => JSON.stringify({
    title: document.title || '',
    text: document.body ? document.body.innerText : '',
    href: location.href || ''
}))()");
                    // A null script result decodes to null and then to "", so that poll is skipped
                    // and the loop only waits.
                    var payload = JsonSerializer.Deserialize<string>(scriptResult) ?? "";
                    if (!string.IsNullOrWhiteSpace(payload))
                    {
                        using var state = JsonDocument.Parse(payload);
                        var st = state.RootElement;
                        lastTitle = st.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                        lastText = st.TryGetProperty("text", out var tx) ? tx.GetString() ?? "" : "";
                        var href = st.TryGetProperty("href", out var h) ? h.GetString() ?? "" : "";
                        var trimmedText = lastText.TrimStart();
                        // A raw JSON response displays its own text as innerText, so text starting
                        // with a brace or bracket counts as success. The untrimmed text is
                        // returned.
                        if (trimmedText.StartsWith("{") || trimmedText.StartsWith("["))
                            return lastText;
                        // Second way to succeed: the browser is still on the API URL, no challenge
                        // phrase is present, and the text contains a query or batchcomplete object
                        // even though it does not start with one.
                        if (href.StartsWith("https://stowiki.net/w/api.php", StringComparison.OrdinalIgnoreCase)
                            && !lastTitle.Contains("Just a moment", StringComparison.OrdinalIgnoreCase)
                            && !lastText.Contains("Enable JavaScript and cookies to continue", StringComparison.OrdinalIgnoreCase)
                            && !lastText.Contains("Performing security verification", StringComparison.OrdinalIgnoreCase)
                            && trimmedText.Length > 0
                            && (trimmedText.Contains("{\"query\"") || trimmedText.Contains("{\"batchcomplete\"")))
                            return lastText;
                    }
                    await Task.Delay(500);
                }

                // After 30 polls, a non-blank page without any challenge phrase is a real non-JSON
                // answer, so this fails at once without using the second attempt. Challenge text
                // or an empty body falls through to the retry.
                if (!(lastTitle.Contains("Just a moment", StringComparison.OrdinalIgnoreCase)
                      || lastText.Contains("Just a moment", StringComparison.OrdinalIgnoreCase)
                      || lastText.Contains("Performing security verification", StringComparison.OrdinalIgnoreCase)
                      || lastText.Contains("Enable JavaScript and cookies to continue", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(lastText))
                {
                    var compact = lastText.Replace("\r", " ").Replace("\n", " ").Trim();
                    // The error text is trimmed to 350 characters after line breaks become spaces,
                    // so a whole HTML page does not end up in the message sent to the page.
                    if (compact.Length > 350) compact = compact.Substring(0, 350);
                    throw new InvalidOperationException("STO Wiki returned a non-JSON response: " + compact);
                }

                // Only the first attempt visits the site root; after the second failed attempt the
                // loop ends and the final exception is thrown.
                if (attempt == 0)
                {
                    // Load the Wiki root in the same browser profile so its Cloudflare clearance cookies are shared
                    // with the subsequent API URL. Some challenge pages need the site root visited first.
                    var homeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    EventHandler<CoreWebView2NavigationCompletedEventArgs> homeHandler = (_, e) => homeTcs.TrySetResult(e.IsSuccess);
                    wikiWebView.CoreWebView2.NavigationCompleted += homeHandler;
                    try
                    {
                        wikiWebView.CoreWebView2.Navigate("https://stowiki.net/");
                        await Task.WhenAny(homeTcs.Task, Task.Delay(TimeSpan.FromSeconds(15)));
                    }
                    finally
                    {
                        wikiWebView.CoreWebView2.NavigationCompleted -= homeHandler;
                    }
                    // A fixed 3-second pause after the root page, before the API URL is loaded
                    // again.
                    await Task.Delay(3000);
                }
            }

            // Reached only when both attempts ended on a challenge page or an empty body.
            throw new InvalidOperationException("STO Wiki did not return JSON. The Wiki/Cloudflare browser challenge may still be active.");
        }
        finally
        {
            // Released in finally, so an exception or a failed fetch never blocks later Wiki
            // requests.
            wikiBrowserLock.Release();
        }
    }

    /// <summary>
    /// Posts the reply to the page. Data is null on failure and error is null on success. Any
    /// failure to post, including a missing browser, is ignored.
    /// </summary>
    private void SendBuildWikiSearchResult(string requestId, bool ok, JsonElement? data, string? error)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            // The nullable JsonElement is written inline as raw JSON, so the page receives the
            // API's own structure under "data".
            var payload = new { type = "buildWikiSearchResult", requestId, ok, data, error };
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
        }
        catch { }
    }

    /// <summary>
    /// Cancelling leaves all state untouched. On OK the active file and offset are cleared, so
    /// monitoring rescans the new folder from its newest log, and the overlay is shown.
    /// </summary>
    private void ChooseBattlelogFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Battlelog-Verzeichnis von Star Trek Online auswählen",
            UseDescriptionForTitle = true,
            SelectedPath = System.IO.Directory.Exists(battlelogDirectory) ? battlelogDirectory : ""
        };

        // Cancel returns here. This is also what ends the chain when StartBattlelogMonitoring
        // opens this dialog because no folder is set yet.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        battlelogDirectory = dlg.SelectedPath;
        // Clearing the active file makes ActivateBattlelogFile treat whichever log it finds next
        // as a new file and read it from offset 0.
        activeBattlelogFile = "";
        activeBattlelogPosition = 0;
        SaveBattlelogSettings();
        StartBattlelogMonitoring();
        ShowBattlelogOverlay();
    }

    /// <summary>
    /// Each key is optional. Keys are applied in order, so a wrongly typed value throws, leaves the
    /// keys before it applied and the rest at their defaults, and the catch hides the error.
    /// </summary>
    private void LoadBattlelogSettings()
    {
        try
        {
            if (!System.IO.File.Exists(battlelogConfigPath)) return;
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(battlelogConfigPath));
            var root = doc.RootElement;
            if (root.TryGetProperty("directory", out var d)) battlelogDirectory = d.GetString() ?? "";
            if (root.TryGetProperty("left", out var l)) overlayLeft = l.GetInt32();
            if (root.TryGetProperty("top", out var t)) overlayTop = t.GetInt32();
            // Floors guard against an unusably small saved size: a saved width of 120 loads as
            // 300, and a saved height of 100 loads as 220.
            if (root.TryGetProperty("width", out var w)) overlayWidth = Math.Max(300, w.GetInt32());
            if (root.TryGetProperty("height", out var h)) overlayHeight = Math.Max(220, h.GetInt32());
            // A saved opacity of 0.1 loads as 0.25, and 1.4 loads as 1.
            if (root.TryGetProperty("opacity", out var o)) overlayOpacity = Math.Clamp(o.GetDouble(), .25, 1);
            if (root.TryGetProperty("clickThrough", out var c)) overlayClickThrough = c.GetBoolean();
        }
        catch { }
    }

    /// <summary>
    /// Writes the settings JSON and swallows every IO or serialization error. When an overlay
    /// exists, its live bounds, Opacity and ClickThrough are copied into the fields first, so the
    /// saved layout matches the window.
    /// </summary>
    private void SaveBattlelogSettings()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(battlelogConfigPath)!);
            // The overlay's current values overwrite the fields here, which is why the setters
            // below update the overlay before calling this method.
            if (battlelogOverlay != null && !battlelogOverlay.IsDisposed)
            {
                overlayLeft = battlelogOverlay.Left;
                overlayTop = battlelogOverlay.Top;
                overlayWidth = battlelogOverlay.Width;
                overlayHeight = battlelogOverlay.Height;
                overlayOpacity = battlelogOverlay.Opacity;
                overlayClickThrough = battlelogOverlay.ClickThrough;
            }
            // Property names must match the keys LoadBattlelogSettings reads back.
            var json = JsonSerializer.Serialize(new
            {
                directory = battlelogDirectory,
                left = overlayLeft,
                top = overlayTop,
                width = overlayWidth,
                height = overlayHeight,
                opacity = overlayOpacity,
                clickThrough = overlayClickThrough
            });
            System.IO.File.WriteAllText(battlelogConfigPath, json);
        }
        catch { }
    }

    /// <summary>
    /// Sends a full snapshot each time rather than a change, so the page can redraw from one
    /// message. Message and kind are optional status text; the kinds used here are "warn", "error",
    /// "live" and "idle".
    /// </summary>
    private void SendBattlelogUiState(string? message = null, string? kind = null)
    {
        // Nothing is sent before the main browser has initialized.
        if (webView.CoreWebView2 == null) return;
        var payload = new
        {
            type = "battlelogState",
            directory = battlelogDirectory,
            file = activeBattlelogFile,
            monitoring = battlelogWatcher != null,
            overlayVisible = battlelogOverlay != null && !battlelogOverlay.IsDisposed && battlelogOverlay.Visible,
            paused = battlelogOverlay?.Paused ?? false,
            clickThrough = overlayClickThrough,
            opacity = overlayOpacity,
            width = overlayWidth,
            height = overlayHeight,
            left = overlayLeft,
            top = overlayTop,
            message,
            kind
        };
        webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
    }

    /// <summary>
    /// Needs a folder. An unset folder opens the picker, whose OK path calls this method again with
    /// a folder set. A missing folder shows a warning and leaves monitoring off. Otherwise any old
    /// watcher is replaced and the newest log becomes active.
    /// </summary>
    private void StartBattlelogMonitoring()
    {
        // Status is posted before the dialog opens, so the page shows the waiting state while the
        // dialog is up.
        if (string.IsNullOrWhiteSpace(battlelogDirectory))
        {
            SendBattlelogUiState("WAITING FOR BATTLELOG FOLDER", "warn");
            ChooseBattlelogFolder();
            return;
        }
        // Unlike the chat path, a missing battlelog folder also shows a modal warning box.
        if (!System.IO.Directory.Exists(battlelogDirectory))
        {
            SendBattlelogUiState("BATTLELOG FOLDER NOT FOUND", "error");
            MessageBox.Show(this, "Das ausgewählte Battlelog-Verzeichnis wurde nicht gefunden.", "LIVE BATTLELOG", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Disposes any previous watcher first, so restarting never leaves two watchers raising
        // events for the same folder.
        StopBattlelogMonitoring(notify: false);
        try
        {
            // Only top-level files matching combatlog_*.log raise events. Watching FileName, Size
            // and LastWrite covers creation, renames and appended data.
            battlelogWatcher = new FileSystemWatcher(battlelogDirectory, "combatlog_*.log")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            // Watcher events arrive on thread-pool threads, so each is marshalled to the UI
            // thread. A created or renamed log becomes the active file and is read from its start.
            battlelogWatcher.Created += (_, e) => SafeBeginInvoke(() => ActivateBattlelogFile(e.FullPath, reset: true));
            // Changed events for any log other than the active one are dropped by the path check
            // in ReadBattlelogIncremental.
            battlelogWatcher.Changed += (_, e) => SafeBeginInvoke(() => ReadBattlelogIncremental(e.FullPath));
            battlelogWatcher.Renamed += (_, e) => SafeBeginInvoke(() => ActivateBattlelogFile(e.FullPath, reset: true));

            // Picks the most recently written log. reset: false keeps the current offset when that
            // log is already the active file.
            ActivateLatestBattlelog();
            // The status names the followed file, or reports that no log exists yet.
            SendBattlelogUiState(activeBattlelogFile.Length > 0 ? "MONITORING ACTIVE · FOLLOWING " + System.IO.Path.GetFileName(activeBattlelogFile) : "MONITORING ACTIVE · WAITING FOR combatlog_*.log", "live");
        }
        catch (Exception ex)
        {
            try { battlelogWatcher?.Dispose(); } catch { }
            battlelogWatcher = null;
            SendBattlelogUiState("MONITORING ERROR · " + ex.Message, "error");
        }
    }

    /// <summary>
    /// Queues an action on the UI thread only while the form is alive and has a window handle. An
    /// exception from BeginInvoke during shutdown is swallowed, so watcher and translation
    /// callbacks never throw into their callers.
    /// </summary>
    private void SafeBeginInvoke(Action action)
    {
        try
        {
            // Before the handle exists, or after disposal, the action is dropped rather than run
            // on the calling thread.
            if (!IsDisposed && IsHandleCreated) BeginInvoke(action);
        }
        catch { }
    }

    /// <summary>
    /// Stops file events only. The active file, offset and overlay are kept, so a later start on
    /// the same file continues from where reading stopped.
    /// </summary>
    private void StopBattlelogMonitoring(bool notify = true)
    {
        try { battlelogWatcher?.Dispose(); } catch { }
        battlelogWatcher = null;
        if (notify) SendBattlelogUiState("MONITORING STOPPED", "idle");
    }

    /// <summary>
    /// Chooses by last write time, not by name. An empty folder or an enumeration error changes
    /// nothing.
    /// </summary>
    private void ActivateLatestBattlelog()
    {
        try
        {
            // Each candidate needs a FileInfo so its LastWriteTimeUtc can be compared.
            var file = System.IO.Directory.EnumerateFiles(battlelogDirectory, "combatlog_*.log")
                .Select(f => new System.IO.FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (file != null) ActivateBattlelogFile(file.FullName, reset: false);
        }
        catch { }
    }

    /// <summary>
    /// Switches the followed file. A path that no longer exists or whose name does not start with
    /// "combatlog_" is ignored. The same path with reset false does nothing at all, so the current
    /// offset is kept.
    /// </summary>
    private void ActivateBattlelogFile(string path, bool reset)
    {
        try
        {
            if (!System.IO.File.Exists(path)) return;
            var name = System.IO.Path.GetFileName(path);
            // Guards calls that do not pass through the watcher filter, such as a Renamed event
            // whose new name lacks the prefix.
            if (!name.StartsWith("combatlog_", StringComparison.OrdinalIgnoreCase)) return;
            // Case-insensitive path comparison matches Windows file system behaviour, so a
            // re-cased path counts as the same file.
            if (!string.Equals(activeBattlelogFile, path, StringComparison.OrdinalIgnoreCase) || reset)
            {
                activeBattlelogFile = path;
                activeBattlelogPosition = 0;
                // The overlay's session is cleared before the new file's lines are read, so totals
                // from the old file are not mixed in.
                battlelogOverlay?.ResetSession();
                // An empty batch with reset set tells the page to clear its view before the new
                // file's lines arrive.
                SendBattlelogLiveData(path, Array.Empty<string>(), true);
                ReadBattlelogIncremental(path);
                SendBattlelogUiState();
            }
        }
        catch { }
    }

    /// <summary>
    /// Appends newly completed lines of the active file. Raw lines go to the page, and parsed
    /// events go to the overlay. Paths other than the active file are ignored, because the watcher
    /// reports changes to every log in the folder.
    /// </summary>
    private void ReadBattlelogIncremental(string path)
    {
        // Calls for files that are no longer active are dropped, so only the followed file
        // advances the offset.
        if (!string.Equals(activeBattlelogFile, path, StringComparison.OrdinalIgnoreCase)) return;
        if (!System.IO.File.Exists(path)) return;
        lock (battlelogLock)
        {
            try
            {
                using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
                // A file shorter than the stored offset has been truncated or replaced. Reading
                // restarts at 0: with an offset of 5000 and a new 1200-byte file, all 1200 bytes
                // are read.
                if (fs.Length < activeBattlelogPosition) activeBattlelogPosition = 0;
                fs.Seek(activeBattlelogPosition, System.IO.SeekOrigin.Begin);
                using var whole = ReadWholeLines(fs);
                // leaveOpen false lets the reader dispose the memory stream; the outer using also
                // disposes it.
                using var reader = new System.IO.StreamReader(whole, Encoding.UTF8, true, 8192, leaveOpen: false);
                var events = new List<BattlelogEvent>();
                var lines = new List<string>();
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                    var ev = ParseBattlelogLine(line);
                    if (ev != null) events.Add(ev);
                }
                // The offset moves past the last whole line, so the next Changed event continues
                // from there.
                activeBattlelogPosition += whole.Length;
                // The page receives the raw lines, including ones that did not parse as events.
                if (lines.Count > 0) SendBattlelogLiveData(path, lines, false);
                // Parsed events go to the overlay only while it exists.
                if (events.Count > 0) battlelogOverlay?.AddEvents(events);
            }
            catch { }
        }
    }

    /// <summary>
    /// Reads from the stream's position to its end and keeps only the whole lines: a line the game
    /// is still writing stays in the file until its newline arrives.
    /// </summary>
    private static System.IO.MemoryStream ReadWholeLines(System.IO.FileStream fs)
    {
        // The buffer covers exactly the bytes from the current position to the end of the file.
        var bytes = new byte[fs.Length - fs.Position];
        // The length stops at the last newline among the bytes actually read. Example: 8 read
        // bytes "ab\ncd\nef" have their last newline at index 5, so the stream holds 6 bytes; the
        // caller's offset moves 6, and "ef" waits for its newline. If no newline was read, the
        // length is 0 and the offset does not move.
        return new System.IO.MemoryStream(bytes, 0, Array.LastIndexOf(bytes, (byte)'\n', fs.Read(bytes, 0, bytes.Length) - 1) + 1);
    }

    /// <summary>
    /// Rebuilds the page's view from the whole active file, including any unfinished last line, on
    /// the page's request. The incremental offset is not touched.
    /// </summary>
    private void SendBattlelogLogCenterSnapshot()
    {
        try
        {
            if (webView.CoreWebView2 == null || string.IsNullOrWhiteSpace(activeBattlelogFile) || !System.IO.File.Exists(activeBattlelogFile)) return;
            var rows = new List<string>();
            using var fs = new System.IO.FileStream(activeBattlelogFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            using var reader = new System.IO.StreamReader(fs, Encoding.UTF8, true, 8192, leaveOpen: false);
            string? line;
            while ((line = reader.ReadLine()) != null) rows.Add(line);
            // reset: true makes the page replace its content with this full file instead of
            // appending.
            SendBattlelogLiveData(activeBattlelogFile, rows, true);
        }
        catch { }
    }

    /// <summary>
    /// Wraps lines in a battlelogLiveData message. reset true tells the page to discard earlier
    /// lines before adding these.
    /// </summary>
    private void SendBattlelogLiveData(string path, IReadOnlyList<string> lines, bool reset)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            var payload = new { type = "battlelogLiveData", file = path, reset, lines };
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
        }
        catch { }
    }

    /// <summary>
    /// Splits a line at the first "::" into a prefix and comma-separated fields. The time is the
    /// last 8 characters of the prefix, or the whole prefix when it is shorter. Fields 0, 4, 6, 8
    /// and 9 give source, target, ability, type and flags, and fields 10 and 11 give the two
    /// amounts. Blank lines, lines without "::" or lines with fewer than 12 fields give null.
    /// </summary>
    private static BattlelogEvent? ParseBattlelogLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // Only the first "::" splits the line; any later "::" stays inside the field text.
        var idx = line.IndexOf("::", StringComparison.Ordinal);
        if (idx < 0) return null;
        var left = line.Substring(0, idx);
        // A plain comma split: every comma in the field part starts a new field.
        var parts = line.Substring(idx + 2).Split(',');
        // At least 12 fields are needed because indexes 0, 4, 6, 8, 9, 10 and 11 are read.
        if (parts.Length < 12) return null;

        // Removes surrounding whitespace first and then any double quotes at either end, so a
        // field such as  "Name"  becomes Name.
        string Clean(string s) => s.Trim().Trim('"');
        // Invariant culture makes "12.5" parse as twelve and a half even on a system locale that
        // uses a decimal comma. A field that does not parse leaves 0.
        double.TryParse(Clean(parts[10]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dmg);
        double.TryParse(Clean(parts[11]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var total);

        // The event holds only the fields the overlay uses; the other fields of the line are
        // dropped.
        return new BattlelogEvent
        {
            Time = left.Length > 8 ? left.Substring(left.Length - 8) : left,
            Source = Clean(parts[0]),
            Target = Clean(parts[4]),
            Ability = Clean(parts[6]),
            Type = Clean(parts[8]),
            Flags = Clean(parts[9]),
            Amount = dmg,
            Total = total
        };
    }

    /// <summary>
    /// Creates the overlay on first use, or after it was closed and disposed, and otherwise just
    /// re-shows and activates the existing one. Either way the page is told the new visibility.
    /// </summary>
    private void ShowBattlelogOverlay()
    {
        if (battlelogOverlay == null || battlelogOverlay.IsDisposed)
        {
            // Sizes are floored again because the fields may have been set by the page or the
            // layout reset.
            battlelogOverlay = new BattlelogOverlayForm(webViewEnvironment)
            {
                StartPosition = FormStartPosition.Manual,
                Size = new System.Drawing.Size(Math.Max(300, overlayWidth), Math.Max(220, overlayHeight)),
                OverlayOpacity = overlayOpacity
            };
            // Falls back to a 1920 by 1080 area when no primary screen is reported.
            var screen = Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
            // Saved coordinates win only when both are non-negative. The default is 30 pixels from
            // the right edge and 100 below the top: on a 1920-wide working area with a 430-wide
            // overlay, left is 1460.
            battlelogOverlay.Location = (overlayLeft >= 0 && overlayTop >= 0)
                ? new System.Drawing.Point(overlayLeft, overlayTop)
                : new System.Drawing.Point(Math.Max(0, screen.Right - battlelogOverlay.Width - 30), Math.Max(0, screen.Top + 100));
            // Click-through is applied before Show, so the window never appears briefly in the
            // wrong mode.
            battlelogOverlay.SetClickThrough(overlayClickThrough);
            // When the overlay's own browser finishes starting, it receives the recent events of
            // the active file.
            battlelogOverlay.CoreReady += ReplayActiveBattlelogToOverlay;
            // Saving on FormClosing captures the bounds while the window still exists.
            battlelogOverlay.FormClosing += (_, _) => SaveBattlelogSettings();
            // Saves once more, drops the reference so the next show builds a new form, and updates
            // the page's visibility flag.
            battlelogOverlay.FormClosed += (_, _) =>
            {
                SaveBattlelogSettings();
                battlelogOverlay = null;
                SendBattlelogUiState();
            };
            battlelogOverlay.ResizeEnd += (_, _) =>
            {
                // ResizeEnd fires once when a resize finishes, so the size is saved once per
                // resize rather than on every step.
                overlayWidth = battlelogOverlay.Width;
                overlayHeight = battlelogOverlay.Height;
                SaveBattlelogSettings();
                SendBattlelogUiState();
            };
            // Lets the overlay itself ask for its current size to be stored.
            battlelogOverlay.SaveLayoutRequested += () =>
            {
                overlayWidth = battlelogOverlay.Width;
                overlayHeight = battlelogOverlay.Height;
                SaveBattlelogSettings();
                SendBattlelogUiState();
            };
            battlelogOverlay.Move += (_, _) =>
            {
                // Moves while the window is hidden are not recorded.
                if (battlelogOverlay.Visible)
                {
                    overlayLeft = battlelogOverlay.Left;
                    overlayTop = battlelogOverlay.Top;
                    SaveBattlelogSettings();
                }
            };
            // An independent top-level window with its own taskbar button. Because it has no
            // owner, minimizing the main form does not hide it.
            battlelogOverlay.Owner = null;
            battlelogOverlay.TopLevel = true;
            battlelogOverlay.ShowInTaskbar = true;
            battlelogOverlay.Show();
            battlelogOverlay.BringToFront();
            // If the overlay's browser is already ready, replay now; otherwise the CoreReady
            // subscription above does it later. The replay resets the session first, so a second
            // replay replaces events instead of duplicating them.
            if (battlelogOverlay.IsCoreReady) ReplayActiveBattlelogToOverlay();
        }
        else
        {
            battlelogOverlay.Show();
            battlelogOverlay.Activate();
        }
        SendBattlelogUiState();
    }

    /// <summary>
    /// Re-reads the whole active file, parses every line, and sends only the newest 250 events into
    /// a freshly reset overlay session. Without an overlay, a ready overlay browser or an existing
    /// active file it does nothing.
    /// </summary>
    private void ReplayActiveBattlelogToOverlay()
    {
        try
        {
            if (battlelogOverlay == null || battlelogOverlay.IsDisposed || !battlelogOverlay.IsCoreReady) return;
            if (string.IsNullOrWhiteSpace(activeBattlelogFile) || !System.IO.File.Exists(activeBattlelogFile)) return;

            var events = new List<BattlelogEvent>();
            using var fs = new System.IO.FileStream(activeBattlelogFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            using var reader = new System.IO.StreamReader(fs, Encoding.UTF8, true, 8192, leaveOpen: false);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var ev = ParseBattlelogLine(line);
                if (ev != null) events.Add(ev);
            }
            // Example: 1000 parsed events skip the first 750, and 120 events are all sent.
            var replay = events.Count > 250 ? events.Skip(events.Count - 250).ToArray() : events.ToArray();
            // Resetting first makes the replay replace the overlay's contents instead of adding to
            // them.
            battlelogOverlay.ResetSession();
            battlelogOverlay.AddEvents(replay);
        }
        catch { }
    }

    private void HideBattlelogOverlay()
    {
        battlelogOverlay?.Hide();
    }

    /// <summary>
    /// Flips the overlay's paused flag; with no overlay it does nothing.
    /// </summary>
    private void ToggleBattlelogPause()
    {
        // The ?? false treats a missing overlay as not paused, although the outer ?. already skips
        // the call in that case.
        battlelogOverlay?.SetPaused(!(battlelogOverlay?.Paused ?? false));
    }

    /// <summary>
    /// The overlay is updated before saving because SaveBattlelogSettings copies the overlay's
    /// ClickThrough back into the field.
    /// </summary>
    private void SetBattlelogClickThrough(bool value)
    {
        overlayClickThrough = value;
        battlelogOverlay?.SetClickThrough(value);
        SaveBattlelogSettings();
        SendBattlelogUiState();
    }

    /// <summary>
    /// Clamps to 0.25 to 1 before use: 0.1 becomes 0.25. The value is stored, pushed to an existing
    /// overlay, saved and echoed to the page.
    /// </summary>
    private void SetBattlelogOpacity(double value)
    {
        // The clamp matches the one in LoadBattlelogSettings, so page input and the settings file
        // obey the same range.
        overlayOpacity = Math.Clamp(value, .25, 1);
        if (battlelogOverlay != null) battlelogOverlay.OverlayOpacity = overlayOpacity;
        SaveBattlelogSettings();
        SendBattlelogUiState();
    }

    /// <summary>
    /// Restores the default layout. With an overlay open, it is resized and moved to the default
    /// spot, and because the Move handler and SaveBattlelogSettings read the live window back, the
    /// saved left and top become those real coordinates rather than -1.
    /// </summary>
    private void ResetBattlelogLayout()
    {
        overlayLeft = -1;
        overlayTop = -1;
        overlayWidth = 430;
        overlayHeight = 360;
        overlayOpacity = .92;
        overlayClickThrough = false;
        // With no overlay open, the defaults, including -1 for left and top, are saved as they
        // are.
        if (battlelogOverlay != null && !battlelogOverlay.IsDisposed)
        {
            var screen = Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
            // Opacity and click-through go first: the Move handler saves the overlay's live values.
            battlelogOverlay.OverlayOpacity = overlayOpacity;
            battlelogOverlay.SetClickThrough(false);
            battlelogOverlay.Size = new System.Drawing.Size(overlayWidth, overlayHeight);
            battlelogOverlay.Location = new System.Drawing.Point(Math.Max(0, screen.Right - overlayWidth - 30), Math.Max(0, screen.Top + 100));
        }
        // Runs after the overlay has been repositioned, so the file holds the final layout.
        SaveBattlelogSettings();
        SendBattlelogUiState();
    }

    // ---------- STO Chat Translator v1 ----------
    private void LoadChatTranslatorSettings()
    {
        // Same pattern as LoadBattlelogSettings: optional keys applied in order, a bad value stops
        // the rest without error, and floors of 320 by 300 apply. Target and provider are stored
        // as read, without the lower-casing that ApplyChatTranslatorMessage adds.
        try
        {
            if (!System.IO.File.Exists(chatConfigPath)) return;
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(chatConfigPath));
            var root = doc.RootElement;
            // The saved folder and file let StartChatMonitoring resume the same chat log after a
            // restart.
            if (root.TryGetProperty("directory", out var d)) chatDirectory = d.GetString() ?? "";
            if (root.TryGetProperty("file", out var f)) activeChatFile = f.GetString() ?? "";
            if (root.TryGetProperty("target", out var target)) chatTargetLanguage = target.GetString() ?? "de";
            if (root.TryGetProperty("provider", out var provider)) chatProvider = provider.GetString() ?? "mymemory";
            if (root.TryGetProperty("endpoint", out var ep)) libreTranslateEndpoint = ep.GetString() ?? libreTranslateEndpoint;
            if (root.TryGetProperty("apiKey", out var key)) libreTranslateApiKey = key.GetString() ?? "";
            if (root.TryGetProperty("showOriginal", out var show)) chatShowOriginal = show.GetBoolean();
            if (root.TryGetProperty("left", out var l)) chatOverlayLeft = l.GetInt32();
            if (root.TryGetProperty("top", out var t)) chatOverlayTop = t.GetInt32();
            if (root.TryGetProperty("width", out var w)) chatOverlayWidth = Math.Max(320, w.GetInt32());
            if (root.TryGetProperty("height", out var h)) chatOverlayHeight = Math.Max(300, h.GetInt32());
            if (root.TryGetProperty("opacity", out var o)) chatOverlayOpacity = Math.Clamp(o.GetDouble(), .25, 1);
            if (root.TryGetProperty("clickThrough", out var c)) chatOverlayClickThrough = c.GetBoolean();
        }
        catch { }
    }

    /// <summary>
    /// Writes the chat settings JSON, first refreshing the layout fields from a live overlay, and
    /// swallows any IO error.
    /// </summary>
    private void SaveChatTranslatorSettings()
    {
        try
        {
            // Both settings files live in the same folder, which is created here if missing.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(chatConfigPath)!);
            // As with the battlelog, live overlay values overwrite the fields before they are
            // written.
            if (chatTranslatorOverlay != null && !chatTranslatorOverlay.IsDisposed)
            {
                chatOverlayLeft = chatTranslatorOverlay.Left;
                chatOverlayTop = chatTranslatorOverlay.Top;
                chatOverlayWidth = chatTranslatorOverlay.Width;
                chatOverlayHeight = chatTranslatorOverlay.Height;
                chatOverlayOpacity = chatTranslatorOverlay.Opacity;
                chatOverlayClickThrough = chatTranslatorOverlay.ClickThrough;
            }
            // Key names must match the ones LoadChatTranslatorSettings reads back.
            var json = JsonSerializer.Serialize(new
            {
                directory = chatDirectory,
                file = activeChatFile,
                target = chatTargetLanguage,
                provider = chatProvider,
                endpoint = libreTranslateEndpoint,
                apiKey = libreTranslateApiKey,
                showOriginal = chatShowOriginal,
                left = chatOverlayLeft,
                top = chatOverlayTop,
                width = chatOverlayWidth,
                height = chatOverlayHeight,
                opacity = chatOverlayOpacity,
                clickThrough = chatOverlayClickThrough
            });
            System.IO.File.WriteAllText(chatConfigPath, json);
        }
        catch { }
    }

    /// <summary>
    /// Applies the translator options a chatStart message carries. Absent keys keep their current
    /// values. A wrongly typed value throws, leaves earlier keys applied, and skips the save.
    /// </summary>
    private void ApplyChatTranslatorMessage(JsonElement root)
    {
        try
        {
            // Lower-casing makes later comparisons with detected codes and with "libretranslate"
            // independent of the page's casing.
            if (root.TryGetProperty("target", out var target)) chatTargetLanguage = (target.GetString() ?? "de").ToLowerInvariant();
            if (root.TryGetProperty("provider", out var provider)) chatProvider = (provider.GetString() ?? "mymemory").ToLowerInvariant();
            // A blank endpoint keeps the current one, so an empty form field cannot erase a
            // working address.
            if (root.TryGetProperty("endpoint", out var ep) && !string.IsNullOrWhiteSpace(ep.GetString())) libreTranslateEndpoint = ep.GetString()!;
            if (root.TryGetProperty("apiKey", out var key)) libreTranslateApiKey = key.GetString() ?? "";
            if (root.TryGetProperty("showOriginal", out var show)) chatShowOriginal = show.GetBoolean();
            // Saved immediately, so the options persist even if monitoring then fails to start.
            SaveChatTranslatorSettings();
        }
        catch { }
    }

    /// <summary>
    /// Chat counterpart of SendBattlelogUiState. It also reports target, provider, endpoint and
    /// showOriginal, and posting errors are swallowed.
    /// </summary>
    private void SendChatTranslatorUiState(string? message = null, string? kind = null)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            var payload = new
            {
                type = "chatTranslatorState",
                directory = chatDirectory,
                file = activeChatFile,
                monitoring = chatWatcher != null,
                overlayVisible = chatTranslatorOverlay != null && !chatTranslatorOverlay.IsDisposed && chatTranslatorOverlay.Visible,
                paused = chatTranslatorOverlay?.Paused ?? false,
                clickThrough = chatOverlayClickThrough,
                opacity = chatOverlayOpacity,
                width = chatOverlayWidth,
                height = chatOverlayHeight,
                left = chatOverlayLeft,
                top = chatOverlayTop,
                target = chatTargetLanguage,
                provider = chatProvider,
                endpoint = libreTranslateEndpoint,
                showOriginal = chatShowOriginal,
                message,
                kind
            };
            webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
        }
        catch { }
    }

    /// <summary>
    /// The picker starts in the chat folder, or else in the battlelog folder. Cancel changes
    /// nothing; OK clears the active file so the newest chat log in the new folder gets picked.
    /// </summary>
    private void ChooseChatFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "STO ChatLog-Verzeichnis auswählen",
            SelectedPath = System.IO.Directory.Exists(chatDirectory) ? chatDirectory : (System.IO.Directory.Exists(battlelogDirectory) ? battlelogDirectory : "")
        };
        // Cancel also ends the chain started by StartChatMonitoring when no folder was set.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Clearing the active file here means the next ActivateChatFile sees a different path,
        // which resets the offset and the translation cache.
        chatDirectory = dlg.SelectedPath;
        // Clearing the file name makes StartChatMonitoring pick the newest chat log in the new
        // folder instead of a file from the old one.
        activeChatFile = "";
        // Without this guard an empty selection would reopen the picker through
        // StartChatMonitoring.
        if (string.IsNullOrWhiteSpace(chatDirectory)) return;
        SaveChatTranslatorSettings();
        StartChatMonitoring();
        ShowChatTranslatorOverlay();
    }

    /// <summary>
    /// Follows one chosen file: its folder becomes the watched folder and reading starts from
    /// offset 0. Only files whose names pass IsChatLogFile are later accepted by the watcher
    /// handlers and ActivateChatFile.
    /// </summary>
    private void ChooseChatFile()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "STO ChatLog-Datei auswählen",
            Filter = "Chat logs (*.log;*.txt)|*.log;*.txt|Alle Dateien (*.*)|*.*",
            CheckFileExists = true
        };
        // Opens in the current chat folder when it still exists.
        if (System.IO.Directory.Exists(chatDirectory)) dlg.InitialDirectory = chatDirectory;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Sets the chosen file as active before monitoring starts, so StartChatMonitoring resumes
        // it instead of scanning for the newest log.
        activeChatFile = dlg.FileName;
        chatDirectory = System.IO.Path.GetDirectoryName(activeChatFile) ?? chatDirectory;
        // Zero offset so the first read of this file starts at its beginning.
        activeChatPosition = 0;
        SaveChatTranslatorSettings();
        StartChatMonitoring();
        ShowChatTranslatorOverlay();
    }

    /// <summary>
    /// Name-based match used both on watcher events and on folder scans. Examples: "chatlog.txt",
    /// "chat_x.log" and "chat-x.log" match by prefix; "mychatlog.log" matches through the
    /// contains-plus-extension rule; "mychatlog.dat" and "combatlog_x.log" do not match.
    /// </summary>
    private bool IsChatLogFile(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        // Prefix matches accept any extension; only the contains rule on the last line also
        // requires .log or .txt.
        if (name.StartsWith("chatlog", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("chat_", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("chat-", StringComparison.OrdinalIgnoreCase)) return true;
        // "chatlog" anywhere in the name counts only together with a .log or .txt extension.
        return name.Contains("chatlog", StringComparison.OrdinalIgnoreCase) && (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Like StartBattlelogMonitoring, but it falls back to the battlelog folder when no chat folder
    /// is set, watches every file and filters by name in the handlers, and reports a missing folder
    /// only on the page, without a message box.
    /// </summary>
    private void StartChatMonitoring()
    {
        // Chat logs can sit beside combat logs, so an existing battlelog folder is used when no
        // chat folder is set.
        if (string.IsNullOrWhiteSpace(chatDirectory) && System.IO.Directory.Exists(battlelogDirectory)) chatDirectory = battlelogDirectory;
        if (string.IsNullOrWhiteSpace(chatDirectory))
        {
            SendChatTranslatorUiState("WAITING FOR CHAT LOG FOLDER", "warn");
            ChooseChatFolder();
            return;
        }
        // No dialog here: a missing folder is reported only in the UI state, and monitoring stays
        // off.
        if (!System.IO.Directory.Exists(chatDirectory))
        {
            SendChatTranslatorUiState("CHAT LOG FOLDER NOT FOUND", "error");
            return;
        }

        // Any previous watcher is disposed first, so a restart leaves only one watcher.
        StopChatMonitoring(notify: false);
        try
        {
            // The "*" filter reports every file; IsChatLogFile in each handler keeps only chat
            // logs.
            chatWatcher = new FileSystemWatcher(chatDirectory, "*")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            // A created or renamed chat log becomes the active file and is read from its start,
            // clearing the cache and the overlay session.
            chatWatcher.Created += (_, e) => { if (IsChatLogFile(e.FullPath)) SafeBeginInvoke(() => ActivateChatFile(e.FullPath, reset: true)); };
            // Changes to other chat-named files are dropped by the active-path check in
            // ReadChatIncremental.
            chatWatcher.Changed += (_, e) => { if (IsChatLogFile(e.FullPath)) SafeBeginInvoke(() => ReadChatIncremental(e.FullPath)); };
            chatWatcher.Renamed += (_, e) => { if (IsChatLogFile(e.FullPath)) SafeBeginInvoke(() => ActivateChatFile(e.FullPath, reset: true)); };

            // A remembered file that still exists is resumed. Otherwise the newest chat log in the
            // folder is chosen.
            if (!string.IsNullOrWhiteSpace(activeChatFile) && System.IO.File.Exists(activeChatFile)) ActivateChatFile(activeChatFile, reset: false);
            else ActivateLatestChatFile();
            // The status shows the followed file name, or that no chat log was found yet.
            SendChatTranslatorUiState(activeChatFile.Length > 0 ? "MONITORING ACTIVE · FOLLOWING " + System.IO.Path.GetFileName(activeChatFile) : "MONITORING ACTIVE · WAITING FOR CHATLOG", "live");
        }
        catch (Exception ex)
        {
            try { chatWatcher?.Dispose(); } catch { }
            chatWatcher = null;
            SendChatTranslatorUiState("MONITORING ERROR · " + ex.Message, "error");
        }
    }

    /// <summary>
    /// Stops file events only. The active file, offset, cache and overlay are kept.
    /// </summary>
    private void StopChatMonitoring(bool notify = true)
    {
        try { chatWatcher?.Dispose(); } catch { }
        chatWatcher = null;
        if (notify) SendChatTranslatorUiState("MONITORING STOPPED", "idle");
    }

    /// <summary>
    /// Newest chat log by last write time. If there is none, or enumeration fails, nothing changes.
    /// </summary>
    private void ActivateLatestChatFile()
    {
        try
        {
            // Unlike the battlelog scan, names are filtered by IsChatLogFile, because there is no
            // fixed wildcard pattern.
            var file = System.IO.Directory.EnumerateFiles(chatDirectory)
                .Where(IsChatLogFile)
                .Select(f => new System.IO.FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (file != null) ActivateChatFile(file.FullName, reset: false);
        }
        catch { }
    }

    /// <summary>
    /// Switches the followed chat file and reads it from the start. Nothing happens for a missing
    /// file, a non-chat name, or the same path with reset false.
    /// </summary>
    private void ActivateChatFile(string path, bool reset)
    {
        try
        {
            // Both checks repeat the watcher-side filter, so direct calls with any path are also
            // guarded.
            if (!System.IO.File.Exists(path) || !IsChatLogFile(path)) return;
            // The same path with reset false is a no-op, so its offset, cache and overlay stay as
            // they are.
            if (!string.Equals(activeChatFile, path, StringComparison.OrdinalIgnoreCase) || reset)
            {
                activeChatFile = path;
                activeChatPosition = 0;
                // Clearing the cache on each switch keeps it from growing across files;
                // translations of the new file's lines are fetched again.
                translationCache.Clear();
                chatTranslatorOverlay?.ResetSession();
                // Reads the whole new file from offset 0. Only its last 80 non-blank lines are
                // then translated by TranslateAndSendChatLinesAsync.
                ReadChatIncremental(path);
                SendChatTranslatorUiState();
            }
        }
        catch { }
    }

    /// <summary>
    /// Same offset and whole-line logic as ReadBattlelogIncremental, but blank lines are dropped.
    /// Translation is started as a separate task after the read, so the lock covers only reading
    /// and the offset update.
    /// </summary>
    private void ReadChatIncremental(string path)
    {
        if (!string.Equals(activeChatFile, path, StringComparison.OrdinalIgnoreCase)) return;
        if (!System.IO.File.Exists(path)) return;
        lock (chatLock)
        {
            try
            {
                using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
                // Truncation or replacement is handled as for battlelogs: a file shorter than the
                // offset is read again from 0.
                if (fs.Length < activeChatPosition) activeChatPosition = 0;
                fs.Seek(activeChatPosition, System.IO.SeekOrigin.Begin);
                using var whole = ReadWholeLines(fs);
                using var reader = new System.IO.StreamReader(whole, Encoding.UTF8, true, 8192, leaveOpen: false);
                var lines = new List<string>();
                string? line;
                while ((line = reader.ReadLine()) != null) if (!string.IsNullOrWhiteSpace(line)) lines.Add(line);
                // Advances by the bytes of complete lines only, blank lines included, so the next
                // read starts at the first unfinished line.
                activeChatPosition += whole.Length;
                // Not awaited. Translation continues on the UI context after the lock is released,
                // and its result is posted when ready.
                if (lines.Count > 0) _ = TranslateAndSendChatLinesAsync(lines);
            }
            catch { }
        }
    }

    /// <summary>
    /// Translates at most the last 80 lines of a batch, one message after another, then delivers
    /// all of them to the overlay and the page in one UI-thread callback. A batch of 200 new lines
    /// translates only the final 80. Lines that do not parse are skipped, and a failed translation
    /// shows the original text.
    /// </summary>
    private async Task TranslateAndSendChatLinesAsync(IEnumerable<string> lines)
    {
        var messages = new List<ChatMessage>();
        // TakeLast caps the work per batch, so a large file read after a switch or replay does not
        // queue hundreds of sequential requests.
        foreach (var raw in lines.TakeLast(80))
        {
            var msg = ParseChatLine(raw);
            // Messages without text are dropped before any language detection or network call.
            if (msg == null || string.IsNullOrWhiteSpace(msg.Original)) continue;
            try
            {
                msg.Language = DetectChatLanguage(msg.Original);
                // The target is read from the field on each message, so a target changed mid-batch
                // applies to the remaining messages.
                msg.Translation = await TranslateChatTextAsync(msg.Original, msg.Language, chatTargetLanguage);
            }
            catch { msg.Translation = msg.Original; }
            messages.Add(msg);
        }
        // Nothing is posted when every line was unparsable.
        if (messages.Count == 0) return;
        // Marshalled to the UI thread, since the overlay and the browser must be touched there.
        SafeBeginInvoke(() =>
        {
            // The same message list goes to the overlay and, serialized, to the page.
            chatTranslatorOverlay?.AddMessages(messages);
            try
            {
                if (webView.CoreWebView2 != null)
                    webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "chatTranslatorMessages", messages }));
            }
            catch { }
        });
    }

    /// <summary>
    /// Tries two layouts. First the game's bracketed record: id, compact timestamp, one skipped
    /// field, a field list ending in the channel type, then the message after the bracket. Then a
    /// plain line with an optional HH:MM:SS prefix and a [Channel] tag. Anything else, blank text
    /// or unknown record types give null.
    /// </summary>
    private static ChatMessage? ParseChatLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var text = line.Trim();

        // Native STO record: "[id,yyyyMMddTHHmmss,...,fields...]message".
        var recordMatch = Regex.Match(
            text,
            @"^\s*\[\s*\d+\s*,\s*(\d{8}T\d{6})\s*,\s*[^,\]]*\s*,\s*(.*?)\s*\]\s*(.*)$",
            RegexOptions.CultureInvariant);
        // Trace: "[1,<stamp>,k,Pilot@,h,Shown,Fleet]text" gives group 2 "Pilot@,h,Shown,Fleet" and
        // message "text". The sender becomes "Pilot", the channel "Fleet" (category CHAT) and the
        // display name "Shown".
        if (recordMatch.Success)
        {
            var time = "";
            // A stamp that fails exact parsing leaves the time empty; the message is still kept.
            if (DateTime.TryParseExact(
                recordMatch.Groups[1].Value,
                "yyyyMMdd'T'HHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var timestamp))
                time = timestamp.ToString("HH:mm:ss");

            // Group 2 ends at the first closing bracket, because the field pattern is lazy.
            var fields = recordMatch.Groups[2].Value;
            var message = recordMatch.Groups[3].Value.Trim();
            if (string.IsNullOrWhiteSpace(message)) return null;

            // Each field is stripped of surrounding whitespace, quotes and brackets before use.
            var rawFields = fields.Split(',')
                .Select(CleanChatField)
                .ToArray();
            // A record needs at least a sender and a channel type field.
            if (rawFields.Length < 2) return null;

            // Sender is always the first field and the channel type always the last; with exactly
            // two fields, no display name is present.
            var sender = rawFields.Length >= 1 ? rawFields[0] : "";
            var rawChannel = rawFields.Length >= 1 ? rawFields[rawFields.Length - 1] : "";
            // A trailing @ is removed from the sender, turning "Pilot@" into "Pilot".
            sender = CleanStoSender(sender);
            rawChannel = CleanChatField(rawChannel);
            // The third field is the display name. When it is absent or blank, the raw channel
            // type is shown instead.
            var displayName = rawFields.Length >= 3 ? CleanChatField(rawFields[2]) : "";
            if (string.IsNullOrWhiteSpace(displayName)) displayName = rawChannel;

            string category;
            // Record types outside the known list drop the whole line, so other log entries never
            // reach translation.
            if (!TryMapStoRecordType(rawChannel, out category)) return null;

            // System records always show "System" as the sender, whatever the first field held.
            if (category == "SYSTEM") sender = "System";
            // Fallback senders for an empty first field: "NPC" for NPC lines, "Unknown" for chat
            // and emotes, "System" otherwise.
            if (string.IsNullOrWhiteSpace(sender))
                sender = category == "NPC" ? "NPC" : (category == "EMOTE" || category == "CHAT" ? "Unknown" : "System");

            // Channel keeps the raw type, while ChannelName carries the display name for the
            // overlay.
            return new ChatMessage
            {
                Time = time,
                Channel = rawChannel,
                ChannelName = displayName,
                Sender = sender,
                Original = message,
                Category = category
            };
        }

        // Fallback: optional "HH:MM:SS" prefix followed by a bracketed channel.
        var time2 = "";
        // Trace: "12:34:56 - [Zone] Name: hi" gives time "12:34:56". Trimming spaces, tabs, dashes
        // and colons leaves "[Zone] Name: hi", so the channel is "Zone" (category CHAT), the
        // sender "Name" and the body "hi".
        var rest = text;
        // Only the colon positions are checked, so any text with ':' at indexes 2 and 5 loses its
        // first 8 characters as the time.
        if (rest.Length >= 8 && rest[2] == ':' && rest[5] == ':')
        {
            time2 = rest.Substring(0, 8);
            rest = rest.Substring(8).TrimStart(' ', '\t', '-', ':');
        }

        // A line without a leading [Channel] tag gives null at the end of the method.
        var bracket = Regex.Match(rest, @"^\[([^\]]+)\]\s*(.*)$");
        if (bracket.Success)
        {
            // The bracket content is used as both the channel and the display name.
            var ch = bracket.Groups[1].Value.Trim();
            var message = bracket.Groups[2].Value.Trim();

            // CombatOther is combat noise and is skipped.
            if (ch.Equals("CombatOther", StringComparison.OrdinalIgnoreCase)) return null;
            // Unknown channel names count as CHAT, unlike the record path, which rejects unknown
            // types.
            var category = ch.Equals("NPC", StringComparison.OrdinalIgnoreCase) ? "NPC" :
                (ch.Equals("System", StringComparison.OrdinalIgnoreCase) ? "SYSTEM" :
                (ch.Equals("Emote", StringComparison.OrdinalIgnoreCase) ? "EMOTE" : "CHAT"));
            // The first colon in the message separates sender and body.
            var idx = message.IndexOf(':');
            // The colon must be after position 0 and before 100. Otherwise the sender is empty and
            // the whole text is the body; ": hi" keeps ": hi" as its body.
            var sender = idx > 0 && idx < 100 ? message.Substring(0, idx).Trim() : "";
            var body = idx > 0 && idx < 100 ? message.Substring(idx + 1).Trim() : message;
            // A line with a sender but no text after the colon is dropped.
            if (string.IsNullOrWhiteSpace(body)) return null;
            // As in the record path, SYSTEM lines always show "System" as their sender.
            if (category == "SYSTEM") sender = "System";
            // The sender goes through the same trailing-@ cleanup as record senders.
            return new ChatMessage { Time = time2, Channel = ch, ChannelName = ch, Sender = CleanStoSender(sender), Original = body, Category = category };
        }
        // Neither layout matched, so the line is skipped by the caller.
        return null;
    }

    /// <summary>
    /// Maps a record's channel type to a category after trimming and lower-casing; null counts as
    /// empty. Eight chat types map to CHAT, and emote, npc and system map to their own categories.
    /// Anything else returns false with an empty category.
    /// </summary>
    private static bool TryMapStoRecordType(string type, out string category)
    {
        // Matching is case-insensitive: "Fleet", "FLEET" and " fleet " all become CHAT.
        switch ((type ?? "").Trim().ToLowerInvariant())
        {
            case "channel":
            case "whisper":
            case "private":
            case "local":
            case "fleet":
            case "zone":
            case "team":
            case "tell":
                category = "CHAT";
                return true;
            case "emote":
                category = "EMOTE";
                return true;
            case "npc":
                category = "NPC";
                return true;
            case "system":
                category = "SYSTEM";
                return true;
            default:
                category = "";
                return false;
        }
    }

    /// <summary>
    /// Cleans a sender field and drops one trailing @ together with any spaces before it.
    /// </summary>
    private static string CleanStoSender(string value)
    {
        var cleaned = CleanChatField(value);
        // Only one @ is removed: "Pilot@@" becomes "Pilot@".
        if (cleaned.EndsWith('@')) cleaned = cleaned[..^1].Trim();
        return cleaned;
    }

    /// <summary>
    /// Trims whitespace, then any run of double quotes, apostrophes or square brackets at either
    /// end. "[\"Zone\"]" becomes Zone.
    /// </summary>
    private static string CleanChatField(string value)
    {
        // Null becomes "", so callers never see null. Whitespace inside the stripped quotes is not
        // trimmed a second time.
        return (value ?? "").Trim().Trim('"', '\'', '[', ']');
    }

    /// <summary>
    /// Guesses a language code for one message: first by counting script characters, then by
    /// counting marker words per language. Blank text and text with no marker word both give "en".
    /// </summary>
    private static string DetectChatLanguage(string text)
    {
        // Blank text is reported as English and later skipped by the translation checks.
        if (string.IsNullOrWhiteSpace(text)) return "en";
        // Padding with spaces lets the space-delimited markers match the first and last words. A
        // marker right next to punctuation, such as "you,", does not match.
        var s = " " + text.ToLowerInvariant() + " ";
        // Script counts run before word scoring. Kana occur only in Japanese, which nearly always
        // holds kanji as well, so "ja" is checked before the CJK ideograph count gives "zh".
        int cjk = text.Count(c => c >= '\u4E00' && c <= '\u9FFF');
        // Hiragana and katakana ranges; at least two kana give "ja" before the ideograph count is
        // considered.
        int jp = text.Count(c => (c >= '\u3040' && c <= '\u309F') || (c >= '\u30A0' && c <= '\u30FF'));
        int ko = text.Count(c => c >= '\uAC00' && c <= '\uD7AF');
        // Thresholds of two characters mean a single ideograph or kana in a Latin-script line does
        // not decide the language.
        if (jp >= 2) return "ja";
        if (cjk >= 2) return "zh";
        if (ko >= 2) return "ko";

        // Each language scores one point per distinct marker found. Example: "ich bin nicht hier"
        // scores de 3 (ich, nicht, hier) and nl 1 (hier), so "de" wins.
        var scores = new Dictionary<string, int>
        {
            ["en"] = CountWords(s, new[] { " the ", " and ", " you ", " your ", " what ", " what's ", " are ", " i'm ", " im ", " i've ", " ive ", " i'll ", " ill ", " my ", " me ", " we ", " they ", " this ", " that ", " just ", " really ", " still ", " with ", " from ", " have ", " has ", " was ", " were ", " for ", " is ", " not ", " no ", " yes ", " lol ", " haha ", " anyone ", " someone ", " need ", " want ", " here ", " there ", " how ", " why ", " where ", " who ", " can ", " could ", " would ", " should " }),
            ["de"] = CountWords(s, new[] { " der ", " die ", " das ", " den ", " dem ", " des ", " und ", " ich ", " mich ", " mir ", " mein ", " meine ", " nicht ", " ist ", " sind ", " war ", " waren ", " für ", " von ", " mit ", " was ", " wer ", " warum ", " wo ", " wie ", " hier ", " dort ", " bitte ", " auch ", " noch ", " schon ", " kann ", " können ", " habe ", " haben ", " hallo ", " wirklich " }),
            ["fr"] = CountWords(s, new[] { " le ", " la ", " les ", " des ", " une ", " un ", " et ", " je ", " j'ai ", " vous ", " nous ", " pour ", " avec ", " est ", " sont ", " pas ", " dans ", " que ", " qui ", " pourquoi ", " comment ", " ici ", " bonjour " }),
            ["es"] = CountWords(s, new[] { " el ", " la ", " los ", " las ", " un ", " una ", " y ", " yo ", " tú ", " usted ", " nosotros ", " para ", " con ", " es ", " son ", " no ", " que ", " quién ", " cómo ", " dónde ", " aquí ", " hola " }),
            ["it"] = CountWords(s, new[] { " il ", " lo ", " la ", " gli ", " un ", " una ", " e ", " io ", " tu ", " che ", " per ", " con ", " sono ", " non ", " come ", " dove ", " perché ", " qui ", " ciao " }),
            ["nl"] = CountWords(s, new[] { " de ", " het ", " een ", " en ", " ik ", " jij ", " je ", " wij ", " voor ", " met ", " niet ", " zijn ", " is ", " wat ", " wie ", " waar ", " hoe ", " hier ", " hallo " }),
            ["pt"] = CountWords(s, new[] { " o ", " a ", " os ", " as ", " um ", " uma ", " e ", " eu ", " você ", " nós ", " para ", " com ", " não ", " que ", " como ", " onde ", " aqui ", " olá " }),
            ["pl"] = CountWords(s, new[] { " i ", " nie ", " jest ", " są ", " to ", " że ", " jak ", " gdzie ", " dla ", " z ", " na ", " czy ", " tak ", " tutaj ", " cześć " })
        };
        // Ties keep the enumeration order of the dictionary, because OrderByDescending is a stable
        // sort.
        var best = scores.OrderByDescending(x => x.Value).First();
        // A best score of 0 means no marker matched, and English is assumed.
        return best.Value <= 0 ? "en" : best.Key;
    }

    /// <summary>
    /// Counts how many listed markers occur at least once: "the the the" scores 1, not 3.
    /// </summary>
    private static int CountWords(string text, IEnumerable<string> words)
    {
        // Ordinal comparison on text that is already lower-cased, so markers must be written in
        // lower case.
        return words.Sum(w => text.Contains(w, StringComparison.Ordinal) ? 1 : 0);
    }

    /// <summary>
    /// Returns the input unchanged when it is blank or the detected source equals the target.
    /// Otherwise it uses the cache, then either LibreTranslate or MyMemory with its fallback.
    /// Results equal to the input are never cached, so echoed text is requested again next time.
    /// Network errors from the LibreTranslate path propagate to the caller.
    /// </summary>
    private async Task<string> TranslateChatTextAsync(string text, string source, string target)
    {
        // Example: a message detected as "de" with target "de" is returned without any request.
        if (string.IsNullOrWhiteSpace(text) || string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return text;
        // The key includes the provider, so switching providers does not reuse another provider's
        // translations.
        var key = chatProvider + "|" + source + "|" + target + "|" + text;
        // TryGetValue is safe here even if another task is adding entries, because the dictionary
        // is concurrent.
        if (translationCache.TryGetValue(key, out var cached)) return cached;

        string result = text;
        // Case-insensitive provider check; every other value falls through to MyMemory.
        if (chatProvider.Equals("libretranslate", StringComparison.OrdinalIgnoreCase))
        {
            // LibreTranslate is sent source "auto", so the local language guess is not used on
            // this path.
            var dict = new Dictionary<string, string>
            {
                ["q"] = text,
                ["source"] = "auto",
                ["target"] = target,
                ["format"] = "text"
            };
            // The API key is added only when one is set.
            if (!string.IsNullOrWhiteSpace(libreTranslateApiKey)) dict["api_key"] = libreTranslateApiKey;
            using var content = new StringContent(JsonSerializer.Serialize(dict), Encoding.UTF8, "application/json");
            // POST of the JSON body to the configured endpoint through the shared client and its
            // 12-second timeout.
            using var response = await translationHttp.PostAsync(libreTranslateEndpoint, content);
            // A non-success status throws, and the caller then shows the original text.
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A missing or null translatedText keeps the original.
            result = doc.RootElement.TryGetProperty("translatedText", out var translated) ? translated.GetString() ?? text : text;
        }
        else
        {
            // MyMemory accepts at most 500 bytes per request. Long lines are
            // split on sentence boundaries before being joined again.
            var parts = SplitForMyMemory(text, 480);
            // Pre-sized to the chunk count, since each chunk yields one translated part.
            var translatedParts = new List<string>(parts.Count);
            foreach (var part in parts)
            {
                // Chunks are translated one after another and kept in order, so the joined result
                // follows the original sentence order.
                translatedParts.Add(await TranslateMyMemoryPartAsync(part, source, target));
                // Be gentle with the public free endpoint when one message is unusually long.
                if (parts.Count > 1) await Task.Delay(100);
            }
            // Chunks are rejoined with single spaces, so whitespace runs between sentences
            // collapse to one space.
            result = string.Join(" ", translatedParts).Trim();
        }

        // A blank provider result falls back to the input text.
        result = string.IsNullOrWhiteSpace(result) ? text : result;
        // Only a real change is cached; a provider echo stays uncached and is retried on the next
        // occurrence.
        if (!string.Equals(result.Trim(), text.Trim(), StringComparison.Ordinal))
        {
            translationCache[key] = result;
            // Above 2000 entries, one entry is removed: whichever key the dictionary enumerates
            // first, which is not necessarily the oldest.
            if (translationCache.Count > 2000) translationCache.TryRemove(translationCache.Keys.First(), out _);
        }
        return result;
    }

    /// <summary>
    /// Translates one chunk through MyMemory. On 429, a 5xx status, an exception or any other
    /// non-success status, it waits 750 ms and tries once more, then uses the Google endpoint. A
    /// successful reply that reports an exhausted quota, is blank, or echoes the input also goes to
    /// the Google endpoint.
    /// </summary>
    private async Task<string> TranslateMyMemoryPartAsync(string text, string source, string target)
    {
        // MyMemory needs an explicit source, so a blank code becomes "en".
        var safeSource = string.IsNullOrWhiteSpace(source) ? "en" : source;
        // The pipe inside the language pair is escaped too: "en|de" becomes "en%7Cde".
        var pair = Uri.EscapeDataString(safeSource + "|" + target);
        // The query text is fully escaped, so spaces, ampersands and non-ASCII characters cannot
        // break the URL.
        var url = "https://api.mymemory.translated.net/get?q=" + Uri.EscapeDataString(text) + "&langpair=" + pair;

        // Free translation providers sometimes return an error/echo shortly after a burst
        // of requests. Retry once, then fall back to a second free browserless provider.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var response = await translationHttp.GetAsync(url);
                // Rate-limit and server errors get the same retry-then-fallback path as
                // exceptions.
                if (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
                {
                    // The first failure waits 750 ms and retries; continue skips straight to the
                    // second pass.
                    if (attempt == 0) { await Task.Delay(750); continue; }
                    // A second rate-limit or server error goes to the Google endpoint instead of
                    // failing.
                    return await TranslateGoogleFallbackAsync(text, safeSource, target);
                }
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // Only a JSON true counts as exhausted; a missing flag or a false value does not.
                var quotaFinished = doc.RootElement.TryGetProperty("quotaFinished", out var q) && q.ValueKind == JsonValueKind.True;
                var translated = doc.RootElement.TryGetProperty("responseData", out var data)
                    && data.TryGetProperty("translatedText", out var translatedProp)
                    ? translatedProp.GetString()
                    : null;
                // A MyMemory result is accepted only when the quota is not exhausted, the text is
                // not blank, and it differs from the input after trimming.
                if (!quotaFinished && !string.IsNullOrWhiteSpace(translated) && !string.Equals(translated.Trim(), text.Trim(), StringComparison.Ordinal))
                    return translated.Trim();
                // An unusable success reply goes to the fallback directly, without the 750 ms
                // retry.
                return await TranslateGoogleFallbackAsync(text, safeSource, target);
            }
            catch
            {
                // Exceptions, including timeouts, JSON errors and non-success statuses thrown by
                // EnsureSuccessStatusCode, follow the same one-retry rule.
                if (attempt == 0) { await Task.Delay(750); continue; }
                return await TranslateGoogleFallbackAsync(text, safeSource, target);
            }
        }
        return await TranslateGoogleFallbackAsync(text, safeSource, target);
    }

    /// <summary>
    /// Last-resort translation through the public Google translate endpoint. It never throws: every
    /// failure, blank result or unexpected shape returns the original text.
    /// </summary>
    private static async Task<string> TranslateGoogleFallbackAsync(string text, string source, string target)
    {
        try
        {
            // Same shortcut as TranslateChatTextAsync: blank text, or the same source and target,
            // returns at once.
            if (string.IsNullOrWhiteSpace(text) || string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return text;
            // Source, target and text are each URL-escaped. dt=t asks for translated text segments
            // only.
            var url = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=" + Uri.EscapeDataString(source) + "&tl=" + Uri.EscapeDataString(target) + "&dt=t&q=" + Uri.EscapeDataString(text);
            using var response = await translationHttp.GetAsync(url);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // Anything other than a non-empty top-level array returns the original.
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0) return text;
            var sb = new StringBuilder();
            // The first top-level element holds the segments, and each segment's first item is its
            // translated text. Example: segments ["Hallo ", …] and ["Welt", …] give "Hallo Welt".
            // A non-string first item throws and the catch returns the original.
            foreach (var seg in root[0].EnumerateArray()) if (seg.ValueKind == JsonValueKind.Array && seg.GetArrayLength() > 0) sb.Append(seg[0].GetString());
            var result = sb.ToString().Trim();
            // An empty join falls back to the original text.
            return string.IsNullOrWhiteSpace(result) ? text : result;
        }
        catch { return text; }
    }

    /// <summary>
    /// Splits text into chunks of at most maxBytes UTF-8 bytes. It cuts after '.', '!' or '?'
    /// followed by whitespace, then packs words greedily inside any sentence still too long. A
    /// single word longer than the limit becomes its own oversized chunk. Input with no content
    /// returns one chunk holding the trimmed text.
    /// </summary>
    private static List<string> SplitForMyMemory(string text, int maxBytes)
    {
        var normalized = text.Trim();
        var chunks = new List<string>();
        // The lookbehind keeps the punctuation with its sentence: "Hi. Ok!" splits into "Hi." and
        // "Ok!".
        var sentences = Regex.Split(normalized, @"(?<=[.!?])\s+");
        foreach (var sentenceRaw in sentences)
        {
            var sentence = sentenceRaw.Trim();
            if (string.IsNullOrEmpty(sentence)) continue;
            // Limits are counted in UTF-8 bytes, not characters: 480 ASCII characters fit, but an
            // umlaut uses two bytes.
            if (Encoding.UTF8.GetByteCount(sentence) <= maxBytes)
            {
                chunks.Add(sentence);
                continue;
            }

            // Words are packed into this builder until adding one more would exceed the byte
            // limit.
            var current = new StringBuilder();
            foreach (var word in sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Builds the trial chunk; current's text is converted to a string for the
                // concatenation.
                var candidate = current.Length == 0 ? word : current + " " + word;
                // The current chunk is flushed only when it is non-empty. A first word that is
                // already too long is kept whole rather than producing an empty chunk.
                if (Encoding.UTF8.GetByteCount(candidate) > maxBytes && current.Length > 0)
                {
                    chunks.Add(current.ToString());
                    current.Clear();
                    current.Append(word);
                }
                else current = new StringBuilder(candidate);
            }
            // Flushes the last partial chunk of a long sentence.
            if (current.Length > 0) chunks.Add(current.ToString());
        }
        // Empty or whitespace input still yields one chunk, so the caller always makes at least
        // one request.
        return chunks.Count == 0 ? new List<string> { normalized } : chunks;
    }

    /// <summary>
    /// Chat counterpart of ShowBattlelogOverlay: it builds the overlay once, places it, wires
    /// layout saving, shows it and replays recent lines. When the overlay already exists, it only
    /// re-shows and activates it.
    /// </summary>
    private void ShowChatTranslatorOverlay()
    {
        if (chatTranslatorOverlay == null || chatTranslatorOverlay.IsDisposed)
        {
            // Owner null, TopLevel and ShowInTaskbar make it an independent window, so minimizing
            // the main form does not hide it.
            chatTranslatorOverlay = new ChatTranslatorOverlayForm(webViewEnvironment)
            {
                StartPosition = FormStartPosition.Manual,
                Size = new System.Drawing.Size(Math.Max(320, chatOverlayWidth), Math.Max(300, chatOverlayHeight)),
                OverlayOpacity = chatOverlayOpacity,
                Owner = null,
                TopLevel = true,
                ShowInTaskbar = true
            };
            // Falls back to a 1920 by 1080 area when no primary screen is reported.
            var screen = Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
            // Default position: right edge of the screen, below the battlelog overlay.
            chatTranslatorOverlay.Location = chatOverlayLeft >= 0 && chatOverlayTop >= 0
                ? new System.Drawing.Point(chatOverlayLeft, chatOverlayTop)
                : new System.Drawing.Point(Math.Max(0, screen.Right - chatTranslatorOverlay.Width - 30), Math.Max(0, screen.Top + 500));
            // Click-through and the original-text setting are applied before the first Show.
            chatTranslatorOverlay.SetClickThrough(chatOverlayClickThrough);
            chatTranslatorOverlay.SetShowOriginal(chatShowOriginal);
            // When the overlay's browser becomes ready, it receives the recent lines of the active
            // chat file.
            chatTranslatorOverlay.CoreReady += ReplayActiveChatToOverlay;
            // FormClosing and FormClosed both save; the second save also clears the reference and
            // updates the page.
            chatTranslatorOverlay.FormClosing += (_, _) => SaveChatTranslatorSettings();
            // Clearing the reference makes the next ShowChatTranslatorOverlay build a new form.
            chatTranslatorOverlay.FormClosed += (_, _) =>
            {
                SaveChatTranslatorSettings();
                chatTranslatorOverlay = null;
                SendChatTranslatorUiState();
            };
            // Resize fires repeatedly while the user drags a border, so the settings file is
            // written on each step, not once at the end.
            chatTranslatorOverlay.Resize += (_, _) => { chatOverlayWidth = chatTranslatorOverlay.Width; chatOverlayHeight = chatTranslatorOverlay.Height; SaveChatTranslatorSettings(); SendChatTranslatorUiState(); };
            // Lets the overlay itself ask for its current size to be stored.
            chatTranslatorOverlay.SaveLayoutRequested += () => { chatOverlayWidth = chatTranslatorOverlay.Width; chatOverlayHeight = chatTranslatorOverlay.Height; SaveChatTranslatorSettings(); SendChatTranslatorUiState(); };
            // As with the battlelog overlay, moves while the window is hidden are not stored.
            chatTranslatorOverlay.Move += (_, _) =>
            {
                if (chatTranslatorOverlay.Visible)
                {
                    chatOverlayLeft = chatTranslatorOverlay.Left;
                    chatOverlayTop = chatTranslatorOverlay.Top;
                    SaveChatTranslatorSettings();
                }
            };
            // Shown before the readiness check, so a browser that became ready during construction
            // is replayed immediately below.
            chatTranslatorOverlay.Show();
            chatTranslatorOverlay.BringToFront();
            // If the overlay browser is not ready yet, the CoreReady subscription above performs
            // the replay later.
            if (chatTranslatorOverlay.IsCoreReady) ReplayActiveChatToOverlay();
        }
        else
        {
            chatTranslatorOverlay.Show();
            chatTranslatorOverlay.Activate();
        }
        SendChatTranslatorUiState();
    }

    /// <summary>
    /// Re-translates the last 40 non-blank lines of the active chat file and sends them. The
    /// overlay session is not reset here, unlike the battlelog replay, and cached translations make
    /// repeated lines cheap.
    /// </summary>
    private void ReplayActiveChatToOverlay()
    {
        // Skipped while no overlay exists or its browser is not ready yet.
        if (chatTranslatorOverlay == null || !chatTranslatorOverlay.IsCoreReady) return;
        if (string.IsNullOrWhiteSpace(activeChatFile) || !System.IO.File.Exists(activeChatFile)) return;
        try
        {
            // ReadLines streams the file and TakeLast keeps only the final 40 non-blank lines.
            var lines = System.IO.File.ReadLines(activeChatFile)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .TakeLast(40)
                .ToArray();
            // Fire-and-forget; the batch reaches both the overlay and the page when translation
            // finishes.
            _ = TranslateAndSendChatLinesAsync(lines);
        }
        catch { }
    }

    /// <summary>
    /// Hides without closing, so the overlay keeps its state and receives messages while hidden.
    /// </summary>
    private void HideChatTranslatorOverlay() => chatTranslatorOverlay?.Hide();
    /// <summary>
    /// Flips the paused flag of the chat overlay, if one exists.
    /// </summary>
    private void ToggleChatTranslatorPause() => chatTranslatorOverlay?.SetPaused(!(chatTranslatorOverlay?.Paused ?? false));
    /// <summary>
    /// The overlay is updated before saving, because SaveChatTranslatorSettings copies the
    /// overlay's ClickThrough back into the field.
    /// </summary>
    private void SetChatTranslatorClickThrough(bool value)
    {
        chatOverlayClickThrough = value;
        chatTranslatorOverlay?.SetClickThrough(value);
        SaveChatTranslatorSettings();
        SendChatTranslatorUiState();
    }

    /// <summary>
    /// Same 0.25 to 1 clamp as loading: a page value of 0.1 is stored and applied as 0.25.
    /// </summary>
    private void SetChatTranslatorOpacity(double value)
    {
        chatOverlayOpacity = Math.Clamp(value, .25, 1);
        if (chatTranslatorOverlay != null) chatTranslatorOverlay.OverlayOpacity = chatOverlayOpacity;
        SaveChatTranslatorSettings();
        SendChatTranslatorUiState();
    }

    /// <summary>
    /// Restores the chat overlay defaults. With an overlay open, it is resized and moved 30 pixels
    /// from the right edge and 500 below the top, and the Resize and Move handlers store those real
    /// coordinates instead of -1.
    /// </summary>
    private void ResetChatTranslatorLayout()
    {
        // These defaults must match the field initializers, so a reset gives the same layout as a
        // first start.
        chatOverlayLeft = -1; chatOverlayTop = -1; chatOverlayWidth = 480; chatOverlayHeight = 500; chatOverlayOpacity = .94; chatOverlayClickThrough = false;
        // With no overlay open, the -1 coordinates are saved, and the next show uses the default
        // placement.
        if (chatTranslatorOverlay != null && !chatTranslatorOverlay.IsDisposed)
        {
            var screen = Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
            // Opacity and click-through go first: the Resize and Move handlers save the overlay's live values.
            chatTranslatorOverlay.OverlayOpacity = chatOverlayOpacity;
            chatTranslatorOverlay.SetClickThrough(false);
            chatTranslatorOverlay.Size = new System.Drawing.Size(chatOverlayWidth, chatOverlayHeight);
            chatTranslatorOverlay.Location = new System.Drawing.Point(Math.Max(0, screen.Right - chatOverlayWidth - 30), Math.Max(0, screen.Top + 500));
        }
        // Saving after the move writes the final position to the settings file.
        SaveChatTranslatorSettings();
        SendChatTranslatorUiState();
    }

    /// <summary>
    /// Opens the key-binding wizard, or brings the existing one back. Each bind it creates is
    /// passed to the page's receiveWizardBind function.
    /// </summary>
    private void OpenWizard()
    {
        // Reuse: a minimized wizard is restored and activated instead of opening a second copy.
        if (wizardForm != null && !wizardForm.IsDisposed)
        {
            wizardForm.WindowState = FormWindowState.Normal;
            wizardForm.Activate();
            return;
        }

        // A new instance is created only when none exists or the previous one was disposed.
        wizardForm = new WizardForm();
        // Each created bind is forwarded straight to the page while the wizard stays open.
        wizardForm.WizardBindCreated += (key, body, category) =>
        {
            try
            {
                // Each argument goes through JsonSerializer, so quotes, backslashes and line
                // breaks become valid JavaScript string literals.
                var js = "window.receiveWizardBind("
                    + JsonSerializer.Serialize(key) + ","
                    + JsonSerializer.Serialize(body) + ","
                    + JsonSerializer.Serialize(category)
                    + ");";
                // The script result is not awaited. If the browser is not initialized, the
                // exception is caught and the bind is dropped.
                _ = webView.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch { }
        };
        // Clearing the field lets the next openWizard message create a fresh instance.
        wizardForm.FormClosed += (_, _) => wizardForm = null;
        // Shown as owned by the main form, so it stays above it and minimizes together with it.
        wizardForm.Show(this);
    }
}
