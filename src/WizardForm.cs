/*
 * Shows a window that, once it is first shown, copies an HTML page embedded in the assembly into a
 * folder under local application data, starts WebView2 with its own user-data folder and navigates
 * to that copy. JSON messages posted by the page drive the form: "wizardResult" raises
 * WizardBindCreated with key, body and category, and "closeWizard" closes the window. Any startup
 * failure shows an error box and closes the form.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace STOKeybindManager;

/// <summary>
/// Hosts the self-contained STO Keybind Wizard page inside a WebView2 window.
/// When the page sends a result message, the key, command and category are
/// passed on through <see cref="WizardBindCreated"/>.
/// </summary>
public sealed class WizardForm : Form
{
    /// <summary>
    /// Docked to fill the client area; CoreWebView2 is only usable after EnsureCoreWebView2Async in
    /// StartAsync completes.
    /// </summary>
    private readonly WebView2 webView = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Arguments are key, command body and category, in that order.
    /// </summary>
    public event Action<string, string, string>? WizardBindCreated;

    public WizardForm()
    {
        Text = "STO Keybind Wizard";
        Width = 1120;
        Height = 760;
        MinimumSize = new Size(850, 620);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(7, 9, 16);
        Controls.Add(webView);
        // Starting in Shown rather than the constructor means the window handle exists for
        // BeginInvoke and the owned MessageBox.
        Shown += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            var appRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "STOKeybindManager",
                "App");
            Directory.CreateDirectory(appRoot);
            var htmlPath = Path.Combine(appRoot, "STO_Keybind_Wizard.html");
            var assembly = Assembly.GetExecutingAssembly();

            // A missing resource yields null, which the throw below turns into the error dialog.
            using var stream = assembly.GetManifestResourceStream("STOKeybindManager.STO_Keybind_Wizard.html");
            if (stream is null)
            {
                throw new InvalidOperationException("Embedded wizard resource not found.");
            }
            using FileStream file = new(
                htmlPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read);
            // FileMode.Create overwrites the copy each time, so the page matches the embedded
            // version.
            await stream.CopyToAsync(file);

            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "STOKeybindManager",
                "WizardWebView2");
            Directory.CreateDirectory(userData);
            // A null browser folder uses the installed WebView2 runtime; the separate user-data
            // folder keeps this browser profile apart.
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await webView.EnsureCoreWebView2Async(environment);

            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.WebMessageReceived += (_, args) =>
            {
                try
                {
                    using var document = JsonDocument.Parse(args.WebMessageAsJson);
                    var root = document.RootElement;
                    // A message without "type" gives null, matching neither branch, so it is
                    // ignored.
                    var type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
                    if (type == "wizardResult")
                    {
                        // GetProperty throws when "key" or "body" is absent, which the catch below
                        // swallows; a JSON null becomes "".
                        var key = root.GetProperty("key").GetString() ?? "";
                        var body = root.GetProperty("body").GetString() ?? "";
                        // Defaults to "space" when "category" is absent or null, e.g.
                        // {"type":"wizardResult","key":"F1","body":"x"} gives category "space".
                        var category = root.TryGetProperty("category", out var categoryElement)
                            ? categoryElement.GetString() ?? "space"
                            : "space";
                        // Queued with BeginInvoke, so subscribers run after this message handler
                        // returns.
                        BeginInvoke(new Action(() => WizardBindCreated?.Invoke(key, body, category)));
                    }
                    else if (type == "closeWizard")
                    {
                        BeginInvoke(new Action(Close));
                    }
                }
                catch
                {
                    // Ignore malformed page messages.
                }
            };

            // The local path is turned into a file URI for navigation.
            webView.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
        }
        catch (Exception error)
        {
            MessageBox.Show(
                this,
                "The Keybind Wizard could not be loaded.\r\n\r\n" + error.Message,
                "STO Keybind Wizard",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Close();
        }
    }
}
