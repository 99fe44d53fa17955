/*
 * Checks the rules behind the features without playing the game: rating grades, confidence and
 * stability, verdict order, summaries built from samples, the session files and their index,
 * grouping of sessions and the debug log's freeze watch. Small helpers build summaries and samples
 * from chosen numbers, so each expected value can be worked out by hand.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MuckinatorGrind;
using Xunit;

/// <summary>The rules that the features rest on: rating, summaries, the session files, groups and the debug log.</summary>
public sealed class RulesTests : HostTest
{
    /// <summary>
    /// Builds a summary from minutes and kills per minute, with kills truncated to whole numbers
    /// and the low fps equal to the average; an early or late rate of -1 marks that segment as
    /// missing.
    /// </summary>
    static SessionSummary Summary(double minutes, float kpm, float fps, float earlyKpm = -1f, float lateKpm = -1f)
    {
        SessionSummary s = new SessionSummary
        {
            DurationSec = minutes * 60.0, Kpm = kpm, Kills = (int)(kpm * minutes), FpsAvg = fps, FpsLow = fps,
            EarlyKpm = earlyKpm, LateKpm = lateKpm,
        };
        s.Rating = Rating.Compute(s);
        return s;
    }

    [Fact]
    public void RatingGradesAndConfidenceFollowTheirBounds()
    {
        // 90 versus 89.9 and 35 versus 34.9 show the S and D bounds are inclusive; confidence goes
        // from None below 3 minutes up to High at 60.
        Assert.Equal("S A A B C D F", string.Join(" ", new[] { 90f, 89.9f, 80f, 65f, 50f, 35f, 34.9f }.Select(Rating.GradeFor)));
        Assert.Equal("None Provisional Low Medium High", string.Join(" ", new[] { 2.9f, 3f, 10f, 30f, 60f }.Select(Rating.ConfidenceFor)));

        Rating shortRun = Summary(2.9, 500f, 60f).Rating;
        Assert.False(shortRun.Valid);
        Assert.Equal(0f, shortRun.Overall);
        Assert.Equal("–", shortRun.Grade);
        Assert.StartsWith("Farm for at least 3 minutes", shortRun.Verdict);
    }

    [Fact]
    public void StabilityPullsGoodScoresTowardFiftyUntilAnHourAndCountsASlumpInFull()
    {
        // A raw stability of 100 at 30 minutes is pulled halfway toward 50, giving 75, and counts
        // in full at 60 minutes.
        Assert.Equal(75f, Summary(30, 250f, 60f).Rating.Stability, 3);
        Assert.Equal(100f, Summary(60, 250f, 60f).Rating.Stability, 3);
        // A late rate above the early one counts as full stability.
        Assert.Equal(100f, Summary(30, 250f, 60f, 100f, 150f).Rating.StabilityRaw, 3);

        // The asserted values fit a cost of 2.5 points per percent of slowdown: 20% gives 50, 30%
        // gives 25, and 50% stops at 0; scores at or below 50 are not pulled at 10 or 30 minutes.
        Rating slump = Summary(30, 250f, 60f, 100f, 80f).Rating;
        Assert.Equal(50f, slump.StabilityRaw, 3);
        Assert.Equal(50f, slump.Stability, 3);
        Assert.Equal(25f, Summary(10, 250f, 60f, 100f, 70f).Rating.Stability, 3);
        Assert.Equal(0f, Summary(10, 250f, 60f, 100f, 50f).Rating.Stability, 3);
    }

    [Fact]
    public void VerdictsTakeTheFirstRuleThatMatches()
    {
        // Each case holds a single condition that matches first, so the verdicts show the order of
        // the rules.
        Assert.StartsWith("Gets slower", Summary(60, 250f, 10f, 100f, 70f).Rating.Verdict);
        Assert.StartsWith("The game is lagging", Summary(10, 250f, 10f, 100f, 75f).Rating.Verdict);
        SessionSummary idle = Summary(60, 250f, 60f);
        idle.IdlePct = 50f;
        Assert.StartsWith("No mobs were alive 50%", Rating.Compute(idle).Verdict);
        Assert.StartsWith("Smooth but slow", Summary(60, 50f, 60f).Rating.Verdict);
        Assert.Equal("Excellent setup for this PC.", Summary(60, 1000f, 60f).Rating.Verdict);
        Assert.EndsWith("Farm 60+ minutes in one go to confirm long-run stability.", Summary(59, 1000f, 60f).Rating.Verdict);
    }

    static Sample At(float t, int kills)
    {
        // Kills are cumulative, each sample covers a 10-second window, and memory grows with time.
        return new Sample { T = t, Dt = 10f, Kills = kills, Fps = 60f, FpsLow = 50f, MemMb = 100f + t };
    }

    [Fact]
    public void SummaryComparesTheEarlyAndLateSegmentsAndMarksAMissingOne()
    {
        // 2 kills a second up to 150 s, then 1: early window (30, 97.5], late (232.5, 300].
        List<Sample> samples = Enumerable.Range(1, 30).Select(i => At(i * 10f, i <= 15 ? i * 20 : 300 + (i - 15) * 10)).ToList();
        SessionSummary s = SessionSummary.From(samples);
        Assert.Equal(300.0, s.DurationSec);
        Assert.Equal(90f, s.Kpm, 3);
        Assert.Equal(120f, s.EarlyKpm, 3);
        Assert.Equal(60f, s.LateKpm, 3);
        Assert.Equal(-50f, s.KpmChangePct, 3);
        Assert.Equal(60f, s.FpsAvg, 3);

        // A single sample gives no early segment: the late rate is 100 kills over 5 minutes = 20,
        // the change stays 0 and raw stability is 100.
        SessionSummary single = SessionSummary.From(new List<Sample> { At(300f, 100) });
        Assert.Equal(-1f, single.EarlyKpm);
        Assert.Equal(20f, single.LateKpm, 3);
        Assert.Equal(0f, single.KpmChangePct);
        Assert.Equal(100f, single.Rating.StabilityRaw);
    }

    [Fact]
    public void StoreRoundTripsASessionAndWritesTheIndex()
    {
        StatsStore store = new StatsStore(Folder, null);
        SessionConfig config = new SessionConfig { Mob = "Wolf", Batch = 7, Interval = 2.5f, GodSword = true, MoveEvery = 3, Preset = "Mine" };
        SessionLog log = store.Create(config, new Dictionary<string, string> { { "machine", "box" } });
        foreach (Sample s in new[] { At(10f, 5), At(20f, 12) })
        {
            log.Samples.Add(s);
            store.Append(log, s);
        }
        log.Recompute();
        store.Finish(log, true);

        // A second store reads the files back, so this checks the written format, not the objects
        // in memory.
        StatsStore loaded = new StatsStore(Folder, null);
        loaded.Load();
        SessionLog back = Assert.Single(loaded.Sessions);
        Assert.Equal(config.Key, back.Config.Key);
        Assert.Equal("Mine", back.Config.Preset);
        Assert.Equal("box", back.MetaValue("machine"));
        Assert.True(back.Finished);
        Assert.Equal(new[] { 10f, 20f }, back.Samples.Select(s => s.T));
        Assert.Equal(12, back.Summary.Kills);

        string[] index = File.ReadAllLines(store.IndexPath);
        Assert.Equal(2, index.Length);
        // The index row ends with empty fields, the None confidence of a 20-second session, then
        // the file name.
        Assert.EndsWith(",,,,,,None," + Path.GetFileName(log.FilePath), index[1]);
    }

    [Fact]
    public void StoreReadsAMissingColumnAsItsFallbackAndDiscardsOrDeletesSessions()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "sessions"));
        // A file with only a mob header and two columns: each column that is absent reads as its
        // fallback, -1 for time-to-kill and 0 for fps.
        File.WriteAllText(Path.Combine(Folder, "sessions", "session-old.csv"), "# mob=Slime\nelapsed_s,kills\n10.0,4\n");
        StatsStore store = new StatsStore(Folder, null);
        store.Load();
        SessionLog old = Assert.Single(store.Sessions);
        Assert.Equal("old", old.Id);
        Assert.Equal(4, old.Samples[0].Kills);
        Assert.Equal(-1f, old.Samples[0].Ttk);
        Assert.Equal(0f, old.Samples[0].Fps);

        // Finishing without keeping deletes the new file and writes no index.
        SessionLog discarded = store.Create(new SessionConfig(), null);
        store.Finish(discarded, false);
        Assert.False(File.Exists(discarded.FilePath));
        Assert.False(File.Exists(store.IndexPath));
        Assert.Equal(new[] { old }, store.Sessions);

        store.Delete(old);
        Assert.False(File.Exists(old.FilePath));
        // After Delete only the index's header row is left.
        Assert.Single(File.ReadAllLines(store.IndexPath));
    }

    static SessionLog Logged(string preset, int batch, double minutes, float kpm)
    {
        return new SessionLog { Config = new SessionConfig { Preset = preset, Batch = batch }, Summary = Summary(minutes, kpm, 60f) };
    }

    [Fact]
    public void GroupsSkipInvalidSessionsWeighByDurationAndKeepTheEarlierBest()
    {
        // The too-short run is skipped; a, b and c form one group despite different preset names,
        // and a is best because it ties with c and comes first.
        SessionLog a = Logged("A", 5, 10, 100f), b = Logged("B", 5, 30, 50f), tooShort = Logged("A", 9, 2, 100f), c = Logged("A", 5, 10, 100f);
        ConfigGroup g = Assert.Single(ConfigGroup.Build(new List<SessionLog> { a, tooShort, b, c }));
        Assert.Equal(new[] { a, b, c }, g.Sessions);
        Assert.Same(a.Config, g.Config);
        Assert.Same(a, g.Best);
        Assert.Equal(3000.0, g.TotalSec);
        // Weights are minutes: a and c add 20, b adds 30; kills per minute are (100×10 + 50×30 +
        // 100×10) / 50 = 70, and 50 minutes in total give Medium confidence.
        Assert.Equal((a.Summary.Rating.Overall * 20f + b.Summary.Rating.Overall * 30f) / 50f, g.Rating, 3);
        Assert.Equal(3500f / 50f, g.Kpm, 3);
        Assert.Equal(-1f, g.Ttk);
        Assert.Equal("Medium", g.Confidence);
    }

    [Fact]
    public void DebugLogSkipsWritesWhileOffAndReportsAFreezeAndItsEnd()
    {
        DiagnosticLog log = new DiagnosticLog(Folder);
        log.Open();
        // While disabled, Write is skipped but WriteAlways still writes.
        log.Enabled = false;
        log.Write("test", "hidden line");
        log.WriteAlways("test", "always line");
        log.Enabled = true;
        log.Tick("farming");
        log.SetWatching(true);
        // 6.5 s without a tick lets the watcher report a freeze with the last state; the next tick
        // and a further 1.5 s let it write that updates resumed.
        Thread.Sleep(6500);
        log.Tick(null);
        Thread.Sleep(1500);
        log.Dispose();

        string text = DebugLog;
        Assert.DoesNotContain("hidden line", text);
        Assert.Contains("always line", text);
        Assert.Matches(@"\[FREEZE\] The game has not updated for \d s\. Last known state: farming", text);
        Assert.True(text.IndexOf("has not updated") < text.IndexOf("The game is updating again."));
    }
}
