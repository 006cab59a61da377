/*
 * Drives the main window through the browser control's message path: each test starts MainForm
 * against a fresh data folder, sends page messages with Send and checks what the host navigated
 * to, posted or ran as script by reading the lines the control has shown. The tests cover the
 * startup file copies, the exit message, the wizard window's single instance and its hand-off of
 * binds, the checks on wiki search requests and the limits applied to stored overlay settings.
 * Harness supplies the data folder, the waiting loops and the message helpers.
 */
using NUnit.Framework;

namespace STOKeybindManager.Tests;

public class AppTests : Harness
{
    [Test]
    public void Start_CopiesThePageAndSoundToAppAndLoadsThePage()
    {
        var form = StartMain();
        // The page is expected under DataRoot/App, so the navigation line must carry that file's
        // URI in AbsoluteUri form, the same text the control writes after "navigate: ".
        var page = Path.Combine(DataRoot, "App", "STO_Keybind_Manager.html");

        Assert.That(View(form).Lines, Has.Member("navigate: " + new Uri(page).AbsoluteUri));
        Assert.That(File.ReadAllText(page), Does.Contain("window.receiveWizardBind"));
        Assert.That(File.Exists(Path.Combine(DataRoot, "App", "sounds", "startup.wav")));
        // The splash is looked for as a Panel on the form; waiting for it to go lets the test end
        // after the startup sequence rather than in the middle of it.
        WaitFor(() => !form.Controls.OfType<Panel>().Any(), "the splash to go");
    }

    [Test]
    public void ExitMessage_ClosesTheWindowAndStopsMonitoring()
    {
        // Monitoring needs a directory, so the settings point at the empty per-test log folder.
        WriteSettings("battlelog.json", new { directory = LogFolder });
        var form = StartMain();
        var view = View(form);
        Send(view, "{\"type\":\"battlelogStart\"}");
        // Polls until a battlelogState with monitoring true has been posted, so the exit below is
        // known to stop a running monitor.
        WaitForPost(view, "battlelogState", m => m.GetProperty("monitoring").GetBoolean(), "monitoring to start");

        Send(view, "{\"type\":\"exit\"}");

        WaitFor(() => form.IsDisposed, "the window to close");
        // The last posted state must report monitoring false. Lines stays readable after the form
        // is disposed because it copies the control's own list, not the disposed log box.
        Assert.That(Posted(view, "battlelogState").Last().GetProperty("monitoring").GetBoolean(), Is.False);
    }

    [Test]
    public void Wizard_OpensOnceHandsItsBindsToTheMainPageAndCloses()
    {
        var view = View(StartMain());
        Send(view, "{\"type\":\"openWizard\"}");
        // OpenForms is polled because the wizard may open after Send's short pump has returned.
        WaitFor(() => Application.OpenForms.OfType<WizardForm>().Any(), "the wizard to open");
        var wizard = OpenForm<WizardForm>();
        var wizardView = View(wizard);
        var wizardPage = new Uri(Path.Combine(DataRoot, "App", "STO_Keybind_Wizard.html")).AbsoluteUri;
        // The wizard's view navigates only after its own core is ready, so its page line is waited
        // for.
        WaitFor(() => wizardView.Lines.Contains("navigate: " + wizardPage), "the wizard page");

        // A second openWizard while one is open must not create another; the count is checked
        // right after Send's 50 ms pump.
        Send(view, "{\"type\":\"openWizard\"}");
        Assert.That(Application.OpenForms.OfType<WizardForm>().Count(), Is.EqualTo(1));

        // This bind carries category "ground"; the next one has no category and is expected on the
        // main page with "space", the default.
        Send(wizardView, "{\"type\":\"wizardResult\",\"key\":\"F5\",\"body\":\"Target_Enemy_Near $$ FireAll\",\"category\":\"ground\"}");
        Send(wizardView, "{\"type\":\"wizardResult\",\"key\":\"F6\",\"body\":\"FirePhasers\"}");
        // Each wizardResult becomes one receiveWizardBind call on the main page, with key, body
        // and category written as JSON strings.
        WaitFor(() => view.Lines.Contains("script: window.receiveWizardBind(\"F5\",\"Target_Enemy_Near $$ FireAll\",\"ground\");")
            && view.Lines.Contains("script: window.receiveWizardBind(\"F6\",\"FirePhasers\",\"space\");"), "both binds on the main page");

        // closeWizard is sent from the wizard's own page, not from the main one.
        Send(wizardView, "{\"type\":\"closeWizard\"}");
        WaitFor(() => wizard.IsDisposed, "the wizard to close");
    }

