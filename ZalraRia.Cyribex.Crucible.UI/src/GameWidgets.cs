/*
 * Builds the mod's menu buttons and rows of exclusive tabs. KitButton.Create reuses a child of the
 * given name that already has a Button. Otherwise it copies the game's stock button through
 * GameButtons, or draws one from KitArt sprites when no stock button exists. Either way it then
 * places and sizes the button. KitTabs.Place lays tabs out with KitTabLayout, creates each through
 * KitButton.Create, applies the lock decision from KitControls and lights the shown tab.
 * RestoreEmptyRecipeCaption puts back the craft button's own caption when no recipe and no added
 * tab is showing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Game menu buttons. A stock source makes the copy; without one,
    /// the button is drawn from our own art.
    /// </summary>
    public static class KitButton
    {
        /// <summary>The game's stock button, or the start button on the start menu.</summary>
        public static Button Source {
            // Prefers the GameButtons source and falls back to the start menu's start button. It
            // is null when neither exists, which makes Create draw its own button.
            get {
                Button game = GameButtons.Source;
                if (game != null) return game;
                FejdStartup start = FejdStartup.instance;
                return start != null && start.m_csStartButton != null
                    ? start.m_csStartButton : null;
            }
        }

        /// <summary>Finds or makes a menu button under parent and places it.</summary>
        public static Button Create(RectTransform parent, string name,
            string caption, Action click, Vector2 at, Vector2 size) {
            // Returns null while the plugin is inactive or there is no parent, so callers must
            // check the result.
            if (!CrucibleUiPlugin.Active || parent == null) return null;

            // Looking up by name first lets Create run on every refresh without stacking
            // duplicates. A child of that name that has no Button is not reused; a new button is
            // made instead.
            Transform existing = KitUnity.FindLive(parent, name);
            Button button = existing != null ? existing.GetComponent<Button>() : null;
            if (button == null) {
                Button source = Source;
                button = source != null ? GameButtons.Make(source, parent, name, caption, click)
                    : CreateDrawn(parent, name, caption, click);
            }

            // Placement also runs for a reused button, so a later call with a new at or size moves
            // and resizes the existing one.
            GameButtons.Set(button, at, size.x, size.y, true, true);
            return button;
        }

        /// <summary>
        /// Pushes a lock decision onto a button: its interactable state, its tint (a dimmed
        /// decision passes false to Tint) and its tooltip. An empty tooltip clears any UITooltip
        /// already on the button, so a lifted lock leaves no stale text.
        /// </summary>
        public static void Apply(Button button, KitControlDecision decision) {
            if (button == null) return;
            button.interactable = decision.Interactable;
            GameButtons.Tint(button, !decision.Dimmed);

            if (decision.Tooltip.Length > 0)
                KitTooltip.Set(button.gameObject, decision.TooltipTopic, decision.Tooltip);
            else if (button.GetComponent<UITooltip>() is UITooltip tip)
                tip.Set("", "", null, default);
        }

        /// <summary>
        /// Decides in the plugin's current language, applies the result to the button, and returns
        /// the decision so the caller can read it too.
        /// </summary>
        public static KitControlDecision Block(Button button, BlockedOption option,
            bool usable = true) {
            KitControlDecision decision = KitControls.Decide(usable, option,
                CrucibleUiPlugin.Language, null);
            Apply(button, decision);
            return decision;
        }

        /// <summary>
        /// Fallback used when there is no stock button to copy: an Image, a Button and a full-size
        /// text child are built by hand.
        /// </summary>
        private static Button CreateDrawn(RectTransform parent, string name,
            string caption, Action click) {
            GameObject go = new GameObject(name, typeof(RectTransform),
                typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);

            Image image = go.GetComponent<Image>();
            image.sprite = KitArt.Button;
            // Sliced lets the button sprite stretch to whatever size GameButtons.Set gives it
            // later.
            image.type = Image.Type.Sliced;

            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            // Sprite swapping is used only outside the Timber look and only when both hover and
            // pressed sprites exist; otherwise the Button keeps its default transition.
            if (!KitArt.Timber && KitArt.ButtonHover != null
                && KitArt.ButtonPressed != null) {
                button.transition = Selectable.Transition.SpriteSwap;
                button.spriteState = new SpriteState {
                    highlightedSprite = KitArt.ButtonHover,
                    selectedSprite = KitArt.ButtonHover,
                    pressedSprite = KitArt.ButtonPressed
                };
            }
            // Navigation is off, so keyboard or controller focus never moves onto this button.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // The click is wrapped so an exception from the callback is logged with the button's
            // name instead of escaping the click handler.
            button.onClick.AddListener(() => {
                try { click?.Invoke(); }
                catch (Exception exception) {
                    CrucibleUiPlugin.Log?.Error($"Crucible.UI: button {name} failed: {exception}");
                }
            });

            // The text starts empty and is stretched over the whole button; the caption is written
            // afterwards by GameButtons.Caption.
            TMP_Text text = KitCanvas.Text(go.transform, "Text", "", 16f,
                Color.white, TextAlignmentOptions.Center, false);
            RectTransform textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;

            GameButtons.Caption(go, caption);
            return button;
        }
    }

    /// <summary>One row in a set of exclusive filter tabs.</summary>
    public sealed class KitTab
    {
        /// <summary>
        /// Id names the button ("Crucible_tab_" + Id) and is compared with the shown id to pick the
        /// lit tab. Usable and Blocked feed KitControls.Decide.
        /// </summary>
        public string Id, Caption;
        public Action Click;
        public bool Usable = true;
        public BlockedOption Blocked;
    }

    /// <summary>
    /// A centred row of exclusive tabs with shared hover and lock rules.
    /// </summary>
    public static class KitTabs
    {
        /// <summary>Places one button per tab across width and tints the shown one as selected.</summary>
        public static List<Button> Place(RectTransform panel,
            IList<KitTab> tabs, string shown, float left, float top, float width) {
            // Returns an empty list rather than null when inactive or given nothing, so callers
            // can iterate the result directly.
            List<Button> made = new List<Button>();
            if (!CrucibleUiPlugin.Active || panel == null || tabs == null) return made;

            // Gives one place per tab across width, starting at left. Each button is put at that X
            // with y set to -top, at the layout's fixed tab height.
            IReadOnlyList<KitTabPlace> places =
                KitTabLayout.Place(width, tabs.Count, left);
            for (int i = 0; i < tabs.Count; i++) {
                KitTab tab = tabs[i];
                Button button = KitButton.Create(panel, "Crucible_tab_" + tab.Id,
                    tab.Caption, tab.Click,
                    new Vector2(places[i].X, -top), new Vector2(places[i].Width, KitTabLayout.Height));
                // A failed create skips its tab, so the returned list can be shorter than tabs and
                // its indices need not match.
                if (button == null) continue;

                KitControlDecision decision = KitControls.Decide(tab.Usable,
                    tab.Blocked, CrucibleUiPlugin.Language, null);
                KitButton.Apply(button, decision);
                // Overrides the tint Apply set: the tab gets true only when KitControls.Tab
                // reports Lit for this tab being the shown one and the decision being
                // interactable. Any other result passes false.
                GameButtons.Tint(button, KitControls.Tab(tab.Id == shown, decision.Interactable)
                    == KitTabVisual.Lit);
                made.Add(button);
            }
            return made;
        }

        /// <summary>Whether an added tab in the row is selected.</summary>
        public static bool HasSelected(RectTransform row) {
            return KitGameTab.HasSelected(row);
        }

        /// <summary>
        /// Puts the craft button's caption back to the game's own words when no
        /// recipe is shown and none of the added tabs is selected.
        /// </summary>
        public static void RestoreEmptyRecipeCaption(InventoryGui gui, bool hasRecipe) {
            // Leaves the caption alone if any game object it needs is missing, a recipe is shown,
            // or one of the added tabs is selected.
            if (gui == null || hasRecipe || gui.m_tabCraft == null
                || gui.m_tabUpgrade == null || HasSelected(gui.m_tabCraft.transform.parent
                    as RectTransform) || Player.m_localPlayer == null
                || Localization.instance == null || gui.m_craftButton == null) return;

            CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
            // An upgrader station takes the upgrader caption. Otherwise a non-interactable upgrade
            // tab takes the upgrade caption, and anything else takes the craft caption.
            string key = station != null && station.m_upgrader ? "$inventory_upgraderbutton"
                : !gui.m_tabUpgrade.interactable ? "$inventory_upgradebutton" : "$inventory_craftbutton";
            TMP_Text text = gui.m_craftButton.GetComponentInChildren<TMP_Text>(true);
            string wanted = Localization.instance.Localize(key);
            // Writes only when the text differs, so repeated calls do not touch the text
            // component.
            if (text != null && text.text != wanted) text.text = wanted;
        }

        /// <summary>Adds a tab to the row, copied from the template button.</summary>
        public static KitGameTab Append(RectTransform row, Button template, string name,
            string caption, Action selected) {
            // Returns null while inactive or without a row or template; otherwise a new KitGameTab
            // is built on the row.
            return CrucibleUiPlugin.Active && row != null && template != null
                ? new KitGameTab(row, template, name, caption, selected) : null;
        }
    }
}
