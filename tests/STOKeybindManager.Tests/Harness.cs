/*
 * Base class for the UI tests, plus a local translation endpoint. Each test gets a fresh temporary
 * root through XDG_DATA_HOME, and settings files are written into DataRoot before MainForm starts.
 * The page side is driven by raising web messages on the WebView2 control and reading back the
 * lines it has shown. Waits pump the WinForms message loop on the test thread with
 * Application.DoEvents, so posted callbacks and navigation events run while a test waits. The
 * assembly attribute puts tests on an STA thread, which WinForms controls require.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using NUnit.Framework;

[assembly: Apartment(ApartmentState.STA)]

namespace STOKeybindManager.Tests;

/// <summary>
/// Runs the real MainForm under the browser stand-in: every test gets its own XDG_DATA_HOME, so
/// App/, battlelog.json and chattranslator.json live in a temporary folder.
/// </summary>
public abstract class Harness
{
    protected string DataRoot = "";
    protected string LogFolder = "";

    [SetUp]
    public void NewDataFolder()
    {
        // The GUID suffix gives each test its own folder, so settings and copied files do not
        // carry over between tests.
        var root = Path.Combine(Path.GetTempPath(), "sto-tests-" + Guid.NewGuid().ToString("N"));
        // This is a process-wide setting, and it is made before MainForm is created so the app
        // uses this root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        DataRoot = Path.Combine(root, "STOKeybindManager");
        LogFolder = Path.Combine(root, "logs");
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(LogFolder);
    }

    [TearDown]
    public void CloseForms()
    {
        // ToArray snapshots OpenForms first, because closing a form removes it from that
        // collection during the loop.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
        // The pump lets close handlers and queued callbacks finish before the next SetUp changes
        // XDG_DATA_HOME.
        Pump(200);
    }

    protected void WriteSettings(string file, object settings) =>
        File.WriteAllText(Path.Combine(DataRoot, file), JsonSerializer.Serialize(settings));

    protected JsonElement ReadSettings(string file) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(DataRoot, file))).RootElement;

    protected static MainForm StartMain()
    {
        var form = new MainForm();
        form.Show();
        // The browser core becomes ready only after a yield, so the navigation line appears only
        // once the message loop has run; this wait covers that.
        WaitFor(() => View(form).Lines.Any(l => l.StartsWith("navigate: file:")), "the main page to load");
        return form;
    }

    /// <summary>The form's visible browser control (MainForm's main one, not the hidden wiki one).</summary>
    protected static WebView2 View(Form form) => form.Controls.OfType<WebView2>().First();

    /// <summary>
    /// Single throws when no form of type T is open, or when more than one is.
    /// </summary>
    protected static T OpenForm<T>() where T : Form => Application.OpenForms.OfType<T>().Single();

    /// <summary>Every message of this type that the host posted to the page, in order.</summary>
    protected static List<JsonElement> Posted(WebView2 view, string type) =>
        view.Lines.Where(l => l.StartsWith("post: "))
            .Select(l => JsonDocument.Parse(l.Substring(6)).RootElement)
            .Where(m => m.GetProperty("type").GetString() == type)
            .ToList();

    /// <summary>
    /// Because found is assigned inside the predicate for each candidate and Any stops at the first
    /// match, found holds the matching message when the wait ends.
    /// </summary>
    protected static JsonElement WaitForPost(WebView2 view, string type, Func<JsonElement, bool> match, string what)
    {
        JsonElement found = default;
        WaitFor(() => Posted(view, type).Any(m => match(found = m)), what);
        return found;
    }

    protected static void Send(WebView2 view, string json)
    {
        // Raises WebMessageReceived on this thread, so the host's handler runs before this
        // returns; the 50 ms pump then lets posted follow-up work run.
        view.PostFromPage(json);
        Pump(50);
    }

    protected static void WaitFor(Func<bool> done, string what, double seconds = 20)
    {
        // The timeout defaults to 20 seconds and is polled roughly every 20 ms.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            // Assert.Fail throws, which ends both the loop and the test.
            if (DateTime.UtcNow > until) Assert.Fail("Timed out waiting for " + what);
            Pump(20);
        }
    }

    protected static void Pump(int milliseconds)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        // The do-while runs the message loop at least once, even for 0 ms, and Sleep(5) keeps the
        // loop from spinning.
        do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.UtcNow < until);
    }

    /// <summary>
    /// A missing string value becomes "" rather than null.
    /// </summary>
    protected static string[] Strings(JsonElement array, string property) =>
        array.EnumerateArray().Select(e => e.GetProperty(property).GetString() ?? "").ToArray();
}

/// <summary>
/// A LibreTranslate endpoint on 127.0.0.1: it answers each request with "target:text" and keeps
/// the texts it was asked to translate.
/// </summary>
public sealed class TranslationServer : IDisposable
{
    readonly HttpListener listener = new();
    /// <summary>
    /// A concurrent queue is used because Serve adds to it on a pool thread while the test thread
    /// reads it, in arrival order.
    /// </summary>
    public readonly ConcurrentQueue<string> Requests = new();
    public string Endpoint { get; }

    public TranslationServer()
    {
        // Port 0 lets the OS pick a free loopback port; the port is read back and released so
        // HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Endpoint = "http://127.0.0.1:" + port + "/translate";
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // Serve runs on the thread pool, so the constructor returns once the listener has started.
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await listener.GetContextAsync(); } catch { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            using var request = JsonDocument.Parse(await reader.ReadToEndAsync());
            var text = request.RootElement.GetProperty("q").GetString() ?? "";
            Requests.Enqueue(text);
            // Reads q and target from the JSON body; for example, target "de" and q "what is this"
            // give translatedText "de:what is this".
            var answer = JsonSerializer.Serialize(new { translatedText = request.RootElement.GetProperty("target").GetString() + ":" + text });
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Closing the listener stops IsListening and makes Serve's pending wait throw.
    /// </summary>
    public void Dispose() => listener.Close();
}
