using System;
using UnityEngine;
using UnityEngine.EventSystems;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cyribex.Tests.UiMenus;

/// <summary>What another mod and the player do in these tests: register a product, tap keys and click controls through the stand-ins.</summary>
internal static class UiMenuDriver
{
    public const float Frame = 0.02f;

    /// <summary>Registers a test product with Crucible, as another mod does in its Awake.</summary>
    public static ProductRegistration Product(string id) =>
        ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(id, "UI menu test " + id, new Version(1, 0),
            ProductRegistry.ApiVersion, ProductRegistry.ApiVersion, MultiplayerPolicy.ClientOnly));

    /// <summary>Presses a key for a frame, then lets it go.</summary>
    public static void Tap(KeyCode key)
    {
        Input.PressKey(key);
        EngineLoop.RunFrames(2, Frame);
        Input.ReleaseKey(key);
        EngineLoop.RunFrames(2, Frame);
    }

    /// <summary>A left click on the object at a screen point, through the event system.</summary>
    public static void Click(GameObject target, Vector2 position = default)
    {
        EventSystem.current.Click(target, position);
        EngineLoop.RunFrames(2, Frame);
    }
}
