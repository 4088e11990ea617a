using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>One centred editor sheet over an existing window, parented to that window's panel. Opening one closes any dialog that belongs to another window; a dialog opened over another keeps that one in `previous`, which becomes active again when this one goes.</summary>
    public sealed class KitAlmanacDialog : IDisposable
    {
        private readonly List<Action> cleanup = new List<Action>();
        private static KitAlmanacDialog active;
        private KitAlmanacDialog previous;
        private bool disposed;
        private GameObject shade;
        public static KitAlmanacDialog Active => active;

        public KitWindow Window { get; }
        public KitWindow Parent { get; }
        public RectTransform Panel => Window.Panel;
        public Func<bool> TypingField { get; set; }
        public event Action Closed;

        /// <summary>Raised every frame by the dialog's lifetime component while its parent stays open.</summary>
        public event Action Tick;
        internal void RaiseTick() => Tick?.Invoke();

        private KitAlmanacDialog(KitWindow parent, KitWindow window)
        {
            Parent = parent;
            Window = window;
            window.Closed += Dispose;
        }

        /// <summary>Null while the parent is shut or has no view to draw on; a caller reads that as there being nothing to open.</summary>
        public static KitAlmanacDialog Create(KitWindow parent, string title, Vector2 size)
        {
            // Only a dialog drawn over a different window is closed here; one opened over the
            // active dialog's own window stacks and remembers it as previous.
            if (active != null && active.Window != parent) active.Dispose();
            // This check comes after the close above, so a failed open still clears a dialog left
            // over from another window.
            if (parent?.Panel == null || !parent.IsOpen) return null;
            var window = KitWindow.Create("editor", size, parent.Panel, false, false);
            if (window == null) return null;
            window.HideHud = parent.HideHud;
            // Previous is read before active is overwritten, which is what lets Dispose restore
            // it.
            var dialog = new KitAlmanacDialog(parent, window) { previous = active };
            active = dialog;
            // The dialog ignores canvas groups above it, so a parent that fades or blocks input
            // does not take the dialog with it.
            window.Panel.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            var heading = Label(dialog.Panel, "Title", title, new Vector2(16f, -12f), new Vector2(size.x - 32f, 32f), 20f);
            if (KitCanvas.Heading != null) heading.font = KitCanvas.Heading;
            // It leaves with its parent: a sheet behind something that has shut is worse than none.
            dialog.Panel.gameObject.AddComponent<KitAlmanacDialogLifetime>().Dialog = dialog;
            window.Open();
            return dialog;
        }

        /// <summary>What the dialog owns hangs on this, so closing it lets go of everything bound to what it was overlaying.</summary>
        public void Own(Action release) => cleanup.Add(release);

        /// <summary>The dim that says this is the thing in front. It sits just behind the dialog, covers the whole canvas, and goes with the window through Own, so there is no second way to retire it.</summary>
        public void Dim()
        {
            var stage = Panel != null ? Panel.parent : null;
            var root = Panel != null ? Panel.GetComponentInParent<Canvas>()?.rootCanvas : null;
            // Calling this twice adds one shade only; after disposal, or with no parent or root
            // canvas, it does nothing.
            if (disposed || shade != null || stage == null || root == null) return;
            shade = new GameObject("Dim", typeof(RectTransform), typeof(Image), typeof(CanvasGroup)) { layer = Panel.gameObject.layer };
            var rect = (RectTransform)shade.transform;
            rect.SetParent(stage, false);
            // Taking the panel's sibling index pushes the panel one place up, leaving the shade
            // directly behind it.
            rect.SetSiblingIndex(Panel.GetSiblingIndex());
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.position = root.transform.position;
            // Twice the root canvas size, centred on it, so the shade still covers the screen
            // however the stage is offset or scaled; a 1920×1080 canvas gives a 3840×2160 shade.
            rect.sizeDelta = ((RectTransform)root.transform).rect.size * 2f;
            shade.GetComponent<Image>().color = KitUnity.Colour(KitPopupShade.Colour);
            shade.GetComponent<CanvasGroup>().ignoreParentGroups = true;
            // A local copy so the release removes this shade even if the field is later changed.
            var made = shade;
            Own(() => KitUnity.Retire(made));
        }

        public void Dispose()
        {
            if (disposed) return;
            // A dialog opened over this one lives inside this panel, so it goes first, before this
            // one stops being active and hands the slot back to its own previous.
            if (active != null && active != this && active.Panel != null && active.Panel.IsChildOf(Panel)) active.Dispose();
            disposed = true;
            // A previous that was closed meanwhile is skipped; nothing further back is searched,
            // so the slot may end up empty.
            if (active == this) active = previous != null && !previous.disposed ? previous : null;
            foreach (var release in cleanup)
            {
                // One failing release is logged and does not stop the others; every owned action
                // runs once and the list is then emptied.
                try { release(); } catch (Exception ex) { CrucibleUiPlugin.Log?.Debug("Kit editor cleanup: " + ex.GetType().Name); }
            }
            cleanup.Clear();
            // Unhooked before Close, so the window's Closed event cannot call back into this
            // method while it is running.
            Window.Closed -= Dispose;
            Window.Close();
            Window.Destroy();
            // Raised last, after the window is gone and the active slot has moved on.
            Closed?.Invoke();
        }

        /// <summary>The escape path: whichever dialog is open closes; false when there is none.</summary>
        public static bool CloseTopmost()
        {
            if (active == null) return false;
            active.Dispose();
            return true;
        }

        /// <summary>Static label, with rich text turned off.</summary>
        public static TMP_Text Label(Transform parent, string name, string words, Vector2 at, Vector2 size, float font = 16f)
        {
            var text = KitCanvas.Text(parent, name, words, font, Color.white, TMPro.TextAlignmentOptions.TopLeft, true);
            text.richText = false;
            Place(text.rectTransform, at, size);
            return text;
        }

        public static void Place(RectTransform rect, Vector2 at, Vector2 size)
        {
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
        }

        /// <summary>While a dialog is open, escape is its to answer rather than the game window's.</summary>
        [HarmonyPatch(typeof(WindowInput.GameWindow), "CloseOpen")]
        private static class EscapeFirst
        {
            private static bool Prefix(ref bool __result)
            {
                // With no dialog open the game's own handling runs untouched.
                if (active == null) return true;
                // Escape leaves a value box that is being typed in alone, and shuts the dialog otherwise.
                if (!KitTextField.Typing && active.TypingField?.Invoke() != true) active.Dispose();
                // Escape counts as handled in both cases, so the game window stays open behind the
                // dialog.
                __result = true;
                return false;
            }
        }

        /// <summary>Typing into one of the dialog's own boxes counts as chat focus, so the game keeps its hands off the keys.</summary>
        [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
        private static class DialogTyping
        {
            private static void Postfix(ref bool __result)
            {
                if (active?.TypingField?.Invoke() == true) __result = true;
            }
        }

        /// <summary>While the dialog is open, its parent ignores the pad except for the one button that means close.</summary>
        [HarmonyPatch(typeof(KitWindow), "Pad")]
        private static class ParentPad
        {
            private static bool Prefix(KitWindow __instance, PadButton button)
            {
                if (active == null) return true;
                // Pad input aimed at the dialog itself: only text-box and slider gestures are
                // taken, and everything else passes through.
                if (active.Window == __instance)
                {
                    var selected = EventSystem.current?.currentSelectedGameObject;
                    var field = selected != null ? selected.GetComponent<GUIFramework.GuiInputField>() : null;
                    // Back while typing leaves the box instead of closing the dialog, and the
                    // press is consumed so it does not reach anything else.
                    if (field != null && field.isFocused && KitPad.ActionOf(button) == KitPadAction.Close)
                    {
                        CyribexInput.PadConsume(button);
                        field.DeactivateInputField();
                        return false;
                    }
                    // Apply opens the on-screen keyboard, or focuses the box where there is none to open.
                    if (field != null && KitPad.ActionOf(button) == KitPadAction.Activate)
                    {
                        CyribexInput.PadConsume(button);
                        if (field.readOnly || !field.OpenKeyboard()) field.ActivateInputField();
                        return false;
                    }
                    // The triggers step a selected slider.
                    var slider = selected != null ? selected.GetComponent<Slider>() : null;
                    if (slider != null && (button == PadButton.LeftTrigger || button == PadButton.RightTrigger))
                    {
                        CyribexInput.PadConsume(button);
                        slider.GetComponent<KitAlmanacSliderRelease>()?.Step?.Invoke(button == PadButton.LeftTrigger ? -1 : 1);
                        return false;
                    }
                    return true;
                }
                // A window the dialog does not sit inside keeps its pad input.
                if (__instance.Panel == null || !active.Panel.IsChildOf(__instance.Panel)) return true;
                // The parent swallows every button; only Back does anything, and it closes the
                // dialog.
                if (KitPad.ActionOf(button) == KitPadAction.Close) { CyribexInput.PadConsume(button); active.Dispose(); }
                return false;
            }
        }
    }

    /// <summary>Ties a dialog to its panel: it closes when the parent shuts or the panel is destroyed, and it ticks the dialog every frame in between.</summary>
    public sealed class KitAlmanacDialogLifetime : MonoBehaviour
    {
        internal KitAlmanacDialog Dialog;

        private void Update()
        {
            if (Dialog == null) return;
            // Once the parent has shut there are no further ticks, and Dispose runs here rather
            // than waiting for the panel to be destroyed.
            if (!Dialog.Parent.IsOpen) Dialog.Dispose();
            else Dialog.RaiseTick();
        }

        private void OnDestroy()
        {
            // Dispose returns at once when already disposed, so a destroy that follows a close is
            // harmless.
            Dialog?.Dispose();
            Dialog = null;
        }
    }
}
