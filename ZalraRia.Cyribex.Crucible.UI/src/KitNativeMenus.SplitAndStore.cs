/*
 * Skins three native game panels (the split-stack dialog, the store and a generic menu root) by
 * capturing their images, buttons and labels into look objects that can be painted on or off and
 * later restored. The split and store surfaces each read their controls from the host when built.
 * They also keep a reason string that says why they accepted or declined. Their Apply methods
 * repaint fully only when a shared generation counter, a store revision or the on/off flag
 * changes; otherwise they only let buttons follow their text. A Harmony postfix on
 * StoreGui.FillList bumps a shared store counter. The Dispose methods restore captured images and
 * buttons and repaint fonts with Apply(false).
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static partial class KitNativeMenus
    {
        private sealed partial class SplitSurface : IDisposable
        {
            private readonly List<ImageLook> images = new List<ImageLook>();
            private readonly List<BookButton> buttons = new List<BookButton>();
            /// <summary>
            /// Keyed by label so the same TMP_Text reached twice is captured only once; AddFont
            /// checks this key before adding.
            /// </summary>
            private readonly Dictionary<TMP_Text, FontLook> fonts = new Dictionary<TMP_Text, FontLook>();
            /// <summary>
            /// Starts at -1 so the first Apply repaints unless splitGeneration itself is -1.
            /// </summary>
            private int generation = -1;
            /// <summary>
            /// Captures the dialog only after a chain of checks. Each failed check sets reason and
            /// returns early with background still null, which turns every later Apply into a
            /// no-op.
            /// </summary>
            internal SplitSurface(SplitDialog host)
            {
                // The panel, buttons, icon and labels are read through SplitField by field name;
                // only the slider is read directly.
                this.host = host; Root = host.gameObject; panel = SplitField<RectTransform>(host, "m_panel");
                ok = SplitField<Button>(host, "m_splitOkButton"); cancel = SplitField<Button>(host, "m_splitCancelButton");
                slider = host.m_splitSlider; icon = SplitField<Image>(host, "m_splitIcon"); amount = SplitField<TMP_Text>(host, "m_splitAmount"); iconName = SplitField<TMP_Text>(host, "m_splitIconName");
                sliderGraphic = slider != null ? slider.targetGraphic : null;
                // Every binding must exist, the panel and the three controls must pass Native
                // against the dialog root, and the buttons and slider must sit under the panel.
                if (panel == null || ok == null || cancel == null || slider == null || icon == null || amount == null || iconName == null
                    || !Native(panel, Root) || !Native(ok.transform, Root) || !Native(cancel.transform, Root) || !Native(slider.transform, Root)
                    || !ok.transform.IsChildOf(panel) || !cancel.transform.IsChildOf(panel) || !slider.transform.IsChildOf(panel))
                { reason = "native-control-bindings-unverified"; return; }
                // The enclosing canvas rect is the size bound for the panel check that follows.
                Image backing = VisibleSplitBacking(panel); Canvas canvas = panel.GetComponentInParent<Canvas>();
                RectTransform canvasRect = canvas != null ? canvas.transform as RectTransform : null;
                // The backing must be a visible, sprite-bearing image other than the icon, with
                // nonzero alpha, and the panel must be strictly smaller than the canvas on both
                // axes. For example, a 400x300 panel on a 1920x1080 canvas passes, but a panel as
                // wide as the canvas fails.
                if (backing == null || backing == icon || backing.sprite == null || !backing.enabled || !backing.gameObject.activeInHierarchy || backing.color.a <= 0f
                    || backing.canvasRenderer.GetAlpha() <= 0f || canvasRect == null || panel.rect.width <= 0f || panel.rect.height <= 0f || panel.rect.width >= canvasRect.rect.width
                    || panel.rect.height >= canvasRect.rect.height) { reason = "bounded-native-panel-image-unverified"; return; }
                // The ownership checks short-circuit first, so GamePanelTheme.TryRelease is called
                // only when no other skinner claims the image.
                if (KitNativeMenus.owned.Contains(backing) || KitSkin.Owns(backing) || KitNativeDialogs.Owns(backing)
                    || !GamePanelTheme.TryRelease(backing)) { reason = "background-owned-or-handoff-refused"; return; }
                if (!backing.fillCenter) { reason = "native-panel-fill-unverified"; return; }
                // Passes the same third flag that StoreSurface names protectOffState.
                background = backing; images.Add(new ImageLook(backing, KitSurfaceRole.Window, true));
                buttons.Add(new BookButton(ok, Root)); buttons.Add(new BookButton(cancel, Root));
                AddFont(amount); AddFont(iconName);
                // A button label is captured only when the button holds exactly one TMP_Text; zero
                // or several labels leave that button's text alone.
                foreach (Button choice in new[] { ok, cancel }) { TMP_Text[] labels = choice.GetComponentsInChildren<TMP_Text>(true); if (labels.Length == 1) AddFont(labels[0]); }
                // AddChrome drops a null result here, so a slider without its own Image adds
                // nothing.
                AddChrome(slider.GetComponent<Image>(), KitSurfaceRole.Field);
                AddChrome(slider.targetGraphic as Image, KitSurfaceRole.Card);
                reason = "verified-native-split-dialog";
            }
            private void AddFont(TMP_Text label) { if (label != null && Native(label.transform, Root) && !fonts.ContainsKey(label)) fonts.Add(label, new FontLook(label)); }
            private void AddChrome(Image image, KitSurfaceRole role)
            {
                // Skips the icon and the already-captured background, so neither is captured twice
                // under another role, and skips any image another skinner owns.
                if (image != null && image != icon && image != background && Native(image.transform, Root) && !KitNativeMenus.owned.Contains(image) && !KitSkin.Owns(image) && !KitNativeDialogs.Owns(image))
                    images.Add(new ImageLook(image, role, false));
            }
            /// <summary>
            /// Rereads every bound field from the host; if any reference differs from the captured
            /// one, the cached surface no longer describes this dialog and false is returned.
            /// </summary>
            internal bool Matches(SplitDialog current)
            {
                return host != null && current == host && SplitField<RectTransform>(host, "m_panel") == panel && SplitField<Button>(host, "m_splitOkButton") == ok
                    && SplitField<Button>(host, "m_splitCancelButton") == cancel && host.m_splitSlider == slider && SplitField<Image>(host, "m_splitIcon") == icon
                    && SplitField<TMP_Text>(host, "m_splitAmount") == amount && SplitField<TMP_Text>(host, "m_splitIconName") == iconName;
            }
            internal void Apply(bool on)
            {
                // Once yielded is set it is never cleared, so a surface that lost its binding
                // stays inert.
                if (background == null || yielded) return;
                // If the panel's backing or the slider's target graphic changed since capture, the
                // captured looks are restored and the surface gives up instead of painting someone
                // else's images.
                if (panel == null || VisibleSplitBacking(panel) != background || slider == null || slider.targetGraphic != sliderGraphic)
                { Dispose(); yielded = true; reason = "panel-or-slider-image-binding-changed"; return; }
                // A full repaint happens when the shared split generation moved or the on/off
                // state flipped; otherwise the else branch only lets the buttons follow their
                // text.
                if (generation != KitNativeMenus.splitGeneration || paintedOn != on) {
                    foreach (ImageLook image in images) image.Apply(on);
                    foreach (BookButton button in buttons) button.Apply(on);
                    foreach (FontLook look in fonts.Values) look.Apply(on);
                    generation = KitNativeMenus.splitGeneration; paintedOn = on;
                } else foreach (BookButton button in buttons) button.FollowText(on);
            }
            /// <summary>
            /// Fonts have no Dispose here; painting them with Apply(false) puts back their native
            /// look.
            /// </summary>
            public void Dispose()
            { foreach (ImageLook image in images) image.Dispose(); foreach (BookButton button in buttons) button.Dispose();
              foreach (FontLook look in fonts.Values) look.Apply(false); }
        }
        /// <summary>
        /// Counts only fills of the live StoreGui.instance, so a stray instance never bumps
        /// storeRevision.
        /// </summary>
        [HarmonyPatch(typeof(StoreGui), "FillList")]
        private static class StoreFilled
        { private static void Postfix(StoreGui __instance) { if (__instance == StoreGui.instance) storeRevision++; } }
        private sealed class StoreSurface : IDisposable
        {
            private readonly StoreGui host; internal readonly GameObject Root; private readonly RectTransform list; private readonly GameObject prefab;
            private readonly Button buy, sell; private readonly TMP_Text coins; private readonly Scrollbar scroll;
            /// <summary>
            /// Stays -1 until the first Reconcile assigns the revision it was given.
            /// </summary>
            internal int Revision { get; private set; } = -1;
            /// <summary>
            /// Snapshot for diagnostics, built fresh on each read; Root name falls back to an empty
            /// string when the root is gone.
            /// </summary>
            internal object Status => new
            { Root = Root != null ? Root.name : "", RootActive = Root != null && Root.activeInHierarchy, Images = images.Count,
              Buttons = buttons.Count, Labels = fonts.Count, Rows = rows.Count, RejectedRows = rejected,
              Revision, Reason = reason, KitNativeMenus.On, Ready = true };
            private readonly List<ImageLook> images = new List<ImageLook>();
            private readonly List<BookButton> buttons = new List<BookButton>();
            private readonly List<FontLook> fonts = new List<FontLook>();
            private readonly Dictionary<GameObject, StoreRow> rows = new Dictionary<GameObject, StoreRow>();
            /// <summary>
            /// The painted markers start at -1 so the first Apply paints unless both counters are
            /// also -1.
            /// </summary>
            private int rejected, paintedGeneration = -1, paintedRevision = -1; private bool paintedOn;
            private string reason = "awaiting-native-row-roster";

            /// <summary>
            /// Unlike the split surface, the store is not gated on a single verification. Each
            /// control is captured on its own when it passes StoreNative, and rows are left to
            /// Reconcile.
            /// </summary>
            internal StoreSurface(StoreGui host)
            {
                this.host = host; Root = host.m_rootPanel; list = host.m_listRoot; prefab = host.m_listElement;
                buy = host.m_buyButton; sell = host.m_sellButton; coins = host.m_coinText; scroll = host.m_listScroll;
                foreach (Button button in new[] { buy, sell }) if (button != null && StoreNative(button.transform, Root)) buttons.Add(new BookButton(button, Root));
                if (scroll != null && StoreNative(scroll.transform, Root)) AddImage(scroll.targetGraphic as Image, KitSurfaceRole.Card);
                // Static wood panels only: outside the row list and prefab, not inside any
                // Selectable, sliced or tiled with a wood sprite, nonzero size and smaller than
                // their canvas, then released by GamePanelTheme and filling their centre.
                foreach (Image image in Root.GetComponentsInChildren<Image>(true))
                    if (Static(image.transform) && image.GetComponentInParent<Selectable>() == null && image.sprite != null
                        && (image.type == Image.Type.Sliced || image.type == Image.Type.Tiled) && KitThemeRules.IsWoodSprite(image.sprite.name)
                        && image.canvas is Canvas imageCanvas && imageCanvas.transform is RectTransform imageCanvasArea
                        && image.rectTransform.rect.width > 0f && image.rectTransform.rect.height > 0f
                        && image.rectTransform.rect.width < imageCanvasArea.rect.width && image.rectTransform.rect.height < imageCanvasArea.rect.height
                        && GamePanelTheme.TryRelease(image) && image.fillCenter)
                        AddImage(image, KitSurfaceRole.Card, true);
                // Every static label is captured, with no check for duplicates.
                foreach (TMP_Text label in Root.GetComponentsInChildren<TMP_Text>(true))
                    if (Static(label.transform)) fonts.Add(new FontLook(label));
            }
            /// <summary>
            /// Anything under the list root or the row prefab is excluded because rows are painted
            /// per row through StoreRow.
            /// </summary>
            private bool Static(Transform at) => StoreNative(at, Root) && !(list != null && at.IsChildOf(list)) && !(prefab != null && at.IsChildOf(prefab.transform));
            private void AddImage(Image image, KitSurfaceRole role, bool protectOffState = false)
            { if (image != null && StoreNative(image.transform, Root) && !KitNativeMenus.owned.Contains(image) && !KitSkin.Owns(image) && !KitNativeDialogs.Owns(image)) images.Add(new ImageLook(image, role, protectOffState)); }
            internal bool Matches(StoreGui current)
            {
                return current != null && host == current && current.m_rootPanel == Root && current.m_listRoot == list && current.m_listElement == prefab
                    && current.m_buyButton == buy && current.m_sellButton == sell && current.m_coinText == coins && current.m_listScroll == scroll;
            }
            /// <summary>
            /// Brings the tracked rows in line with the live roster. Rows already tracked are kept
            /// as they are, new valid rows are captured, and tracked rows no longer live are
            /// restored and dropped.
            /// </summary>
            internal void Reconcile(List<GameObject> live, int revision)
            {
                Revision = revision; rejected = 0;
                HashSet<GameObject> keep = new HashSet<GameObject>();
                // When live is null or the prefab fails its own StoreNative check, keep stays
                // empty, so every tracked row is disposed below.
                if (live != null && prefab != null && StoreNative(prefab.transform, prefab))
                    foreach (GameObject row in live)
                    {
                        // A row must be a direct child of the list, native under the root, and
                        // match the prefab's shape through BookShape.
                        if (row == null || row.transform.parent != list || !StoreNative(row.transform, Root) || !BookShape(row.transform, prefab.transform, 0))
                        { rejected++; continue; }
                        keep.Add(row);
                        // A capture that returns null is taken back out of keep so that row is
                        // never painted.
                        if (!rows.ContainsKey(row)) { StoreRow look = StoreRow.Capture(row, prefab, Root); if (look == null) { keep.Remove(row); rejected++; } else rows.Add(row, look); }
                    }
                List<GameObject> deleted = new List<GameObject>();
                // Removal is deferred to the next loop because the dictionary cannot change while
                // it is being enumerated.
                foreach (KeyValuePair<GameObject, StoreRow> entry in rows) if (!keep.Contains(entry.Key)) { entry.Value.Dispose(); deleted.Add(entry.Key); }
                foreach (GameObject row in deleted) rows.Remove(row);
                // For example, five live rows with one rejected yield
                // "unknown-row-appearance-declined" while the other four stay tracked.
                reason = live == null ? "native-roster-unavailable" : rejected == 0 ? "native-store-reconciled" : "unknown-row-appearance-declined";
            }
            internal void Apply(bool on)
            {
                // A changed Revision also forces a full repaint, so rows captured by Reconcile get
                // painted on the next call.
                if (paintedGeneration != KitNativeMenus.storeGeneration || paintedRevision != Revision || paintedOn != on)
                {
                    foreach (ImageLook image in images) image.Apply(on);
                    foreach (BookButton button in buttons) button.Apply(on);
                    foreach (FontLook look in fonts) look.Apply(on);
                    foreach (StoreRow row in rows.Values) row.Apply(on);
                    paintedGeneration = KitNativeMenus.storeGeneration; paintedRevision = Revision; paintedOn = on;
                }
                else foreach (BookButton button in buttons) button.FollowText(on);
            }
            public void Dispose()
            { foreach (ImageLook image in images) image.Dispose(); foreach (BookButton button in buttons) button.Dispose();
              // Clearing rows means a later Reconcile must capture every row afresh.
              foreach (FontLook look in fonts) look.Apply(false); foreach (StoreRow row in rows.Values) row.Dispose(); rows.Clear(); }
        }
        private sealed class StoreRow : IDisposable
        {
            private readonly Button button; private readonly Graphic graphic;
            private readonly List<ImageLook> images = new List<ImageLook>();
            private readonly List<FontLook> fonts = new List<FontLook>();
            private bool yielded;
            /// <summary>
            /// The target graphic is recorded so Apply can detect the button being rebound.
            /// </summary>
            private StoreRow(Button button) { this.button = button; graphic = button.targetGraphic; }
            /// <summary>
            /// Returns null whenever the row differs from the prefab in any checked way, so only
            /// rows that look like the template are skinned.
            /// </summary>
            internal static StoreRow Capture(GameObject row, GameObject prefab, GameObject root)
            {
                // A null entry, such as a missing script, or any behaviour not native under the
                // root rejects the row.
                foreach (MonoBehaviour behaviour in row.GetComponentsInChildren<MonoBehaviour>(true)) if (behaviour == null || !StoreNative(behaviour.transform, root)) return null;
                Button own = row.GetComponent<Button>(); Button source = prefab.GetComponent<Button>();
                // The child named "icon" stands as the row's background image and is excluded from
                // skinning below.
                Image background = row.transform.Find("icon")?.GetComponent<Image>(), rowGraphic = own?.targetGraphic as Image, templateGraphic = source?.targetGraphic as Image;
                if (own == null || source == null || background == null) return null;
                // A distinct target graphic must equal the template's in sprite, material, type,
                // colour and pixels-per-unit multiplier, compared approximately for the
                // multiplier.
                if (rowGraphic != null && rowGraphic != background && (templateGraphic == null || !StoreNative(rowGraphic.transform, root) || rowGraphic.sprite != templateGraphic.sprite || rowGraphic.material != templateGraphic.material
                    || rowGraphic.type != templateGraphic.type || rowGraphic.color != templateGraphic.color || !Mathf.Approximately(rowGraphic.pixelsPerUnitMultiplier, templateGraphic.pixelsPerUnitMultiplier))) return null;
                // The "selected" child is held to the same comparison, plus fillCenter.
                Image selected = row.transform.Find("selected")?.GetComponent<Image>(), templateSelected = prefab.transform.Find("selected")?.GetComponent<Image>();
                if (selected != null && selected != background && selected != rowGraphic && (templateSelected == null || selected.sprite != templateSelected.sprite
                    || selected.material != templateSelected.material || selected.type != templateSelected.type || selected.color != templateSelected.color || selected.fillCenter != templateSelected.fillCenter
                    || !Mathf.Approximately(selected.pixelsPerUnitMultiplier, templateSelected.pixelsPerUnitMultiplier))) return null;
                TMP_Text[] ownLabels = row.GetComponentsInChildren<TMP_Text>(true), sourceLabels = prefab.GetComponentsInChildren<TMP_Text>(true);
                // Labels are compared by count and then pairwise in hierarchy order on font and
                // shared material.
                if (ownLabels.Length != sourceLabels.Length) return null;
                for (int index = 0; index < ownLabels.Length; index++)
                    if (ownLabels[index].font != sourceLabels[index].font || ownLabels[index].fontSharedMaterial != sourceLabels[index].fontSharedMaterial) return null;
                // The ownership checks reject the whole row rather than skipping one image, so a
                // row is never partly skinned.
                if (rowGraphic != null && rowGraphic != background && (KitNativeMenus.owned.Contains(rowGraphic) || KitSkin.Owns(rowGraphic) || KitNativeDialogs.Owns(rowGraphic)))
                    return null;
                if (selected != null && selected != rowGraphic && selected != background && (KitNativeMenus.owned.Contains(selected) || KitSkin.Owns(selected) || KitNativeDialogs.Owns(selected)))
                    return null;
                StoreRow result = new StoreRow(own);
                // KitNativeDialogs ownership was already ruled out above, so only the other two
                // checks repeat here.
                if (rowGraphic != null && rowGraphic != background && !KitNativeMenus.owned.Contains(rowGraphic) && !KitSkin.Owns(rowGraphic)) result.images.Add(new ImageLook(rowGraphic, KitSurfaceRole.Row, false));
                if (selected != null && selected != rowGraphic && selected != background && StoreNative(selected.transform, root) && !KitNativeMenus.owned.Contains(selected) && !KitSkin.Owns(selected))
                    result.images.Add(new ImageLook(selected, KitSurfaceRole.ButtonHover, false));
                // Every native label in the row is captured, whether or not it appeared in the
                // template comparison.
                foreach (TMP_Text label in row.GetComponentsInChildren<TMP_Text>(true)) if (StoreNative(label.transform, root)) result.fonts.Add(new FontLook(label));
                return result;
            }
            /// <summary>
            /// No change detection here; StoreSurface.Apply decides when rows repaint.
            /// </summary>
            internal void Apply(bool on)
            {
                if (yielded || button == null) return;
                // A swapped target graphic means the row was rebound, so its looks are restored
                // and it stops painting for good.
                if (button.targetGraphic != graphic) { Dispose(); yielded = true; return; }
                foreach (ImageLook image in images) image.Apply(on);
                foreach (FontLook look in fonts) look.Apply(on);
            }
            public void Dispose()
            { foreach (ImageLook image in images) image.Dispose(); foreach (FontLook look in fonts) look.Apply(false); }
        }
        private sealed partial class Surface : IDisposable
        {
            internal readonly GameObject Root;
            private bool applied, visible, pendingMainButtons;
            /// <summary>
            /// Buttons counts both image-based and text-only button looks.
            /// </summary>
            internal int Images => images.Count; internal int Buttons => buttons.Count + textButtons.Count; internal int Labels => fonts.Count; internal int Switches => switches.Count;
            private readonly List<ImageLook> images = new List<ImageLook>();
            private readonly List<ButtonLook> buttons = new List<ButtonLook>();
            private readonly List<TextButtonLook> textButtons = new List<TextButtonLook>();
            private readonly List<FontLook> fonts = new List<FontLook>();
            private readonly List<SwitchLook> switches = new List<SwitchLook>();
            private readonly HashSet<Button> capturedButtons = new HashSet<Button>();
            private readonly Dictionary<Button, int> textLabelCounts = new Dictionary<Button, int>();
            /// <summary>
            /// Builds the menu surface in a fixed pass: dropdown registration and button capture
            /// first, then toggles, other selectables, free-standing images, and finally labels.
            /// </summary>
            internal Surface(GameObject root)
            {
                Root = root;
                RegisterSettingsDropdowns(root);
                CaptureButtons();
                // A toggle is skinned only when it has both a check graphic and a target graphic.
                foreach (Toggle toggle in root.GetComponentsInChildren<Toggle>(true))
                    if (SurfaceNative(toggle.transform, root) && toggle.graphic != null && toggle.targetGraphic != null) switches.Add(new SwitchLook(toggle));
                // Buttons and toggles are handled above, so only other selectables reach this
                // loop.
                foreach (Selectable selectable in root.GetComponentsInChildren<Selectable>(true))
                    if (!(selectable is Button) && !(selectable is Toggle) && SurfaceNative(selectable.transform, root))
                    {
                        // The selectable's own frame gets the Field role, and a slider handle with
                        // an Image gets the Card role.
                        if (selectable.targetGraphic is Image background
                            && !KitNativeMenus.owned.Contains(background)) images.Add(new ImageLook(background, KitSurfaceRole.Field));
                        if (selectable is Slider slider && slider.handleRect != null && slider.handleRect.GetComponent<Image>() is Image handle
                            && !KitNativeMenus.owned.Contains(handle)) images.Add(new ImageLook(handle, KitSurfaceRole.Card));
                    }
                foreach (Image image in root.GetComponentsInChildren<Image>(true))
                    if (!KitNativeMenus.owned.Contains(image) && SurfaceNative(image.transform, root))
                    {
                        // Wood panels outside any Selectable become windows, and continue keeps
                        // them from also matching the input-field check.
                        if ((image.type == Image.Type.Sliced || image.type == Image.Type.Tiled) && image.fillCenter && KitThemeRules.IsWoodSprite(image.sprite != null ? image.sprite.name : null)
                            && image.GetComponentInParent<Selectable>() == null)
                        { images.Add(new ImageLook(image, KitSurfaceRole.Window, true)); continue; }
                        // Images carrying an input field component are skinned as fields.
                        if (image.GetComponent<InputField>() != null || image.GetComponent<TMP_InputField>() != null)
                            images.Add(new ImageLook(image, KitSurfaceRole.Field));
                    }
                // Each native label is captured unless NativeCreditsParagraph excludes it.
                foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>(true)) if (SurfaceNative(label.transform, root) && !NativeCreditsParagraph(label, root)) fonts.Add(new FontLook(label));
            }
            /// <summary>
            /// The exclusion can only apply while FejdStartup.instance exists; otherwise every
            /// label is kept.
            /// </summary>
            private static bool NativeCreditsParagraph(TMP_Text label, GameObject root)
                => FejdStartup.instance != null && KeepsReadingFont(label);
        }
    }
}
