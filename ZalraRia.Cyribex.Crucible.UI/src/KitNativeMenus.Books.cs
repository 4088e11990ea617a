/*
 * Styles the inventory's skills and texts books, the achievements panel and settings dropdowns by
 * capturing native UI pieces into look objects that can be switched on, off and restored. Harmony
 * postfixes on each book's Setup bump a revision counter. Surface objects then reconcile their
 * captured rows against the dialog's current roster, disposing rows that vanished and declining
 * rows that do not match the native shape. BookSurface splits a book into one fixed BookPart for
 * everything outside the list and one BookPart per accepted row; BookButton wraps a single
 * button's look. SettingsDropdown snapshots a dropdown template so a later expansion can be
 * checked against it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI {
    /// <summary>Native menu surfaces whose row lists are refreshed from Harmony postfixes.</summary>
    public static partial class KitNativeMenus {
        /// <summary>
        /// Only the skills dialog held by the live InventoryGui bumps the counter; any other
        /// instance running Setup is ignored.
        /// </summary>
        [HarmonyPatch(typeof(SkillsDialog), "Setup")]
        private static class SkillsBookSetup {
            private static void Postfix(SkillsDialog __instance) {
                if (InventoryGui.instance != null && InventoryGui.instance.m_skillsDialog == __instance) skillsRevision++;
            }
        }

        /// <summary>
        /// Same gate as the skills postfix, for the texts dialog and its own counter.
        /// </summary>
        [HarmonyPatch(typeof(TextsDialog), "Setup")]
        private static class TextsBookSetup {
            private static void Postfix(TextsDialog __instance) {
                if (InventoryGui.instance != null && InventoryGui.instance.m_textsDialog == __instance) textsRevision++;
            }
        }

        /// <summary>
        /// One book panel: a fixed part for the frame and a reconciled set of per-row parts,
        /// repainted only when something that affects appearance has changed.
        /// </summary>
        private sealed class BookSurface : IDisposable {
            internal readonly GameObject Root;
            private readonly string id;
            private readonly RectTransform list;
            private readonly GameObject prefab;
            /// <summary>
            /// Keyed by the row GameObject so a row that survives a rebuild keeps its BookPart
            /// instead of being captured again.
            /// </summary>
            private readonly Dictionary<GameObject, BookPart> rows = new Dictionary<GameObject, BookPart>();
            private readonly BookPart fixedPart;
            /// <summary>
            /// Starts at -1 so any real revision differs from it before the first reconcile.
            /// </summary>
            internal int Revision { get; private set; } = -1;
            private int rejected;
            /// <summary>
            /// Starts one above paintedGeneration (0) so the very first Apply always does a full
            /// paint.
            /// </summary>
            private int generation = 1;
            private int paintedGeneration;
            /// <summary>
            /// Snapshot of the shared appearance counter; Apply compares against it to notice theme
            /// changes made elsewhere.
            /// </summary>
            private int seenAppearanceGeneration = bookAppearanceGeneration;
            private bool paintedOn;
            private string reason = "not-reconciled";
            /// <summary>
            /// Diagnostic snapshot; the object casts make rootFound a plain reference test rather
            /// than Unity's overloaded null check.
            /// </summary>
            internal object Status { get { return new { panel = this.id, rootFound = (object)this.Root != null, visible = (object)this.Root != null && this.Root.activeInHierarchy, fixedParts = this.fixedPart.Count, rows = this.rows.Count, rejected = this.rejected, revision = this.Revision, refusal = this.reason }; } }

            internal BookSurface(string id, GameObject root, RectTransform list, GameObject prefab) {
                this.id = id; Root = root; this.list = list; this.prefab = prefab;
                // The list is passed as the exclusion so the fixed part never captures row
                // content, which the per-row parts own.
                fixedPart = new BookPart(root, root, list, false);
            }

            /// <summary>
            /// Reconciles captured rows with the dialog's live row list and records the revision it
            /// was built from; bumping generation forces the next Apply to repaint every part.
            /// </summary>
            internal void Rows(List<GameObject> live, int revision) {
                rejected = 0; Revision = revision; generation++;
                var keep = new HashSet<GameObject>();
                // Without a native prefab there is nothing to validate rows against, so every
                // captured row is restored and dropped rather than kept unchecked.
                if (prefab == null || live == null || !BookNative(prefab.transform, prefab)) {
                    foreach (var row in rows.Values) row.Dispose();
                    rows.Clear(); reason = "native-row-roster-or-prefab-unavailable"; return;
                }
                foreach (var row in live) {
                    // A row is accepted only if it sits directly under the list, belongs natively
                    // to the book and matches the prefab's shape; anything else counts as rejected
                    // and is left untouched.
                    if (row == null || row.transform.parent != list || !BookNative(row.transform, Root) || !BookShape(row.transform, prefab.transform, 0)) {
                        rejected++; continue;
                    }
                    keep.Add(row); if (!rows.ContainsKey(row)) rows.Add(row, new BookPart(row, Root, null, true));
                }
                // Stale keys are gathered first because the dictionary cannot be modified while it
                // is being enumerated.
                var missing = new List<GameObject>();
                foreach (var item in rows) {
                    if (!keep.Contains(item.Key)) { item.Value.Dispose(); missing.Add(item.Key); }
                }
                foreach (var row in missing) rows.Remove(row);
                // Any rejected row changes the reason even though accepted rows were still
                // reconciled.
                reason = rejected == 0 ? "native-roster-reconciled" : "unknown-rows-declined";
            }

            /// <summary>
            /// A full paint runs only when generation moved past the last painted one; otherwise
            /// only button text colours are re-followed. Example: after Rows bumps generation to 2
            /// with paintedGeneration 1, Apply(true) paints everything, and the next Apply(true)
            /// only follows text.
            /// </summary>
            internal void Apply(bool on) {
                // A change in the global appearance counter or in the requested on state each
                // counts as a reason to repaint.
                if (seenAppearanceGeneration != bookAppearanceGeneration) { seenAppearanceGeneration = bookAppearanceGeneration; generation++; }
                if (paintedOn != on) generation++;
                if (paintedGeneration != generation) {
                    fixedPart.Apply(on);
                    foreach (var row in rows.Values) row.Apply(on);
                    paintedOn = on; paintedGeneration = generation;
                } else {
                    fixedPart.FollowText(on);
                    foreach (var row in rows.Values) row.FollowText(on);
                }
            }
            /// <summary>
            /// Disposes the fixed part and every row part, so all their looks are restored.
            /// </summary>
            public void Dispose() { fixedPart.Dispose(); foreach (var row in rows.Values) row.Dispose(); rows.Clear(); }
        }

        private sealed partial class AchievementSurface : IDisposable {
            /// <summary>
            /// Captures the achievements panel's own labels, close buttons and scrollbar handles;
            /// list rows and unlock-condition details are captured separately by Rows and Details.
            /// </summary>
            internal AchievementSurface(InventoryGui gui, AchievementsGui host) {
                this.gui = gui; Host = host;
                // The detail root and prefab come from reflected fields that may be unavailable,
                // in which case both stay null and Details captures nothing.
                detailRoot = achievementDetailsRoot?.GetValue(host) as RectTransform;
                detailPrefab = achievementDetailsPrefab?.GetValue(host) as AchievementDetailUnlockCondition;
                GameObject root = host.gameObject;
                // Accepts only native transforms outside the list root, the detail root and both
                // prefabs, so panel-wide capture never overlaps what Rows and Details own.
                bool Support(Transform transform) {
                    return Native(transform, root) && !transform.IsChildOf(gui.m_achievementsListRoot) &&
                        (detailRoot == null || !transform.IsChildOf(detailRoot)) &&
                        (gui.m_achievementsElementPrefab == null || !transform.IsChildOf(gui.m_achievementsElementPrefab.transform)) &&
                        (detailPrefab == null || !transform.IsChildOf(detailPrefab.transform));
                }
                foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
                    if (Support(text.transform)) labels.Add(new FontLook(text));
                foreach (var button in root.GetComponentsInChildren<Button>(true)) {
                    if (!Support(button.transform)) continue;
                    // The top-level Closebutton is skipped by name and position.
                    if (button.transform.parent == root.transform && button.name == "Closebutton") continue;
                    bool close = false;
                    // A button is styled only if one of its persistent click handlers is the
                    // inventory's OnCloseAchievements or the host's OnCloseAchievementDetails.
                    for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++) {
                        UnityEngine.Object target = button.onClick.GetPersistentTarget(i); string method = button.onClick.GetPersistentMethodName(i);
                    if ((target == gui && method == "OnCloseAchievements") || (target == host && method == "OnCloseAchievementDetails")) close = true;
                    }
                    if (close) buttons.Add(new BookButton(button, root));
                }
                var owners = new HashSet<Image>();
                // Either reflected scrollbar may be null; the owners set keeps a handle image
                // shared by two scrollbars from being wrapped twice.
                foreach (var scroll in new[] { gui.m_achievementsListScroll, (achievementScroll?.GetValue(host) as Scrollbar), (achievementDetailsScroll?.GetValue(host) as Scrollbar) }) {
                    Image image = scroll != null && Native(scroll.transform, root) ? scroll.targetGraphic as Image : null;
                    if (image != null && Native(image.transform, root) && owners.Add(image) && !owned.Contains(image) && !KitSkin.Owns(image)) controls.Add(new ImageLook(image, KitSurfaceRole.Card));
                }
            }
            /// <summary>
            /// Restores the fonts of entries whose key is no longer kept, then removes them; stale
            /// keys are collected first because the dictionary is being enumerated.
            /// </summary>
            private static void ClearMissing(Dictionary<GameObject, List<FontLook>> target, HashSet<GameObject> keep) {
                var missing = new List<GameObject>();
                foreach (var item in target) if (!keep.Contains(item.Key)) { foreach (var look in item.Value) look.Apply(false); missing.Add(item.Key); }
                foreach (var key in missing) target.Remove(key);
            }
            /// <summary>
            /// Reconciles captured achievement rows against the host's list using the same parent,
            /// native and prefab-shape checks as the books; new rows capture only their name and
            /// description labels.
            /// </summary>
            internal void Rows(int revision) {
                Revision = revision; rejectedRows = 0; var keep = new HashSet<GameObject>();
                foreach (var row in Host.m_achievementsList) {
                    if (row == null || row.transform.parent != gui.m_achievementsListRoot || !Native(row.transform, Host.gameObject) || !AchievementRowShape(row, gui.m_achievementsElementPrefab)) { rejectedRows++; continue; }
                    keep.Add(row);
                    if (!rows.ContainsKey(row)) {
                        var list = new List<FontLook>();
                        // A row missing both labels is still kept with an empty list so it is not
                        // re-examined on every refresh.
                        foreach (var name in new[] { "name", "description" }) {
                            Transform part = row.transform.Find(name); TMP_Text text = part != null && Native(part, Host.gameObject) ? part.GetComponent<TMP_Text>() : null;
                            if (text != null) list.Add(new FontLook(text));
                        }
                        rows.Add(row, list);
                    }
                }
                ClearMissing(rows, keep);
            }
            internal void Details(int revision) {
                // When the detail root or prefab is unknown, keep stays empty and ClearMissing
                // releases every captured detail.
                DetailRevision = revision; rejectedDetails = 0; var keep = new HashSet<GameObject>();
                if (detailRoot != null && detailPrefab != null) foreach (Transform child in detailRoot) {
                    AchievementDetailUnlockCondition condition = child.GetComponent<AchievementDetailUnlockCondition>();
                    // A child is accepted only if it matches the prefab shape and both its
                    // stat-name and progress labels exist and are native.
                    if (condition == null || !Native(child, Host.gameObject) || !BookShape(child, detailPrefab.transform, 0) || condition.StatName == null || condition.Progress == null || !Native(condition.StatName.transform, Host.gameObject) || !Native(condition.Progress.transform, Host.gameObject)) { rejectedDetails++; continue; }
                    keep.Add(child.gameObject); if (!details.ContainsKey(child.gameObject)) details.Add(child.gameObject, new List<FontLook> { new FontLook(condition.StatName), new FontLook(condition.Progress) });
                }
                ClearMissing(details, keep);
            }

            /// <summary>
            /// Captures a panel backing image once; a null reference keeps it pending so later
            /// calls can try again.
            /// </summary>
            private void CaptureBacking(ref AchievementBacking target, string panel, string backing, ref string reason) {
                if (target != null) return;
                Image image = AchievementBody(Host.gameObject, panel, backing);
                // An image that is missing or not currently shown leaves the reason untouched and
                // is simply retried on the next Apply.
                if (image == null || !image.enabled || !image.gameObject.activeInHierarchy) return;
                if (!Native(image.transform, Host.gameObject) || image.sprite == null || !image.fillCenter || image.color.a <= 0f || image.canvasRenderer.GetAlpha() <= 0f || image.rectTransform.rect.width <= 0f || image.rectTransform.rect.height <= 0f) { reason = "visible-native-backing-unverified"; return; }
                // A fully transparent CanvasGroup anywhere above hides the image, so capture waits
                // without recording a reason.
                foreach (CanvasGroup group in image.GetComponentsInParent<CanvasGroup>(true)) if (group.alpha <= 0f) return;
                // TryRelease is evaluated last, so the handoff is only requested once no other
                // owner claims the image.
                if (owned.Contains(image) || KitSkin.Owns(image) || KitNativeDialogs.Owns(image) || !GamePanelTheme.TryRelease(image)) { reason = "owned-or-native-handoff-refused"; return; }
                target = new AchievementBacking(Host.gameObject, panel, backing, image); reason = "native54-exact-visible-body";
            }

            /// <summary>
            /// Backing capture is retried on every Apply, so a frame that becomes visible after the
            /// panel opens is still picked up.
            /// </summary>
            internal void Apply(bool on) {
                CaptureBacking(ref listBacking, "AchFrame", "border (1)", ref listBackingReason);
                CaptureBacking(ref detailsBacking, "AchDetails", "border", ref detailsBackingReason);
                listBacking?.Apply(on); detailsBacking?.Apply(on);
                foreach (var item in labels) item.Apply(on);
                foreach (var list in rows.Values) foreach (var item in list) item.Apply(on);
                foreach (var list in details.Values) foreach (var item in list) item.Apply(on);
                foreach (var item in buttons) item.Apply(on);
                foreach (var item in controls) item.Apply(on);
            }
            /// <summary>
            /// Labels, row and detail fonts are restored rather than disposed.
            /// </summary>
            public void Dispose() {
                listBacking?.Dispose();
                detailsBacking?.Dispose();
                foreach (var item in labels) item.Apply(false);
                foreach (var list in rows.Values) foreach (var item in list) item.Apply(false);
                foreach (var list in details.Values) foreach (var item in list) item.Apply(false);
                foreach (var item in buttons) item.Dispose();
                foreach (var item in controls) item.Dispose();
                rows.Clear(); details.Clear();
            }
        }

        /// <summary>
        /// The set of looks captured from one GameObject subtree, either a book's fixed frame or a
        /// single row.
        /// </summary>
        private sealed class BookPart : IDisposable {
            private readonly List<ImageLook> images = new List<ImageLook>();
            private readonly List<BookButton> buttons = new List<BookButton>();
            private readonly List<FontLook> fonts = new List<FontLook>();
            /// <summary>
            /// Total captured looks, reported as the fixed part count in BookSurface status.
            /// </summary>
            internal int Count { get { return images.Count + buttons.Count + fonts.Count; } }
            internal BookPart(GameObject part, GameObject root, RectTransform exclude, bool nativeRow) {
                foreach (var button in part.GetComponentsInChildren<Button>(true)) {
                    // Content under the excluded transform and anything not native to the root are
                    // skipped throughout this constructor.
                    if (exclude != null && button.transform.IsChildOf(exclude) || !BookNative(button.transform, root)) continue;
                    bool native = nativeRow;
                    // Outside rows, a button is treated as native only if a persistent click
                    // target's type comes from the same assembly as Menu.
                    for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++) { UnityEngine.Object target = button.onClick.GetPersistentTarget(i); if (target != null && target.GetType().Assembly == typeof(Menu).Assembly) native = true; }
                    if (native) buttons.Add(new BookButton(button, root));
                }
                if (nativeRow) {
                    // Rows get their selected highlight image wrapped with the button-hover role.
                    Transform selected = part.transform.Find("selected"); Image image = selected != null && BookNative(selected, root) ? selected.GetComponent<Image>() : null;
                    if (image != null && !owned.Contains(image) && !KitSkin.Owns(image)) images.Add(new ImageLook(image, KitSurfaceRole.ButtonHover));
                }
                foreach (var scroll in part.GetComponentsInChildren<Scrollbar>(true)) {
                    if (exclude != null && scroll.transform.IsChildOf(exclude) || !BookNative(scroll.transform, root)) continue;
                    Image image = scroll.targetGraphic as Image;
                    if (image != null && BookNative(image.transform, root) && !owned.Contains(image) && !KitSkin.Owns(image)) images.Add(new ImageLook(image, KitSurfaceRole.Card));
                }
                foreach (var image in part.GetComponentsInChildren<Image>(true)) {
                    if (exclude != null && image.transform.IsChildOf(exclude) || !BookNative(image.transform, root) || owned.Contains(image) || KitSkin.Owns(image) || KitNativeDialogs.Owns(image)) continue;
                    // Images inside any Selectable are left to the button and scrollbar looks;
                    // only filled, sliced or tiled images with a sprite remain, and of those only
                    // wood sprites are wrapped.
                    if (image.GetComponentInParent<Selectable>() != null || !image.fillCenter || image.sprite == null || (image.type != Image.Type.Sliced && image.type != Image.Type.Tiled)) continue;
                    if (KitThemeRules.IsWoodSprite(image.sprite.name)) images.Add(new ImageLook(image, KitSurfaceRole.Card, true));
                }
                // Every native label in the subtree gets a font look.
                foreach (var text in part.GetComponentsInChildren<TMP_Text>(true)) { if ((exclude == null || !text.transform.IsChildOf(exclude)) && BookNative(text.transform, root)) fonts.Add(new FontLook(text)); }
            }
            internal void Apply(bool on) { foreach (var item in images) item.Apply(on); foreach (var item in buttons) item.Apply(on); foreach (var item in fonts) item.Apply(on); }
            internal void FollowText(bool on) { foreach (var item in buttons) item.FollowText(on); }
            /// <summary>
            /// Fonts are restored by switching them off; images and buttons are disposed.
            /// </summary>
            public void Dispose() { foreach (var item in images) item.Dispose(); foreach (var item in buttons) item.Dispose(); foreach (var item in fonts) item.Apply(false); }
        }

        /// <summary>
        /// Wraps one button, styling either its image or a single text label, and stands down for
        /// good if the button's target graphic is swapped out.
        /// </summary>
        private sealed class BookButton : IDisposable {
            private readonly Button button;
            private readonly Graphic graphic;
            private readonly ButtonLook image;
            private readonly TextButtonLook text;
            private bool yielded;
            /// <summary>
            /// A target graphic outside the button or not native leaves both looks null. An unowned
            /// image target gets a ButtonLook. A text or missing target gets a TextButtonLook only
            /// when exactly one label qualifies: two child labels whose nearest Button is this one
            /// give count 2, and no look is made.
            /// </summary>
            internal BookButton(Button button, GameObject root) { this.button = button; graphic = button.targetGraphic; if (graphic != null && (!graphic.transform.IsChildOf(button.transform) || !BookNative(graphic.transform, root))) return; Image targetImage = graphic as Image; if (targetImage != null && !owned.Contains(targetImage) && !KitSkin.Owns(targetImage)) { image = new ButtonLook(button, targetImage); } else if ((graphic == null || graphic is TMP_Text) && TextButtonLook.Supported) { TMP_Text label = graphic as TMP_Text; int count = label != null ? 1 : 0; if (label == null) foreach (var item in button.GetComponentsInChildren<TMP_Text>(true)) if (item.GetComponentInParent<Button>() == button && BookNative(item.transform, root)) { label = item; count++; } if (count == 1) text = new TextButtonLook(button, label); } }
            /// <summary>
            /// Once the target graphic differs from the captured one, the looks are disposed and
            /// yielded stays set, so later Apply and FollowText calls do nothing.
            /// </summary>
            internal void Apply(bool on) { if (yielded || button == null) return; if (button.targetGraphic != graphic) { Dispose(); yielded = true; return; } image?.Apply(on); text?.Apply(on); }
            internal void FollowText(bool on) { if (yielded || button == null || text == null) return; if (button.targetGraphic != graphic) { Dispose(); yielded = true; return; } text.Apply(on); }
            public void Dispose() { image?.Dispose(); text?.Dispose(); }
        }

        private sealed partial class SettingsDropdown : IDisposable {
            internal readonly GameObject Root;
            internal readonly RectTransform Template;
            internal readonly TMP_Dropdown Control;
            internal GameObject Popup;
            private bool showVerified;
            private readonly List<TemplateImage> templateImages = new List<TemplateImage>();
            private readonly List<TemplateFont> templateFonts = new List<TemplateFont>();
            private readonly List<ImageLook> images = new List<ImageLook>();
            private readonly HashSet<Image> capturedImages = new HashSet<Image>();
            private readonly List<FontLook> fonts = new List<FontLook>();
            private string refusal = "";
            private int appliedGeneration = -1;
            private bool appliedOn;
            /// <summary>
            /// Snapshots every image and label in the dropdown template. The first non-native or
            /// owned piece stops the capture and records a refusal; later checks can overwrite that
            /// message, and the popup check overwrites any earlier one.
            /// </summary>
            internal SettingsDropdown(GameObject root, TMP_Dropdown control) {
                Root = root; Control = control; Template = control.template;
                foreach (var image in Template.GetComponentsInChildren<Image>(true)) {
                    if (!Native(image.transform, root) || owned.Contains(image)) { refusal = "Template appearance owner is not native"; return; }
                    templateImages.Add(new TemplateImage(image));
                }
                foreach (var text in Template.GetComponentsInChildren<TMP_Text>(true)) {
                    if (!Native(text.transform, root)) { refusal = "Template font owner is not native"; return; }
                    templateFonts.Add(new TemplateFont(text));
                }
                if (templateImages.Count == 0 || templateFonts.Count == 0) refusal = "Native template appearance baseline unavailable";
                // The popup comes from a reflected field; a popup already open means the template
                // may have been copied out before this snapshot.
                Popup = dropdownPopup.GetValue(control) as GameObject;
                if (Popup != null) refusal = "List already expanded before native template registration";
            }
            /// <summary>
            /// True only while the control still uses the snapshotted template and its image and
            /// label counts and each snapshot's Current check still match, so an added or removed
            /// piece fails it.
            /// </summary>
            internal bool TemplateUntouched {
                get {
                    if (Template == null || Control == null || Control.template != Template) return false;
                    Image[] images = Template.GetComponentsInChildren<Image>(true);
                    TMP_Text[] texts = Template.GetComponentsInChildren<TMP_Text>(true);
                    if (images.Length != templateImages.Count || texts.Length != templateFonts.Count) return false;
                    foreach (var item in templateImages) if (!item.Current) return false;
                    foreach (var item in templateFonts) if (!item.Current) return false;
                    return true;
                }
            }
            /// <summary>
            /// Any refusal, recorded here or earlier, keeps showVerified false for the rest of this
            /// instance's life, because verification requires an empty refusal.
            /// </summary>
            internal void BeforeShow() {
                showVerified = initialized && CyribexHeadless.AllowsUi && Root != null && Root.activeInHierarchy && Control != null && Native(Control.transform, Root) && refusal.Length == 0 && TemplateUntouched;
                // Records a generic reason only when no more specific refusal was already set.
                if (!showVerified && refusal.Length == 0) refusal = "Template changed before native expansion";
            }
        }
    }
}
