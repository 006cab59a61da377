/*
 * Writes combat log files into the per-test log folder and checks what the host's monitor posts
 * back: live data batches per file, a reset when a newer file appears, snapshots on request, and
 * the overlay window's parsed events, pausing, click-through, opacity and layout reset. The
 * constants give one damage line, one heal line and one line that is not combat; Line swaps the
 * ability name so appended lines can be told apart. Data builds the predicates that WaitForPost
 * matches live data messages against.
 */
using System.Text.Json;
using NUnit.Framework;

namespace STOKeybindManager.Tests;

public class BattlelogTests : Harness
{
    /// <summary>
    /// A critical hit; the overlay test expects its Source, Target, Type and Flags fields, with an
    /// Amount of 1200.5.
    /// </summary>
    const string Hit = "26:12:14:10:00:01.0::Kira,P[1@2 Kira@kira],,*,Klingon Bird-of-Prey,C[21 Space_Klingon_Bird_of_Prey],Phaser Beam Array,Pn.Pba,Phaser,Critical,1200.5,1000";
    /// <summary>
    /// Same source as its own target with negative amounts; it is expected as a heal that is not
    /// critical.
    /// </summary>
    const string Heal = "26:12:14:10:00:02.0::Kira,P[1@2 Kira@kira],,*,Kira,P[1@2 Kira@kira],Hazard Emitters,Pn.Haz,HitPoints,,-500,-500";
    /// <summary>
    /// Passed through in live data, but it yields no overlay event.
    /// </summary>
    const string Noise = "not a combat line";

    /// <summary>
    /// For example, Line("Torpedo") is the hit line with "Torpedo" as its ability, all other fields
    /// unchanged.
    /// </summary>
    static string Line(string ability) => Hit.Replace("Phaser Beam Array", ability);

    /// <summary>
    /// Lines are joined with "\n", and the file ends with a newline, the same form the appends
    /// below use.
    /// </summary>
    string NewLog(string name, params string[] lines)
    {
        var path = Path.Combine(LogFolder, name);
        File.WriteAllText(path, string.Join("\n", lines) + "\n");
        return path;
    }

    /// <summary>
    /// Matches by file path, reset flag and the exact lines in order. With no lines it matches only
    /// an empty batch, as posted on reset; Data(first, false, Heal) matches only the batch holding
    /// just the appended line.
    /// </summary>
    static Func<JsonElement, bool> Data(string file, bool reset, params string[] lines) => m =>
        m.GetProperty("file").GetString() == file && m.GetProperty("reset").GetBoolean() == reset
        && m.GetProperty("lines").EnumerateArray().Select(l => l.GetString()).SequenceEqual(lines);

    [Test]
    public void Monitoring_StreamsTheNewestLogAndFollowsANewerOne()
    {
        var first = NewLog("combatlog_2026-12-14_10.log", Hit, Noise);
        WriteSettings("battlelog.json", new { directory = LogFolder });
        var view = View(StartMain());

        Send(view, "{\"type\":\"battlelogStart\"}");
        // On start, the existing file arrives as one batch without reset, noise line included.
        WaitForPost(view, "battlelogLiveData", Data(first, false, Hit, Noise), "the file's lines");
        WaitForPost(view, "battlelogState", m => m.GetProperty("monitoring").GetBoolean() && m.GetProperty("file").GetString() == first, "monitoring state");

        File.AppendAllText(first, Heal + "\n");
        // Only the appended line is sent, so the monitor keeps its read position in the file.
        WaitForPost(view, "battlelogLiveData", Data(first, false, Heal), "the appended line alone");

        // A second log in the folder whose name sorts after the first, which the monitor is
        // expected to follow.
        var second = NewLog("combatlog_2026-12-14_11.log", Line("Torpedo"));
        // Switching files first posts an empty batch with reset true for the new path.
        WaitForPost(view, "battlelogLiveData", Data(second, true), "the reset for the newer file");
        // The new file's lines may arrive in one batch or several, so every batch for that path is
        // searched.
        WaitFor(() => Posted(view, "battlelogLiveData").Where(m => m.GetProperty("file").GetString() == second)
            .SelectMany(m => m.GetProperty("lines").EnumerateArray()).Any(l => l.GetString() == Line("Torpedo")), "the newer file from its start");

        Send(view, "{\"type\":\"battlelogLogCenterSnapshot\"}");
        // The snapshot request resends the current file's full content as a reset batch.
        WaitForPost(view, "battlelogLiveData", Data(second, true, Line("Torpedo")), "the snapshot");

        Send(view, "{\"type\":\"battlelogStop\"}");
        // Checked right after Send, so the stopped state must be posted while the message is
        // handled.
        Assert.That(Posted(view, "battlelogState").Last().GetProperty("monitoring").GetBoolean(), Is.False);
    }

