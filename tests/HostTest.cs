using System;
using System.IO;
using MuckinatorGrind;
using UnityEngine;
using Xunit;

// The plug-in and its stand-in host keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh folder as the game's folder, and the plug-in loaded into the stand-in host on demand.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("grind-").FullName;
    protected MuckinatorGrindPlugin Plugin;

    protected HostTest() { Directory.SetCurrentDirectory(Root); }

    protected string Folder { get { return Path.Combine(Root, "BepInEx", "MuckinatorGrind"); } }

    protected void Load() { Plugin = Host.Load(); }

    /// <summary>Runs example host commands (key, click, type, play, pause, ...).</summary>
    protected void Do(params string[] commands)
    {
        foreach (string command in commands) Host.Run(command, TextWriter.Null);
    }

    protected static HitableMob[] Mobs { get { return UnityEngine.Object.FindObjectsOfType<HitableMob>(); } }
    protected static int Items { get { return UnityEngine.Object.FindObjectsOfType<DroppedItem>().Length; } }
    protected static Transform Player { get { return PlayerStatus.Instance.transform; } }
    protected static string Shown { get { return string.Join("\n", GUI.Drawn); } }

    protected string DebugLog { get { return File.ReadAllText(Path.Combine(Folder, "debug.log")); } }

    protected static void KillAll()
    {
        foreach (HitableMob mob in Mobs) mob.Damage(1000000);
    }

    public void Dispose()
    {
        Scene.Clear();
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(Root, true);
    }
}
