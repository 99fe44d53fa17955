/*
 * Harmony patches forward mob kills, player damage, mouse look and inventory use to the plugin
 * instance, and do nothing when no instance exists. DiagnosticLog writes a size-capped text log
 * and runs a background watchdog thread that reports when the game loop stops calling Tick.
 * Finished sessions flow from SessionLog samples through SessionSummary.From, which derives rates
 * and early/late segments and then calls Rating.Compute. ConfigGroup.Build merges rated sessions
 * that share a SessionConfig.Key into duration-weighted averages for comparison.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using HarmonyLib;
using MuckinatorGrind;
using UnityEngine;

/// <summary>
/// Mob kill hook: counts when the game actually removes a mob (OnKill).
/// </summary>
[HarmonyPatch(typeof(HitableMob), "OnKill")]
static class MobDeathPatch
{
    /// <summary>
    /// As a prefix this runs before OnKill, so the mob is handed over while it is still intact.
    /// </summary>
    static void Prefix(HitableMob __instance)
    {
        if (MuckinatorGrindPlugin.Instance != null)
        {
            MuckinatorGrindPlugin.Instance.HandleMobDeath(__instance);
        }
    }
}

[HarmonyPatch(typeof(PlayerStatus), "HandleDamage")]
static class PlayerDamagePatch
{
    /// <summary>
    /// Returning false from a Harmony prefix skips HandleDamage entirely; with no plugin instance
    /// it returns true and the game behaves normally.
    /// </summary>
    static bool Prefix()
    {
        return MuckinatorGrindPlugin.Instance == null
            || !MuckinatorGrindPlugin.Instance.ShouldBlockPlayerDamage();
    }
}

[HarmonyPatch(typeof(PlayerInput), "Look")]
static class PlayerLookPatch
{
    /// <summary>
    /// As a postfix this runs after the game's own Look has finished for that call.
    /// </summary>
    static void Postfix(PlayerInput __instance)
    {
        if (MuckinatorGrindPlugin.Instance != null)
        {
            MuckinatorGrindPlugin.Instance.ApplyAim(__instance);
        }
    }
}

[HarmonyPatch(typeof(UseInventory), "Use")]
static class UseWhileMenuOpenPatch
{
    /// <summary>
    /// Same skip rule as the damage patch: false skips the game's Use, so clicks do nothing while
    /// the plugin asks for them to be blocked.
    /// </summary>
    static bool Prefix()
    {
        return MuckinatorGrindPlugin.Instance == null
            || !MuckinatorGrindPlugin.Instance.ShouldBlockGameClicks();
    }
}

namespace MuckinatorGrind
{
    /// <summary>
    /// The hang watchdog.
    ///
    /// A hang is a dead thread, so nothing running on the game's thread can
    /// report it — this runs on its own thread and proves the game stopped.
    /// </summary>
    internal sealed class DiagnosticLog : IDisposable
    {
        /// <summary>
        /// Serialises writer access between game-thread callers and the watchdog thread, which also
        /// writes.
        /// </summary>
        private readonly object gate = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// 8 MiB, that is 8,388,608 bytes; once passed, WriteAlways truncates the file and starts
        /// over.
        /// </summary>
        private const long MaxBytes = 8L * 1024 * 1024;
        /// <summary>
        /// The watchdog wakes once a second, so a freeze is reported between about 5 and 6 seconds
        /// after the last Tick.
        /// </summary>
        private const int HangMs = 5000;

        public readonly string Folder;
        public readonly string CurrentPath;
        public readonly string PreviousPath;
        /// <summary>
        /// Gates only Write; WriteAlways and Tick ignore it, and since the watchdog uses Write,
        /// FREEZE lines are dropped while it is off.
        /// </summary>
        public bool Enabled = true;

        private StreamWriter writer;
        private Thread watchdog;
        private volatile bool stopping;
        /// <summary>
        /// A long cannot be volatile, so it is read and written through Interlocked to stay atomic
        /// on 32-bit runtimes.
        /// </summary>
        private long lastTickMs;
        private volatile string lastState = "starting";
        private volatile bool watching;
        /// <summary>
        /// Only touched on the watchdog thread, so it needs no synchronisation.
        /// </summary>
        private bool reportedHang;

        public DiagnosticLog(string folder)
        {
            Folder = folder;
            CurrentPath = Path.Combine(folder, "debug.log");
            PreviousPath = Path.Combine(folder, "debug-previous.log");
        }

        /// <summary>
        /// Keeps the last session next to this one.
        /// </summary>
        public void Open()
        {
            // File.Move throws if the target exists, so the older previous log is deleted first.
            // On failure writer stays null and every write becomes a no-op, but the watchdog still
            // starts.
            try
            {
                Directory.CreateDirectory(Folder);
                if (File.Exists(CurrentPath))
                {
                    if (File.Exists(PreviousPath))
                    {
                        File.Delete(PreviousPath);
                    }
                    File.Move(CurrentPath, PreviousPath);
                }
                OpenWriter(FileMode.Create);
            }
            catch (Exception e)
            {
                writer = null;
                UnityEngine.Debug.LogWarning("[MuckinatorGrind] "
                    + "Could not open debug.log: " + e.Message);
            }

            // Resets the tick so time spent before Open is not counted as silence.
            lastTickMs = clock.ElapsedMilliseconds;
            // A background thread does not keep the process alive when the game exits.
            watchdog = new Thread(WatchLoop)
            {
                IsBackground = true,
                Name = "MuckinatorGrind watchdog",
            };
            watchdog.Start();
        }

        private void OpenWriter(FileMode mode)
        {
            // FileShare.ReadWrite so the log file stays readable while the game is running.
            FileStream file = new FileStream(CurrentPath, mode, FileAccess.Write, FileShare.ReadWrite);
            // AutoFlush puts each line on disk at once, which matters when the process hangs or is
            // killed; the encoding writes no byte-order mark.
            writer = new StreamWriter(file, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        }

        public long SizeBytes
        {
            get
            {
                lock (gate)
                {
                    // Reports 0 when there is no writer or the stream throws.
                    try { return writer != null ? writer.BaseStream.Length : 0L; }
                    catch { return 0L; }
                }
            }
        }

        public void Write(string category, string message)
        {
            if (!Enabled)
            {
                return;
            }
            WriteAlways(category, message);
        }

        public void WriteAlways(string category, string message)
        {
            lock (gate)
            {
                if (writer == null) return;
                try
                {
                    // Checked before every line; FileMode.Create truncates, so earlier lines of
                    // this session are lost while the previous session's file is kept.
                    if (writer.BaseStream.Length > MaxBytes)
                    {
                        writer.Dispose();
                        OpenWriter(FileMode.Create);
                        writer.WriteLine(Stamp() + " [log] debug.log reached " + (MaxBytes / (1024 * 1024))
                            + " MB and was restarted.");
                    }
                    // Each line is a local timestamp with milliseconds, the category in brackets,
                    // then the message.
                    writer.WriteLine(Stamp() + " [" + category + "] " + message);
                }
                catch { }
            }
        }

        private static string Stamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        /// <summary>The game loop says it is alive. Always called, even with the log off.</summary>
        public void Tick(string state)
        {
            // A null state keeps the last known state and only refreshes the time.
            Interlocked.Exchange(ref lastTickMs, clock.ElapsedMilliseconds);
            if (state != null)
            {
                lastState = state;
            }
        }

        /// <summary>
        /// A paused game stops running Update(), so silence is normal then.
        /// Ignoring it would print "FREEZE" during every pause, and a log full
        /// of false alarms teaches the reader to ignore the real one.
        /// </summary>
        public void SetWatching(bool on)
        {
            // When watching switches on, the tick is reset so time spent paused does not count as
            // silence.
            if (on && !watching)
            {
                Interlocked.Exchange(ref lastTickMs, clock.ElapsedMilliseconds);
            }
            watching = on;
        }

        private void WatchLoop()
        {
            while (!stopping)
            {
                Thread.Sleep(1000);
                long silent = clock.ElapsedMilliseconds - Interlocked.Read(ref lastTickMs);

                // Reports once per freeze and then waits for recovery. Example: last tick at
                // 10,000 ms and a check at 15,200 ms give silent 5200, logged as 5 s. The recovery
                // line does not depend on watching.
                if (watching && silent >= HangMs && !reportedHang)
                {
                    reportedHang = true;
                    Write("FREEZE", "The game has not updated for " + (silent / 1000)
                        + " s. Last known state: " + lastState);
                }
                else if (reportedHang && silent < HangMs)
                {
                    reportedHang = false;
                    Write("FREEZE", "The game is updating again.");
                }
            }
        }

        /// <summary>
        /// The loop only notices stopping after its current sleep, and the thread is not joined; a
        /// null writer makes later writes no-ops.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
            lock (gate)
            {
                try { if (writer != null) writer.Dispose(); } catch { }
                writer = null;
            }
        }
    }

    /// <summary>A farming setup. Two sessions with the same one are the same group.</summary>
    internal sealed class SessionConfig
    {
        public string Mob = "";
        public int Batch;
        public int MaxAlive;
        public float Interval;
        public float Radius;
        public bool GodSword;
        public bool AutoAim;
        public int MoveEvery;
        public bool ClearItems;
        public string Preset = "";

        /// <summary>
        /// Invariant culture keeps keys the same across locales, and floats are rounded to two
        /// decimals, so 1.004 and 1.0 both give 1. Preset is left out, so identical settings under
        /// different preset names share one group. Batch 5, max 20, interval 2.5, radius 30, God
        /// Sword and aim on, no moves or clearing give a key ending in |5|20|2.5|30|1|1|0|0.
        /// </summary>
        public string Key
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3:0.##}|{4:0.##}|{5}|{6}|{7}|{8}",
                    Mob, Batch, MaxAlive, Interval, Radius,
                    GodSword ? 1 : 0, AutoAim ? 1 : 0, MoveEvery, ClearItems ? 1 : 0);
            }
        }

        public string Name
        {
            get { return (string.IsNullOrEmpty(Preset) ? "Custom" : Preset) + " · " + Mob; }
        }

        public string Details
        {
            get
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "wave {0} · max {1} · every {2:0.#}s · radius {3:0}m", Batch, MaxAlive, Interval, Radius);
                // The aim note only appears with God Sword on, and clear drops only when MoveEvery
                // is 0.
                if (!GodSword)
                {
                    text += " · no God Sword";
                }
                else if (!AutoAim)
                {
                    text += " · manual aim";
                }
                if (MoveEvery > 0)
                {
                    text += " · move every " + MoveEvery + (MoveEvery == 1 ? " wave" : " waves");
                }
                else if (ClearItems)
                {
                    text += " · clear drops";
                }
                return text;
            }
        }
    }

    /// <summary>A 0-100 score per dimension, and the maths behind it.</summary>
    internal struct Rating
    {
        public const float MinMinutes = 3f;
        public const float FullMinutes = 60f;
        public const float KpmReference = 250f;

        public bool Valid;
        public float Overall;
        public float Speed;
        public float Smooth;
        public float Stability;
        public float StabilityRaw;
        public float Evidence;
        public string Grade;
        public string Confidence;
        public string Verdict;

        public static Rating Compute(SessionSummary s)
        {
            // An invalid rating keeps Valid false, every score at 0, a dash grade and None
            // confidence.
            Rating r = new Rating();
            r.Grade = "–";
            r.Confidence = "None";

            float minutes = (float)(s.DurationSec / 60.0);
            // An empty sample list gives DurationSec 0, so it always lands here.
            if (minutes < MinMinutes)
            {
                r.Verdict = "Farm for at least " + MinMinutes.ToString("0")
                    + " minutes (menu closed) to get a rating.";
                return r;
            }

            r.Valid = true;

            // Saturating curve: more kills give smaller gains near the top end.
            r.Speed = 100f * (1f - Mathf.Exp(-s.Kpm / KpmReference));

            // Average frame rate + worst dips + hitching. Both are needed: hitching alone
            // says nothing about how slow the game already is.
            float avgPart = Mathf.Clamp01((s.FpsAvg - 15f) / 45f);
            // Both parts map 15 fps to 0 and 60 fps to 1. Average 45 and low 30 give 0.667 and
            // 0.333, so 53.3 before the stutter penalty; 2 stutters a minute subtract 6, giving
            // 47.3. The penalty is capped at 30.
            float lowPart = Mathf.Clamp01((s.FpsLow - 15f) / 45f);
            r.Smooth = Mathf.Clamp(
                100f * (0.6f * avgPart + 0.4f * lowPart) - Mathf.Min(30f, 3f * s.StuttersPerMin),
                0f, 100f);

            // Early vs late part of the session.
            float worstRatio = 1f;
            // A ratio of -1 marks a missing segment and is skipped. worstRatio starts at 1, so a
            // late improvement never raises the score; only the worse slowdown counts.
            if (s.EarlyKpm > 0f && s.LateKpm >= 0f)
            {
                // Example: early 200 kills/min and late 150 give a ratio of 0.75.
                worstRatio = Mathf.Min(worstRatio, s.LateKpm / s.EarlyKpm);
            }
            if (s.EarlyFps > 0f && s.LateFps >= 0f)
            {
                worstRatio = Mathf.Min(worstRatio, s.LateFps / s.EarlyFps);
            }
            float slump = Mathf.Max(0f, 1f - worstRatio);
            // A slump of 0.2 gives 50, and any slump of 0.4 or more gives 0.
            r.StabilityRaw = 100f * Mathf.Clamp01(1f - slump * 2.5f);

            // A fast first minute proves nothing. It cannot score as a good
            // setup until the slump has been watched for at least an hour.
            r.Evidence = Mathf.Clamp01(minutes / FullMinutes);
            // Only the part above 50 is scaled by evidence: raw 90 after 30 minutes (evidence 0.5)
            // becomes 70, while a poor raw score counts in full at once.
            r.Stability = r.StabilityRaw < 50f
                ? r.StabilityRaw
                : 50f + (r.StabilityRaw - 50f) * r.Evidence;

            // The weights add up to 1, so Overall stays in 0–100. Speed alone at 250 kills/min is
            // 63.2, and at 500 it is 86.5.
            r.Overall = 0.45f * r.Speed + 0.3f * r.Smooth + 0.25f * r.Stability;
            r.Grade = GradeFor(r.Overall);
            r.Confidence = ConfidenceFor(minutes);
            r.Verdict = VerdictFor(r, s);
            return r;
        }

        public static string GradeFor(float score)
        {
            // Lower bounds are inclusive: 80 is A, 79.9 is B.
            if (score >= 90f) return "S";
            if (score >= 80f) return "A";
            if (score >= 65f) return "B";
            if (score >= 50f) return "C";
            if (score >= 35f) return "D";
            return "F";
        }

        /// <summary>
        /// ConfigGroup passes its longest single session here, not the total time.
        /// </summary>
        public static string ConfidenceFor(float minutes)
        {
            if (minutes < MinMinutes) return "None";
            if (minutes < 10f) return "Provisional";
            if (minutes < 30f) return "Low";
            if (minutes < FullMinutes) return "Medium";
            return "High";
        }

        private static string VerdictFor(Rating r, SessionSummary s)
        {
            string text;
            // Evidence of 0.5 means at least 30 minutes. A short run is called a slowdown only
            // when raw stability is under 30, a slump above 0.28.
            bool longRun = r.Evidence >= 0.5f;
            // The first matching branch wins, so slowdown outranks lag, lag outranks idle time,
            // and so on.
            if (r.StabilityRaw < 50f && (longRun || r.StabilityRaw < 30f))
            {
                text = "Gets slower the longer it runs. Lower Max alive, or restart the game every hour.";
            }
            else if (r.Smooth < 40f)
            {
                text = "The game is lagging. Use fewer mobs (lower Max alive and Wave size).";
            }
            else if (s.IdlePct > 35f)
            {
                text = "No mobs were alive " + s.IdlePct.ToString("0")
                    + "% of the time. Shorten Wave interval or raise Wave size.";
            }
            else if (r.Speed < 45f && r.Smooth >= 70f)
            {
                text = "Smooth but slow. Your PC can probably handle a bigger preset.";
            }
            else if (r.Overall >= 80f)
            {
                text = "Excellent setup for this PC.";
            }
            else if (r.Overall >= 65f)
            {
                text = "Good setup for this PC.";
            }
            else if (r.Smooth < 60f)
            {
                // Not really fast, and the frame rate is not great either.
                text = "OK, but the frame rate is low. Try slightly fewer mobs.";
            }
            else
            {
                text = "OK. Try another preset and compare.";
            }

            // Any session shorter than 60 minutes gets the extra advice.
            if (r.Evidence < 1f)
            {
                text += " Farm " + FullMinutes.ToString("0")
                    + "+ minutes in one go to confirm long-run stability.";
            }
            return text;
        }
    }

    /// <summary>One finished farming session, with the growth ratios the comparison panel is built on.</summary>
    internal sealed class SessionSummary
    {
        public double DurationSec;
        public int Kills;
        public int Spawned;
        public int Waves;
        public float Kpm;
        public float Spm;
        /// <summary>Seconds per kill.</summary>
        public float SecondsPerKill
        {
            // -1 marks a session with no kills.
            get { return Kpm > 0f ? 60f / Kpm : -1f; }
        }
        public float AvgTtk = -1f;
        public float AvgWaveClear = -1f;
        public float IdlePct;

        public float KpmChangePct
        {
            // 0 when either segment is missing. Early 200 and late 150 give -25.
            get { return EarlyKpm > 0f && LateKpm >= 0f ? (LateKpm / EarlyKpm - 1f) * 100f : 0f; }
        }
        public float FpsChangePct
        {
            get { return EarlyFps > 0f && LateFps >= 0f ? (LateFps / EarlyFps - 1f) * 100f : 0f; }
        }
        public float MemGrowthPerHour
        {
            get
            {
                // Needs more than 300 s of data; 400 MB rising to 520 MB over 2 hours gives 60 per
                // hour.
                return DurationSec > 300
                    ? (MemEnd - MemStart) / (float)(DurationSec / 3600.0)
                    : 0f;
            }
        }
        public float FpsAvg;
        public float FpsLow;
        public float StuttersPerMin;
        public float MemStart;
        public float MemEnd;
        public float MemPeak;

        public Rating Rating;

        // Kill rate over the first minutes vs the last. A healthy session keeps its pace.
        public float EarlyKpm = -1f;
        public float LateKpm = -1f;
        public float EarlyFps = -1f;
        public float LateFps = -1f;

        /// <summary>
        /// Treats Kills, Spawned, Waves, TtkSum, TtkCount, WaveClearSum and IdleSec of the last
        /// sample as running totals and its T as the session length. An empty or null list yields
        /// an invalid rating.
        /// </summary>
        public static SessionSummary From(List<Sample> list)
        {
            SessionSummary s = new SessionSummary();
            if (list == null || list.Count == 0)
            {
                s.Rating = Rating.Compute(s);
                return s;
            }

            Sample last = list[list.Count - 1];
            s.DurationSec = last.T;
            s.Kills = last.Kills;
            s.Spawned = last.Spawned;
            s.Waves = last.Waves;
            // The floor of 0.001 minutes keeps the divisions below finite when the last sample
            // sits at time 0.
            float minutes = Mathf.Max(last.T / 60f, 0.001f);
            s.Kpm = s.Kills / minutes;
            s.Spm = s.Spawned / minutes;
            s.AvgTtk = last.TtkCount > 0 ? (float)(last.TtkSum / last.TtkCount) : -1f;
            s.AvgWaveClear = last.Waves > 0 ? (float)(last.WaveClearSum / last.Waves) : -1f;
            s.IdlePct = last.T > 0f ? Mathf.Clamp(100f * last.IdleSec / last.T, 0f, 100f) : 0f;

            double fpsWeighted = 0;
            double fpsLowWeighted = 0;
            double time = 0;
            int stutters = 0;
            s.MemPeak = 0f;
            foreach (Sample sp in list)
            {
                // Frame rates are weighted by each sample's Dt, so long samples count more than
                // short ones.
                fpsWeighted += sp.Fps * sp.Dt;
                fpsLowWeighted += sp.FpsLow * sp.Dt;
                time += sp.Dt;
                stutters += sp.Stutters;
                s.MemPeak = Mathf.Max(s.MemPeak, sp.MemMb);
            }
            s.FpsAvg = time > 0 ? (float)(fpsWeighted / time) : 0f;
            s.FpsLow = time > 0 ? (float)(fpsLowWeighted / time) : 0f;
            s.StuttersPerMin = stutters / minutes;
            s.MemStart = list[0].MemMb;
            s.MemEnd = last.MemMb;

            // First/last segments for the kill-rate and frame-rate comparison.
            float total = last.T;
            // For 3600 s: segLen 120 and tailLen 870, so early is (120, 990] and late is (2730,
            // 3600]. For 600 s: (60, 195] and (465, 600]. The opening segLen seconds are never in
            // the early window.
            float segLen = Mathf.Min(120f, total * 0.1f);
            float tailLen = Mathf.Max(60f, (total - segLen) * 0.25f);
            Segment(list, segLen, segLen + tailLen, out s.EarlyKpm, out s.EarlyFps);
            Segment(list, total - tailLen, total, out s.LateKpm, out s.LateFps);

            s.Rating = Rating.Compute(s);
            return s;
        }

        /// <summary>
        /// Relies on samples being in ascending T order, since the first and last matches are taken
        /// as the window's bounds.
        /// </summary>
        private static void Segment(List<Sample> list, float from, float to,
            out float kpm, out float fps)
        {
            kpm = -1f;
            fps = -1f;
            int lo = -1;
            int hi = -1;
            for (int i = 0; i < list.Count; i++)
            {
                // Lower bound exclusive, upper bound inclusive with 0.01 s slack for float
                // rounding.
                if (list[i].T > from && list[i].T <= to + 0.01f)
                {
                    if (lo < 0) lo = i;
                    hi = i;
                }
            }
            if (lo < 0)
            {
                return;
            }
            // Kills are counted from the sample just before the window (or from time 0), so kills
            // recorded in the first window sample are included.
            float t0 = lo > 0 ? list[lo - 1].T : 0f;
            int k0 = lo > 0 ? list[lo - 1].Kills : 0;
            float dt = list[hi].T - t0;
            if (dt <= 0f)
            {
                return;
            }
            // Both outputs stay -1 when the window is empty or has no length, which the change and
            // stability maths read as a missing segment.
            kpm = (list[hi].Kills - k0) * 60f / dt;

            double fpsW = 0;
            double t = 0;
            for (int i = lo; i <= hi; i++)
            {
                fpsW += list[i].Fps * list[i].Dt;
                t += list[i].Dt;
            }
            fps = t > 0 ? (float)(fpsW / t) : -1f;
        }
    }

    /// <summary>One file per session.</summary>
    internal sealed class SessionLog
    {
        public SessionConfig Config = new SessionConfig();
        public readonly Dictionary<string, string> Meta = new Dictionary<string, string>();
        public readonly List<Sample> Samples = new List<Sample>();

        public string Id;
        public string FilePath;
        public DateTime Started;
        /// <summary>
        /// Starts as an invalid summary; Recompute must be called after Samples change, as nothing
        /// updates it otherwise.
        /// </summary>
        public SessionSummary Summary = SessionSummary.From(null);
        public bool Finished;

        public void Recompute()
        {
            Summary = SessionSummary.From(Samples);
        }

        public string MetaValue(string key)
        {
            string value;
            // A missing key yields an empty string rather than null.
            return Meta.TryGetValue(key, out value) ? value : "";
        }
    }

    /// <summary>All finished sessions that used the same setup, merged for the comparison view.</summary>
    internal sealed class ConfigGroup
    {
        public SessionConfig Config;
        public readonly List<SessionLog> Sessions = new List<SessionLog>();

        public double TotalSec;
        public double LongestSec;
        public int Kills;
        public float Rating;
        public float Speed;
        public float Smooth;
        public float Stability;
        public float Kpm;
        public float FpsAvg;
        public float FpsLow;
        public float Ttk = -1f;
        public SessionLog Best;

        /// <summary>
        /// The grade comes from the weighted mean rating, not from the members' own grades.
        /// </summary>
        public string Grade { get { return MuckinatorGrind.Rating.GradeFor(Rating); } }
        /// <summary>
        /// Built on the longest single session, so several short runs still show low confidence.
        /// </summary>
        public string Confidence { get { return MuckinatorGrind.Rating.ConfidenceFor((float)(LongestSec / 60.0)); } }

        /// <summary>
        /// Groups keep the order in which their first session appears. Only sessions with a valid
        /// rating, which means at least 3 minutes, are grouped, so each group's total weight is
        /// positive and the divisions below are safe.
        /// </summary>
        public static List<ConfigGroup> Build(List<SessionLog> sessions)
        {
            Dictionary<string, ConfigGroup> map = new Dictionary<string, ConfigGroup>();
            List<ConfigGroup> list = new List<ConfigGroup>();
            foreach (SessionLog s in sessions)
            {
                // A session that never measured anything cannot be part of
                // the comparison, and without a rating it has nothing for the
                // weighted means below to divide by.
                if (!s.Summary.Rating.Valid)
                {
                    continue;
                }
                string key = s.Config.Key;
                ConfigGroup group;
                if (!map.TryGetValue(key, out group))
                {
                    group = new ConfigGroup { Config = s.Config };
                    map[key] = group;
                    list.Add(group);
                }
                group.Sessions.Add(s);
            }

            foreach (ConfigGroup g in list)
            {
                // Weighted by how long each session ran, so a 2-hour run counts
                // more than a 10-minute one.
                double total = 0;
                double wR = 0, wSp = 0, wSm = 0, wSt = 0, wFa = 0, wFl = 0, wTt = 0;
                double weightTtk = 0;
                double kills = 0;
                foreach (SessionLog s in g.Sessions)
                {
                    SessionSummary sm = s.Summary;
                    double w = sm.DurationSec;
                    total += w;
                    wR += sm.Rating.Overall * w;
                    wSp += sm.Rating.Speed * w;
                    wSm += sm.Rating.Smooth * w;
                    wSt += sm.Rating.Stability * w;
                    wFa += sm.FpsAvg * w;
                    wFl += sm.FpsLow * w;
                    kills += sm.Kills;
                    if (sm.AvgTtk >= 0f)
                    {
                        // Sessions without time-to-kill data add no weight here; a group with none
                        // reports -1.
                        wTt += sm.AvgTtk * w;
                        weightTtk += w;
                    }
                    g.LongestSec = Math.Max(g.LongestSec, w);
                    // The strictly greater test means a tie keeps the earlier session as Best.
                    if (g.Best == null || sm.Rating.Overall > g.Best.Summary.Rating.Overall)
                    {
                        g.Best = s;
                    }
                }
                g.TotalSec = total;
                g.Kills = (int)kills;
                // Ratings 80 over 10 minutes and 60 over 50 minutes give (800 + 3000) / 60 = 63.3.
                g.Rating = (float)(wR / total);
                g.Speed = (float)(wSp / total);
                g.Smooth = (float)(wSm / total);
                g.Stability = (float)(wSt / total);
                g.FpsAvg = (float)(wFa / total);
                g.FpsLow = (float)(wFl / total);
                // Pooled kills over pooled minutes, not a mean of rates: 2000 kills in 10 minutes
                // plus 5000 in 50 give 7000 / 60 = 116.7.
                g.Kpm = (float)(kills / (total / 60.0));
                g.Ttk = weightTtk > 0 ? (float)(wTt / weightTtk) : -1f;
            }
            return list;
        }
    }
}
