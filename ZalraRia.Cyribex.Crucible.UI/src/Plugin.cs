/*
 * Starts a UI kit plugin and hosts a color picker built on that kit. Unless the process is
 * headless, Awake binds the settings, applies the Harmony patches and initializes the kit's
 * subsystems, then sets the static Active flag that gates every per-frame Update and LateUpdate
 * tick; scene unloads prune state, and OnDestroy unsubscribes, shuts the subsystems down and
 * removes the patches. The picker's Open builds a dialog with a saturation-brightness square, a
 * preview, RGBA fields, a hue field drawn over a gradient strip, and a hex field. Every edit
 * writes the shared color or HSV fields and calls Follow, which redraws all the controls; closing
 * the dialog commits the color unless Cancel was pressed.
 */
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.cyribex.crucible", "0.3.38")]
[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
public sealed class CrucibleUiPlugin : BaseUnityPlugin
{
    public const string Guid = "com.cyribex.crucible.ui";
    public const string Name = "ZalraRia Cyribex: Crucible UI";
    public const string Version = "0.3.25";
    public const string Product = "crucible_ui";

    /// <summary>
    /// Stays null on a headless process, which is why OnDestroy uses a null-conditional call.
    /// </summary>
    private Harmony harmony;
    /// <summary>
    /// Stays null when headless or when Register throws, so Update and OnDestroy guard it.
    /// </summary>
    private CyribexTranslations texts;
    internal static CyribexLog Log
    {
        get;
        private set;
    }

    /// <summary>
    /// Stays false on a headless process, so neither Update nor LateUpdate ticks anything there.
    /// </summary>
    public static bool Active
    {
        get;
        private set;
    }

    private void Awake()
    {
        Log = CyribexLog.For(Logger, Product);
        // Log is assigned before this check so the idle message can still be written.
        if (!CyribexHeadless.AllowsUi)
        {
            Log.Info("Crucible.UI idle: headless process, no UI is created.");
            return;
        }
        KitCanvas.HangulWordBreaks();
        KitLook.Bind(Config);
        KitNoticePanel.Bind(Config);
        CyribexPauseMenu.Bind(Config);
        harmony = new Harmony(Guid);
        // Applies every Harmony-attributed patch class found in this plugin's assembly.
        harmony.PatchAll(typeof(CrucibleUiPlugin).Assembly);
        WindowInput.GameWindow.Install(harmony);
        GamePanelTheme.Initialize();
        KitNativeMenus.Initialize();
        KitNativeDialogs.Initialize();
        KitNativeNotices.Initialize();
        // A failure logs only the exception type name and leaves texts null; the kit keeps running
        // on its built-in texts.
        try { texts = CyribexTranslations.Register(Info.Metadata, KitText.Default, null, Logger); }
        catch (Exception ex) { Logger.LogWarning("Kit texts stay built-in; translation overrides unavailable: " + ex.GetType().Name); }
        // Paired with the removal in OnDestroy so no handler outlives the plugin.
        SceneManager.sceneUnloaded += SceneUnloaded;
        Active = true;
        KitDialogs.Initialize();
        KitHudLayout.Initialize(Config);
        Log.Info("Crucible.UI 0.3.25 ready (PackPanel 0.12.0 UI kit)");
    }

    private void Update()
    {
        if (!Active) return;
        KitCanvas.HangulWordBreaks();
        KitDialogs.Tick();
        KitNativeMenus.Tick();
        GamePanelTheme.Update();
        KitNativeDialogs.Tick();
        NightShade.Update();
        KitMapFrames.Update();
        KitInventoryScreen.Update();
        KitUnderInventoryDock.Update();
        KitWindow.Tick();
        KitTextField.Tick();
        KitStepper.Tick();
        KitBuildTab.TickAll();
        CyribexPauseMenu.Tick();
        texts?.Update();
    }

    private void LateUpdate()
    {
        if (!Active) return;
        KitTextField.LateTick();
        KitHudLayout.Tick();
        KitNativeNotices.Tick();
        KitNoticePanel.Tick();
        KitNativeMenus.LateTickNotices();
    }
    /// <summary>
    /// Runs on every scene unload, clearing tooltip, forged and notice-panel state.
    /// </summary>
    private void SceneUnloaded(Scene scene) { KitTooltip.Prune(); KitForged.Prune(); KitNoticePanel.Reset(); }
    private void OnDestroy()
    {
        SceneManager.sceneUnloaded -= SceneUnloaded;
        Active = false;
        KitNoticePanel.Reset();
        KitHudLayout.Shutdown();
        KitDialogs.Shutdown();
        KitNativeMenus.Shutdown();
        KitNativeDialogs.Shutdown();
        KitNativeNotices.Shutdown();
        KitTooltip.Shutdown();
        KitBuildTab.Shutdown();
        CyribexPauseMenu.Shutdown();
        // Passing this instance's Id removes only the patches this plugin applied.
        harmony?.UnpatchAll(harmony.Id);
        texts?.Dispose();
    }
    /// <summary>
    /// Reads the game language afresh on each access rather than caching it.
    /// </summary>
    public static string Language { get { return CyribexTranslations.GameLanguage(); } }
}

// Visual tool only: RGBA and HSV edits follow the same color everywhere until Apply confirms.
public sealed class KitAlmanacColor : MonoBehaviour, IPointerDownHandler, IDragHandler
{
    private KitAlmanacDialog dialog;
    private RawImage square;
    private Image preview;
    private RectTransform marker;
    private Texture2D texture;
    private Texture2D hueTexture;
    private readonly KitAlmanacNumber[] components = new KitAlmanacNumber[4];
    /// <summary>
    /// Working RGBA color; hue, saturation and brightness below hold its HSV form, each in 0 to 1.
    /// </summary>
    private Color value;
    private float hue;
    private float saturation;
    private float brightness;
    private KitAlmanacNumber hueField;
    private KitTextField hex;
    /// <summary>
    /// Set while Follow runs, so a nested Follow call returns at once instead of redrawing
    /// recursively.
    /// </summary>
    private bool changing;
    /// <summary>
    /// Set only by the Cancel button; any other close commits the value.
    /// </summary>
    private bool cancelled;
    private Action<Color> commit;

    /// <summary>
    /// Does nothing if the dialog cannot be created; otherwise the controls are owned by the dialog
    /// and disposed with it.
    /// </summary>
    public static void Open(KitWindow parent, string title, Color initial, Action<Color> commit)
    {
        KitAlmanacDialog dialog = KitAlmanacDialog.Create(parent, title, new Vector2(620f, 580f));
        if (dialog == null) return;
        GameObject gradient = new GameObject("SaturationValue", typeof(RectTransform), typeof(RawImage));
        gradient.transform.SetParent(dialog.Panel, false);
        KitAlmanacDialog.Place((RectTransform)gradient.transform, new Vector2(20f, -60f), new Vector2(235f, 235f));
        KitAlmanacColor picker = gradient.AddComponent<KitAlmanacColor>();
        picker.dialog = dialog; picker.commit = commit; picker.square = gradient.GetComponent<RawImage>(); picker.value = initial;
        GameObject sample = new GameObject("Preview", typeof(RectTransform), typeof(Image));
        sample.transform.SetParent(dialog.Panel, false);
        picker.preview = sample.GetComponent<Image>();
        KitAlmanacDialog.Place(picker.preview.rectTransform, new Vector2(20f, -310f), new Vector2(235f, 32f));
        GameObject markerObject = new GameObject("Selection", typeof(RectTransform), typeof(Image));
        markerObject.transform.SetParent(gradient.transform, false);
        markerObject.GetComponent<Image>().sprite = KitArt.Button; markerObject.GetComponent<Image>().raycastTarget = false;
        picker.marker = (RectTransform)markerObject.transform; picker.marker.sizeDelta = new Vector2(10f, 10f);
        KitAppearance.Changed += picker.Restyle;
        string[] names = { "R", "G", "B", "A" };
        for (int i = 0; i < 4; i++)
        {
            // Per-iteration copy, so each field's callbacks read and write their own channel
            // rather than the final loop index.
            int component = i;
            KitAlmanacDialog.Label(dialog.Panel, "Label" + i, names[i], new Vector2(280f, -60f - i * 72f), new Vector2(24f, 28f), 16f);
            picker.components[i] = KitAlmanacNumber.Create(dialog.Panel, "Component" + i,
                new Vector2(310f, -60f - i * 72f), new Vector2(280f, 32f), "0", Valid, text =>
                {
                    float parsed;
                    if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    {
                        // Indexes 0 to 3 select r, g, b and a; the result is clamped to 0 to 1,
                        // and Follow(true) recomputes HSV from it.
                        picker.value[component] = Mathf.Clamp01(parsed);
                        picker.Follow(true);
                    }
                }, direction => (picker.value[component] + direction * 0.01f).ToString("R", CultureInfo.InvariantCulture), 0.0, 1.0, 0.01, false, null);
            dialog.Own(picker.components[i].Dispose);
            dialog.Window.Focusable(picker.components[i].Field.Input, 1, i);
        }
        picker.hueField = KitAlmanacNumber.Create(dialog.Panel, "Hue", new Vector2(310f, -348f), new Vector2(280f, 65f), "0", Valid, text =>
        {
            float parsed;
            // Degrees wrap into 0 to 1, e.g. 450 gives 450/360 = 1.25, which wraps to 0.25, and
            // -30 gives about 0.917.
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) { picker.hue = Mathf.Repeat(parsed / 360f, 1f); picker.FromHsv(); }
        }, direction => (picker.hue * 360f + direction).ToString("R", CultureInfo.InvariantCulture), 0.0, 360.0, 1.0, false, null);
        dialog.Own(picker.hueField.Dispose);
        picker.MakeHueStrip();
        picker.hex = KitTextField.Create(dialog.Panel, "Hex", KitFieldMode.Text, new Vector2(310f, -425f), new Vector2(280f, 32f), null, null);
        // A '#' is prepended so the typed digits alone, such as RRGGBB or RRGGBBAA, parse as an
        // HTML color.
        picker.hex.Validator = text => { Color parsed; return ColorUtility.TryParseHtmlString("#" + text, out parsed); };
        // Only a committed edit that parses changes the color.
        picker.hex.Ended += edit => { Color parsed; if (edit.Commit && ColorUtility.TryParseHtmlString("#" + edit.Text, out parsed)) { picker.value = parsed; picker.Follow(true); } };
        dialog.Own(picker.hex.Destroy);
        Button apply = KitButton.Create(dialog.Panel, "Apply", "Apply", dialog.Dispose, new Vector2(400f, -530f), new Vector2(90f, 30f));
        Button cancel = KitButton.Create(dialog.Panel, "Cancel", "Cancel", () => { picker.cancelled = true; dialog.Dispose(); }, new Vector2(500f, -530f), new Vector2(90f, 30f));
        dialog.Window.Focusable(apply, 0, 5); dialog.Window.Focusable(cancel, 1, 5);
        dialog.Closed += () => { if (!picker.cancelled) picker.commit(picker.value); };
        // First pass derives HSV from the initial color and fills every control.
        picker.Follow(true);
    }

    /// <summary>
    /// Uses the invariant culture, so "0.5" parses and "0,5" does not; NaN and infinities are
    /// rejected.
    /// </summary>
    private static bool Valid(string value)
    {
        float parsed;
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
            && !float.IsNaN(parsed) && !float.IsInfinity(parsed);
    }

    /// <summary>
    /// Returns without a strip if the hue field has no slider. Otherwise fills a 256-by-1 texture
    /// with hues 0 to 1 at full saturation and value and stretches it over the slider.
    /// </summary>
    private void MakeHueStrip()
    {
        Slider slider = hueField.Slider;
        if (slider == null) return;
        slider.direction = Slider.Direction.LeftToRight;
        hueTexture = new Texture2D(256, 1, TextureFormat.RGBA32, false);
        hueTexture.wrapMode = TextureWrapMode.Clamp;
        hueTexture.filterMode = FilterMode.Bilinear;
        for (int i = 0; i < 256; i++) hueTexture.SetPixel(i, 0, Color.HSVToRGB(i / 255f, 1f, 1f));
        hueTexture.Apply();
        GameObject gradient = new GameObject("HueGradient", typeof(RectTransform), typeof(RawImage))
        {
            layer = slider.gameObject.layer
        };
        gradient.transform.SetParent(slider.transform, false);
        RectTransform rect = (RectTransform)gradient.transform; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        RawImage raw = gradient.GetComponent<RawImage>(); raw.texture = hueTexture; raw.raycastTarget = false;
        if (slider.handleRect != null)
        {
            Transform handleRoot = slider.handleRect;
            while (handleRoot.parent != null && handleRoot.parent != slider.transform) handleRoot = handleRoot.parent;
            handleRoot.SetAsLastSibling();
        }
    }

    /// <summary>
    /// convert true re-derives HSV from the RGB value. HSV-driven edits pass false, because
    /// converting a gray or black back to HSV would reset hue and saturation to zero.
    /// </summary>
    private void Follow(bool convert)
    {
        if (changing) return;
        changing = true;
        if (convert) Color.RGBToHSV(value, out hue, out saturation, out brightness);
        // Created once and redrawn in place; x maps to saturation and y to brightness, each as
        // index/63, at the current hue.
        if (texture == null) texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++) texture.SetPixel(x, y, Color.HSVToRGB(hue, x / 63f, y / 63f));
        texture.Apply();
        square.texture = texture;
        preview.color = value;
        // Anchors are fractions of the square, e.g. saturation 0.25 and brightness 1 put the
        // marker a quarter of the way along the top edge.
        marker.anchorMin = marker.anchorMax = new Vector2(saturation, brightness);
        marker.anchoredPosition = Vector2.zero;
        for (int i = 0; i < 4; i++) components[i].Set(value[i].ToString("R", CultureInfo.InvariantCulture), null);
        hueField.Set((hue * 360f).ToString("R", CultureInfo.InvariantCulture), null);
        // Skipped while the hex field has focus, so the user's typing is not overwritten.
        if (!hex.Focused) hex.Text = ColorUtility.ToHtmlStringRGBA(value);
        changing = false;
    }

    /// <summary>
    /// Keeps alpha, because HSVToRGB returns a fully opaque color.
    /// </summary>
    private void FromHsv()
    {
        float alpha = value.a;
        value = Color.HSVToRGB(hue, saturation, brightness);
        value.a = alpha;
        Follow(false);
    }

    /// <summary>
    /// Maps the pointer into the square's rect, e.g. with width 235 a point 58.75 from the left
    /// edge gives saturation 0.25; clamping pins drags outside the square to its edges.
    /// </summary>
    private void Point(PointerEventData data)
    {
        Vector2 local;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(square.rectTransform, data.position, data.pressEventCamera, out local))
        {
            Rect rect = square.rectTransform.rect;
            saturation = Mathf.Clamp01((local.x - rect.xMin) / rect.width);
            brightness = Mathf.Clamp01((local.y - rect.yMin) / rect.height);
            FromHsv();
        }
    }

    public void OnPointerDown(PointerEventData data) { Point(data); }
    public void OnDrag(PointerEventData data) { Point(data); }
    /// <summary>
    /// Reapplies the marker sprite when the kit appearance changes; subscribed in Open.
    /// </summary>
    private void Restyle() { if (marker != null) marker.GetComponent<Image>().sprite = KitArt.Button; }
    /// <summary>
    /// Unsubscribes the appearance handler and destroys both textures, since Unity does not release
    /// textures created with new through garbage collection.
    /// </summary>
    private void OnDestroy()
    {
        KitAppearance.Changed -= Restyle;
        if (texture != null) Destroy(texture);
        if (hueTexture != null) Destroy(hueTexture);
    }
}
