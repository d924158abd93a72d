using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using Pince;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Xunit;

// The engine stand-in is one static world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game and the mod as the host does, and reads what the mod shows.</summary>
internal static class World
{
    static readonly string dir = Path.Combine(Path.GetTempPath(), "pince-tests-" + Environment.ProcessId);
    static StringWriter log = new StringWriter();
    public static string Log => log.ToString();

    /// <summary>A fresh game with the mod loaded through the loader, config file as given.</summary>
    public static void Load(string config = "", params string[] missingAssets)
    {
        Engine.Reset();
        GameAssets.Missing.Clear();
        GameAssets.Missing.UnionWith(missingAssets);
        AudioSource.Played.Clear();
        PhotonNetwork.Outbox.Clear();
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = new Player(1);
        LocalizationSettings.SelectedLocale = null;
        UnityEngine.Random.InitState(11);
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.GUID + ".cfg"), config);
        Directory.SetCurrentDirectory(dir);
        log = new StringWriter();
        Console.SetOut(log);
        // A new game process: the mod's statics start empty.
        Plugin.Setup = null;
        Plugin.Prefab = null;
        GameManager.Boot();
        Chainloader.Load(typeof(REPOLib.Plugin).Assembly, typeof(Plugin).Assembly);
    }

    /// <summary>The mod loaded with the Pince kept out of the draw, a level and a host player at the truck.</summary>
    public static PlayerAvatar Level(string config = "")
    {
        Load("[Spawn]\nPoolWeight = 0\n" + config);
        LevelGenerator.Generate();
        return PlayerAvatar.Spawn("Host", new Vector3(3f, 0f, 3f), true);
    }

    /// <summary>A Pince spawned at pos and kept there (as the debug key does), past its Spawn state.</summary>
    public static PinceAI Pince(Vector3 pos)
    {
        PinceAI.SkipTeleportUntil = Time.time + 5f;
        Enemies.SpawnEnemy(Plugin.Setup, pos, Quaternion.identity, false);
        var ai = PinceAI.Existing();
        Engine.Run(1.3f);
        return ai;
    }

    /// <summary>Runs frames until the condition holds or the seconds run out.</summary>
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        for (int i = 0; i < seconds * 60f; i++)
        {
            if (done()) return true;
            Engine.Frame();
        }
        return done();
    }

    public static Transform Body(PinceAI ai) => ai.transform.parent.Find("Rigidbody");

    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
}
