// Stand-in for the host: builds the game's scene, loads the plug-in as BepInEx does, and runs 60 fps
// frames from commands read on stdin, one a line (see README.md). At end of input the plug-in is
// destroyed as at quit.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MuckinatorGrind;
using UnityEngine;

public static class Host
{
    public static void Main()
    {
        MuckinatorGrindPlugin plugin = Load();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            Run(line, Console.Out);
        }
        // The watchdog looks once a second: give it one look at the last frames before quitting.
        Thread.Sleep(1500);
        UnityEngine.Object.Destroy(plugin.gameObject);
    }

    /// <summary>The game's scene (player, spawner), then the plug-in on a GameObject of its own.</summary>
    public static MuckinatorGrindPlugin Load()
    {
        GameObject player = new GameObject("Player");
        player.AddComponent<PlayerStatus>();
        player.AddComponent<PlayerInput>();
        player.AddComponent<UseInventory>();
        new GameObject("Spawner").AddComponent<MobSpawner>();
        return new GameObject("BepInEx_Manager").AddComponent<MuckinatorGrindPlugin>();
    }

    public static void Run(string line, TextWriter output)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = string.Join(" ", words.Skip(1));
        int n = 1;
        switch (words[0])
        {
            case "key":
                Input.Pressed = Enum.Parse<KeyCode>(words[1]);
                Frame(line, output);
                break;
            case "click":
                bool counted = words.Length > 2 && int.TryParse(words[^1], out n);
                GUI.Click(counted ? string.Join(" ", words[1..^1]) : rest, counted ? n : 1);
                Frame(line, output);
                break;
            case "type":
                GUI.Type(string.Join(" ", words[1..^1]), words[^1]);
                Frame(line, output);
                break;
            case "play":
                Input.MouseHeld = words.Contains("hold");
                int fps = words.Length > 2 && int.TryParse(words[^1], out n) ? n : 60;
                for (int i = 0; i < float.Parse(words[1]) * fps; i++) Scene.Frame(1f / fps);
                Input.MouseHeld = false;
                break;
            case "pause":
                Scene.Pause(true);
                Thread.Sleep(TimeSpan.FromSeconds(float.Parse(words[1])));
                Scene.Pause(false);
                break;
            case "freeze":
                Thread.Sleep(TimeSpan.FromSeconds(float.Parse(words[1])));
                break;
            case "show":
                foreach (string row in GUI.Drawn) output.WriteLine("  " + row);
                break;
            case "status":
                output.WriteLine("  hp {0} · mobs {1} · items {2} · camera {3} · player at {4}",
                    PlayerStatus.Instance.hp, UnityEngine.Object.FindObjectsOfType<HitableMob>().Length,
                    UnityEngine.Object.FindObjectsOfType<DroppedItem>().Length,
                    PlayerStatus.Instance.GetComponent<PlayerInput>().playerCam.forward, PlayerStatus.Instance.transform.position);
                break;
            default:
                output.WriteLine("  unknown command: " + words[0]);
                break;
        }
    }

    static void Frame(string line, TextWriter output)
    {
        if (!Scene.Frame(1f / 60f)) output.WriteLine("  nothing on screen takes: " + line);
    }
}
