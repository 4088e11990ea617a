/*
 * Builds rounded single-line text fields on a Unity canvas, routes their TextMeshPro events
 * through exception guards, and tells the game's input when the player is typing. Create assembles
 * an inactive object with a fill, a masked text area, text and placeholder, configures the input,
 * then activates it and adds it to a shared static list. Tick walks that list, dropping fields
 * whose input is gone and letting each one raise debounced changes and restyle. LateTick snapshots
 * focus, so Typing stays true for one frame after focus leaves. Harmony patches read the same list
 * to gate the inventory update and the chat focus check, and password fields are tracked weakly so
 * late virtual keyboard text can be refused.
 */
using System;
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>The rounded editable text field.</summary>
public sealed class KitTextField
{
    /// <summary>
    /// Every field made by Create, shared by the static queries; Destroy removes its own entry and
    /// Tick drops entries whose Input has become null.
    /// </summary>
    static readonly List<KitTextField> fields = new List<KitTextField>();
    /// <summary>
    /// Set by the first Register call so the typing window is added only once, however many fields
    /// are created.
    /// </summary>
    static bool registered;
    /// <summary>
    /// Copy of AnyFocused taken in LateTick; it keeps Typing true during the frame after the last
    /// focused field lets go.
    /// </summary>
    static bool wasTyping;
    /// <summary>
    /// Holds back Changed: each edit touches it, and Update raises Changed once Due reports that
    /// the debounce period has passed.
    /// </summary>
    readonly KitDebounce debounce = new KitDebounce(KitInputLayout.Debounce);
    /// <summary>
    /// Kept as one delegate instance so Update can compare it by reference and put it back if
    /// onValidateInput was replaced.
    /// </summary>
    readonly TMP_InputField.OnValidateInput validate;
    readonly Image fill;
    readonly TMP_Text text;
    /// <summary>
    /// Text at selection or at the last end of edit, handed to KitFieldRules.End so a cancel can
    /// restore it; always empty for passwords.
    /// </summary>
    string before = "";
    /// <summary>
    /// Starts true to match the default colours, because Validate recolours only when the result
    /// flips.
    /// </summary>
    bool valid = true;
    /// <summary>
    /// Null until the first FitIdle call, so that call always applies the styling; afterwards
    /// styling is redone only when focus changes.
    /// </summary>
    bool? idleFit;

    /// <summary>
    /// The validate lambda reads Mode at call time and ignores the current text and index, so
    /// acceptance depends only on the added character.
    /// </summary>
    KitTextField(KitFieldMode mode, RectTransform rect, GuiInputField input, Image fill, TMP_Text text) =>
        (Mode, Rect, Input, this.fill, this.text, validate) = (mode, rect, input, fill, text,
            (current, index, added) => KitFieldRules.Accept(Mode, added));

    public KitFieldMode Mode { get; }
    public GuiInputField Input { get; }
    public RectTransform Rect { get; }
    public bool Focused => Input != null && Input.isFocused;
    public bool Valid => valid;
    public string Text
    {
        get => Input != null ? Input.text : "";
        set
        {
            if (Input == null) return;
            // Clips to the mode's rules and writes without firing onValueChanged; cancelling the
            // debounce afterwards means a programmatic set never raises Changed later.
            Input.SetTextWithoutNotify(KitFieldRules.Clip(Mode, value));
            debounce.Cancel();
            Validate();
        }
    }

    public event Action<string> Changed;
    public event Action<KitFieldEdit> Ended;
    public bool ReportChat { get; set; }
    public Func<string, bool> Validator { get; set; }

    /// <summary>True while a field is focused or was focused on the last frame.</summary>
    public static bool Typing => wasTyping || AnyFocused;
    /// <summary>
    /// Linear scan of the shared list, run on every read.
    /// </summary>
    public static bool AnyFocused
    {
        get { foreach (KitTextField f in fields) if (f.Focused) return true; return false; }
    }