    [Test]
    public void WikiSearch_GoesThroughTheHiddenBrowserAndRejectsOtherRequests()
    {
        var form = StartMain();
        var view = View(form);
        // A search API address with the query "Phaser"; the first request below uses a plain
        // article address instead.
        var api = "https://stowiki.net/w/api.php?action=query&list=search&format=json&srsearch=Phaser";

        // Two requests are rejected: this one because its address is not the API, the next because
        // its requestId is empty.
        Send(view, "{\"type\":\"buildWikiSearch\",\"requestId\":\"other\",\"url\":\"https://stowiki.net/wiki/Phaser\"}");
        Send(view, "{\"type\":\"buildWikiSearch\",\"requestId\":\"\",\"url\":\"" + api + "\"}");
        var answers = Posted(view, "buildWikiSearchResult");
        // Each rejection is answered, in send order, with its own requestId echoed back, ok false
        // and the same error text.
        Assert.That(answers.Select(a => a.GetProperty("requestId").GetString()), Is.EqualTo(new[] { "other", "" }));
        Assert.That(answers.Select(a => a.GetProperty("ok").GetBoolean()), Has.All.False);
        Assert.That(answers.Select(a => a.GetProperty("error").GetString()), Has.All.EqualTo("Invalid Wiki request."));

        Send(view, "{\"type\":\"buildWikiSearch\",\"requestId\":\"r1\",\"url\":\"" + api + "\"}");
        // The hidden browser is the last WebView2 among the form's controls; View takes the first.
        var wikiView = form.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Last();
        WaitFor(() => wikiView.Lines.Contains("navigate: " + api), "the hidden browser to load the API address");
        // Only the startup navigation appears on the main view, so the search did not load
        // anything into it.
        Assert.That(view.Lines.Where(l => l.StartsWith("navigate:")).Count(), Is.EqualTo(1), "the main page stays");
    }

    [Test]
    public void StoredSettings_AreReadAtStartWithinTheirLimits()
    {
        // Width and height 100 and opacity 5.0 are out of range; left 10 and top 20 are within
        // limits.
        WriteSettings("battlelog.json", new { directory = LogFolder, left = 10, top = 20, width = 100, height = 100, opacity = 5.0, clickThrough = true });
        WriteSettings("chattranslator.json", new { directory = LogFolder, target = "fr", provider = "libretranslate", endpoint = "http://127.0.0.1:9/translate", showOriginal = true, width = 100, height = 100, opacity = 0.1, clickThrough = true });
        var view = View(StartMain());

        // Both messages are expected to make the host post its current state, which the assertions
        // below read.
        Send(view, "{\"type\":\"battlelogStop\"}");
        Send(view, "{\"type\":\"chatStateRequest\"}");

        var battlelog = Posted(view, "battlelogState").Last();
        Assert.That(battlelog.GetProperty("directory").GetString(), Is.EqualTo(LogFolder));
        // Positions pass through unchanged, while 100×100 is raised to the minimum size of
        // 300×220.
        Assert.That(new[] { "left", "top", "width", "height" }.Select(p => battlelog.GetProperty(p).GetInt32()), Is.EqualTo(new[] { 10, 20, 300, 220 }));
        // An opacity of 5.0 is clamped down to 1.0.
        Assert.That(battlelog.GetProperty("opacity").GetDouble(), Is.EqualTo(1.0));
        Assert.That(battlelog.GetProperty("clickThrough").GetBoolean(), Is.True);

        var chat = Posted(view, "chatTranslatorState").Last();
        Assert.That(new[] { "target", "provider", "endpoint" }.Select(p => chat.GetProperty(p).GetString()), Is.EqualTo(new[] { "fr", "libretranslate", "http://127.0.0.1:9/translate" }));
        // Chat overlay minimums: 100×100 becomes 320×300, and opacity 0.1 is raised to 0.25.
        Assert.That(new[] { "width", "height" }.Select(p => chat.GetProperty(p).GetInt32()), Is.EqualTo(new[] { 320, 300 }));
        Assert.That(chat.GetProperty("opacity").GetDouble(), Is.EqualTo(0.25));
        Assert.That(chat.GetProperty("showOriginal").GetBoolean() && chat.GetProperty("clickThrough").GetBoolean(), Is.True);
    }
}
