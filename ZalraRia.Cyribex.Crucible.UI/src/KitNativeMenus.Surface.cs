/*
 * Gathers a menu root's native buttons into themed looks and drives every look of the surface on
 * each refresh. CaptureButtons treats a button as native when it has a persistent onClick target
 * from the assembly that defines Menu, is a tab button, is in the start menu array, or sits under
 * the cinematics list. It then builds an ImageLook, ButtonLook or TextButtonLook for it. Refresh
 * re-applies image, button and font looks only on change, while switch and text button looks run
 * on every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GUIFramework;
namespace ZalraRia.Cyribex.Crucible.UI {
public static partial class KitNativeMenus {
    private sealed partial class Surface : IDisposable {
        /// <summary>
        /// Resolved by reflection; if the field is not found it stays null and main menu capture is
        /// never retried.
        /// </summary>
        private static readonly FieldInfo startupMenuButtons = typeof(FejdStartup).GetField("m_menuButtons",
            BindingFlags.Default | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        private void CaptureButtons() {
            GameObject root = Root;
            FejdStartup startup = FejdStartup.instance;
            bool main = startup != null && root == startup.m_menuList;
            bool credits = startup != null && root == startup.m_cinematicsMenuList;
            Button[] startMenu = main ? startupMenuButtons?.GetValue(startup) as Button[] : null;
            // The main menu's button array may still be empty at capture time; this flag makes
            // Refresh capture again once it fills.
            pendingMainButtons = main && startupMenuButtons != null && (startMenu == null || startMenu.Length == 0);
            HashSet<Button> startMenuSet = startMenu != null ? new HashSet<Button>(startMenu) : null;
            HashSet<Button> tabs = new HashSet<Button>();
            // Buttons that belong to tab handlers native to this surface, including inactive ones.
            foreach (TabHandler handler in root.GetComponentsInChildren<TabHandler>(true)) {
                if (!SurfaceNative(handler.transform, root)) continue;
                foreach (TabHandler.Tab tab in handler.m_tabs) if (tab.m_button != null) tabs.Add(tab.m_button);
            }
            foreach (Button button in root.GetComponentsInChildren<Button>(true)) {
                // capturedButtons makes a repeated capture skip buttons it already wrapped, so a
                // retry adds only new ones.
                if (capturedButtons.Contains(button) || !SurfaceNative(button.transform, root)) continue;
                bool native = false;
                for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++) {
                    UnityEngine.Object target = button.onClick.GetPersistentTarget(i);
                    if (target != null && target.GetType().Assembly == typeof(Menu).Assembly) native = true;
                }
                bool tabButton = tabs.Contains(button);
                // Verify native ownership before claiming a surface child.
                if (!native && !tabButton && startMenuSet?.Contains(button) != true && !credits) continue;
                if (tabButton) {
                    // A tab's Selected child Image is themed with the hover sprite.
                    Transform selected = button.transform.Find("Selected");
                    Image pointer = selected != null && SurfaceNative(selected, root)
                        ? selected.GetComponent<Image>() : null;
                    if (pointer != null && !owned.Contains(pointer))
                        images.Add(new ImageLook(pointer, KitSurfaceRole.ButtonHover));
                }
                capturedButtons.Add(button);
                Image image = button.targetGraphic as Image;
                // A target Image not already owned gets a ButtonLook; otherwise the text route is
                // tried.
                if (image != null && !owned.Contains(image)) buttons.Add(new ButtonLook(button, image));
                else if (TextButtonLook.Supported) {
                    TMP_Text text = button.targetGraphic as TMP_Text;
                    // With no target graphic, labels whose nearest Button is this one are counted,
                    // and exactly one is required: two labels give a count of 2 and no text look.
                    if (button.targetGraphic == null) {
                        int labels = 0;
                        foreach (TMP_Text child in button.GetComponentsInChildren<TMP_Text>(true)) {
                            if (child.GetComponentInParent<Button>(true) != button || !SurfaceNative(child.transform, root))
                                continue;
                            text = child;
                            labels++;
                        }
                        textLabelCounts[button] = labels;
                        if (labels != 1) text = null;
                    }
                    if (text != null) textButtons.Add(new TextButtonLook(button, text));
                }
            }
        }

        internal void Refresh(bool on, bool dirty) {
            if (pendingMainButtons && Root != null) {
                FejdStartup startup = FejdStartup.instance;
                Button[] buttons = startup != null && Root == startup.m_menuList
                    ? startupMenuButtons.GetValue(startup) as Button[] : null;
                // Forces the apply step below so newly captured looks take effect at once.
                if (buttons != null && buttons.Length > 0) { CaptureButtons(); dirty = true; }
            }
            bool visible = Root != null && Root.activeInHierarchy;
            // Applies when asked to (dirty), when the on state changed, or when the root has just
            // become visible since the last call.
            if (dirty || on != applied || visible && !this.visible) {
                foreach (ImageLook look in images) look.Apply(on);
                foreach (ButtonLook look in buttons) look.Apply(on);
                foreach (FontLook look in fonts) look.Apply(on);
                applied = on;
            }
            // Native toggles can rebuild their inner graphic independently of the
            // container, so each menu frame re-asserts the border-matched track.
            foreach (SwitchLook look in switches) look.Apply(on);
            foreach (TextButtonLook look in textButtons) look.Apply(on);
            this.visible = visible;
        }

        /// <summary>
        /// Reports the native font and material captured for a themed label, or nulls and false
        /// when no font look holds it.
        /// </summary>
        internal bool NativeFont(TMP_Text label, out TMP_FontAsset font, out Material material) {
            foreach (FontLook look in fonts)
                if (look.Describes(label, out font, out material)) return true;
            font = null; material = null; return false;
        }

        /// <summary>
        /// Font looks create no objects, so they are only switched off.
        /// </summary>
        public void Dispose() {
            foreach (SwitchLook look in switches) look.Dispose();
            foreach (ButtonLook look in buttons) look.Dispose();
            foreach (TextButtonLook look in textButtons) look.Dispose();
            foreach (ImageLook look in images) look.Dispose();
            foreach (FontLook look in fonts) look.Apply(false);
        }
    }
}
}
