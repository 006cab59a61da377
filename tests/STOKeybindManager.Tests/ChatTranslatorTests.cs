/*
 * Checks the chat translator against a local HTTP translation endpoint started for each test: chat
 * log lines are parsed, their language is detected, only text not already in the target language
 * is sent out, and the results are posted to the page and to an overlay. NUnit runs a base class's
 * SetUp first, so Harness has made LogFolder and DataRoot before StartServer writes settings that
 * point at the server. StartTranslating writes the whole log before the main window starts, so the
 * first posted message covers every existing line.
 */
using Microsoft.Web.WebView2.WinForms;
using NUnit.Framework;

namespace STOKeybindManager.Tests;

public class ChatTranslatorTests : Harness
{
    /// <summary>
    /// A fresh server is created for each test and disposed in StopServer.
    /// </summary>
    TranslationServer server = null!;
    string chatLog = "";

    [SetUp]
    public void StartServer()
    {
        server = new TranslationServer();
        chatLog = Path.Combine(LogFolder, "chatlog_2026-12-14.log");
        // With target "de", the server answers "de:" plus the text, which is the form the
        // assertions expect.
        WriteSettings("chattranslator.json", new { directory = LogFolder, provider = "libretranslate", endpoint = server.Endpoint, target = "de" });
    }

    [TearDown]
    public void StopServer() => server.Dispose();

    /// <summary>
    /// Writes the log, starts MainForm and then starts monitoring, returning the main view.
    /// </summary>
    WebView2 StartTranslating(params string[] lines)
    {
        File.WriteAllText(chatLog, string.Join("\n", lines) + "\n");
        var view = View(StartMain());
        Send(view, "{\"type\":\"chatStart\"}");
        return view;
    }

    /// <summary>
    /// True only when the messages array holds exactly these Translation values, in order.
    /// </summary>
    static bool Translations(System.Text.Json.JsonElement m, params string[] translations) =>
        Strings(m.GetProperty("messages"), "Translation").SequenceEqual(translations);

    [Test]
    public void Start_SendsTheServersTranslationsAndThenEachNewLineAlone()
    {
        var view = StartTranslating("12:00:01 [Zone] Kira: where are you going", "12:00:02 [Fleet] Jean: what is this");
        // Both existing lines come back translated in a single message.
        WaitForPost(view, "chatTranslatorMessages", m => Translations(m, "de:where are you going", "de:what is this"), "the translations");

        File.AppendAllText(chatLog, "12:00:03 [Zone] Kira: see you there\n");
        // The appended line is translated and posted on its own.
        WaitForPost(view, "chatTranslatorMessages", m => Translations(m, "de:see you there"), "the new line alone");
        Assert.That(Posted(view, "chatTranslatorState").Last().GetProperty("monitoring").GetBoolean(), Is.True);
    }

    [Test]
    public void ChatLines_AreParsedDetectedAndOnlyForeignTextIsSent()
    {
        // Six lines in two formats, bracketed records and time-stamped lines; the record with an
        // unknown channel and the combat line are expected to be dropped, leaving four messages.
        var view = StartTranslating(
            "[7,20261214T120000,0,Kira@,0,Fleet Chat,Fleet]Ich habe das nicht gesehen",
            "[8,20261214T120001,0,Kira@,0,Somewhere,Mystery]dropped record",
            "12:00:02 [Zone] Jean: Je ne sais pas pourquoi il est ici",
            "12:00:03 [CombatOther] Kira: hits you for 50",
            "12:00:04 [NPC] Tanaka: 今日はいい天気ですね",
            "12:00:05 [System] 我们今天去哪里");

        var messages = WaitForPost(view, "chatTranslatorMessages", _ => true, "the messages").GetProperty("messages");
        Assert.That(Strings(messages, "Language"), Is.EqualTo(new[] { "de", "fr", "ja", "zh" }));
        // The channel decides the category: Fleet and Zone give CHAT, while NPC and System keep
        // their own.
        Assert.That(Strings(messages, "Category"), Is.EqualTo(new[] { "CHAT", "CHAT", "NPC", "SYSTEM" }));
        // The System line has no sender, so its channel is used as the sender.
        Assert.That(Strings(messages, "Sender"), Is.EqualTo(new[] { "Kira", "Jean", "Tanaka", "System" }));
        Assert.That(Strings(messages, "Channel"), Is.EqualTo(new[] { "Fleet", "Zone", "NPC", "System" }));
        Assert.That(Strings(messages, "ChannelName")[0], Is.EqualTo("Fleet Chat"));
        // The bracketed record's time field is shown as "12:00:00"; the other lines keep their
        // leading time.
        Assert.That(Strings(messages, "Time"), Is.EqualTo(new[] { "12:00:00", "12:00:02", "12:00:04", "12:00:05" }));
        Assert.That(Strings(messages, "Translation")[0], Is.EqualTo("Ich habe das nicht gesehen"));
        // The German line already matches the target, so it keeps its own text as Translation and
        // is never sent; only the other three reach the server, in order.
        Assert.That(server.Requests, Is.EqualTo(new[] { "Je ne sais pas pourquoi il est ici", "今日はいい天気ですね", "我们今天去哪里" }));
    }

