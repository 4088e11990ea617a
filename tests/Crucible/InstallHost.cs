using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

/// <summary>
/// A <see cref="PluginHost"/> with the rest of an installation in its folder: other mods in the plugins folder (loaded
/// before the world), the saved characters, BepInEx's LogOutput.log, and config files edited between runs.
/// </summary>
public sealed class InstallHost : IDisposable
{
    private readonly Type[] mods;
    private DiskLogListener disk;

    public PluginHost Host { get; }

    public InstallHost(params Type[] mods)
    {
        this.mods = mods;
        ZalraRia.Cyribex.Example.Host.OtherPlugins.AddRange(mods);
        try { Host = new PluginHost(); }
        catch { RemoveMods(); throw; }
        PlayerProfile.SaveDataPath = Host.ConfigFolder;
    }

    public string LogFile => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

    /// <summary>Adds BepInEx's disk log listener, as BepInEx does before it loads any plugin, and starts again with it.</summary>
    public void StartWithLogFile()
    {
        disk = new DiskLogListener("LogOutput.log");
        BepInEx.Logging.Logger.Listeners.Add(disk);
        Host.Restart();
    }

    public string LogFileText()
    {
        using var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>Sets a value in a plugin's config file, as a user edits it while the game is closed.</summary>
    public void SetConfig(string guid, string section, string key, string value)
    {
        string path = Path.Combine(Paths.ConfigPath, guid + ".cfg");
        var lines = new List<string>(File.ReadAllLines(path));
        int start = lines.IndexOf("[" + section + "]");
        int line = lines.FindIndex(start + 1, l => Regex.IsMatch(l, "^" + Regex.Escape(key) + " = "));
        lines[line] = key + " = " + value;
        File.WriteAllLines(path, lines);
    }

    /// <summary>Presses a key for one frame, then lets it go.</summary>
    public static void Press(KeyCode key)
    {
        Input.PressKey(key);
        EngineLoop.RunFrame(0.02f);
        Input.ReleaseKey(key);
        EngineLoop.RunFrame(0.02f);
    }

    /// <summary>Runs frames until the condition holds (at most the given game seconds), giving background work a moment between frames.</summary>
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float time = 0f; time < seconds; time += 0.02f)
        {
            if (done()) return true;
            EngineLoop.RunFrame(0.02f);
            System.Threading.Thread.Sleep(1);
        }
        return done();
    }

    public void Dispose()
    {
        Host.Dispose();
        if (disk != null)
        {
            BepInEx.Logging.Logger.Listeners.Remove(disk);
            disk.Dispose();
        }
        RemoveMods();
        PlayerProfile.SaveDataPath = null;
    }

    private void RemoveMods()
    {
        foreach (Type mod in mods) ZalraRia.Cyribex.Example.Host.OtherPlugins.Remove(mod);
    }
}
