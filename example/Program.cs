// The example host: does the loader's and the game's part around the patcher and the plugin, and no more.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using LoopLagLimiter;
using LoopLagLimiter.Patcher;
using Mono.Cecil;
using RiskOfOptions;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class Host
{
    public const float Tick = 1f / 60f;

    /// <summary>The game's assembly as the patcher left it.</summary>
    public static AssemblyDefinition Game { get; private set; }

    /// <summary>Patches the game's assembly as the preloader does, then loads the settings-page mod and the plugin as the loader does.</summary>
    public static Plugin Start(string root)
    {
        Paths.BepInExRootPath = root;
        Time.fixedDeltaTime = Tick;
        string gameDir = Path.GetDirectoryName(typeof(Run).Assembly.Location);
        foreach (string dll in LoopLagLimiterPatcher.TargetDLLs)
        {
            Game = AssemblyDefinition.ReadAssembly(Path.Combine(gameDir, dll));
            LoopLagLimiterPatcher.Patch(Game);
        }

        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        foreach (Type type in new[] { typeof(RiskOfOptionsPlugin), typeof(Plugin) })
        {
            var plugin = (BaseUnityPlugin)manager.AddComponent(type);
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        }
        NetworkServer.active = true;
        LoadStage("golemplains");
        return manager.GetComponent<Plugin>();
    }

    /// <summary>Loads a stage with the game's managers in it.</summary>
    public static void LoadStage(string name)
    {
        SceneManager.LoadScene(name);
        foreach (Type type in new[] { typeof(Run), typeof(OrbManager), typeof(ProjectileManager), typeof(GlobalEventManager) })
            new GameObject(type.Name).AddComponent(type);
    }

    /// <summary>Runs frames of the game's fixed step for the given game seconds.</summary>
    public static void Frames(float seconds)
    {
        for (int i = (int)Math.Round(seconds / Tick); i > 0; i--) FrameLoop.Run(Tick);
    }

    public static int Main(string[] args)
    {
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : "example-output");
        Start(root);
        Frames(5f);
        Console.WriteLine("Ran " + Time.frameCount + " frames. Config and reports are under " + root);
        return 0;
    }
}
