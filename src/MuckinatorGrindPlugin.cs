/*
 * Farms waves of mobs around the player while a session runs and writes a sample of kill rates,
 * time to kill, frame-time statistics and memory to the stats store every ten farm seconds. Update
 * toggles the menu, keeps the debug log in step with its setting, calls Farm, and passes the
 * watchdog a state line only when that line changes. HandleMobDeath, ApplyAim and the two
 * ShouldBlock methods read and change the same session state. A mob death updates its wave's
 * counters, and when a wave clears, a flag makes the next Farm call move the player or clear
 * drops. StartSession must reset the totals before Farm runs, and StopSession writes a last sample
 * and restores the weapon's damage. The OnGUI window edits a copy of a preset, starts and stops
 * sessions, and compares stored sessions grouped by setup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MuckinatorGrind
{
    /// <summary>
    /// Opens a menu (F6) to pick a farming setup, farms waves of mobs around the player, records each
    /// session to CSV and compares setups. Times are active farming seconds: menu closed, not paused.
    /// </summary>
    [BepInPlugin(Guid, "MuckinatorGrind", "1.0.0")]
    public class MuckinatorGrindPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll(Guid) in OnDestroy removes only the patches
        /// made under this id.
        /// </summary>
        public const string Guid = "muckinator.grind";
        /// <summary>
        /// Written to the weapon only for sessions with GodSword on; the weapon's own value is kept
        /// in savedDamage until StopSession.
        /// </summary>
        const int GodDamage = 1000000;
        /// <summary>
        /// Measured against totals.T, which only grows in Farm, so menu-open or paused time never
        /// brings a sample closer.
        /// </summary>
        const float SampleEvery = 10f;
        /// <summary>
        /// A frame slower than 0.05 s, which is below 20 fps, counts as one stutter in WriteSample.
        /// </summary>
        const float StutterSec = 0.05f;
        /// <summary>
        /// Keeps numbers the same on every locale, so 12.5 is never written as 12,5.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy.
        /// </summary>
        internal static MuckinatorGrindPlugin Instance;

        /// <summary>
        /// Heavy has MoveEvery 5 and ClearItems off. AfterWave only looks at ClearItems when
        /// MoveEvery is 0, so a preset that moves never clears drops.
        /// </summary>
        internal static readonly SessionConfig[] Presets =
        {
            new SessionConfig { Preset = "Light", Mob = "Slime", Batch = 5, MaxAlive = 15, Interval = 10f, Radius = 15f, GodSword = true, AutoAim = true, ClearItems = true },
            new SessionConfig { Preset = "Medium", Mob = "Goblin", Batch = 10, MaxAlive = 30, Interval = 8f, Radius = 20f, GodSword = true, AutoAim = true, ClearItems = true },
            new SessionConfig { Preset = "Heavy", Mob = "Wolf", Batch = 20, MaxAlive = 60, Interval = 6f, Radius = 25f, GodSword = true, AutoAim = true, MoveEvery = 5 },
        };

        internal DiagnosticLog Log;
        internal StatsStore Store;
        internal ConfigEntry<bool> DebugLogEnabled;
        internal bool MenuOpen;
        /// <summary>
        /// A copy, so editing the menu never changes Presets[0].
        /// </summary>
        internal SessionConfig Setup = Copy(Presets[0]);
        internal SessionLog Session;

        Harmony harmony;
        Rect window = new Rect(20f, 20f, 520f, 600f);
        string lastState;

        /// <summary>
        /// One Wave object is shared by every mob spawned in the same SpawnWave call.
        /// </summary>
        sealed class Wave
        {
            /// <summary>
            /// Farm time (totals.T) at the moment of the spawn.
            /// </summary>
            public float Start;
            /// <summary>
            /// Mobs of this wave still alive. At 0, the wave counts as cleared.
            /// </summary>
            public int Left;
        }

        // The running session: its farm mobs and their wave, running totals, the totals at the last
        // sample, and the frame times of the window since then.
        readonly Dictionary<HitableMob, Wave> farm = new Dictionary<HitableMob, Wave>();
        /// <summary>
        /// Unscaled frame times since the last sample. WriteSample sorts them and then empties the
        /// list.
        /// </summary>
        readonly List<float> frames = new List<float>();
        Sample totals;
        Sample lastSample;
        /// <summary>
        /// Farm seconds until the next spawn. It counts down in Farm and is topped up by Interval.
        /// </summary>
        float nextWave;
        /// <summary>
        /// Set by HandleMobDeath and consumed at the start of the next Farm call.
        /// </summary>
        bool waveCleared;
        /// <summary>
        /// The weapon's damage from before the session, put back by StopSession.
        /// </summary>
        int savedDamage;

        void Awake()
        {
            Instance = this;
            // The debug log and the stats share one folder under the BepInEx root.
            string folder = Path.Combine(Paths.BepInExRootPath, "MuckinatorGrind");
            Log = new DiagnosticLog(folder);
            DebugLogEnabled = Config.Bind("Debug", "DebugLog", true,
                "Write debug.log with a freeze watchdog in BepInEx/MuckinatorGrind.");
            Log.Enabled = DebugLogEnabled.Value;
            // The log is opened before the store loads, so the count of loaded sessions can be
            // logged. The store's warnings go to the BepInEx logger.
            Log.Open();
            // Watching starts at load, whether or not a session runs. OnApplicationPause turns it
            // off for the length of a pause.
            Log.SetWatching(true);
            Log.Write("start", "MuckinatorGrind loaded");
            Store = new StatsStore(folder, Logger.LogWarning);
            Store.Load();
            Log.Write("start", Store.Sessions.Count + " sessions loaded");
            harmony = new Harmony(Guid);
            harmony.PatchAll();
        }

        void OnDestroy()
        {
            // This runs before the log is disposed, so the final sample, the restored weapon
            // damage and the stop message are all handled first.
            if (Session != null) StopSession();
            harmony.UnpatchAll(Guid);
            Log.Write("start", "MuckinatorGrind unloaded");
            Log.Dispose();
            Instance = null;
        }

        void OnApplicationPause(bool paused)
        {
            Log.SetWatching(!paused);
        }

        void Update()
        {
            // The key toggles both ways, so F6 closes the menu as well as opening it.
            if (Input.GetKeyDown(KeyCode.F6)) MenuOpen = !MenuOpen;
            // The menu toggle in DrawWindow changes only the config value. The change reaches the
            // log here, in the next Update.
            if (Log.Enabled != DebugLogEnabled.Value)
            {
                Log.Enabled = DebugLogEnabled.Value;
                Log.WriteAlways("log", "Debug log switched " + (Log.Enabled ? "on" : "off"));
            }
            // With the menu open, totals.T, wave timing and samples stand still, while mobs keep
            // acting on their own.
            if (Session != null && !MenuOpen) Farm();

            string state = Session == null ? "idle"
                : MenuOpen ? "session " + Session.Id + ", menu open"
                : "farming " + Session.Config.Name + ", " + farm.Count + " alive, " + totals.Waves + " waves";
            // The state is passed only on the frame where it changes, for example when "5 alive"
            // becomes "4 alive". Every other frame passes null.
            Log.Tick(state != lastState ? (lastState = state) : null);
        }

        internal bool ShouldBlockGameClicks()
        {
            return MenuOpen;
        }

        internal bool ShouldBlockPlayerDamage()
        {
            // True for the whole session, menu open or not.
            return Session != null;
        }

        internal void ApplyAim(PlayerInput input)
        {
            // Aiming needs both GodSword and AutoAim, and only runs while the menu is closed.
            if (Session == null || !Session.Config.GodSword || !Session.Config.AutoAim || MenuOpen) return;
            Transform cam = input.playerCam;
            HitableMob nearest = null;
            float nearestDistance = float.MaxValue;
            // Only mobs spawned by this session are candidates. With none alive, the camera is
            // left as it was.
            foreach (HitableMob mob in farm.Keys)
            {
                float distance = Vector3.Distance(mob.transform.position, cam.position);
                if (distance < nearestDistance)
                {
                    nearest = mob;
                    nearestDistance = distance;
                }
            }
            // The raw offset is given as the new direction. Transform.forward takes a direction,
            // so its length doesn't matter.
            if (nearest != null) cam.forward = nearest.transform.position - cam.position;
        }

        internal void HandleMobDeath(HitableMob mob)
        {
            Wave wave;
            // Deaths of mobs that this session did not spawn, or that come with no session
            // running, change nothing.
            if (Session == null || !farm.TryGetValue(mob, out wave)) return;
            farm.Remove(mob);
            totals.Kills++;
            // Time to kill runs from the wave's spawn. For a wave spawned at T 20 s and a mob
            // killed at T 23.5 s, 3.5 s is added.
            totals.TtkSum += totals.T - wave.Start;
            totals.TtkCount++;
            if (--wave.Left == 0)
            {
                totals.Waves++;
                // The clear time is the time from the spawn to the last mob's death.
                totals.WaveClearSum += totals.T - wave.Start;
                // Moving and clearing wait for the next frame: the game drops the last mob's item
                // after this call.
                waveCleared = true;
            }
        }

        void Farm()
        {
            // Farm time uses the scaled delta, while the frame statistics use the unscaled delta.
            float dt = Time.deltaTime;
            totals.T += dt;
            frames.Add(Time.unscaledDeltaTime);
            if (waveCleared)
            {
                waveCleared = false;
                AfterWave();
            }
            nextWave -= dt;
            // Adding Interval instead of setting it keeps the cadence: with Interval 10 and
            // nextWave at -0.02, the next wave comes in 9.98 s. At most one wave spawns per frame.
            if (nextWave <= 0f)
            {
                nextWave += Session.Config.Interval;
                SpawnWave();
            }
            // IdleSec counts farm time with no farm mob alive.
            if (farm.Count == 0) totals.IdleSec += dt;
            if (totals.T - lastSample.T >= SampleEvery) WriteSample();
        }

        void SpawnWave()
        {
            SessionConfig run = Session.Config;
            // The wave is cut to the room under MaxAlive. With Batch 10, MaxAlive 30 and 25 alive,
            // 5 spawn; with 30 alive, none spawn, no wave is recorded, and the next try waits a
            // full interval.
            int count = Math.Min(run.Batch, run.MaxAlive - farm.Count);
            if (count <= 0) return;
            Wave wave = new Wave { Start = totals.T, Left = count };
            Vector3 center = PlayerStatus.Instance.transform.position;
            for (int i = 0; i < count; i++)
            {
                // Each mob gets its own random angle and a distance from 0 to Radius, around the
                // player's position at spawn time.
                farm[MobSpawner.Instance.Spawn(run.Mob, Around(center, UnityEngine.Random.Range(0f, run.Radius)))] = wave;
            }
            totals.Spawned += count;
        }

        void AfterWave()
        {
            SessionConfig run = Session.Config;
            if (run.MoveEvery > 0)
            {
                // The move happens after every MoveEvery-th cleared wave. With MoveEvery 5, that
                // is after waves 5, 10 and so on.
                if (totals.Waves % run.MoveEvery != 0) return;
                Transform player = PlayerStatus.Instance.transform;
                // The player jumps three times the spawn radius in a random horizontal direction.
                player.position = Around(player.position, run.Radius * 3f);
                Log.Write("farm", "Moved to " + player.position + " after " + totals.Waves + " waves");
            }
            else if (run.ClearItems)
            {
                // Every dropped item in the scene is destroyed, not only the drops from farm mobs.
                DroppedItem[] items = FindObjectsOfType<DroppedItem>();
                foreach (DroppedItem item in items) Destroy(item.gameObject);
                Log.Write("farm", "Cleared " + items.Length + " drops after wave " + totals.Waves);
            }
        }

        /// <summary>
        /// Returns a point on a horizontal circle of the given radius around center, with the same
        /// height as center.
        /// </summary>
        static Vector3 Around(Vector3 center, float distance)
        {
            float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            return center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
        }

        void WriteSample()
        {
            // Starts from the running totals and fills in the fields for the window since the last
            // sample.
            Sample s = totals;
            s.Dt = totals.T - lastSample.T;
            s.Alive = farm.Count;
            // This is a rate over the window. For example, 12 kills over 10 s give 72 kills/min.
            s.Kpm = (s.Kills - lastSample.Kills) * 60f / s.Dt;
            s.Spm = (s.Spawned - lastSample.Spawned) * 60f / s.Dt;
            int ttkCount = s.TtkCount - lastSample.TtkCount;
            // The value is -1 when no kill fell in the window.
            s.Ttk = ttkCount > 0 ? (float)((s.TtkSum - lastSample.TtkSum) / ttkCount) : -1f;

            // Sorting puts the slowest frames last. The callers always add at least one frame
            // first, which frames[frames.Count - 1] needs.
            frames.Sort();
            // The slowest 1 percent, and at least one frame. With 600 frames, 6 are taken; if they
            // sum to 0.12 s, FpsLow is 6 / 0.12 = 50.
            int slowest = Math.Max(1, frames.Count / 100);
            float slowSum = 0f;
            for (int i = frames.Count - slowest; i < frames.Count; i++) slowSum += frames[i];
            s.Fps = frames.Count / s.Dt;
            s.FpsLow = slowest / slowSum;
            s.FrameMaxMs = frames[frames.Count - 1] * 1000f;
            s.Stutters = frames.FindAll(f => f > StutterSec).Count;
            // This is the managed heap size, read without forcing a collection.
            s.MemMb = GC.GetTotalMemory(false) / (1024f * 1024f);
            frames.Clear();

            // The sample is stored in the session and in the store before the summary is
            // recomputed. It then becomes the baseline for the next window.
            Session.Samples.Add(s);
            Store.Append(Session, s);
            Session.Recompute();
            lastSample = s;
            Log.Write("sample", string.Format(Inv, "t {0:0} s, {1} kills, {2} alive, {3:0.0} kills/min, {4:0} fps",
                s.T, s.Kills, s.Alive, s.Kpm, s.Fps));
        }

        void StartSession()
        {
            Dictionary<string, string> machine = new Dictionary<string, string>
            {
                { "machine", Environment.MachineName },
                { "os", Environment.OSVersion.ToString() },
                { "cpu_count", Environment.ProcessorCount.ToString(Inv) },
                { "runtime", Environment.Version.ToString() },
            };
            // The session runs on its own copy of Setup, so editing the menu later leaves the
            // running config alone.
            Session = Store.Create(Copy(Setup), machine);
            SessionConfig run = Session.Config;
            totals = lastSample = new Sample();
            // With nextWave at 0, the first wave spawns on the first farming frame.
            nextWave = 0f;
            waveCleared = false;
            if (run.GodSword)
            {
                savedDamage = UseInventory.Instance.weaponDamage;
                UseInventory.Instance.weaponDamage = GodDamage;
            }
            Log.Write("session", "Started " + Session.Id + ": " + run.Name + " (" + run.Details + ")");
        }

        void StopSession()
        {
            // WriteSample recomputes the summary; with no window left it is already up to date.
            if (frames.Count > 0) WriteSample();
            // Samples is empty only when no farming frame ran since the start, for example when
            // the session was started and stopped with the menu open. Finish is then told not to
            // keep the session.
            bool keep = Session.Samples.Count > 0;
            Store.Finish(Session, keep);
            foreach (HitableMob mob in farm.Keys) Destroy(mob.gameObject);
            farm.Clear();
            // Damage is restored only when GodSword had overwritten it in StartSession.
            if (Session.Config.GodSword) UseInventory.Instance.weaponDamage = savedDamage;
            Log.Write("session", "Stopped " + Session.Id + (keep ? ": " + totals.Kills + " kills in "
                + totals.T.ToString("0", Inv) + " s, " + Session.Summary.Rating.Grade : ": no samples, discarded"));
            Session = null;
        }

        void OnGUI()
        {
            // The returned rect is stored, so the window keeps its position between frames.
            if (MenuOpen) window = GUILayout.Window(0x4d47, window, DrawWindow, "MuckinatorGrind (F6)");
        }

        void DrawWindow(int id)
        {
            // The setup editor shows when idle and the live view during a session. The comparison
            // below is drawn in both cases.
            if (Session == null) DrawSetup();
            else DrawSession();
            DrawCompare();
            DebugLogEnabled.Value = GUILayout.Toggle(DebugLogEnabled.Value,
                "Debug log (" + (Log.SizeBytes / 1024) + " KB)");
        }

        void DrawSetup()
        {
            GUILayout.BeginHorizontal();
            foreach (SessionConfig preset in Presets)
            {
                // The copy keeps the preset's name, which stays until a field is edited by hand.
                if (GUILayout.Button(preset.Preset)) Setup = Copy(preset);
            }
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Mob: " + Setup.Mob))
            {
                string[] types = MobSpawner.Instance.mobTypes;
                // Cycles through the spawner's mob types. The last type wraps to the first, and a
                // mob not in the list gives IndexOf -1, so the choice moves to the first type.
                Setup.Mob = Edited(types[(Array.IndexOf(types, Setup.Mob) + 1) % types.Length]);
            }
            Setup.Batch = Field("Wave size", Setup.Batch);
            Setup.MaxAlive = Field("Max alive", Setup.MaxAlive);
            Setup.Interval = Field("Wave interval s", Setup.Interval);
            Setup.Radius = Field("Spawn radius m", Setup.Radius);
            Setup.MoveEvery = Field("Move every N waves", Setup.MoveEvery);
            Setup.GodSword = Toggle(Setup.GodSword, "God Sword");
            Setup.AutoAim = Toggle(Setup.AutoAim, "Auto aim");
            Setup.ClearItems = Toggle(Setup.ClearItems, "Clear drops");
            GUILayout.Label(Setup.Name);
            GUILayout.Label(Setup.Details);
            if (GUILayout.Button("Start")) StartSession();
        }

        void DrawSession()
        {
            // For the whole session so far. The value stays 0 while T is 0, which avoids dividing
            // by zero.
            float minutes = totals.T / 60f;
            GUILayout.Label(string.Format(Inv, "Farming {0}: {1:0} s, {2} kills, {3:0.0} kills/min, {4} waves, {5} alive",
                Session.Config.Name, totals.T, totals.Kills, minutes > 0f ? totals.Kills / minutes : 0f, totals.Waves, farm.Count));
            Rating rating = Session.Summary.Rating;
            GUILayout.Label("Rating " + rating.Grade + ": " + rating.Verdict);
            if (GUILayout.Button("Stop")) StopSession();
        }

        void DrawCompare()
        {
            // The groups are rebuilt from the stored sessions on every GUI call.
            foreach (ConfigGroup g in ConfigGroup.Build(Store.Sessions))
            {
                GUILayout.Label(string.Format(Inv, "{0}: {1} {2:0} ({3} confidence)", g.Config.Name, g.Grade, g.Rating, g.Confidence));
                GUILayout.Label(g.Config.Details);
                GUILayout.Label(string.Format(Inv,
                    "speed {0:0} · smooth {1:0} · stability {2:0} · {3:0.0} kills/min · fps {4:0} (1% low {5:0}) · time to kill {6:0.0} s · {7:0.0} min in {8} sessions",
                    g.Speed, g.Smooth, g.Stability, g.Kpm, g.FpsAvg, g.FpsLow, g.Ttk, g.TotalSec / 60.0, g.Sessions.Count));
                SessionSummary best = g.Best.Summary;
                GUILayout.Label(string.Format(Inv,
                    "Best: kills/min {0:+0;-0;0}% · fps {1:+0;-0;0}% · memory {2:0} MB/h · {3:0.0} s per kill",
                    best.KpmChangePct, best.FpsChangePct, best.MemGrowthPerHour, best.SecondsPerKill));
                GUILayout.Label(best.Rating.Verdict);
                foreach (SessionLog s in g.Sessions)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(string.Format(Inv, "{0}: {1:0.0} min, {2}", s.Id, s.Summary.DurationSec / 60.0, s.Summary.Rating.Grade));
                    if (GUILayout.Button("Delete")) Store.Delete(s);
                    GUILayout.EndHorizontal();
                }
            }
        }

        /// <summary>A number field; text that is not a number leaves the value as it was.</summary>
        int Field(string label, int value)
        {
            int typed;
            // The preset name is cleared only when the text parses and differs from the value, so
            // retyping the same number keeps the preset.
            return int.TryParse(TextField(label, value.ToString(Inv)), NumberStyles.Integer, Inv, out typed)
                && typed != value ? Edited(typed) : value;
        }

        float Field(string label, float value)
        {
            float typed;
            return float.TryParse(TextField(label, value.ToString(Inv)), NumberStyles.Float, Inv, out typed)
                && typed != value ? Edited(typed) : value;
        }

        static string TextField(string label, string text)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label);
            text = GUILayout.TextField(text);
            GUILayout.EndHorizontal();
            return text;
        }

        bool Toggle(bool value, string text)
        {
            bool on = GUILayout.Toggle(value, text);
            // Only a real change of state clears the preset name.
            return on != value ? Edited(on) : value;
        }

        /// <summary>A field edited by hand makes the setup a custom one.</summary>
        T Edited<T>(T value)
        {
            // Clearing Preset marks the setup as custom, before the edited value is returned.
            Setup.Preset = "";
            return value;
        }

        static SessionConfig Copy(SessionConfig c)
        {
            // Field by field, so that later edits of the copy never reach the source.
            return new SessionConfig
            {
                Mob = c.Mob, Batch = c.Batch, MaxAlive = c.MaxAlive, Interval = c.Interval, Radius = c.Radius,
                GodSword = c.GodSword, AutoAim = c.AutoAim, MoveEvery = c.MoveEvery, ClearItems = c.ClearItems, Preset = c.Preset,
            };
        }
    }
}
