using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraRia.Cyribex.Tests.Plugin;

/// <summary>The plugins hold static state, so every test that loads them runs in this collection, one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class PluginCollection
{
    public const string Name = "Plugins";
}

/// <summary>Loads the plugins as the example does, in a config folder of its own, and records the log and the console.</summary>
public sealed class PluginHost : IDisposable, ILogListener
{
    public readonly List<LogEventArgs> Log = new();
    public string ConfigFolder { get; }

    private readonly StandInWorldOptions options;

    public PluginHost(bool headless = false) : this(new StandInWorldOptions { Dedicated = headless }) { }

    /// <summary>Starts the world with these options (such as the start menu shown).</summary>
    public PluginHost(StandInWorldOptions options)
    {
        this.options = options;
        ConfigFolder = Path.Combine(Path.GetTempPath(), "cyribex-tests-" + Guid.NewGuid().ToString("N"));
        Paths.BepInExRootPath = Path.Combine(ConfigFolder, "BepInEx");
        BepInEx.Logging.Logger.Listeners.Add(this);
        Host.Start(options);
    }

    /// <summary>Unloads the plugins and loads them again on the same config folder, as a game restart does.</summary>
    public void Restart()
    {
        Host.Stop();
        Host.Start(options);
    }

    /// <summary>Types a console line, then runs a few frames.</summary>
    public List<string> Run(string line)
    {
        int before = global::Console.instance.m_chatBuffer.Count;
        global::Console.instance.TryRunCommand(line);
        EngineLoop.RunFrames(5, 0.02f);
        return global::Console.instance.m_chatBuffer.GetRange(before, global::Console.instance.m_chatBuffer.Count - before);
    }

    public string ConfigText(string guid) => File.ReadAllText(Path.Combine(Paths.ConfigPath, guid + ".cfg"));

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs);

    public void Dispose()
    {
        Host.Stop();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        try { Directory.Delete(ConfigFolder, true); } catch (IOException) { }
    }
}
