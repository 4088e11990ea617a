using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using ZalraRia.Cyribex.Example;

namespace ZalraRia.Cyribex.Tests.UiScreens;

/// <summary>
/// Loads the plugins as the example does, on a world started with the given options (such as the start menu shown),
/// in a config folder of its own, and records the log.
/// </summary>
public sealed class ScreensHost : IDisposable, ILogListener
{
    public readonly List<LogEventArgs> Log = new();
    private readonly string folder;

    public ScreensHost(StandInWorldOptions options)
    {
        folder = Path.Combine(Path.GetTempPath(), "cyribex-tests-" + Guid.NewGuid().ToString("N"));
        Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
        BepInEx.Logging.Logger.Listeners.Add(this);
        Host.Start(options);
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs);

    public void Dispose()
    {
        Host.Stop();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}
