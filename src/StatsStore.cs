/*
 * Saves farming sessions as CSV files and loads them back. Create starts a file with "# key=value"
 * metadata lines and a header row, Append adds one Sample row per call, and Finish either deletes
 * the file or appends an ended marker and rewrites the sessions.csv index from the in-memory
 * Sessions list. Load reads every session file through Parse, which finds columns by header name,
 * restores the config from metadata, and sorts the sessions by start time. Numbers and dates are
 * written and parsed with the invariant culture, so files read back the same in any locale.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace MuckinatorGrind
{
    /// <summary>
    /// One data row of a session file. Its fields line up, in order, with the names in Columns.
    /// </summary>
    internal struct Sample
    {
        public float T;
        public float Dt;
        public int Kills;
        public int Spawned;
        public int Waves;
        public int Alive;
        public float Kpm;
        public float Spm;
        /// <summary>
        /// When Parse finds this column missing or unreadable, it sets Ttk to -1. Every other field
        /// falls back to 0.
        /// </summary>
        public float Ttk;
        public double TtkSum;
        public int TtkCount;
        public double WaveClearSum;
        public float IdleSec;
        public float Fps;
        public float FpsLow;
        public float FrameMaxMs;
        public int Stutters;
        public float MemMb;
    }

    /// Writes and reads sessions under <root>/sessions/session-*.csv plus sessions.csv.
    internal sealed class StatsStore
    {
        /// <summary>
        /// Stored as the "format" metadata entry. Parse does not read it back.
        /// </summary>
        public const int FormatVersion = 1;
        public readonly string Root;
        public readonly string SessionsDir;
        public readonly string IndexPath;
        /// <summary>
        /// Load replaces this list, Create adds to it, and Finish(keep false) and Delete remove
        /// from it. WriteIndex writes the sessions in this list's order.
        /// </summary>
        public readonly List<SessionLog> Sessions = new List<SessionLog>();
        private readonly Action<string> warn;
        /// <summary>
        /// Set by a failed write and cleared by the next successful one. While it is set, further
        /// failures are not reported again.
        /// </summary>
        private bool writeFailed;

        public StatsStore(string root, Action<string> warn)
        {
            Root = root;
            SessionsDir = Path.Combine(root, "sessions");
            IndexPath = Path.Combine(root, "sessions.csv");
            // A null callback becomes a no-op, so warn can be called anywhere without a null
            // check.
            this.warn = warn ?? (_ => { });
        }

        public void Load()
        {
            Sessions.Clear();
            try
            {
                if (!Directory.Exists(SessionsDir)) return;
                string[] files = Directory.GetFiles(SessionsDir, "session-*.csv");
                // The ordinal name sort only fixes the read order. The final order comes from
                // sorting on Started after parsing.
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string f in files)
                {
                    // Each file has its own try block, so a corrupt file is skipped with a warning
                    // and the others still load.
                    try
                    {
                        SessionLog log = Parse(f);
                        if (log != null) Sessions.Add(log);
                    }
                    catch (Exception ex) { warn("Could not read " + Path.GetFileName(f) + ": " + ex.Message); }
                }
                // List.Sort is not stable, so sessions with equal Started values may come out in
                // any order.
                Sessions.Sort(delegate (SessionLog a, SessionLog b) { return a.Started.CompareTo(b.Started); });
            }
            catch (Exception ex) { warn("Could not load session logs: " + ex.Message); }
        }

        private static SessionLog Parse(string path)
        {
            var log = new SessionLog { FilePath = path };
            int[] col = null;
            string[] cells = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // A line such as "# batch=5" stores key "batch" with value "5". The eq > 1 test
                // needs at least one character between '#' and '='. Later keys overwrite earlier
                // ones, so an "ended" line appended after the samples is still picked up.
                if (line[0] == '#')
                {
                    int eq = line.IndexOf('=');
                    if (eq > 1) log.Meta[line.Substring(1, eq - 1).Trim()] = line.Substring(eq + 1).Trim();
                    continue;
                }
                cells = line.Split(',');
                // The first non-blank line that is not metadata is taken as the header. Every line
                // after it is a sample row.
                if (col == null)
                {
                    col = new int[Columns.Length];
                    for (int i = 0; i < Columns.Length; i++) col[i] = Array.IndexOf(cells, Columns[i]);
                    continue;
                }
                log.Samples.Add(new Sample
                {
                    T = F(cells, col[0]), Dt = F(cells, col[1]),
                    Kills = I(cells, col[2]), Spawned = I(cells, col[3]), Waves = I(cells, col[4]), Alive = I(cells, col[5]),
                    Kpm = F(cells, col[6]), Spm = F(cells, col[7]),
                    Ttk = F(cells, col[8], -1), TtkSum = F(cells, col[9]), TtkCount = I(cells, col[10]), WaveClearSum = F(cells, col[11]),
                    IdleSec = F(cells, col[12]),
                    Fps = F(cells, col[13]), FpsLow = F(cells, col[14]), FrameMaxMs = F(cells, col[15]), Stutters = I(cells, col[16]), MemMb = F(cells, col[17])
                });
            }
            log.Id = log.MetaValue("id");
            // Without an id entry, the id comes from the file name minus "session-", so a
            // collision suffix such as "-2" stays part of the id.
            if (string.IsNullOrEmpty(log.Id)) log.Id = Path.GetFileNameWithoutExtension(path).Replace("session-", "");
            DateTime started;
            // RoundtripKind matches the "o" format that Create writes. If the date will not parse,
            // the file's creation time is used instead.
            log.Started = DateTime.TryParse(log.MetaValue("started"), Inv, DateTimeStyles.RoundtripKind, out started)
                            ? started : File.GetCreationTime(path);
            // A session counts as finished only if an ended marker was written, so a file whose
            // session never reached Finish(keep true) loads as unfinished.
            log.Finished = log.Meta.ContainsKey("ended");
            SessionConfig c = log.Config;
            c.Mob = log.MetaValue("mob");
            c.Preset = log.MetaValue("preset");
            // If a value will not parse, TryParse writes 0 into the field. Flags count as true
            // only for the exact text "true".
            int.TryParse(log.MetaValue("batch"), NumberStyles.Integer, Inv, out c.Batch);
            int.TryParse(log.MetaValue("max_alive"), NumberStyles.Integer, Inv, out c.MaxAlive);
            float.TryParse(log.MetaValue("interval"), NumberStyles.Float, Inv, out c.Interval);
            float.TryParse(log.MetaValue("radius"), NumberStyles.Float, Inv, out c.Radius);
            c.GodSword = log.MetaValue("god_sword") == "true";
            c.AutoAim = log.MetaValue("auto_aim") == "true";
            int.TryParse(log.MetaValue("move_every_waves"), NumberStyles.Integer, Inv, out c.MoveEvery);
            c.ClearItems = log.MetaValue("clear_items") == "true";
            log.Recompute();
            return log;
        }

        /// <summary>
        /// Returns fallback when the index is -1, past the end of a short row, or the cell is not a
        /// number.
        /// </summary>
        static float F(string[] cells, int i, float fallback = 0)
        {
            float v;
            return i >= 0 && i < cells.Length && float.TryParse(cells[i], NumberStyles.Float, Inv, out v) ? v : fallback;
        }

        static int I(string[] cells, int i)
        {
            int v;
            return i >= 0 && i < cells.Length && int.TryParse(cells[i], NumberStyles.Integer, Inv, out v) ? v : 0;
        }

        public SessionLog Create(SessionConfig config, Dictionary<string, string> machine)
        {
            DateTime now = DateTime.Now;
            // The id has one-second precision, so two sessions started in the same second would
            // share a name. The loop below handles that case.
            string id = now.ToString("yyyyMMdd-HHmmss", Inv);
            string path = Path.Combine(SessionsDir, "session-" + id + ".csv");
            int n = 2;
            // If session-<id>.csv exists, it tries session-<id>-2.csv, then -3, and so on. The
            // log's Id and "id" entry keep the unsuffixed value.
            while (File.Exists(path)) { path = Path.Combine(SessionsDir, "session-" + id + "-" + n + ".csv"); n++; }
            var log = new SessionLog { Id = id, FilePath = path, Started = now, Config = config };
            log.Meta["format"] = FormatVersion.ToString(Inv);
            log.Meta["id"] = id;
            log.Meta["started"] = now.ToString("o", Inv);
            log.Meta["mob"] = config.Mob;
            log.Meta["preset"] = config.Preset;
            log.Meta["batch"] = config.Batch.ToString(Inv);
            log.Meta["max_alive"] = config.MaxAlive.ToString(Inv);
            log.Meta["interval"] = config.Interval.ToString("0.##", Inv);
            log.Meta["radius"] = config.Radius.ToString("0.##", Inv);
            log.Meta["god_sword"] = config.GodSword ? "true" : "false";
            log.Meta["auto_aim"] = config.AutoAim ? "true" : "false";
            log.Meta["move_every_waves"] = config.MoveEvery.ToString(Inv);
            log.Meta["clear_items"] = config.ClearItems ? "true" : "false";
            // Machine entries are added after the config keys, so a machine key with the same name
            // replaces the config value.
            if (machine != null) foreach (KeyValuePair<string, string> kv in machine) log.Meta[kv.Key] = kv.Value;

            var sb = new StringBuilder();
            sb.Append("# MuckinatorGrind session log. Times are active farming seconds (menu closed, not paused).\n");
            // OneLine turns line breaks in values into spaces, so each entry stays on one "#"
            // line.
            foreach (KeyValuePair<string, string> kv in log.Meta) sb.Append("# ").Append(kv.Key).Append('=').Append(OneLine(kv.Value)).Append('\n');
            // Parse finds columns by these exact names, so renaming one stops older files from
            // filling that field.
            sb.Append(string.Join(",", Columns)).Append('\n');
            Write(path, sb.ToString(), false);
            Sessions.Add(log);
            return log;
        }

        /// <summary>
        /// Builds one row in Columns order, with fixed precision. For example, T = 12.345 is
        /// written as "12.3", and MemMb is rounded to whole megabytes.
        /// </summary>
        public void Append(SessionLog log, Sample s)
        {
            string line = string.Join(",", s.T.ToString("0.0", Inv), s.Dt.ToString("0.00", Inv),
                s.Kills.ToString(Inv), s.Spawned.ToString(Inv), s.Waves.ToString(Inv), s.Alive.ToString(Inv),
                s.Kpm.ToString("0.0", Inv), s.Spm.ToString("0.0", Inv), s.Ttk.ToString("0.00", Inv), s.TtkSum.ToString("0.0", Inv), s.TtkCount.ToString(Inv), s.WaveClearSum.ToString("0.0", Inv), s.IdleSec.ToString("0.0", Inv), s.Fps.ToString("0.0", Inv), s.FpsLow.ToString("0.0", Inv), s.FrameMaxMs.ToString("0.0", Inv), s.Stutters.ToString(Inv), s.MemMb.ToString("0", Inv)) + "\n";
            Write(log.FilePath, line, true);
        }

        /// <summary>
        /// With keep false, the file is dropped and the index is not rewritten, since a discarded
        /// session is never written to it. With keep true, the "# ended=" line goes after the
        /// sample rows, which Parse accepts.
        /// </summary>
        public void Finish(SessionLog log, bool keep)
        {
            if (!keep)
            {
                Sessions.Remove(log);
                TryDelete(log.FilePath);
                return;
            }
            log.Finished = true;
            log.Meta["ended"] = DateTime.Now.ToString("o", Inv);
            Write(log.FilePath, "# ended=" + log.Meta["ended"] + "\n", true);
            WriteIndex();
        }

        public void Delete(SessionLog log)
        {
            Sessions.Remove(log);
            TryDelete(log.FilePath);
            WriteIndex();
        }

        /// <summary>
        /// Rewrites the whole index from Sessions on each call. The rating and grade cells stay
        /// empty when the rating is not valid.
        /// </summary>
        public void WriteIndex()
        {
            var sb = new StringBuilder();
            sb.Append("session,started,minutes,preset,mob,wave_size,max_alive,wave_interval_s,spawn_radius_m,god_sword,auto_aim,move_every_waves,clear_items,kills,spawned,kills_per_min,spawns_per_min,avg_time_to_kill_s,avg_wave_clear_s,idle_pct,fps_avg,fps_1pct_low,stutters_per_min,kills_per_min_change_pct,fps_change_pct,memory_start_mb,memory_end_mb,speed_score,smooth_score,stability_score,rating,grade,confidence,file\n");
            foreach (SessionLog log in Sessions)
            {
                SessionSummary s = log.Summary;
                SessionConfig c = log.Config;
                Rating rt = s.Rating;
                sb.Append(string.Join(",", Csv(log.Id), Csv(log.Started.ToString("yyyy-MM-dd HH:mm:ss", Inv)),
                    (s.DurationSec / 60d).ToString("0.0", Inv), Csv(c.Preset), Csv(c.Mob), c.Batch.ToString(Inv), c.MaxAlive.ToString(Inv),
                    c.Interval.ToString("0.##", Inv), c.Radius.ToString("0.##", Inv), c.GodSword ? "yes" : "no", c.AutoAim ? "yes" : "no", c.MoveEvery.ToString(Inv), c.ClearItems ? "yes" : "no",
                    s.Kills.ToString(Inv), s.Spawned.ToString(Inv), s.Kpm.ToString("0.0", Inv), s.Spm.ToString("0.0", Inv),
                    s.AvgTtk.ToString("0.00", Inv), s.AvgWaveClear.ToString("0.0", Inv), s.IdlePct.ToString("0.0", Inv),
                    s.FpsAvg.ToString("0.0", Inv), s.FpsLow.ToString("0.0", Inv), s.StuttersPerMin.ToString("0.00", Inv), s.KpmChangePct.ToString("0.0", Inv), s.FpsChangePct.ToString("0.0", Inv), s.MemStart.ToString("0", Inv), s.MemEnd.ToString("0", Inv),
                    rt.Valid ? rt.Speed.ToString("0", Inv) : "", rt.Valid ? rt.Smooth.ToString("0", Inv) : "", rt.Valid ? rt.Stability.ToString("0", Inv) : "", rt.Valid ? rt.Overall.ToString("0", Inv) : "", rt.Valid ? rt.Grade : "",
                    rt.Confidence, Csv(Path.GetFileName(log.FilePath))) + "\n");
            }
            Write(IndexPath, sb.ToString(), false);
        }

        private void Write(string path, string text, bool append)
        {
            try
            {
                // Creates the sessions folder on first use, so no setup step is needed before
                // Create.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (append) File.AppendAllText(path, text, Encoding.UTF8);
                else File.WriteAllText(path, text, Encoding.UTF8);
                writeFailed = false;
            }
            catch (Exception ex)
            {
                // Only the first failure in a run of failures is reported, so a write path that
                // keeps failing does not repeat the same warning on every row.
                if (!writeFailed) warn("Could not save session log to " + path + ": " + ex.Message);
                writeFailed = true;
            }
        }

        private void TryDelete(string path)
        {
            // A missing file is not an error. Other failures are reported through warn rather than
            // thrown.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { warn("Could not delete " + path + ": " + ex.Message); }
        }

        private static string OneLine(string s) { return (s ?? "").Replace('\r', ' ').Replace('\n', ' '); }
        /// <summary>
        /// Wraps a value in quotes when it contains a comma or quote, doubling any inner quotes.
        /// For example, a"b,c becomes "a""b,c".
        /// </summary>
        private static string Csv(string s)
        {
            s = OneLine(s);
            return s.IndexOfAny(new[] { ',', '"' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The order here must match the col indices in Parse and the field order in Append,
        /// because both depend on these positions.
        /// </summary>
        static readonly string[] Columns = {"elapsed_s", "window_s", "kills", "spawned", "waves_cleared", "alive",
            "kills_per_min", "spawns_per_min", "avg_time_to_kill_s", "ttk_sum_s", "ttk_count", "wave_clear_sum_s", "idle_s", "fps_avg", "fps_1pct_low", "frame_max_ms", "stutters", "memory_mb" };
    }
}
