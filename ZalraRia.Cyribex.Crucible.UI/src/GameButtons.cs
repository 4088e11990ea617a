/*
 * Builds extra buttons by cloning the inventory screen's Take All button. Find reuses a child of
 * the given name or clones a new one. Make strips the clone's game behaviours and gives it a fresh
 * click handler and caption. Set positions, enables and tints a button, and Tint picks one of two
 * palette colour pairs for its image and text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Buttons cloned from the game's Take All button. The owner decides which of them are
    // interactable.
    public static class GameButtons
    {
        /// <summary>
        /// This is null while the inventory GUI or its Take All button isn't available, and then
        /// Find returns null.
        /// </summary>
        public static Button Source => InventoryGui.instance != null && InventoryGui.instance.m_takeAllButton != null ? InventoryGui.instance.m_takeAllButton : null;

        public static Button Find(RectTransform panel, string name, string word, System.Action click)
        {
            Transform made = panel.Find(name);
            if (made != null)
            {
                // An existing child is only restyled. The listener and caption from its first Make
                // stay, so the word and click passed on a later call are ignored.
                Button existing = made.GetComponent<Button>();
                KitForged.Button(existing);
                return existing;
            }

            Button source = Source;
            if (source == null)
                return null;

            return Make(source, panel, name, word, click);
        }

        // Anchored top-left, so the game's pivot can't drift it.
        public static void Set(Button button, Vector2 at, float width, float height, bool lit, bool usable)
        {
            if (button == null)
                return;

            RectTransform rect = (RectTransform)button.transform;
            // With the pivot and both anchors at top-left, at is the offset of the button's
            // top-left corner from the panel's top-left corner.
            rect.pivot = new Vector2(0f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = at;
            rect.sizeDelta = new Vector2(width, height);
            // Scale is reset so that the size set above is the size shown.
            rect.localScale = Vector3.one;
            // Usability and tint are set separately, so a button can look lit while not clickable,
            // or dim while clickable.
            button.interactable = usable;
            Tint(button, lit);
            KitForged.Button(button);
        }

        public static void Tint(Button button, bool lit)
        {
            Image graphic = button.GetComponent<Image>();
            // The image and the caption are each tinted only if found, so a button missing either
            // one is still handled.
            if (graphic != null)
                graphic.color = lit ? Lit : Dim;

            TMPro.TMP_Text text = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (text != null)
                text.color = lit ? LitText : DimText;
        }

        public static Button Make(Button source, RectTransform panel, string name, string word, System.Action click)
        {
            GameObject go = Object.Instantiate(source.gameObject, panel);
            go.name = name;
            // Activated in case the source button was inactive when it was cloned.
            go.SetActive(true);
            Strip(go);

            Button made = go.GetComponent<Button>();
            // A new event drops the listeners copied from Take All, so clicking the clone doesn't
            // also run the game's take-all action.
            made.onClick = new Button.ButtonClickedEvent();
            made.onClick.AddListener(() => Run(name, click));
            // Navigation is turned off so gamepad or keyboard selection doesn't move onto these
            // buttons.
            made.navigation = new Navigation { mode = Navigation.Mode.None };
            Caption(go, word);
            KitForged.Button(made);
            return made;
        }

        private static readonly Color Lit = KitUnity.Colour(KitPalette.TabLit);
        private static readonly Color Dim = KitUnity.Colour(KitPalette.TabDim);
        private static readonly Color LitText = KitUnity.Colour(KitPalette.TabLitText);
        private static readonly Color DimText = KitUnity.Colour(KitPalette.TabDimText);

        // Removes the clone's gamepad hint, colour and localisation behaviours.
        public static void Strip(GameObject go)
        {
            foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                // The hint is destroyed only if it lies inside the clone, which leaves hint
                // objects elsewhere in the game's UI untouched.
                if (pad.m_hint != null && pad.m_hint.transform.IsChildOf(go.transform))
                    Object.DestroyImmediate(pad.m_hint);
                // Removed immediately rather than at the end of the frame, so these behaviours are
                // gone before Make sets the caption and listener.
                Object.DestroyImmediate(pad);
            }
            foreach (ButtonTextColor colour in go.GetComponentsInChildren<ButtonTextColor>(true))
                Object.DestroyImmediate(colour);
            foreach (ButtonImageColor colour in go.GetComponentsInChildren<ButtonImageColor>(true))
                Object.DestroyImmediate(colour);
            foreach (Localize loc in go.GetComponentsInChildren<Localize>(true))
                Object.DestroyImmediate(loc);
        }

        public static void Caption(GameObject go, string word)
        {
            TMPro.TMP_Text text = go.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (text == null)
                return;

            // The word is looked up through the kit's localisation because the clone's Localize
            // component was stripped.
            text.text = KitLocalize.Text(word);
            // One box per button, and the caption fits or shrinks rather than overlapping its
            // neighbour.
            text.enableAutoSizing = true;
            text.fontSizeMin = KitButtonText.MinSize;
            text.fontSizeMax = KitButtonText.MaxSize;
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.overflowMode = TMPro.TextOverflowModes.Truncate;
            text.margin = KitUnity.Vector4(KitButtonText.Margin);
        }

        private static void Run(string name, System.Action click)
        {
            // An exception from the action is logged with the button's name instead of escaping
            // the UI click event.
            try { click?.Invoke(); }
            catch (System.Exception e) { CrucibleUiPlugin.Log?.Error($"Crucible.UI: button {name} failed: {e}"); }
        }
    }
}