    [Test]
    public void Overlay_ShowsParsedEventsPausesAndKeepsItsLayoutSettings()
    {
        var log = NewLog("combatlog_2026-12-14_10.log", Hit, Noise, Heal);
        // These layout values are replaced by the layout reset at the end of the test.
        WriteSettings("battlelog.json", new { directory = LogFolder, width = 600, height = 400 });
        var view = View(StartMain());
        Send(view, "{\"type\":\"battlelogStart\"}");
        Send(view, "{\"type\":\"battlelogOverlay\"}");
        WaitFor(() => Application.OpenForms.OfType<BattlelogOverlayForm>().Any(), "the overlay");
        var overlay = OpenForm<BattlelogOverlayForm>();
        var overlayView = View(overlay);

        // Opening the overlay replays the events from lines already read; the noise line gives
        // none, which leaves two events.
        var events = WaitForPost(overlayView, "events", _ => true, "the replayed events").GetProperty("events");
        Assert.That(Strings(events, "Ability"), Is.EqualTo(new[] { "Phaser Beam Array", "Hazard Emitters" }));
        var hit = events[0];
        Assert.That(new[] { "Source", "Target", "Type", "Flags" }.Select(p => hit.GetProperty(p).GetString()),
            Is.EqualTo(new[] { "Kira", "Klingon Bird-of-Prey", "Phaser", "Critical" }));
        Assert.That(hit.GetProperty("Amount").GetDouble(), Is.EqualTo(1200.5));
        Assert.That(hit.GetProperty("Critical").GetBoolean() && !hit.GetProperty("Heal").GetBoolean(), Is.True);
        Assert.That(events[1].GetProperty("Heal").GetBoolean() && !events[1].GetProperty("Critical").GetBoolean(), Is.True);

        // battlelogPause toggles: this first message sets Paused, and the second one below clears
        // it.
        Send(view, "{\"type\":\"battlelogPause\"}");
        Assert.That(overlay.Paused, Is.True);
        var before = Posted(overlayView, "events").Count;
        File.AppendAllText(log, Line("Torpedo") + "\n");
        // While paused, the main page still gets live data; only the overlay is held back.
        WaitForPost(view, "battlelogLiveData", Data(log, false, Line("Torpedo")), "the first held line");
        File.AppendAllText(log, Line("Mine") + "\n");
        WaitForPost(view, "battlelogLiveData", Data(log, false, Line("Mine")), "the second held line");
        // No events message reached the overlay during the pause.
        Assert.That(Posted(overlayView, "events").Count, Is.EqualTo(before));
        Send(view, "{\"type\":\"battlelogPause\"}");
        // On resume, the held lines arrive together in one events message, in append order.
        Assert.That(Strings(Posted(overlayView, "events").Last().GetProperty("events"), "Ability"), Is.EqualTo(new[] { "Torpedo", "Mine" }));

        Send(view, "{\"type\":\"battlelogClickThrough\",\"value\":true}");
        Send(view, "{\"type\":\"battlelogOpacity\",\"value\":0.1}");
        // An opacity of 0.1 is raised to 0.25; the same value must appear in the posted state and
        // in the saved file.
        Assert.That(overlay.ClickThrough && overlay.Opacity == 0.25, Is.True);
        var state = Posted(view, "battlelogState").Last();
        Assert.That(state.GetProperty("clickThrough").GetBoolean() && state.GetProperty("opacity").GetDouble() == 0.25, Is.True);
        var saved = ReadSettings("battlelog.json");
        Assert.That(saved.GetProperty("clickThrough").GetBoolean() && saved.GetProperty("opacity").GetDouble() == 0.25, Is.True);

        // The reset restores 430×360, opacity 0.92 and click-through off, saves them, and posts
        // the new state.
        Send(view, "{\"type\":\"battlelogResetLayout\"}");
        saved = ReadSettings("battlelog.json");
        Assert.That(new[] { "width", "height" }.Select(p => saved.GetProperty(p).GetInt32()), Is.EqualTo(new[] { 430, 360 }));
        Assert.That(saved.GetProperty("opacity").GetDouble() == .92 && !saved.GetProperty("clickThrough").GetBoolean(), Is.True);
        Assert.That(Posted(view, "battlelogState").Last().GetProperty("clickThrough").GetBoolean(), Is.False);
    }
}
