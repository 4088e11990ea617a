/*
 * Keeps kit-styled backings and fonts on two short-lived native roots: the inventory GUI's
 * trophies panel and the variant dialog. TextButtonLook.Draw runs on each refresh and mirrors a
 * native button's state, layout, tint and fade into a separate background image until it is
 * disposed or yields. TrophySurface collects panel labels, close buttons and the scroll graphic
 * once, then Rows reconciles per-row fonts against the live row list, tagged with the revision
 * counter that the Harmony postfix bumps. VariantSurface backs the dialog body only when it has
 * the expected native look. Both surfaces style through Apply(true) and restore through
 * Apply(false) or Dispose.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>Kit backings for short-lived native roots outside the inventory window.</summary>
public static partial class KitNativeMenus
{
    private sealed partial class TextButtonLook : IDisposable
    {
        /// <summary>
        /// Reads Selectable's non-public pointer and selection flags by name, because Unity UI does
        /// not expose them publicly.
        /// </summary>
        private static readonly Func<Selectable, bool> pointerInside
            = Getter("isPointerInside");
        private static readonly Func<Selectable, bool> pointerDown
            = Getter("isPointerDown");
        private static readonly Func<Selectable, bool> selected
            = Getter("hasSelection");

        private void Draw()
        {
            // Once disposed, or once the background image is destroyed, there is nothing left to
            // draw into.
            if (disposed || !background)
                return;
            // Yielding is sticky: Draw sets the flag but never clears it. So a button whose native
            // pieces were destroyed, or whose targetGraphic was replaced, keeps its background
            // hidden.
            if (!button || !target || !source
                || button.targetGraphic != originalGraphic)
                yielded = true;
            if (!on || yielded || !button.gameObject.activeInHierarchy
                || !target.enabled || !target.gameObject.activeInHierarchy)
            {
                if (background.gameObject.activeSelf)
                    background.gameObject.SetActive(false);
                return;
            }

            // Role precedence is disabled, then pressed, then hover (selected or pointer inside),
            // then normal. For example, an interactable button that is both hovered and held down
            // gets ButtonPressed.
            var active = button.IsActive() && button.IsInteractable();
            var role = !active ? KitSurfaceRole.ButtonDisabled
                : pointerDown(button) ? KitSurfaceRole.ButtonPressed
                : selected(button) || pointerInside(button)
                    ? KitSurfaceRole.ButtonHover
                    : KitSurfaceRole.Button;
            var sprite = KitAppearance.Sprite(role);
            // If the appearance has no sprite for this role, the background is hidden rather than
            // left showing a stale state.
            if (!sprite) { background.gameObject.SetActive(false); return; }
            if (sibling)
            {
                // The background is kept in the source's parent so that its sibling index and
                // anchors are comparable.
                if (rect.parent != source.parent)
                    rect.SetParent(source.parent, false);
                // This index puts the background directly before the source, so it renders behind
                // it. With the source at 3 and the background at 1, removing the background shifts
                // the source to 2, so the target is 2. With the background at 5, the target is 3
                // and the source is pushed to 4.
                var original = source.GetSiblingIndex();
                var index = rect.GetSiblingIndex();
                var target = index < original ? original - 1 : original;
                if (index != target) rect.SetSiblingIndex(target);
                // Each RectTransform value is compared before it is assigned, so unchanged layout
                // is not set again on every draw.
                if (rect.anchorMin != source.anchorMin)
                    rect.anchorMin = source.anchorMin;
                if (rect.anchorMax != source.anchorMax)
                    rect.anchorMax = source.anchorMax;
                if (rect.pivot != source.pivot) rect.pivot = source.pivot;
                if (rect.sizeDelta != source.sizeDelta)
                    rect.sizeDelta = source.sizeDelta;
                if (rect.anchoredPosition3D != source.anchoredPosition3D)
                    rect.anchoredPosition3D = source.anchoredPosition3D;
                if (rect.localRotation != source.localRotation)
                    rect.localRotation = source.localRotation;
                if (rect.localScale != source.localScale)
                    rect.localScale = source.localScale;
            }
            if (background.sprite != sprite)
            {
                background.sprite = sprite;
                // Refitting happens only when the sprite changes, using the pixels-per-unit that
                // the appearance gives for the new role.
                Fit(background, KitAppearance.PixelsPerUnit(role));
            }
            // A disabled button is tinted with its own disabled color, but forced opaque, because
            // opacity comes from the renderer alpha below instead.
            var disabled = button.colors.disabledColor;
            var color = active
                ? Color.white
                : new Color(disabled.r, disabled.g, disabled.b, 1f);
            if (background.color != color) background.color = color;

            // The background fades with the native graphic. A renderer alpha of 0.5 and a color
            // alpha of 0.8 give 0.4.
            var alpha = target.canvasRenderer.GetAlpha()
                * Mathf.Clamp01(target.color.a);
            if (background.canvasRenderer.GetAlpha() != alpha)
                background.canvasRenderer.SetAlpha(alpha);
            if (!background.gameObject.activeSelf)
                background.gameObject.SetActive(true);
        }

        public void Dispose()
        {
            // A repeat call does nothing.
            if (disposed) return;
            disposed = true;
            // Clearing the refresh action makes KitNativeMenuTextButton deactivate itself on its
            // next LateUpdate instead of calling back into this disposed look.
            if (refresh) refresh.Refresh = null;
            // The image leaves the owned set before it is destroyed, so later ownership checks no
            // longer treat it as kit-made.
            owned.Remove(background);
            if (background)
            {
                background.gameObject.SetActive(false);
                Object.Destroy(background.gameObject);
            }
        }
    }

    /// <summary>Rows change independently of the stable panel body.</summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateTrophyList")]
    private static class TrophyRowsChanged
    {
        private static void Postfix(InventoryGui __instance)
        {
            // Only the live InventoryGui counts, so a revision stored by Rows falls behind once
            // the trophy rows are rebuilt.
            if (__instance == InventoryGui.instance) trophyRevision++;
        }
    }

    private sealed class TrophySurface : IDisposable
    {
        internal TrophySurface(InventoryGui gui, Image body)
        {
            this.gui = gui;
            Root = gui.m_trophiesPanel;
            background = body;
            backing = new(body, KitSurfaceRole.Window, protectOffState: true);
            // Only static panel text is collected here. Anything under the row list or the row
            // prefab is handled per row by Rows.
            foreach (var text in Root.GetComponentsInChildren<TMP_Text>(true))
                if (Sibling(text.transform))
                    labels.Add(new(text));
            foreach (var button in Root.GetComponentsInChildren<Button>(true))
            {
                if (!Sibling(button.transform)) continue;
                var close = false;
                // A button counts as a close button only through a persistent onClick listener on
                // this gui's OnCloseTrophies. Listeners added at runtime are not visible to this
                // check.
                for (var i = 0;
                    i < button.onClick.GetPersistentEventCount(); i++)
                    close |= button.onClick.GetPersistentTarget(i) == gui
                        && button.onClick.GetPersistentMethodName(i)
                            == nameof(InventoryGui.OnCloseTrophies);
                if (close) buttons.Add(new(button, Root));
            }
            var scroll = gui.m_trophyListScroll;
            // The scroll graphic is backed as a card only when both it and the scrollbar belong
            // natively to the panel and no kit code already owns the image.
            if (scroll && Native(scroll.transform, Root)
                && scroll.targetGraphic is Image scrollGraphic
                && Native(scrollGraphic.transform, Root)
                && !owned.Contains(scrollGraphic) && !KitSkin.Owns(scrollGraphic))
                controls.Add(new(scrollGraphic, KitSurfaceRole.Card, false));
        }

        internal void Rows(List<GameObject> live, int revision)
        {
            Revision = revision;
            // The rejected count is rebuilt on every call. A null list or a missing prefab leaves
            // present empty, which drops every tracked row.
            rejected = 0;
            var present = new HashSet<GameObject>();
            if (live is not null && gui.m_trophieElementPrefab)
                foreach (var row in live)
                {
                    // A row is accepted only if it sits directly under the list root, is native to
                    // the panel, and has the prefab's shape.
                    if (!row || row.transform.parent != gui.m_trophieListRoot
                        || !Native(row.transform, Root)
                        || !BookShape(row.transform,
                            gui.m_trophieElementPrefab.transform, 0))
                    { rejected++; continue; }
                    present.Add(row);
                    // Rows that are already tracked keep their existing FontLook instances rather
                    // than being wrapped again.
                    if (rows.ContainsKey(row)) continue;
                    var fonts = new List<FontLook>();
                    // Only the row's direct "name" and "description" text children are styled. A
                    // row without them is tracked with no fonts.
                    foreach (var name in new[] { "name", "description" })
                    {
                        var child = row.transform.Find(name);
                        var text = child && Native(child, Root)
                            ? child.GetComponent<TMP_Text>() : null;
                        if (text) fonts.Add(new(text));
                    }
                    rows.Add(row, fonts);
                }
            // Dropped rows are gathered first and removed afterwards, because the dictionary
            // cannot change while it is being enumerated. Their fonts are restored before they are
            // forgotten.
            var gone = new List<GameObject>();
            foreach (var row in rows)
                if (!present.Contains(row.Key))
                {
                    foreach (var font in row.Value) font.Apply(false);
                    gone.Add(row.Key);
                }
            foreach (var row in gone) rows.Remove(row);
        }

        internal void Apply(bool on)
        {
            // After yielding, the surface stays inert for good.
            if (yielded) return;
            // The backing (a native `border (1)` image) is compared by identity, not by name.
            if (TrophyBacking(Root) != background) { Dispose(); yielded = true; return; }
            // The result is recorded so that Status can report whether the body backing actually
            // took effect.
            backingApplied = backing.Apply(on);
            foreach (var label in labels) label.Apply(on);
            foreach (var row in rows.Values)
                foreach (var font in row) font.Apply(on);
            foreach (var button in buttons) button.Apply(on);
            foreach (var control in controls) control.Apply(on);
        }

        public void Dispose()
        {
            // Labels and buttons stay listed while row tracking is cleared, so the next Rows call
            // starts fresh.
            backing.Dispose();
            backingApplied = false;
            foreach (var label in labels) label.Apply(false);
            foreach (var row in rows.Values)
                foreach (var font in row) font.Apply(false);
            foreach (var button in buttons) button.Dispose();
            foreach (var control in controls) control.Dispose();
            rows.Clear();
        }

        /// <summary>
        /// Null-checking the prefab lets Sibling work even when the panel has no row prefab
        /// assigned.
        /// </summary>
        private bool Sibling(Transform value) => Native(value, Root)
            && !value.IsChildOf(gui.m_trophieListRoot)
            && (!gui.m_trophieElementPrefab
                || !value.IsChildOf(gui.m_trophieElementPrefab.transform));

        internal readonly GameObject Root;
        private readonly InventoryGui gui;
        private readonly Image background;
        private readonly ImageLook backing;
        private bool backingApplied, yielded;
        private readonly List<FontLook> labels = [];
        private readonly List<BookButton> buttons = [];
        private readonly List<ImageLook> controls = [];
        private readonly Dictionary<GameObject, List<FontLook>> rows = [];
        /// <summary>
        /// Starts below any revision that the postfix can produce, so the first comparison always
        /// differs.
        /// </summary>
        internal int Revision = -1;
        private int rejected;
        internal object Status => new
        {
            rootValid = (bool)Root,
            active = Root && Root.activeInHierarchy,
            labels = labels.Count,
            buttons = buttons.Count,
            controls = controls.Count,
            rows = rows.Count,
            rejected,
            revision = Revision,
            backingApplied,
            yielded,
            source = "TrophiesFrame/border (1)",
            sourceReason = "",
        };
    }

    private sealed class Faded
    {
        internal RectTransform Box;
        internal CanvasGroup Group;
        internal bool Added;
        internal float Alpha;
    }
    private sealed class VariantSurface : IDisposable
    {
        /// <summary>
        /// Collection is limited to buttons and labels that share the body's parent. When no
        /// acceptable body is found, the dialog gets no backing and no labels.
        /// </summary>
        internal VariantSurface(VariantDialog host)
        {
            this.host = host;
            listRoot = host.m_listRoot;
            prefab = host.m_elementPrefab;
            var root = host.gameObject;
            body = Body(host);
            // Accept only the expected sliced wood panel body with its lit
            // material, enabled, opaque white and already laid out.
            if (body && body.sprite
                && body.sprite.name == "woodpanel_512x512" && body.material
                && body.material.name == "litpanel"
                && body.type == Image.Type.Sliced
                && body.color == Color.white && body.enabled
                && body.gameObject.activeInHierarchy
                && body.rectTransform.rect.width > 0.0f
                && body.rectTransform.rect.height > 0.0f)
                backing = new(body, KitSurfaceRole.Window, protectOffState: true);
            // A declined body leaves the backing null, and Apply then reports it as not applied.
            backingReason = backing is null
                ? "unknown-or-unlaid-native-body-declined" : "";
            // Without a list root or prefab, Sibling could not exclude row content, so only the
            // backing decision is kept.
            if (!listRoot || !prefab || !Native(listRoot, root)) return;
            foreach (var button in root.GetComponentsInChildren<Button>(true))
            {
                if (!Sibling(button.transform)) continue;
                var close = false;
                for (var i = 0;
                    i < button.onClick.GetPersistentEventCount(); i++)
                    close |= button.onClick.GetPersistentTarget(i) == host
                        && button.onClick.GetPersistentMethodName(i)
                            == "OnClose";
                if (!close) continue;
                // A close button outside the body's parent is left unstyled. Inside it, the only
                // one excluded is a button named Closebutton that sits directly under the dialog
                // root.
                var shared = body
                    && button.transform.IsChildOf(
                        body.transform.parent);
                if (shared)
                {
                    if (button.transform.parent != root.transform
                        || button.name != "Closebutton")
                        this.close.Add(new(button, root));
                }
            }
            foreach (var label in root.GetComponentsInChildren<TMP_Text>(true))
                if (Sibling(label.transform) && body
                    && label.transform.IsChildOf(
                        body.transform.parent))
                    labels.Add(new(label));
        }

        /// <summary>Same inactive-until-open instant used for native setup.</summary>
        internal static bool LaidOut(VariantDialog current)
        {
            var body = Body(current);
            // A dialog without a recognisable body counts as laid out. Otherwise the body needs a
            // positive width and height.
            return !body || (body.rectTransform.rect.width > 0.0f
                && body.rectTransform.rect.height > 0.0f);
        }

        private static Image Body(VariantDialog current)
        {
            if (!current) return null;
            var root = current.gameObject;
            Transform frame = null;
            foreach (Transform child in root.transform)
                if (child.name == "VariantFrame")
                {
                    // A duplicate frame name makes the match ambiguous, so no body is returned.
                    if (frame) return null;
                    frame = child;
                }
            if (!frame || !Native(frame, root)) return null;
            Transform border = null;
            foreach (Transform child in frame)
                if (child.name == "border (1)")
                {
                    // The same duplicate rule applies to the border inside the frame.
                    if (border) return null;
                    border = child;
                }
            if (!border || !Native(border, root)) return null;
            return border.GetComponent<Image>();
        }

        /// <summary>
        /// Any change of host, list root, prefab or body image makes this false, so a stale surface
        /// can be detected.
        /// </summary>
        internal bool Matches(VariantDialog current) => host
            && host == current && host.m_listRoot == listRoot
            && host.m_elementPrefab == prefab && Body(host) == body;

        internal object Status => new
        {
            rootExists = (bool)host,
            active = host && host.gameObject.activeInHierarchy,
            close = close.Count,
            labels = labels.Count,
            rows = host && variantRows?.GetValue(host) is List<GameObject> live
                ? live.Count
                : 0,
            backingApplied,
            graphicApplied = backingApplied,
            material = false,
            backingCreated = backing is not null,
            source = body ? "VariantFrame/border (1)" : "",
            sourceReason = backing is null ? backingReason
                : backingApplied ? "" : "off-or-backing-yielded",
            on = KitNativeMenus.On,
        };

        /// <summary>
        /// The prefab is not null-checked here, because the constructor stops collecting before any
        /// Sibling call when the prefab is missing.
        /// </summary>
        private bool Sibling(Transform value) => Native(value, host.gameObject)
            && !value.IsChildOf(listRoot) && !value.IsChildOf(prefab.transform);

        internal void Apply(bool on)
        {
            // With no backing, the result stays false even while the menus are on.
            backingApplied = backing is not null && backing.Apply(on);
            foreach (var button in close) button.Apply(on);
            foreach (var label in labels) label.Apply(on);
        }

        public void Dispose()
        {
            backing?.Dispose();
            backingApplied = false;
            foreach (var button in close) button.Dispose();
            // Restores label fonts in place, while each close-button look tears itself down
            // through Dispose.
            foreach (var label in labels) label.Apply(false);
        }

        private readonly VariantDialog host;
        private readonly Transform listRoot;
        private readonly GameObject prefab;
        private readonly Image body;
        private readonly ImageLook backing;
        private bool backingApplied;
        private readonly string backingReason;
        private readonly List<BookButton> close = [];
        private readonly List<FontLook> labels = [];
    }
}