    public static KitTextField Create(
        RectTransform parent, string name, KitFieldMode mode, Vector2 at, Vector2 size,
        string placeholder = null, string keyboardTitle = null)
    {
        // Returns null when the plugin is inactive or there is no parent, so every caller must
        // handle a null field.
        if (!CrucibleUiPlugin.Active || parent == null) return null;
        Register();
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        // An inactive shell keeps its Inspector defaults until every component is configured.
        go.SetActive(false);
        go.layer = parent.gameObject.layer;
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        Place(rect, at, size);
        Image fill = go.GetComponent<Image>();
        fill.sprite = RoundedFill.Sprite;
        fill.type = Image.Type.Sliced;
        fill.color = KitUnity.Colour(KitInputLayout.Fill);
        RectTransform view = TextArea(rect);
        TextAlignmentOptions align = mode == KitFieldMode.Numeric
            ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft;
        TMP_Text text = KitCanvas.Text(view, "Text", "", KitInputLayout.TextSize, KitUnity.Colour(KitInputLayout.Text),
            align, false);
        Stretch(text.rectTransform);
        text.richText = false;
        text.raycastTarget = false;
        // With no placeholder, Search fields get the localized search word and other modes an
        // empty prompt; the result also serves as the default keyboard title.
        string prompt = placeholder ?? (mode == KitFieldMode.Search ? KitText.Text("search", CrucibleUiPlugin.Language) : "");
        TMP_Text hint = KitCanvas.Text(view, "Placeholder", KitLocalize.Text(prompt), KitInputLayout.TextSize,
            KitUnity.Colour(KitInputLayout.Placeholder), align, false);
        Stretch(hint.rectTransform);
        hint.fontStyle = FontStyles.Italic;
        GuiInputField input = go.AddComponent<GuiInputField>();
        input.textViewport = view;
        input.textComponent = text;
        input.placeholder = hint;
        input.targetGraphic = fill;
        KitTextField field = new KitTextField(mode, rect, input, fill, text);
        field.Configure(keyboardTitle ?? prompt);
        // Password fields go into the weak table, and a lifetime component closes them when the
        // object is disabled or destroyed.
        if (mode == KitFieldMode.Password)
        {
            TrackPassword(field);
            go.AddComponent<KitPasswordLifetime>().Field = field;
        }
        // Activation comes only after Configure, so the input wakes with its final settings.
        go.SetActive(true);
        fields.Add(field);
        return field;
    }

