/*
 * Hosts an IMGUI drawing callback over a uGUI RectTransform and diverts config writes made while
 * it draws. Create patches the entry type's BoxedValue setter with a Harmony prefix, counted per
 * setter so several drawers share one patch. OnGUI clips the area to the enclosing ScrollRect
 * viewport, marks this drawer as the one drawing and runs draw. A BoxedValue assignment on the
 * same entry during that call goes to commit, or is dropped when admit fails. Dispose lowers the
 * count and unpatches on the last reference.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// Draws one isolated legacy configuration control inside a native viewport
/// room. BoxedValue writes its drawer delegate makes to the supplied entry are
/// routed to the commit callback instead of the entry.
/// </summary>
public sealed class KitAlmanacDrawer : MonoBehaviour
{
    /// <summary>
    /// drawing is restored to its previous value after each OnGUI; routing lets writes reach the
    /// real setter while commit runs, for example if commit itself assigns the entry.
    /// </summary>
    [ThreadStatic] static KitAlmanacDrawer drawing;
    [ThreadStatic] static bool routing;
    static readonly Harmony patches = new("com.cyribex.crucible.ui.legacyDrawer");
    /// <summary>
    /// Number of live drawers per patched setter method.
    /// </summary>
    static readonly Dictionary<MethodBase, int> targets = new();
    readonly Vector3[] corners = new Vector3[4];
    ConfigEntryBase entry;
    Action draw;
    Func<bool> admit;
    Action<object> commit;
    Action<Exception> failed;
    MethodInfo setter;
    bool disposed;

    public static KitAlmanacDrawer Create(
        RectTransform rect,
        ConfigEntryBase entry,
        Action draw,
        Func<bool> admit,
        Action<object> commit,
        Action<Exception> failed)
    {
        var overlay = rect.gameObject.AddComponent<KitAlmanacDrawer>();
        overlay.entry = entry;
        overlay.draw = draw;
        overlay.admit = admit;
        overlay.commit = commit;
        overlay.failed = failed;
        try
        {
            // Looks up the setter on the runtime entry type; a missing or abstract setter cannot
            // carry the prefix, so creation fails.
            overlay.setter = AccessTools.Property(entry.GetType(), "BoxedValue")?.GetSetMethod();
            if (overlay.setter == null || overlay.setter.IsAbstract)
                throw new InvalidOperationException("The entry has no interceptable native setter.");
            // references is 0 when the setter is absent, so the first drawer patches and the count
            // starts at 1.
            if (!targets.TryGetValue(overlay.setter, out var references))
                patches.Patch(overlay.setter, prefix: new HarmonyMethod(typeof(KitAlmanacDrawer), nameof(Assign)));
            targets[overlay.setter] = references + 1;
            return overlay;
        }
        catch
        {
            // disposed is set before Destroy so OnDestroy's Dispose returns early and does not
            // lower a count this drawer never raised; the exception is rethrown.
            overlay.disposed = true;
            Destroy(overlay);
            throw;
        }
    }

    /// <summary>
    /// Harmony prefix: true runs the original setter, false skips it. Writes pass through when
    /// nothing is drawing, while commit runs, or for another entry instance; writes on the drawn
    /// entry are swallowed, and reach commit only if the drawer is live and admit returns true.
    /// </summary>
    static bool Assign(object __instance, object __0)
    {
        var target = drawing;
        if (target == null || routing || !ReferenceEquals(__instance, target.entry)) return true;
        if (target.disposed || target.admit?.Invoke() != true) return false;
        routing = true;
        try { target.commit(__0); }
        finally { routing = false; }
        return false;
    }

    /// <summary>
    /// corners[0] is bottom-left and corners[2] top-right; y is flipped for IMGUI, e.g. screen
    /// height 1080 with corners at y 100 and 300 gives y 780 and height 200. Overlay canvases
    /// convert with a null camera.
    /// </summary>
    Rect ScreenRect(RectTransform rect)
    {
        rect.GetWorldCorners(corners);
        var canvas = rect.GetComponentInParent<Canvas>();
        Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;
        Vector2 start = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
        Vector2 end = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
        return new Rect(start.x, Screen.height - end.y, end.x - start.x, end.y - start.y);
    }

    void OnGUI()
    {
        if (disposed || !gameObject.activeInHierarchy || admit?.Invoke() != true) return;
        var area = ScreenRect(transform as RectTransform);
        var visible = area;
        var scroll = GetComponentInParent<ScrollRect>();
        if (scroll?.viewport != null)
        {
            var viewport = ScreenRect(scroll.viewport);
            visible = Rect.MinMaxRect(
                Mathf.Max(area.xMin, viewport.xMin),
                Mathf.Max(area.yMin, viewport.yMin),
                Mathf.Min(area.xMax, viewport.xMax),
                Mathf.Min(area.yMax, viewport.yMax));
        }
        if (visible.width <= 0f || visible.height <= 0f) return;
        var previous = drawing;
        var color = GUI.color;
        var background = GUI.backgroundColor;
        var content = GUI.contentColor;
        bool groupBegun = false;
        bool areaBegun = false;
        try
        {
            drawing = this;
            GUI.contentColor = Color.white;
            GUI.backgroundColor = new Color(0.24f, 0.18f, 0.12f, 1f);
            // The group clips to the visible part, and the inner area is offset by area minus
            // visible so content keeps its full-rect position, e.g. a row 30 units above the
            // viewport top starts at y -30.
            GUI.BeginGroup(visible);
            groupBegun = true;
            GUILayout.BeginArea(new Rect(area.x - visible.x, area.y - visible.y, area.width, area.height));
            areaBegun = true;
            draw();
        }
        catch (Exception exception) { failed?.Invoke(exception.GetBaseException()); }
        finally
        {
            // Closes only what was begun, then restores the GUI colours and the previous drawing.
            if (areaBegun) GUILayout.EndArea();
            if (groupBegun) GUI.EndGroup();
            GUI.color = color;
            GUI.backgroundColor = background;
            GUI.contentColor = content;
            drawing = previous;
        }
    }

    /// <summary>
    /// Repeat calls return early; the last drawer on a setter removes the prefix by this Harmony
    /// id, and Destroy(this) leads to OnDestroy, which stops at the disposed check.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        enabled = false;
        if (setter != null && targets.TryGetValue(setter, out var references))
        {
            if (references == 1)
            {
                targets.Remove(setter);
                patches.Unpatch(setter, HarmonyPatchType.Prefix, patches.Id);
            }
            else targets[setter] = references - 1;
        }
        draw = null;
        admit = null;
        commit = null;
        failed = null;
        entry = null;
        Destroy(this);
    }

    /// <summary>
    /// Destroying the component or its GameObject also releases the patch reference.
    /// </summary>
    void OnDestroy() => Dispose();
}
