// Stand-in for the game's screen prefabs (assembly_valheim scenes): the screens of the GUI as the game's prefabs hold them — parts, names, the game's art and fonts, buttons with their persistent listeners — and the item database.
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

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
    static void BuildScreens(GameObject gui)
    {
        BuildItems();
        BuildPopup(gui.transform);
        BuildPauseMenu(gui.GetComponent<Menu>());
        BuildMinimap(gui.GetComponent<Minimap>());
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
        RectTransform entries = Node("MenuEntries", panel.transform);
        MakeButton("Continue", entries, "$menu_continue", menu, nameof(Menu.OnClose));
        menu.m_settingsButton = MakeButton("Settings", entries, "$menu_settings", menu, nameof(Menu.OnSettings));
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
        MakeButton("Back", panel.transform, "$menu_back", settings, nameof(Settings.OnBack));
        return prefab.gameObject;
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
}
