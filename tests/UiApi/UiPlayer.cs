using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cyribex.Tests.UiApi;

/// <summary>The two sides of the UI API tests: another mod (a product registered through Crucible, its config) and the player (keys, typing, clicks, drags and the wheel through the stand-ins).</summary>
internal static class UiPlayer
{
    internal const float Frame = 0.02f;

    /// <summary>Registers a product through Crucible as another mod does in its Awake.</summary>
    internal static ProductRegistration Product(string id = "test.uiapi")
        => ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(id, "UI API Test", new Version(1, 0),
            new Version(0, 1), new Version(0, 1), MultiplayerPolicy.ClientOnly));

    /// <summary>Another mod's own config file in the host's config folder.</summary>
    internal static ConfigFile ModConfig() => new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "test.uiapi.cfg"), true);

    /// <summary>Presses a key for one frame, then lets it go.</summary>
    internal static void Tap(KeyCode key)
    {
        Input.PressKey(key);
        EngineLoop.RunFrame(Frame);
        Input.ReleaseKey(key);
        EngineLoop.RunFrame(Frame);
    }

    /// <summary>Types text in one frame.</summary>
    internal static void Type(string text)
    {
        Input.TypeText(text);
        EngineLoop.RunFrame(Frame);
    }

    /// <summary>A left click on a control through the event system.</summary>
    internal static void Click(Component control) => Click(control.gameObject);

    /// <summary>A left click on an object at a screen point, through the event system.</summary>
    internal static void Click(GameObject target, Vector2 position = default)
    {
        EventSystem.current.Click(target, position);
        EngineLoop.RunFrame(Frame);
    }

    /// <summary>A left drag along screen points from a press on an object to the release over another (the same when null), through the event system.</summary>
    internal static void Drag(GameObject target, GameObject over, params Vector2[] path)
    {
        EventSystem.current.Drag(target, over, path);
        EngineLoop.RunFrame(Frame);
    }

    /// <summary>The wheel turned over an object at a screen point, through the event system.</summary>
    internal static void Scroll(GameObject target, float notches, Vector2 position)
    {
        EventSystem.current.Scroll(target, new Vector2(0f, notches), position);
        EngineLoop.RunFrame(Frame);
    }

    /// <summary>The child anywhere under a root with this name.</summary>
    internal static T Find<T>(Transform root, string name) where T : Component
    {
        foreach (T part in root.GetComponentsInChildren<T>(true))
            if (part.name == name) return part;
        throw new InvalidOperationException("No " + typeof(T).Name + " named " + name + " under " + root.name);
    }
}
