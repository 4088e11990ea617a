using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// The CyriBex menu: the list of entries registered in <see cref="CyribexMenu.Registry"/>,
    /// opened by Esc > CyriBex in the game's pause menu or by the "General / CyriBex Menu Key".
    /// After an entry is chosen, the menu comes back once the window that entry opened has closed
    /// again (<see cref="CyribexMenuReturn"/>).
    /// </summary>
    public static class CyribexPauseMenu
    {
        private const int PageRows = 6;
        private const float Width = 460f;
        private const string ButtonName = "Cyribex_menu_button";

        public static ConfigEntry<KeyboardShortcut> Key { get; private set; }

        private static readonly CyribexMenuReturn back = new CyribexMenuReturn();
        private static KitWindow chooser;
        private static string shownFingerprint = "";
        private static int page;
        private static Button pauseButton;

        private static bool ChooserOpen => chooser != null && chooser.IsOpen;

        internal static void Bind(ConfigFile config)
        {
            Key = CyribexConfig.Bind(config, CyribexMenuKey.Section, CyribexMenuKey.Name,
                KeyboardShortcut.Deserialize(CyribexMenuKey.DefaultChord),
                "Opens the CyriBex menu (the window list of Esc > CyriBex) from anywhere in game, except " +
                "while chat, the console or a text field has the keys. Empty: no key; Esc > CyriBex still " +
                "works. Crucible.UI owns this local player setting.");
        }

        public static void Tick()
        {
            if (!CrucibleUiPlugin.Active) return;
            TickPauseButton();
            bool pressed = CyribexInput.Pressed(Key, CyribexMenuKey.Context);
            // The entries are counted only on a press; Decide ignores them otherwise.
            int listed = pressed ? CyribexMenu.Registry.Choices().Count : 0;
            switch (CyribexMenuKey.Decide(pressed, ChooserOpen, listed))
            {
                case CyribexMenuKeyAction.Open: Open(); break;
                case CyribexMenuKeyAction.Close: chooser.Close(); break;
            }
            // Entries that come, go or change caption while the menu is open are shown at once.
            if (ChooserOpen && CyribexMenu.Registry.Fingerprint() != shownFingerprint) Build(true);
            switch (back.Tick(Time.unscaledTime, FeatureWindowOpen()))
            {
                case CyribexMenuReturnAction.CloseGameMenu:
                    // The chosen window needs the screen; the pause menu would sit over it.
                    if (Menu.instance != null && Menu.IsVisible()) Menu.instance.Hide();
                    break;
                case CyribexMenuReturnAction.Reopen:
                    Open();
                    break;
            }
        }

        internal static void Shutdown()
        {
            back.Clear();
            if (chooser != null) chooser.Destroy();
            chooser = null;
            shownFingerprint = "";
            if (pauseButton != null) Object.Destroy(pauseButton.gameObject);
            pauseButton = null;
        }

        /// <summary>Opens the menu on its first page; with nothing registered it stays shut.</summary>
        public static void Open()
        {
            back.Clear();
            if (CyribexMenu.Registry.Choices().Count == 0) return;
            page = 0;
            Build(false);
            chooser?.Open();
        }

        /// <summary>A window of the game or of a mod is open, other than this menu.</summary>
        private static bool FeatureWindowOpen()
        {
            InputFacts facts = CyribexInput.Facts();
            return !ChooserOpen && (facts.ModWindowOpen || facts.TypingWindowOpen || facts.TextInputVisible
                || facts.InventoryVisible || facts.OtherGameUiVisible);
        }

        private static void Choose(string id)
        {
            chooser?.Close();
            // The return is armed before the entry opens, so a window it opens at once is seen.
            back.Chosen(Time.unscaledTime);
            if (!CyribexMenu.Registry.Open(id)) back.Clear();
        }

        /// <summary>
        /// Builds the window for the entries on offer now, replacing any earlier one. Six rows a
        /// page; a pager row only when there is more than one page.
        /// </summary>
        private static void Build(bool reopen)
        {
            IReadOnlyList<CyribexMenuChoice> choices = CyribexMenu.Registry.Choices();
            shownFingerprint = CyribexMenu.Registry.Fingerprint();
            if (chooser != null) chooser.Destroy();
            chooser = null;
            if (choices.Count == 0) return;
            int pages = (choices.Count + PageRows - 1) / PageRows;
            if (page >= pages) page = pages - 1;
            int rows = System.Math.Min(PageRows, choices.Count);
            float height = 70f + rows * 38f + (pages > 1 ? 38f : 0f) + 48f;
            chooser = KitWindow.Create("cyribex_menu", new Vector2(Width, height));
            if (chooser == null) return;
            string language = CrucibleUiPlugin.Language;
            TMP_Text title = KitCanvas.Text(chooser.Panel, "Title", CyribexMenu.Caption, 23f,
                KitUnity.Colour(KitPalette.TabLitText), TextAlignmentOptions.Center, false);
            if (KitCanvas.Heading != null) title.font = KitCanvas.Heading;
            Place(title.rectTransform, 16f, -14f, Width - 32f, 36f);
            for (int row = 0; row < rows; row++)
            {
                int index = page * PageRows + row;
                if (index >= choices.Count) break;
                CyribexMenuChoice choice = choices[index];
                Button button = KitButton.Create(chooser.Panel, "Entry_" + row, choice.Caption,
                    () => Choose(choice.Id), new Vector2(16f, -64f - row * 38f), new Vector2(Width - 32f, 32f));
                if (button == null) continue;
                string tip = CyribexMenuTips.ActionText(choice.Id, language);
                if (tip.Length > 0) KitTooltip.Set(button.gameObject, choice.Caption, tip);
                chooser.Focusable(button, 0, row);
            }
            float y = -64f - rows * 38f;
            if (pages > 1)
            {
                Button previous = KitButton.Create(chooser.Panel, "Previous", "<", () => Turn(-1),
                    new Vector2(16f, y), new Vector2((Width - 40f) / 2f, 32f));
                Button next = KitButton.Create(chooser.Panel, "Next", ">", () => Turn(1),
                    new Vector2(24f + (Width - 40f) / 2f, y), new Vector2((Width - 40f) / 2f, 32f));
                if (previous != null) { previous.interactable = page > 0; chooser.Focusable(previous, 0, rows); }
                if (next != null) { next.interactable = page + 1 < pages; chooser.Focusable(next, 1, rows); }
                y -= 38f;
            }
            Button close = KitButton.Create(chooser.Panel, "Close", KitText.Text(KitText.Close, language),
                () => chooser?.Close(), new Vector2(16f, y - 6f), new Vector2(Width - 32f, 32f));
            if (close != null)
            {
                string tip = CyribexMenuTips.ActionText("@close", language);
                if (tip.Length > 0) KitTooltip.Set(close.gameObject, KitText.Text(KitText.Close, language), tip);
                chooser.Focusable(close, 0, rows + 1);
            }
            if (reopen) chooser.Open();
        }

        private static void Turn(int direction)
        {
            page += direction;
            if (page < 0) page = 0;
            Build(true);
        }

        /// <summary>Keeps the CyriBex entry in the game's pause menu, under its Settings button.</summary>
        private static void TickPauseButton()
        {
            Menu menu = Menu.instance;
            Button settings = menu != null ? menu.m_settingsButton : null;
            Transform list = settings != null ? settings.transform.parent : null;
            if (pauseButton != null && pauseButton.transform.parent == list) return;
            if (pauseButton != null) Object.Destroy(pauseButton.gameObject);
            pauseButton = null;
            if (list == null) return;
            GameObject go = Object.Instantiate(settings.gameObject, list);
            go.name = ButtonName;
            go.SetActive(true);
            // The copy keeps the game's look but none of its behaviours: no gamepad hint, colour or
            // localisation of its own, and only this click.
            GameButtons.Strip(go);
            pauseButton = go.GetComponent<Button>();
            pauseButton.onClick = new Button.ButtonClickedEvent();
            pauseButton.onClick.AddListener(Open);
            TMP_Text caption = go.GetComponentInChildren<TMP_Text>(true);
            if (caption != null) caption.text = CyribexMenu.Caption;
            go.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.pivot = new Vector2(0f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