    [Test]
    public void Overlay_ShowsTheTranslationsPausesAndKeepsItsSettings()
    {
        var view = StartTranslating("12:00:01 [Zone] Kira: where are you going");
        WaitForPost(view, "chatTranslatorMessages", _ => true, "the first translation");
        Send(view, "{\"type\":\"chatOverlay\"}");
        WaitFor(() => Application.OpenForms.OfType<ChatTranslatorOverlayForm>().Any(), "the overlay");
        var overlay = OpenForm<ChatTranslatorOverlayForm>();
        var overlayView = View(overlay);
        // A newly opened overlay is sent the translations that were already made.
        WaitForPost(overlayView, "messages", m => Translations(m, "de:where are you going"), "the replayed translation");

        // chatPause toggles, just as battlelogPause does; the second message below resumes.
        Send(view, "{\"type\":\"chatPause\"}");
        Assert.That(overlay.Paused, Is.True);
        var before = Posted(overlayView, "messages").Count;
        File.AppendAllText(chatLog, "12:00:02 [Zone] Kira: first held\n");
        WaitForPost(view, "chatTranslatorMessages", m => Translations(m, "de:first held"), "the first held line");
        File.AppendAllText(chatLog, "12:00:03 [Zone] Kira: second held\n");
        WaitForPost(view, "chatTranslatorMessages", m => Translations(m, "de:second held"), "the second held line");
        // While paused, the main page still gets translations, but the overlay receives none.
        Assert.That(Posted(overlayView, "messages").Count, Is.EqualTo(before));
        Send(view, "{\"type\":\"chatPause\"}");
        // On resume, both held translations arrive in one message, in append order.
        Assert.That(Translations(Posted(overlayView, "messages").Last(), "de:first held", "de:second held"));

        Send(view, "{\"type\":\"chatClickThrough\",\"value\":true}");
        Send(view, "{\"type\":\"chatOpacity\",\"value\":0.1}");
        // The chat overlay also raises an opacity of 0.1 to 0.25.
        Assert.That(overlay.ClickThrough && overlay.Opacity == 0.25, Is.True);
        var state = Posted(view, "chatTranslatorState").Last();
        Assert.That(state.GetProperty("clickThrough").GetBoolean() && state.GetProperty("opacity").GetDouble() == 0.25, Is.True);
        var saved = ReadSettings("chattranslator.json");
        Assert.That(saved.GetProperty("clickThrough").GetBoolean() && saved.GetProperty("opacity").GetDouble() == 0.25, Is.True);

        Send(view, "{\"type\":\"chatResetLayout\"}");
        saved = ReadSettings("chattranslator.json");
        // The chat reset opacity is 0.94, unlike the battlelog's 0.92.
        Assert.That(saved.GetProperty("opacity").GetDouble() == .94 && !saved.GetProperty("clickThrough").GetBoolean(), Is.True);
    }
}
