// Stand-in for the game's screen prefabs (assembly_valheim scenes): the screens of the GUI as the game's prefabs hold them — parts, names, the game's art and fonts, buttons with their persistent listeners — and the item database.
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class StandInWorldOptions
{
    /// <summary>Also show the start menu (FejdStartup with its menu list, character select and feedback window), as the game does before a world is entered.</summary>
    public bool StartMenu;
}

public static partial class StandInWorld
{
    /// <summary>The game's loaded art, by sprite name (made once per process, as assets are).</summary>
    static readonly Dictionary<string, Sprite> s_art = new Dictionary<string, Sprite>();
    static TMP_FontAsset s_norse;
    static TMP_FontAsset s_averia;

    /// <summary>The game's headline font, which its screens' labels use.</summary>
    static TMP_FontAsset GameFont
    {
        get
        {
            if (s_norse == null)
            {
                s_norse = new TMP_FontAsset { name = "Valheim-Norse" };
                // The reading font is loaded with the game too (the chat, books and tooltips use it).
                s_averia = new TMP_FontAsset { name = "Valheim-AveriaSerifLibre" };
            }
            return s_norse;
        }
    }

    /// <summary>A sprite of the game's art: a 64×64 sheet with 12-pixel slicing borders.</summary>
    static Sprite Art(string name)
    {
        if (s_art.TryGetValue(name, out Sprite sprite) && sprite != null)
            return sprite;
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(12f, 12f, 12f, 12f));
        sprite.name = name;
        s_art[name] = sprite;
        return sprite;
    }

    /// <summary>Builds the GUI's screens under <paramref name="gui"/> (which holds the screens' components) and the item database.</summary>
    static void BuildScreens(GameObject gui, StandInWorldOptions options)
    {
        BuildItems();
        BuildPopup(gui.transform);
        BuildPauseMenu(gui.GetComponent<Menu>());
        BuildMinimap(gui.GetComponent<Minimap>());
        GameObject tooltip = BuildTooltipPrefab(gui.transform);
        BuildInventory(gui.GetComponent<InventoryGui>(), tooltip);
        BuildStore(gui.GetComponent<StoreGui>());
        BuildMessages(gui.GetComponent<MessageHud>());
        BuildAchievementPopup(gui.GetComponent<Hud>());
        BuildTextInput(gui.GetComponent<TextInput>());
        if (options.StartMenu)
            BuildStartMenu(gui.transform, options.PlayerName);
    }

    // ---- parts ----------------------------------------------------------------------

    static RectTransform Node(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    static RectTransform Node(string name, Transform parent, Vector2 size)
    {
        RectTransform rect = Node(name, parent);
        rect.sizeDelta = size;
        return rect;
    }

    /// <summary>An image of the game's art; wood panels and buttons are sliced.</summary>
    static Image Picture(GameObject go, string sprite, Image.Type type = Image.Type.Sliced)
    {
        Image image = go.AddComponent<Image>();
        image.sprite = sprite != null ? Art(sprite) : null;
        image.type = type;
        return image;
    }

    static Image Panel(string name, Transform parent, Vector2 size, string sprite = "woodpanel_512x512")
        => Picture(Node(name, parent, size).gameObject, sprite);

    static TMP_Text Label(string name, Transform parent, string text, float size = 18f)
    {
        RectTransform rect = Node(name, parent, new Vector2(200f, size + 8f));
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.font = GameFont;
        label.fontSize = size;
        label.text = text ?? "";
        return label;
    }

    /// <summary>A button of the game's art with its label; <paramref name="method"/> on <paramref name="target"/> is its persistent listener.</summary>
    static Button MakeButton(string name, Transform parent, string caption, Object target = null, string method = null, string sprite = "button")
    {
        RectTransform rect = Node(name, parent, new Vector2(200f, 40f));
        Image image = Picture(rect.gameObject, sprite);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        if (target != null && method != null)
            button.onClick.AddPersistentListener(target, method);
        if (caption != null)
            Label("Text", rect, caption, 20f);
        return button;
    }

    /// <summary>A toggle: a background (its target graphic) and a check mark (its graphic), with a label.</summary>
    static Toggle MakeToggle(string name, Transform parent, string caption)
    {
        RectTransform rect = Node(name, parent, new Vector2(200f, 28f));
        Image background = Panel("Background", rect, new Vector2(24f, 24f), "checkbox");
        Image check = Panel("Checkmark", background.transform, new Vector2(20f, 20f), "checkbox_marker");
        check.type = Image.Type.Simple;
        Toggle toggle = rect.gameObject.AddComponent<Toggle>();
        toggle.targetGraphic = background;
        toggle.graphic = check;
        Label("Label", rect, caption, 16f);
        return toggle;
    }

    /// <summary>A text field of the game: a background, a text area with its text and placeholder.</summary>
    static GuiInputField MakeField(string name, Transform parent)
    {
        RectTransform rect = Node(name, parent, new Vector2(300f, 36f));
        Image background = Picture(rect.gameObject, "text_field");
        RectTransform area = Node("Text Area", rect);
        TMP_Text placeholder = Label("Placeholder", area, "", 18f);
        TMP_Text text = Label("Text", area, "", 18f);
        GuiInputField field = rect.gameObject.AddComponent<GuiInputField>();
        field.targetGraphic = background;
        field.textViewport = area;
        field.textComponent = text;
        field.placeholder = placeholder;
        return field;
    }

    // ---- screens --------------------------------------------------------------------

    /// <summary>The item database: a few item prefabs, each with its name and icon.</summary>
    static void BuildItems()
    {
        var db = new GameObject("_ObjectDB");
        db.transform.SetParent(s_root.transform, false);
        ObjectDB objects = db.AddComponent<ObjectDB>();
        var prefabs = new GameObject("_Items");
        prefabs.transform.SetParent(db.transform, false);
        prefabs.SetActive(false);
        foreach (string item in new[] { "Wood", "Stone", "Flint", "Resin", "Coins" })
        {
            var prefab = new GameObject(item);
            prefab.transform.SetParent(prefabs.transform, false);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + item.ToLowerInvariant();
            drop.m_itemData.m_shared.m_icons = new[] { Art(item.ToLowerInvariant()) };
            objects.m_items.Add(prefab);
        }
    }

    /// <summary>The popup host: a full-screen cover and the popup (wood sheet, header, body, entry field and four buttons), hidden until a popup is pushed.</summary>
    static void BuildPopup(Transform gui)
    {
        RectTransform host = Node("UnifiedPopup", gui);
        host.gameObject.SetActive(false);
        UnifiedPopup popup = host.gameObject.AddComponent<UnifiedPopup>();
        Image cover = Panel("FullScreenBackgroundCover", host, new Vector2(1920f, 1080f), "darken_blurred");
        cover.type = Image.Type.Simple;
        RectTransform root = Node("PopupRoot", host);
        RectTransform contents = Node("Popup", root, new Vector2(500f, 300f));
        Panel("bkg", contents, new Vector2(500f, 300f));
        popup.headerText = Label("Header", contents, "", 26f);
        popup.bodyText = Label("Body", contents, "", 18f);
        popup.textEntryField = MakeField("TextEntry", contents);
        RectTransform buttons = Node("Buttons", contents);
        popup.buttonLeft = MakeButton("ButtonLeft", buttons, "");
        popup.buttonCenter = MakeButton("ButtonCenter", buttons, "");
        popup.buttonRight = MakeButton("ButtonRight", buttons, "");
        popup.buttonConfirm = MakeButton("ButtonConfirm", buttons, "");
        popup.popupUIParent = root.gameObject;
        popup.fullScreenBackgroundCover = cover.gameObject;
        cover.gameObject.SetActive(false);
        host.gameObject.SetActive(true);
    }

    /// <summary>The pause menu: a wood panel with its button list (Continue, Settings), each wired to the menu; Settings opens the settings prefab.</summary>
    static void BuildPauseMenu(Menu menu)
    {
        if (menu == null)
            return;
        RectTransform root = Node("Menu", menu.transform);
        Image panel = Panel("MenuPanel", root, new Vector2(300f, 400f));
        MakeButton("Continue", panel.transform, "$menu_continue", menu, nameof(Menu.OnClose));
        menu.m_settingsButton = MakeButton("Settings", panel.transform, "$menu_settings", menu, nameof(Menu.OnSettings));
        menu.m_root = root.gameObject;
        menu.m_settingsPrefab = BuildSettingsPrefab(menu.transform);
        root.gameObject.SetActive(Menu.IsVisible());
    }

    /// <summary>The settings screen's prefab (inactive, under its own prefab holder): a wood panel with a title and Back.</summary>
    static GameObject BuildSettingsPrefab(Transform owner)
    {
        RectTransform holder = Node("_SettingsPrefab", owner);
        holder.gameObject.SetActive(false);
        RectTransform prefab = Node("Settings", holder, new Vector2(800f, 600f));
        Settings settings = prefab.gameObject.AddComponent<Settings>();
        Image panel = Panel("Panel", prefab, new Vector2(800f, 600f));
        Label("Title", panel.transform, "$settings_title", 30f);
        MakeDropdown("Language", panel.transform);
        MakeDropdown("Resolution", panel.transform);
        MakeButton("Back", panel.transform, "$menu_back", settings, nameof(Settings.OnBack));
        return prefab.gameObject;
    }

    /// <summary>A settings dropdown: its box and caption, and the hidden list template (window, item toggle with background, check and label, scrollbar).</summary>
    static GuiDropdown MakeDropdown(string name, Transform parent)
    {
        RectTransform rect = Node(name, parent, new Vector2(300f, 36f));
        Image box = Picture(rect.gameObject, "dropdown_bkg");
        Label("Label", rect, "", 18f);
        Image template = Panel("Template", rect, new Vector2(300f, 200f), "dropdown_list");
        RectTransform viewport = Node("Viewport", template.transform, new Vector2(280f, 200f));
        RectTransform content = Node("Content", viewport, new Vector2(280f, 36f));
        RectTransform item = Node("Item", content, new Vector2(280f, 36f));
        Image background = Panel("Item Background", item, new Vector2(280f, 36f), "dropdown_item");
        Image check = Panel("Item Checkmark", item, new Vector2(24f, 24f), "checkbox_marker");
        check.type = Image.Type.Simple;
        Label("Item Label", item, "", 18f);
        Toggle toggle = item.gameObject.AddComponent<Toggle>();
        toggle.targetGraphic = background;
        toggle.graphic = check;
        ScrollRect scroll = template.gameObject.AddComponent<ScrollRect>();
        scroll.content = content;
        MakeScrollbar("Scrollbar", template.transform);
        template.gameObject.SetActive(false);
        GuiDropdown dropdown = rect.gameObject.AddComponent<GuiDropdown>();
        dropdown.targetGraphic = box;
        dropdown.template = template.rectTransform;
        return dropdown;
    }

    /// <summary>The maps: the small root (map image, biome name) shown, the large root (map image, biome name, public-position toggle) hidden.</summary>
    static void BuildMinimap(Minimap map)
    {
        if (map == null)
            return;
        RectTransform small = Node("small", map.transform, new Vector2(256f, 256f));
        map.m_mapImageSmall = Node("map", small, new Vector2(230f, 230f)).gameObject.AddComponent<RawImage>();
        map.m_mapImageSmall.texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "minimap" };
        map.m_biomeNameSmall = Label("biome", small, "", 20f);
        RectTransform large = Node("large", map.transform, new Vector2(1600f, 1000f));
        map.m_mapImageLarge = Node("map", large, new Vector2(1500f, 900f)).gameObject.AddComponent<RawImage>();
        map.m_mapImageLarge.texture = map.m_mapImageSmall.texture;
        map.m_biomeNameLarge = Label("biome", large, "", 30f);
        map.m_publicPosition = MakeToggle("PublicPosition", large, "$map_sharewithplayers");
        map.m_smallRoot = small.gameObject;
        map.m_largeRoot = large.gameObject;
        map.SetMapMode(map.m_mode);
    }

    /// <summary>A scrollbar: its track and the handle (its target graphic).</summary>
    static Scrollbar MakeScrollbar(string name, Transform parent)
    {
        RectTransform rect = Node(name, parent, new Vector2(12f, 300f));
        Picture(rect.gameObject, "scroll_bkg");
        RectTransform area = Node("Sliding Area", rect);
        Image handle = Panel("Handle", area, new Vector2(12f, 40f), "scroll_handle");
        Scrollbar bar = rect.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle.rectTransform;
        bar.targetGraphic = handle;
        return bar;
    }

    /// <summary>A list: a scroll view whose content holds the rows, with its scrollbar.</summary>
    static RectTransform MakeList(Transform parent, out Scrollbar bar)
    {
        RectTransform view = Node("ListView", parent, new Vector2(400f, 300f));
        RectTransform content = Node("ListRoot", view, new Vector2(400f, 300f));
        ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
        scroll.content = content;
        bar = MakeScrollbar("Scrollbar", view);
        return content;
    }

    /// <summary>A row prefab (inactive, under <paramref name="prefabs"/>): a background, a selection mark and labels.</summary>
    static GameObject MakeRowPrefab(string name, Transform prefabs, params string[] labels)
    {
        RectTransform row = Node(name, prefabs, new Vector2(380f, 40f));
        Panel("icon", row, new Vector2(32f, 32f), "item_slot");
        Image selected = Panel("selected", row, new Vector2(380f, 40f), "selection_frame");
        selected.gameObject.SetActive(false);
        foreach (string label in labels)
            Label(label, row, "", 16f);
        return row.gameObject;
    }

    /// <summary>A window of the inventory: a frame holding the wood backing named <paramref name="backing"/> and a close button wired to <paramref name="method"/> on <paramref name="target"/>.</summary>
    static RectTransform Window(string name, Transform parent, string frame, string backing, Object target, string method)
    {
        RectTransform root = Node(name, parent, new Vector2(600f, 700f));
        RectTransform body = Node(frame, root, new Vector2(600f, 700f));
        Panel(backing, body, new Vector2(600f, 700f));
        Label("topic", body, "", 30f);
        MakeButton("Closebutton", body, "$menu_close", target, method);
        return root;
    }

    /// <summary>The game's tooltip box prefab (inactive, under its holder): one sliced background with the topic and text.</summary>
    static GameObject BuildTooltipPrefab(Transform gui)
    {
        RectTransform holder = Node("_TooltipPrefab", gui);
        holder.gameObject.SetActive(false);
        RectTransform prefab = Node("UITooltip", holder, new Vector2(300f, 150f));
        Image background = Panel("Bkg", prefab, new Vector2(300f, 150f), "tooltip_bkg");
        Label("Topic", background.transform, "", 20f);
        Label("Text", background.transform, "", 16f);
        return prefab.gameObject;
    }

    /// <summary>
    /// The inventory screen (faded out until opened): the player panel, the crafting panel with craft, cancel, repair
    /// and variant, the container panel with take-all and stack-all, drop, the info panel's buttons that open the
    /// trophies, achievements, skills and texts, and those windows, the split dialog and the style dialog.
    /// </summary>
    static void BuildInventory(InventoryGui gui, GameObject tooltip)
    {
        if (gui == null)
            return;
        RectTransform prefabs = Node("_InventoryPrefabs", gui.transform);
        prefabs.gameObject.SetActive(false);
        RectTransform root = Node("Inventory_screen", gui.transform, new Vector2(1920f, 1080f));
        RectTransform screen = Node("root", root, new Vector2(1920f, 1080f));
        gui.m_player = Panel("Player", screen, new Vector2(590f, 410f)).rectTransform;
        gui.m_player.anchoredPosition = new Vector2(-500f, 200f);
        gui.m_dropButton = MakeButton("dropButton", gui.m_player, "$inventory_drop");

        gui.m_container = Panel("Container", screen, new Vector2(590f, 330f)).rectTransform;
        gui.m_container.anchoredPosition = new Vector2(-500f, -200f);
        gui.m_takeAllButton = MakeButton("TakeAll", gui.m_container, "$inventory_takeall");
        gui.m_stackAllButton = MakeButton("StackAll", gui.m_container, "$inventory_stackall");
        gui.m_container.gameObject.SetActive(false);

        gui.m_crafting = Panel("Crafting", screen, new Vector2(600f, 600f)).rectTransform;
        gui.m_crafting.anchoredPosition = new Vector2(300f, 100f);
        gui.m_craftButton = MakeButton("craftButton", gui.m_crafting, "$inventory_craftbutton");
        UITooltip craftTip = gui.m_craftButton.gameObject.AddComponent<UITooltip>();
        craftTip.m_tooltipPrefab = tooltip;
        craftTip.m_topic = "$inventory_craftbutton";
        gui.m_craftCancelButton = MakeButton("craftCancelButton", gui.m_crafting, "$inventory_craftcancel");
        gui.m_repairButton = MakeButton("RepairButton", gui.m_crafting, null);
        Panel("RepairIcon", gui.m_repairButton.transform, new Vector2(32f, 32f), "repair").type = Image.Type.Simple;
        gui.m_variantButton = MakeButton("VariantButton", gui.m_crafting, "$inventory_variant", gui, nameof(InventoryGui.OnShowVariantSelection));
        gui.m_tabCraft = MakeButton("TabCraft", gui.m_crafting, "$inventory_craftingtab");
        gui.m_tabUpgrade = MakeButton("TabUpgrade", gui.m_crafting, "$inventory_upgradetab");

        RectTransform info = Panel("Info", screen, new Vector2(300f, 80f)).rectTransform;
        gui.m_infoPanel = info;
        info.anchoredPosition = new Vector2(-500f, 450f);
        MakeButton("Trophies", info, null, gui, nameof(InventoryGui.OnOpenTrophies), "trophies_icon");
        MakeButton("Achievements", info, null, gui, nameof(InventoryGui.OnOpenAchievements), "achievements_icon");
        MakeButton("Skills", info, null, gui, nameof(InventoryGui.OnOpenSkills), "skills_icon");
        MakeButton("Texts", info, null, gui, nameof(InventoryGui.OnOpenTexts), "texts_icon");

        RectTransform trophies = Window("TrophiesPanel", screen, "TrophiesFrame", "border (1)", gui, nameof(InventoryGui.OnCloseTrophies));
        gui.m_trophieListRoot = MakeList(trophies.Find("TrophiesFrame"), out gui.m_trophyListScroll);
        gui.m_trophieElementPrefab = MakeRowPrefab("TrophyElement", prefabs, "name", "description");
        gui.m_trophiesPanel = trophies.gameObject;
        trophies.gameObject.SetActive(false);

        BuildAchievements(gui, screen, prefabs);
        BuildBooks(gui, screen, prefabs);
        BuildSplit(gui, screen);
        BuildVariant(gui, screen, prefabs);

        CanvasGroup fade = root.gameObject.AddComponent<CanvasGroup>();
        fade.alpha = 0f;
        fade.interactable = fade.blocksRaycasts = false;
        gui.m_inventoryRoot = root.gameObject;
    }

    static void BuildAchievements(InventoryGui gui, Transform screen, Transform prefabs)
    {
        RectTransform panel = Node("Achievements", screen, new Vector2(1200f, 700f));
        panel.gameObject.SetActive(false);
        AchievementsGui achievements = panel.gameObject.AddComponent<AchievementsGui>();
        RectTransform list = Node("AchFrame", panel, new Vector2(600f, 700f));
        Panel("border (1)", list, new Vector2(600f, 700f));
        Label("topic", list, "$inventory_achievements", 30f);
        MakeButton("Closebutton", list, "$menu_close", achievements, nameof(AchievementsGui.OnCloseAchievements));
        gui.m_achievementsListRoot = MakeList(list, out gui.m_achievementsListScroll);
        gui.m_achievementsElementPrefab = MakeRowPrefab("AchievementElement", prefabs, "name", "description");
        RectTransform details = Node("AchDetails", panel, new Vector2(600f, 700f));
        Panel("border", details, new Vector2(600f, 700f));
        MakeButton("Closebutton", details, "$menu_close", achievements, nameof(AchievementsGui.OnCloseAchievementDetails));
        achievements.m_achievementDetailsListRoot = MakeList(details, out achievements.m_detailsScrollbar);
        RectTransform row = Node("UnlockCondition", prefabs, new Vector2(380f, 30f));
        AchievementDetailUnlockCondition condition = row.gameObject.AddComponent<AchievementDetailUnlockCondition>();
        condition.StatName = Label("StatName", row, "", 16f);
        condition.Progress = Label("Progress", row, "", 16f);
        achievements.m_achievementDetailsElementPrefab = condition;
        achievements.m_scrollbar = gui.m_achievementsListScroll;
        achievements.m_details = details.gameObject;
        details.gameObject.SetActive(false);
        achievements.m_achievements.Add(new KeyValuePair<string, string[]>("$achievement_firststeps", new[] { "$stat_crafts: 0/1" }));
        gui.m_achievementsPanel = achievements;
    }

    /// <summary>The skills and texts books: a wood window each, with its list, row prefab and close button; the texts book has its reading area.</summary>
    static void BuildBooks(InventoryGui gui, Transform screen, Transform prefabs)
    {
        RectTransform skillsRoot = Node("Skills", screen, new Vector2(600f, 700f));
        skillsRoot.gameObject.SetActive(false);
        SkillsDialog skills = skillsRoot.gameObject.AddComponent<SkillsDialog>();
        Image skillsBody = Panel("SkillsFrame", skillsRoot, new Vector2(600f, 700f));
        Label("topic", skillsBody.transform, "$inventory_skills", 30f);
        MakeButton("Closebutton", skillsBody.transform, "$menu_close", skills, nameof(SkillsDialog.OnClose));
        skills.m_listRoot = MakeList(skillsBody.transform, out _);
        skills.m_elementPrefab = MakeRowPrefab("SkillElement", prefabs, "name", "leveltext");
        skills.m_skills.Add(new KeyValuePair<string, float>("$skill_wood", 5f));
        gui.m_skillsDialog = skills;

        RectTransform textsRoot = Node("Texts", screen, new Vector2(900f, 700f));
        textsRoot.gameObject.SetActive(false);
        TextsDialog texts = textsRoot.gameObject.AddComponent<TextsDialog>();
        Image textsBody = Panel("TextsFrame", textsRoot, new Vector2(900f, 700f));
        Label("topic", textsBody.transform, "$inventory_texts", 30f);
        MakeButton("Closebutton", textsBody.transform, "$menu_close", texts, nameof(TextsDialog.OnClose));
        texts.m_listRoot = MakeList(textsBody.transform, out _);
        GameObject textRow = MakeRowPrefab("TextElement", prefabs, "name");
        Button rowButton = textRow.AddComponent<Button>();
        rowButton.targetGraphic = textRow.transform.Find("icon").GetComponent<Image>();
        texts.m_elementPrefab = textRow;
        texts.m_textAreaTopic = Label("TextTopic", textsBody.transform, "", 24f);
        texts.m_textArea = Label("TextArea", textsBody.transform, "", 16f);
        texts.m_known.Add(new KeyValuePair<string, string>("$tutorial_hammer_label", "$tutorial_hammer_text"));
        gui.m_textsDialog = texts;
    }

    /// <summary>The split dialog (hidden): its panel with the "border (1)" wood, the item icon and name, the amount slider and amount, OK and Cancel.</summary>
    static void BuildSplit(InventoryGui gui, Transform screen)
    {
        RectTransform root = Node("SplitDialog", screen, new Vector2(1920f, 1080f));
        root.gameObject.SetActive(false);
        SplitDialog split = root.gameObject.AddComponent<SplitDialog>();
        RectTransform panel = Node("win_bkg", root, new Vector2(400f, 250f));
        Panel("border (1)", panel, new Vector2(400f, 250f));
        split.m_splitIcon = Panel("Icon", panel, new Vector2(64f, 64f), null);
        split.m_splitIcon.type = Image.Type.Simple;
        split.m_splitIconName = Label("ItemName", panel, "", 20f);
        split.m_splitAmount = Label("Amount", panel, "", 20f);
        RectTransform sliderRect = Node("Slider", panel, new Vector2(300f, 20f));
        Picture(sliderRect.gameObject, "slider_bkg");
        RectTransform area = Node("Handle Slide Area", sliderRect);
        Image handle = Panel("Handle", area, new Vector2(20f, 30f), "slider_handle");
        Slider slider = sliderRect.gameObject.AddComponent<Slider>();
        slider.handleRect = handle.rectTransform;
        slider.targetGraphic = handle;
        split.m_splitSlider = slider;
        split.m_splitOkButton = MakeButton("OkButton", panel, "$menu_ok", split, nameof(SplitDialog.Hide));
        split.m_splitCancelButton = MakeButton("CancelButton", panel, "$menu_cancel", split, nameof(SplitDialog.Hide));
        split.m_panel = panel;
        gui.m_splitDialog = split;
    }

    /// <summary>The style dialog (hidden): "VariantFrame" with its lit wood "border (1)", topic, close button, list and row prefab.</summary>
    static void BuildVariant(InventoryGui gui, Transform screen, Transform prefabs)
    {
        RectTransform root = Node("VariantDialog", screen, new Vector2(1920f, 1080f));
        root.gameObject.SetActive(false);
        VariantDialog variant = root.gameObject.AddComponent<VariantDialog>();
        RectTransform frame = Node("VariantFrame", root, new Vector2(500f, 400f));
        Image body = Panel("border (1)", frame, new Vector2(500f, 400f));
        body.material = new Material(Shader.Find("UI/Default")) { name = "litpanel" };
        Label("topic", frame, "$inventory_selectvariant", 26f);
        MakeButton("CloseButton", frame, "$menu_close", variant, nameof(VariantDialog.OnClose));
        variant.m_listRoot = Node("VariantList", frame, new Vector2(460f, 300f));
        variant.m_elementPrefab = MakeRowPrefab("VariantElement", prefabs);
        gui.m_variantDialog = variant;
    }

    /// <summary>The trader's window (hidden until a trader opens it): wood panel, coins, buy and sell, the list with its scrollbar and the row prefab.</summary>
    static void BuildStore(StoreGui store)
    {
        if (store == null)
            return;
        RectTransform prefabs = Node("_StorePrefabs", store.transform);
        prefabs.gameObject.SetActive(false);
        Image panel = Panel("Store", store.transform, new Vector2(500f, 700f));
        Label("topic", panel.transform, "$store_topic", 30f);
        store.m_coinText = Label("coins", panel.transform, "0", 20f);
        store.m_buyButton = MakeButton("BuyButton", panel.transform, "$store_buy");
        store.m_sellButton = MakeButton("SellButton", panel.transform, "$store_sell");
        store.m_listRoot = MakeList(panel.transform, out store.m_listScroll);
        GameObject row = MakeRowPrefab("ItemElement", prefabs, "name", "price");
        Button rowButton = row.AddComponent<Button>();
        rowButton.targetGraphic = row.transform.Find("icon").GetComponent<Image>();
        store.m_listElement = row;
        store.m_items.Add(new KeyValuePair<string, int>("$item_resin", 10));
        store.m_items.Add(new KeyValuePair<string, int>("$item_flint", 20));
        store.m_rootPanel = panel.gameObject;
        panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// The message HUD's parts: the top-left row (text and icon), the centre text, the unlock message prefab
    /// (UnlockMessage with bkg, icon_bkg/UnlockIcon, UnlockTitle, UnlockDescription and its animator) and the biome banner prefab.
    /// </summary>
    static void BuildMessages(MessageHud hud)
    {
        if (hud == null)
            return;
        RectTransform prefabs = Node("_MessagePrefabs", hud.transform);
        prefabs.gameObject.SetActive(false);
        RectTransform row = Node("TopLeftMessage", hud.transform, new Vector2(600f, 60f));
        row.anchoredPosition = new Vector2(-600f, 400f);
        hud.m_messageIcon = Panel("Icon", row, new Vector2(48f, 48f), null);
        hud.m_messageIcon.type = Image.Type.Simple;
        hud.m_messageIcon.rectTransform.anchoredPosition = new Vector2(-270f, 0f);
        hud.m_messageText = Label("Text", row, "", 20f);
        hud.m_messageText.rectTransform.sizeDelta = new Vector2(500f, 40f);
        hud.m_messageText.rectTransform.anchoredPosition = new Vector2(30f, 0f);
        hud.m_messageCenterText.font = GameFont;
        hud.m_messageCenterText.fontSize = 30f;
        hud.m_messageCenterText.rectTransform.sizeDelta = new Vector2(800f, 60f);

        RectTransform unlock = Node("UnlockMsg", prefabs, new Vector2(400f, 80f));
        RectTransform message = Node("UnlockMessage", unlock, new Vector2(400f, 80f));
        Panel("bkg", message, new Vector2(400f, 80f), "unlock_bkg");
        Image iconBackground = Panel("icon_bkg", message, new Vector2(64f, 64f), "item_slot");
        iconBackground.rectTransform.anchoredPosition = new Vector2(-160f, 0f);
        Panel("UnlockIcon", iconBackground.transform, new Vector2(56f, 56f), null).type = Image.Type.Simple;
        TMP_Text title = Label("UnlockTitle", message, "", 20f);
        title.rectTransform.anchoredPosition = new Vector2(40f, 15f);
        title.rectTransform.sizeDelta = new Vector2(300f, 28f);
        TMP_Text description = Label("UnlockDescription", message, "", 16f);
        description.rectTransform.anchoredPosition = new Vector2(40f, -15f);
        description.rectTransform.sizeDelta = new Vector2(300f, 28f);
        // The bar's animator: one clip plays the bar in, holds it and plays it out, then it rests in a state tagged "done".
        Animator animator = message.gameObject.AddComponent<Animator>();
        animator.AddState("UnlockMessage", "", 5f, "done");
        animator.AddState("done", "done", 0f);
        hud.m_unlockMsgPrefab = unlock.gameObject;

        RectTransform biome = Node("BiomeFound", prefabs, new Vector2(800f, 100f));
        Label("Title", biome, "", 40f);
        hud.m_biomeFoundPrefab = biome.gameObject;
    }

    /// <summary>The achievement popup prefab (under an inactive holder): a banner at the top centre whose root holds the icon and title.</summary>
    static void BuildAchievementPopup(Hud hud)
    {
        if (hud == null)
            return;
        RectTransform prefabs = Node("_HudPrefabs", hud.transform);
        prefabs.gameObject.SetActive(false);
        RectTransform popup = Node("AchievementUnlockPopup", prefabs, new Vector2(700f, 100f));
        popup.anchorMin = popup.anchorMax = popup.pivot = new Vector2(0.5f, 1f);
        AchievementUnlockPopup unlock = popup.gameObject.AddComponent<AchievementUnlockPopup>();
        Image root = Panel("root", popup, new Vector2(700f, 100f));
        root.rectTransform.anchoredPosition = new Vector2(0f, -20f);
        Panel("icon", root.transform, new Vector2(80f, 80f), "achievements_icon").rectTransform.anchoredPosition = new Vector2(-290f, 0f);
        unlock.m_title = Label("title", root.transform, "", 26f);
        unlock.m_title.rectTransform.sizeDelta = new Vector2(560f, 40f);
        unlock.m_title.rectTransform.anchoredPosition = new Vector2(50f, 0f);
        unlock.m_root = root.transform;
        hud.m_achievementPopupPrefab = popup.gameObject;
    }

    /// <summary>The text prompt's panel (hidden): wood, the topic, the field, OK (OnEnter) and Cancel (OnCancel).</summary>
    static void BuildTextInput(TextInput input)
    {
        if (input == null)
            return;
        Image panel = Panel("TextInput", input.transform, new Vector2(500f, 200f));
        input.m_topic.transform.SetParent(panel.transform, false);
        input.m_topic.font = GameFont;
        input.m_topic.fontSize = 24f;
        input.m_inputField = MakeField("InputField", panel.transform);
        MakeButton("OK", panel.transform, "$menu_ok", input, nameof(TextInput.OnEnter));
        MakeButton("Cancel", panel.transform, "$menu_cancel", input, nameof(TextInput.OnCancel));
        input.m_panel = panel.gameObject;
        panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// The start menu as the game shows it before a world is entered: the main menu list (its buttons wired to the
    /// start menu), the character-select screen (name, arrows, start button) and the feedback window opened from its prefab.
    /// </summary>
    static void BuildStartMenu(Transform gui, string character)
    {
        RectTransform host = Node("StartGui", gui, new Vector2(1920f, 1080f));
        host.gameObject.SetActive(false);
        FejdStartup start = host.gameObject.AddComponent<FejdStartup>();
        RectTransform prefabs = Node("_StartPrefabs", host);
        prefabs.gameObject.SetActive(false);

        RectTransform menu = Node("Menu", host, new Vector2(400f, 500f));
        RectTransform list = Node("MenuList", menu, new Vector2(300f, 400f));
        MakeButton("StartGame", list, "$menu_start", start, nameof(FejdStartup.OnStartGame));
        MakeButton("Settings", list, "$menu_settings", start, nameof(FejdStartup.OnSettings));
        MakeButton("Feedback", list, "$menu_feedback", start, nameof(FejdStartup.OnOpenFeedback));
        start.m_menuList = menu.gameObject;

        RectTransform select = Node("CharacterSelect", host, new Vector2(1920f, 1080f));
        start.m_csStartButton = MakeButton("Start", select, "$menu_start", start, nameof(FejdStartup.OnCharacterStart));
        ((RectTransform)start.m_csStartButton.transform).anchoredPosition = new Vector2(0f, -300f);
        start.m_csLeftButton = MakeButton("Left", select, "<", start, nameof(FejdStartup.OnCharacterLeft));
        ((RectTransform)start.m_csLeftButton.transform).sizeDelta = new Vector2(40f, 40f);
        ((RectTransform)start.m_csLeftButton.transform).anchoredPosition = new Vector2(-200f, -250f);
        start.m_csRightButton = MakeButton("Right", select, ">", start, nameof(FejdStartup.OnCharacterRight));
        ((RectTransform)start.m_csRightButton.transform).sizeDelta = new Vector2(40f, 40f);
        ((RectTransform)start.m_csRightButton.transform).anchoredPosition = new Vector2(200f, -250f);
        start.m_csName = Label("CharacterName", select, "", 30f);
        start.m_csName.rectTransform.sizeDelta = new Vector2(300f, 40f);
        start.m_csName.rectTransform.anchoredPosition = new Vector2(0f, -250f);
        start.m_characterSelectScreen = select.gameObject;
        select.gameObject.SetActive(false);

        RectTransform feedback = Node("Feedback", prefabs, new Vector2(1920f, 1080f));
        Feedback window = feedback.gameObject.AddComponent<Feedback>();
        Image panel = Panel("panel", feedback, new Vector2(700f, 600f));
        Label("topic", panel.transform, "$menu_feedback", 30f);
        window.m_subject = MakeField("Subject", panel.transform);
        window.m_text = MakeField("Text", panel.transform);
        window.m_catBug = MakeToggle("Bug", panel.transform, "$feedback_bug");
        window.m_catFeedback = MakeToggle("Feedback", panel.transform, "$feedback_feedback");
        window.m_catIdea = MakeToggle("Idea", panel.transform, "$feedback_idea");
        window.m_sendButton = MakeButton("Send", panel.transform, "$feedback_send", window, nameof(Feedback.OnSend));
        MakeButton("Back", panel.transform, "$menu_back", window, nameof(Feedback.OnBack));
        start.m_feedbackPrefab = feedback.gameObject;
        start.m_profiles.Add(character);
        start.m_settingsPrefab = BuildSettingsPrefab(prefabs);

        host.gameObject.SetActive(true);
    }
}