    /// <summary>Focus, and if the platform shows no keyboard, say so.</summary>
    public KitKeyboardOutcome Focus()
    {
        // Unavailable is returned without touching the keyboard when the input is missing, not
        // interactable, or inactive in the hierarchy.
        if (Input == null || !Input.interactable || !Input.gameObject.activeInHierarchy)
            return KitKeyboardOutcome.Unavailable;
        bool opened = false;
        // If OpenKeyboard throws, the field is activated directly and opened stays false;
        // KitKeyboard.Decide then weighs that against gamepad use to pick the outcome.
        try { opened = Input.OpenKeyboard(); }
        catch (Exception error)
        {
            CrucibleUiPlugin.Log?.Warning("Crucible.UI: text field keyboard failed: " + error.GetType().Name);
            Input.ActivateInputField();
        }
        KitKeyboardOutcome outcome = KitKeyboard.Decide(CyribexInput.GamepadActive, opened);
        if (outcome == KitKeyboardOutcome.Focused) Input.ActivateInputField();
        if (outcome == KitKeyboardOutcome.Unavailable && CyribexHeadless.Channel == NoticeChannel.Hud)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                KitText.Text("keyboard_unavailable", CrucibleUiPlugin.Language));
        return outcome;
    }
    /// <summary>Leave a focused field.</summary>
    public void Release()
    {
        EventSystem system = EventSystem.current;
        // Deselects only when this field holds the selection and the event system is not
        // mid-selection, so another control's selection is left alone.
        if (Input != null && system != null && !system.alreadySelecting &&
            system.currentSelectedGameObject == Input.gameObject)
            system.SetSelectedGameObject(null);
    }
    public void Clear()
    {
        // An empty field does nothing and raises no event; otherwise the Text setter clears and
        // cancels the debounce, and Raise reports the empty value at once.
        if (Input == null || Input.text.Length == 0) return;
        Text = "";
        Raise("");
    }
    public void SetUsable(bool usable)
    {
        if (Input != null) Input.interactable = usable;
    }
    public KitControlDecision Block(BlockedOption option, bool usable = true)
    {
        KitControlDecision decision = KitControls.Decide(usable, option, CrucibleUiPlugin.Language);
        SetUsable(decision.Interactable);
        // A dimmed decision fades the typed text to 55% alpha, while the fill keeps its colour.
        if (text != null) text.alpha = decision.Dimmed ? 0.55f : 1f;
        if (Input != null) KitTooltip.Set(Input.gameObject, decision.TooltipTopic, decision.Tooltip);
        return decision;
    }

    public void Destroy()
    {
        // A password is closed as destroyed before removal, clearing its text and marking any open
        // keyboard for rejection.
        if (Mode == KitFieldMode.Password) ClosePassword(true);
        fields.Remove(this);
        if (Rect != null) KitUnity.Retire(Rect.gameObject);
    }

    static void Place(RectTransform rect, Vector2 at, Vector2 size)
    {
        // Anchors and pivot sit at the parent's top-left, so at offsets from that corner; at (10,
        // -20) puts the field 10 units right and 20 units down.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = at;
        rect.sizeDelta = size;
        rect.localScale = Vector3.one;
    }
    static RectTransform TextArea(RectTransform parent)
    {
        // RectMask2D clips text and placeholder to this area, which is inset by InsetX and InsetY
        // on each side.
        GameObject go = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
        go.layer = parent.gameObject.layer;
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(KitInputLayout.InsetX, KitInputLayout.InsetY); rect.offsetMax = new Vector2(-KitInputLayout.InsetX, -KitInputLayout.InsetY);
        return rect;
    }
    static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
    void Configure(string keyboardTitle)
    {
        if (Mode == KitFieldMode.Password)
        {
            Input.contentType = TMP_InputField.ContentType.Password;
            Input.asteriskChar = '*';
            Input.VirtualKeyboardStateChange += PasswordKeyboardState;
        }
        Input.lineType = TMP_InputField.LineType.SingleLine;
        Input.characterLimit = KitFieldRules.Limit(Mode);
        Input.onValidateInput = validate;
        Input.onFocusSelectAll = KitFieldRules.SelectAllOnFocus(Mode);
        Input.richText = false;
        Input.customCaretColor = true;
        Input.caretColor = KitUnity.Colour(KitInputLayout.Caret);
        Input.caretWidth = KitInputLayout.CaretWidth;
        Input.selectionColor = KitUnity.Colour(KitInputLayout.Selection);
        Input.transition = Selectable.Transition.None;
        Input.navigation = new Navigation { mode = Navigation.Mode.None };
        Input.VirtualKeyboardTitle = keyboardTitle ?? "";
        // Fresh event objects drop any listeners the component already had, so only the guarded
        // listeners below run.
        Input.onValueChanged = new TMP_InputField.OnChangeEvent();
        Input.onEndEdit = new TMP_InputField.SubmitEvent();
        Input.onSelect = new TMP_InputField.SelectionEvent();
        Input.OnInputSubmit = new OnInputSubmitEvent();
        Input.onSelect.AddListener(current => Guard("select", () =>
            before = Mode == KitFieldMode.Password ? "" : current ?? ""));
        // A closed password field wipes incoming text instead of validating it; otherwise each
        // change restarts the debounce and revalidates.
        Input.onValueChanged.AddListener(current => Guard("change", () =>
        {
            if (PasswordClosed) { ClearPassword(); return; }
            debounce.Touch(Time.unscaledTime);
            Validate();
        }));
        Input.onEndEdit.AddListener(current => Guard("end", () =>
        {
            End(current, Input.wasCanceled);
        }));
        Input.OnInputSubmit.AddListener(current => Guard("submit", () =>
        {
            // Submit ends the edit only when the input is no longer focused; while it is still
            // focused this listener does nothing.
            if (!Input.isFocused) End(Input.text, cancelled: false);
        }));
        Input.SetTextWithoutNotify("");
    }
    void End(string current, bool cancelled)
    {
        if (PasswordClosed) { ClearPassword(); return; }
        // KitFieldRules.End settles the final text from the mode, current text, remembered text
        // and cancel flag, and reports whether it was cleared, restored or should release focus.
        KitFieldEdit edit = KitFieldRules.End(Mode, current, before, cancelled);
        // Written without notify so the onValueChanged listener does not touch the debounce again.
        if (Input.text != edit.Text) Input.SetTextWithoutNotify(edit.Text);
        Validate();
        // A clear or restore drops any pending debounced change; only a clear is reported,
        // immediately, with the new text.
        if (edit.Cleared || edit.Restored) debounce.Cancel();
        if (edit.Cleared) Raise(edit.Text);
        before = Mode == KitFieldMode.Password ? "" : edit.Text;
        Ended?.Invoke(edit);
        if (edit.Release) Release();
    }
    void Validate()
    {
        // With no Validator the field is always valid; a validator that throws counts as invalid
        // through SafeValid.
        bool result = Validator == null || SafeValid(Input.text);
        if (result == valid) return;
        valid = result;
        if (fill != null) fill.color = KitUnity.Colour(KitInputLayout.FillColour(valid));
        if (text != null) text.color = KitUnity.Colour(KitInputLayout.TextColour(valid));
    }
    bool SafeValid(string value)
    {
        try { return Validator(value ?? ""); }
        catch (Exception error)
        {
            CrucibleUiPlugin.Log?.Warning("Crucible.UI: text field validator failed: " + error.GetType().Name);
            return false;
        }
    }
    void Raise(string value)
    {
        try { Changed?.Invoke(value); }
        catch (Exception error)
        {
            // Password failures log only the exception type name, while other fields log the field
            // name and the whole exception.
            CrucibleUiPlugin.Log?.Error(Mode == KitFieldMode.Password
                ? "Crucible.UI: password field change failed: " + error.GetType().Name
                : "Crucible.UI: text field " + Rect?.name + " change failed: " + error);
        }
    }
    void Update(float now)
    {
        // Keep validation after a host subscriber that runs after this field.
        if (Input.onValidateInput != validate) Input.onValidateInput = validate;
        // Raises the current text once the quiet period after the last edit is over.
        if (debounce.Due(now)) Raise(Input.text);
        FitIdle();
    }
    void FitIdle()
    {
        // Only Name fields change here: unfocused text auto-sizes between 9 and TextSize with
        // wrapping, focused text stays at full size on one line.
        if (Mode != KitFieldMode.Name || text == null) return;
        bool fit = !Focused;
        if (idleFit == fit) return;
        idleFit = fit;
        KitCanvas.HangulWordBreaks();
        text.enableAutoSizing = fit;
        text.fontSizeMin = 9; text.fontSizeMax = KitInputLayout.TextSize; text.fontSize = KitInputLayout.TextSize;
        text.textWrappingMode = fit ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
    }

    void Guard(string what, Action action)
    {
        // Exceptions from listener bodies are logged here and never reach TextMeshPro's event
        // dispatch.
        try { action(); }
        catch (Exception error)
        {
            CrucibleUiPlugin.Log?.Error(Mode == KitFieldMode.Password
                ? "Crucible.UI: password field " + what + " failed: " + error.GetType().Name
                : "Crucible.UI: text field " + what + " failed: " + error);
        }
    }

    internal static void Tick()
    {
        float now = Time.unscaledTime;
        // Walks backwards so RemoveAt does not shift an unvisited entry into the slot just
        // checked.
        for (int index = fields.Count - 1; index >= 0; index--)
        {
            KitTextField field = fields[index];
            if (field.Input == null) { fields.RemoveAt(index); continue; }
            field.Update(now);
        }
    }

    internal static void LateTick()
    {
        wasTyping = AnyFocused;
    }

    internal static bool BeforeInventoryUpdate()
    {
        // Reads pad B and Y and Escape for this frame; KitTypingRules.Decide turns them and the
        // focus state into a verdict.
        bool close = ZInput.GetButtonDown(GamepadMap.ZInputName(PadButton.B));
        bool apply = ZInput.GetButtonDown(GamepadMap.ZInputName(PadButton.Y));
        KitTypingVerdict verdict = KitTypingRules.Decide(
            AnyFocused, wasTyping, ZInput.GetKeyDown(KeyCode.Escape, true), close, apply);
        // When not typing the game's inventory update runs untouched; otherwise the verdict may
        // reset game keys, consume pad buttons and release focused fields.
        if (!verdict.Typing) return true;
        if (verdict.DropGameKeys)
            foreach (string name in KitTypingRules.GameKeys) ZInput.ResetButtonStatus(name);
        if (verdict.ConsumePad)
            foreach (PadButton button in KitTypingRules.LeavePad) CyribexInput.PadConsume(button);
        if (verdict.LeaveField)
            foreach (KitTextField field in fields)
                if (field.Focused) field.Release();
        return !verdict.SkipInventoryUpdate;
    }

    internal static bool ReportsChat
    {
        get
        {
            foreach (KitTextField @field in fields)
                if (KitTypingRules.ReportsChat(@field.Focused, @field.ReportChat)) return true;
            return false;
        }
    }

    static void Register()
    {
        if (registered) return;
        registered = true;
        CyribexInput.AddTypingWindow(() => Typing);
    }

    /// <summary>
    /// Keyed by the input component, so an entry goes when that component is collected and the
    /// table never keeps it alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GuiInputField, KitTextField> passwords =
        new System.Runtime.CompilerServices.ConditionalWeakTable<GuiInputField, KitTextField>();

    static void TrackPassword(KitTextField field) => passwords.Add(field.Input, field);
    /// <summary>
    /// A password counts as closed once destroyed, or while its input is missing or inactive in the
    /// hierarchy, so a disabled field reopens when reactivated.
    /// </summary>
    bool PasswordClosed => Mode == KitFieldMode.Password && (passwordDestroyed || Input == null || !Input.gameObject.activeInHierarchy);
    bool passwordDestroyed, passwordKeyboardOpen, rejectPasswordKeyboard;

    public void ClearPassword()
    {
        if (Mode != KitFieldMode.Password) return;
        before = "";
        debounce.Cancel();
        if (Input != null) Input.SetTextWithoutNotify("");
    }
    internal void ClosePassword(bool destroyed = true)
    {
        // A true argument marks the field destroyed for good; OnDisable passes false, leaving
        // closure to the hierarchy check. An open keyboard is flagged for rejection either way.
        passwordDestroyed |= destroyed;
        if (passwordKeyboardOpen) rejectPasswordKeyboard = true;
        ClearPassword();
    }
    void PasswordKeyboardState(VirtualKeyboardState state)
    {
        // Opening clears any rejection and Failed clears both flags, but Closed keeps a rejection
        // until the next Opening.
        if (state == VirtualKeyboardState.Opening) { passwordKeyboardOpen = true; rejectPasswordKeyboard = false; }
        else if (state == VirtualKeyboardState.Failed) { passwordKeyboardOpen = false; rejectPasswordKeyboard = false; }
        else if (state == VirtualKeyboardState.Closed) passwordKeyboardOpen = false;
    }
    /// <summary>
    /// Inputs not in the table are always accepted; a password input is accepted only while open
    /// and not flagged for rejection.
    /// </summary>
    internal static bool AcceptPasswordKeyboard(GuiInputField input) =>
        !passwords.TryGetValue(input, out KitTextField field) ||
        (!field.PasswordClosed && !field.rejectPasswordKeyboard);
}

