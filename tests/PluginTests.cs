/*
 * Drives the plug-in end to end through the host: each test loads it into a fresh temporary game
 * folder, sends key, click, type and play commands in order, then checks the scene, the plug-in's
 * setup and session objects, the lines drawn by the GUI and the files under the plug-in's folder.
 * F6 toggles the menu, so "key F6, click Start, key F6" starts a session and closes the menu
 * before any time is played. Each test needs Load before its commands, because the commands act on
 * the loaded plug-in.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using MuckinatorGrind;
using UnityEngine;
using Xunit;

/// <summary>One test a feature, through the plug-in as the stand-in host loads it.</summary>
public sealed class PluginTests : HostTest
{
    [Fact]
    public void LoadKeepsThePreviousLogLoadsSessionsAndPatchesUntilDestroyed()
    {
        // An older debug log and one finished session are written before loading, so Load has a
        // log to keep as debug-previous.log and a session to read back.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "debug.log"), "earlier run");
        StatsStore earlier = new StatsStore(Folder, null);
        earlier.Finish(earlier.Create(new SessionConfig { Mob = "Wolf" }, null), true);

        Load();
        Assert.Same(Plugin, MuckinatorGrindPlugin.Instance);
        Assert.Equal("earlier run", File.ReadAllText(Path.Combine(Folder, "debug-previous.log")));
        Assert.Contains("MuckinatorGrind loaded", DebugLog);
        Assert.Single(Plugin.Store.Sessions);
        Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());

        // Eleven seconds played with the menu closed give the running session data, so destroying
        // the plug-in has a session to finish and its file gets the "# ended=" line.
        Do("key F6", "click Start", "key F6", "play 11");
        string file = Plugin.Session.FilePath;
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Assert.Null(MuckinatorGrindPlugin.Instance);
        Assert.False(Harmony.HasAnyPatches(MuckinatorGrindPlugin.Guid));
        Assert.Contains("# ended=", File.ReadAllText(file));
    }

    [Fact]
    public void F6MenuBlocksGameClicksAndStopsFarmTime()
    {
        Load();
        HitableMob mob = MobSpawner.Instance.Spawn("Goblin", new Vector3(0f, 0f, 2f));
        // The click is held for 2 s with the menu open, and the goblin two units ahead keeps all
        // 60 hp, so menu input does not reach the game.
        Do("key F6", "play 2 hold");
        Assert.NotEmpty(GUI.Drawn);
        Assert.Equal(60, mob.hp);

        Do("key F6", "play 2 hold");
        Assert.Empty(GUI.Drawn);
        Assert.True(mob.hp < 60);

        // The first five seconds after Start are played with the menu still open and the next
        // three with it closed, yet the menu's summary line reads 3 s, so only menu-closed time
        // counts as farm time.
        Do("key F6", "click Start", "play 5", "key F6", "play 3", "key F6");
        Assert.StartsWith("Farming Light · Slime: 3 s,", GUI.Drawn[1]);
    }

    [Fact]
    public void PresetsFillTheSetupAndHandEditsMakeItCustom()
    {
        Load();
        Do("key F6", "click Heavy");
        Assert.Equal(MuckinatorGrindPlugin.Presets[2].Key, Plugin.Setup.Key);
        Assert.Equal("Heavy", Plugin.Setup.Preset);

        // "1x" leaves the batch at the preset's 20, and the setup still carries the preset's name.
        Do("type Wave size 1x");
        Assert.Equal(20, Plugin.Setup.Batch);
        Assert.Equal("Heavy", Plugin.Setup.Preset);

        // Clicking the mob button moves from Wolf to Slime, and once fields are edited by hand the
        // menu labels the setup Custom.
        Do("type Wave interval s 2.5", "click Mob: Wolf", "click Clear drops");
        Assert.Equal(2.5f, Plugin.Setup.Interval);
        Assert.Equal("Slime", Plugin.Setup.Mob);
        Assert.True(Plugin.Setup.ClearItems);
        Assert.Contains("Custom · Slime", GUI.Drawn);
        Assert.Contains(Plugin.Setup.Details, GUI.Drawn);
    }

    [Fact]
    public void StartRecordsTheSetupAndSpawnsWavesUpToMaxAlive()
    {
        Load();
        Do("key F6", "click Light", "click Start", "key F6", "play 0.1");
        // The session keeps its own copy of the setup, so later menu edits do not change what was
        // recorded.
        Assert.NotSame(Plugin.Setup, Plugin.Session.Config);
        string header = File.ReadAllText(Plugin.Session.FilePath);
        Assert.Contains("# mob=Slime", header);
        Assert.Contains("# cpu_count=", header);
        Assert.Equal(5, Mobs.Length);
        Assert.All(Mobs, m => Assert.True(m.transform.position.magnitude <= 15f));

        // Three more ten-second plays leave 15 mobs alive rather than adding a full wave each
        // time.
        Do("play 10", "play 10", "play 10");
        Assert.Equal(15, Mobs.Length);
    }

    [Fact]
    public void KillsOfFarmMobsCountTimeToKillWavesAndIdleTime()
    {
        Load();
        Do("key F6", "type Wave size 2", "click Start", "key F6", "play 3");
        HitableMob[] farm = Mobs;
        // This slime is spawned by the test, not the farm, so its kill must not count; only the
        // two farm kills appear in the sample.
        MobSpawner.Instance.Spawn("Slime", new Vector3(0f, 0f, 40f)).Damage(1000);
        foreach (HitableMob mob in farm) mob.Damage(1000);
        Do("play 7.5");

        Sample s = Plugin.Session.Samples[0];
        Assert.Equal(2, s.Kills);
        Assert.Equal(2, s.TtkCount);
        // Both farm mobs die 3 s after their wave appeared, so the time-to-kill sum is 2 × 3 = 6 s
        // and the single wave clears in 3 s.
        Assert.Equal(6.0, s.TtkSum, 1);
        Assert.Equal(1, s.Waves);
        Assert.Equal(3.0, s.WaveClearSum, 1);
        // The roughly 7 idle seconds run from the kills at 3 s to the sample taken at 10 s of
        // active time.
        Assert.Equal(7f, s.IdleSec, 0);
    }

    [Fact]
    public void MoveEveryNWavesMovesThePlayerAndClearDropsEmptiesTheGround()
    {
        Load();
        Do("key F6", "type Wave size 1", "type Wave interval s 1", "type Move every N waves 2", "click Start", "key F6", "play 0.5");
        Vector3 start = Player.position;
        KillAll();
        Do("play 1");
        // One cleared wave is not yet the second, so the player stays put; after the second the
        // player is moved more than 40 units and both kills' drops are still on the ground.
        Assert.Equal(start, Player.position);
        KillAll();
        Do("play 1");
        Assert.True(Vector3.Distance(start, Player.position) > 40f);
        Assert.Equal(2, Items);

        // The session is restarted with moving switched off; after its next kill no drops are
        // left.
        Do("key F6", "click Stop", "type Move every N waves 0", "click Start", "key F6", "play 0.5");
        KillAll();
        Do("play 0.1");
        Assert.Equal(0, Items);
    }

    [Fact]
    public void GodSwordRaisesTheWeaponUntilStopAndAutoAimFacesTheNearestMob()
    {
        Load();
        Do("key F6", "click Start");
        Assert.True(UseInventory.Instance.weaponDamage >= 1000000);
        Do("key F6", "play 1");
        Transform cam = PlayerStatus.Instance.GetComponent<PlayerInput>().playerCam;
        HitableMob nearest = Mobs.OrderBy(m => Vector3.Distance(m.transform.position, cam.position)).First();
        // A dot product of 1 between the camera's forward and the direction to the nearest mob
        // means the camera faces that mob exactly.
        Assert.Equal(1f, Vector3.Dot(cam.forward, (nearest.transform.position - cam.position).normalized), 3);

        Do("key F6", "play 0.1");
        // With the menu open the camera stays at straight ahead, and Stop puts the weapon damage
        // back to 10.
        Assert.Equal(new Vector3(0f, 0f, 1f), cam.forward);
        Do("click Stop");
        Assert.Equal(10, UseInventory.Instance.weaponDamage);

        // Clicking Auto aim switches it off, so the camera keeps facing straight ahead during this
        // session.
        Do("click Auto aim", "click Start", "key F6", "play 1");
        Assert.Equal(new Vector3(0f, 0f, 1f), cam.forward);
    }

    [Fact]
    public void PlayerTakesNoDamageWhileASessionRuns()
    {
        Load();
        MobSpawner.Instance.Spawn("Slime", new Vector3(0f, 0f, 1f));
        Do("play 2");
        int hp = PlayerStatus.Instance.hp;
        Assert.True(hp < 100);

        Do("key F6", "click Start", "key F6", "play 5");
        Assert.Equal(hp, PlayerStatus.Instance.hp);
    }

    [Fact]
    public void EveryTenActiveSecondsASampleMeasuresTheWindowsFrames()
    {
        Load();
        // The 4 s at 10 frames a second give 40 frames of 100 ms each, which set the low fps, the
        // longest frame and the stutter count; the final 2 s cross the ten-second mark that takes
        // the sample.
        Do("key F6", "click Start", "key F6", "play 5", "play 4 10", "play 2");
        Sample s = Assert.Single(Plugin.Session.Samples);
        Assert.Equal(10f, s.T, 1);
        Assert.Equal(10f, s.Dt, 1);
        Assert.InRange(s.Fps, 39f, 41f);
        Assert.Equal(10f, s.FpsLow, 2);
        Assert.Equal(100f, s.FrameMaxMs, 2);
        Assert.Equal(40, s.Stutters);
        Assert.Equal(Mobs.Length, s.Alive);
        Assert.StartsWith("10.0,", File.ReadLines(Plugin.Session.FilePath).Last());
        // The summary's duration follows the last sample's time.
        Assert.Equal(s.T, Plugin.Session.Summary.DurationSec, 3);
    }

    [Fact]
    public void StopKeepsASessionWithSamplesAndDiscardsOneWithout()
    {
        Load();
        // Twelve seconds give a sample, and the session is stopped with two samples recorded.
        Do("key F6", "click Start", "key F6", "play 12", "key F6");
        SessionLog kept = Plugin.Session;
        Do("click Stop");
        Assert.Null(Plugin.Session);
        Assert.Equal(2, kept.Samples.Count);
        Assert.Contains("# ended=", File.ReadAllText(kept.FilePath));
        Assert.Contains(Path.GetFileName(kept.FilePath), File.ReadAllText(Path.Combine(Folder, "sessions.csv")));
        Assert.Empty(Mobs);

        // A session stopped before any sample is removed: its file is deleted and only the kept
        // session stays in the store.
        Do("click Start");
        string discarded = Plugin.Session.FilePath;
        Do("click Stop");
        Assert.False(File.Exists(discarded));
        Assert.Equal(new[] { kept }, Plugin.Store.Sessions);
    }

    [Fact]
    public void TheWindowShowsTheRunningRatingAndComparesAndDeletesSessions()
    {
        Load();
        // After 5 s the window asks for at least 3 minutes before it rates a session.
        Do("key F6", "click Start", "key F6", "play 5 hold", "key F6");
        Assert.Contains("Rating –: Farm for at least 3 minutes", Shown);
        // Three 190-second sessions run: default, Medium, then Light; the default and Light ones
        // share a configuration and are grouped as two sessions.
        Do("click Stop", "click Start", "key F6", "play 190 hold", "key F6", "click Stop",
            "click Medium", "click Start", "key F6", "play 190 hold", "key F6");
        Rating live = Plugin.Session.Summary.Rating;
        Assert.Contains("Rating " + live.Grade + ": " + live.Verdict, Shown);
        Do("click Stop", "click Light", "click Start", "key F6", "play 190 hold", "key F6", "click Stop", "play 0.1");

        Assert.Contains("Light · Slime: ", Shown);
        Assert.Contains("Medium · Goblin: ", Shown);
        Assert.Contains("in 2 sessions", Shown);
        SessionLog first = ConfigGroup.Build(Plugin.Store.Sessions)[0].Sessions[0];
        // Delete removes the first group's first session, both its file and its index row, and the
        // group no longer counts two sessions.
        Do("click Delete", "play 0.1");
        Assert.False(File.Exists(first.FilePath));
        Assert.DoesNotContain(Path.GetFileName(first.FilePath), File.ReadAllText(Path.Combine(Folder, "sessions.csv")));
        Assert.DoesNotContain("in 2 sessions", Shown);
    }

    [Fact]
    public void DebugLogFollowsItsConfigEntryAndIsQuietWhilePaused()
    {
        Load();
        // Seven paused seconds must not be reported as a freeze.
        Do("pause 7");
        Assert.DoesNotContain("FREEZE", DebugLog);

        Do("key F6");
        // The last line drawn in the menu switches the debug log's config entry off, so Start then
        // writes no session line.
        Do("click " + GUI.Drawn.Last().Substring(4), "click Start");
        Assert.False(Plugin.DebugLogEnabled.Value);
        Assert.Contains("Debug log switched off", DebugLog);
        Assert.DoesNotContain("[session] Started", DebugLog);

        Plugin.DebugLogEnabled.Value = true;
        // Turning the entry back on in code is taken up by the next update.
        Do("play 0.1");
        Assert.Contains("Debug log switched on", DebugLog);
    }
}
