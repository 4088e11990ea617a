using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ZalraRia.Cyribex.Example;

/// <summary>
/// The start: does what the game and BepInEx do and no more. It hosts a world, loads the plugins as
/// the chainloader would, runs frames, hands each line of standard input to the game console, and
/// destroys the plugins at the end of input.
/// </summary>
public static class Program
{
    internal const float Frame = 0.02f;

    public static int Main(string[] args)
    {
        if (Peers.Requested(args)) return Peers.Run(args);
        bool headless = Array.IndexOf(args, "--headless") >= 0;
        BepInEx.Logging.Logger.Listeners.Add(new BepInEx.Logging.ConsoleLogListener());
        BepInEx.Logging.Logger.Listeners.Add(new BepInEx.Logging.DiskLogListener("LogOutput.log"));
        Host.Start(headless);
        string line;
        while ((line = System.Console.In.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            global::Console.instance.TryRunCommand(line);
            EngineLoop.RunFrames(5, Frame);
        }
        Host.Stop();
        return 0;
    }
}

/// <summary>The host's part, shared by the start and the tests.</summary>
public static class Host
{
    /// <summary>Other mods' plugins in the plugins folder: loaded after Crucible UI, in this order, before the world starts.</summary>
    public static readonly List<Type> OtherPlugins = new List<Type>();

    /// <summary>Loads Jotunn, Crucible, Crucible UI and the other plugins in load order, then hosts a world (dedicated when headless).</summary>
    public static void Start(bool headless) => Start(new StandInWorldOptions { Dedicated = headless });

    /// <summary>Loads Jotunn, Crucible, Crucible UI and the other plugins in load order, as BepInEx does before any scene has a player, then starts the world as the options say (a host, or a client that joins later).</summary>
    public static void Start(StandInWorldOptions options)
    {
        StandInWorld.StartProcess(options);
        Chainloader.LoadPlugin<Jotunn.Main>();
        Chainloader.LoadPlugin<ZalraRia.Cyribex.Crucible.Plugin>();
        Chainloader.LoadPlugin<ZalraRia.Cyribex.Crucible.UI.CrucibleUiPlugin>();
        foreach (Type plugin in OtherPlugins)
            Chainloader.LoadPlugin(plugin);
        StandInWorld.Start(options);
        EngineLoop.RunFrames(3, Program.Frame);
    }

    /// <summary>Destroys the plugins (OnDestroy, last loaded first) and the world.</summary>
    public static void Stop()
    {
        Chainloader.UnloadAll();
        StandInWorld.Stop();
        EngineLoop.RunFrame(Program.Frame);
    }
}