/// <summary>Harmony guards for a focused chat field and the game's inventory pass.</summary>
[HarmonyLib.HarmonyPatch]
internal static class KitTextFieldPatches
{
    /// <summary>
    /// Returning false skips InventoryGui.Update; if the guard throws, true is returned so the
    /// game's update still runs.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Update")]
    static bool InventoryUpdate()
    {
        try { return KitTextField.BeforeInventoryUpdate(); }
        catch (Exception error) { CrucibleUiPlugin.Log?.Error("Crucible.UI: typing guard failed: " + error); return true; }
    }
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(Chat), "HasFocus")]
    static void ChatFocus(ref bool __result)
    {
        // Only ever turns a false result into true, when some focused field reports chat; it never
        // clears a true result.
        try { if (!__result && KitTextField.ReportsChat) __result = true; }
        catch (Exception error) { CrucibleUiPlugin.Log?.Error("Crucible.UI: chat focus report failed: " + error); }
    }
}

sealed class KitPasswordLifetime : MonoBehaviour
{
    internal KitTextField Field;
    void OnDisable() => Field?.ClosePassword(false);
    void OnDestroy() => Field?.ClosePassword();
}

[HarmonyLib.HarmonyPatch(typeof(GuiInputField), "ValidateVirtualKeyboardText")]
internal static class KitPasswordKeyboardPatch
{
    /// <summary>
    /// A false return skips ValidateVirtualKeyboardText for this input, which drops keyboard text
    /// aimed at a closed password field.
    /// </summary>
    static bool Prefix(GuiInputField __instance) => KitTextField.AcceptPasswordKeyboard(__instance);
}

/// <summary>The names of the fixed parts of an inventory tile.</summary>
public sealed class KitTileParts
{
    public string Icon = "icon";
    public string Name = "name";
    public string Level = "QualityLevel";
    public string Durability = "Durability";

    /// <summary>
    /// Shared instance holding the default part names above.
    /// </summary>
    public static KitTileParts Game { get; } = new KitTileParts();
}
