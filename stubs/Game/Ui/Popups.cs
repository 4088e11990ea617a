// Stand-in for the game's popups (UnifiedPopup with YesNoPopup, WarningPopup and TextEntryPopup) and the text prompt parts Crucible UI uses (TextInput's panel, field and receiver; TextReceiver): a stack of popups shown one at a time, buttons running the callbacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>What a popup shows: a header, a text and its buttons.</summary>
public abstract partial class PopupBase
{
    public string headerText;
    public string bodyText;
    public bool localizeText;
}

/// <summary>A question with Yes and No.</summary>
public partial class YesNoPopup : PopupBase
{
    public readonly Action yesCallback;
    public readonly Action noCallback;
    public readonly bool pauseGame;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText = true, bool pauseGame = false)
    {
        headerText = header;
        bodyText = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
        this.localizeText = localizeText;
        this.pauseGame = pauseGame;
    }
}

/// <summary>A message with OK.</summary>
public partial class WarningPopup : PopupBase
{
    public readonly Action okCallback;

    public WarningPopup(string header, string text, Action okCallback, bool localizeText = true)
    {
        headerText = header;
        bodyText = text;
        this.okCallback = okCallback;
        this.localizeText = localizeText;
    }
}

/// <summary>A text prompt: Cancel, and Confirm while the entry is valid.</summary>
public partial class TextEntryPopup : PopupBase
{
    public readonly string placeholderText;
    public readonly Action cancelCallback;
    public readonly Func<string, bool> validateCallback;
    public readonly Action<string> confirmCallback;

    public TextEntryPopup(string header, string text, string placeholder, Action cancelCallback, Func<string, bool> validateCallback,
        Action<string> confirmCallback, bool localizeText = true)
    {
        headerText = header;
        bodyText = text;
        placeholderText = placeholder;
        this.cancelCallback = cancelCallback;
        this.validateCallback = validateCallback;
        this.confirmCallback = confirmCallback;
        this.localizeText = localizeText;
    }
}

/// <summary>
/// The game's popup host: popups are stacked, the top one is shown; a button runs its callback and pops the popup,
/// and the one below (if any) is shown again.
/// </summary>
public partial class UnifiedPopup : MonoBehaviour
{
    static UnifiedPopup instance;

    [SerializeField] internal GameObject popupUIParent;
    [SerializeField] internal GameObject fullScreenBackgroundCover;
    [SerializeField] internal TMP_Text headerText;
    [SerializeField] internal TMP_Text bodyText;
    [SerializeField] internal Button buttonLeft;
    [SerializeField] internal Button buttonCenter;
    [SerializeField] internal Button buttonRight;
    [SerializeField] internal Button buttonConfirm;
    [SerializeField] internal GuiInputField textEntryField;
    readonly Stack<PopupBase> popupStack = new Stack<PopupBase>();

    void Awake()
    {
        instance = this;
        if (popupUIParent != null)
            popupUIParent.SetActive(false);
    }

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsAvailable() => instance != null;

    public static void Push(PopupBase popup)
    {
        if (instance == null || popup == null)
            return;
        instance.popupStack.Push(popup);
        instance.Show(popup);
    }

    public static void Pop()
    {
        if (instance == null || instance.popupStack.Count == 0)
            return;
        instance.popupStack.Pop();
        if (instance.popupStack.Count > 0)
            instance.Show(instance.popupStack.Peek());
        else
            instance.Hide();
    }

    void Hide()
    {
        if (popupUIParent != null)
            popupUIParent.SetActive(false);
        if (fullScreenBackgroundCover != null)
            fullScreenBackgroundCover.SetActive(false);
    }

    static void Wire(Button button, bool shown, string caption, Action onClick)
    {
        if (button == null)
            return;
        button.gameObject.SetActive(shown);
        button.onClick.RemoveAllListeners();
        if (!shown)
            return;
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null && caption != null)
            label.text = Localization.instance.Localize(caption);
        button.onClick.AddListener(() => onClick());
    }

    /// <summary>Shows a popup: texts, the buttons it has and, for a prompt, the entry field.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Show(PopupBase popup)
    {
        if (popupUIParent != null)
            popupUIParent.SetActive(true);
        if (fullScreenBackgroundCover != null)
            fullScreenBackgroundCover.SetActive(true);
        if (headerText != null)
            headerText.text = popup.localizeText ? Localization.instance.Localize(popup.headerText) : popup.headerText;
        if (bodyText != null)
            bodyText.text = popup.localizeText ? Localization.instance.Localize(popup.bodyText) : popup.bodyText;
        if (textEntryField != null)
            textEntryField.gameObject.SetActive(popup is TextEntryPopup);
        switch (popup)
        {
            case YesNoPopup question:
                Wire(buttonLeft, true, "$menu_yes", () => { Pop(); question.yesCallback?.Invoke(); });
                Wire(buttonRight, true, "$menu_no", () => { Pop(); question.noCallback?.Invoke(); });
                Wire(buttonCenter, false, null, null);
                Wire(buttonConfirm, false, null, null);
                break;
            case WarningPopup warning:
                Wire(buttonCenter, true, "$menu_ok", () => { Pop(); warning.okCallback?.Invoke(); });
                Wire(buttonLeft, false, null, null);
                Wire(buttonRight, false, null, null);
                Wire(buttonConfirm, false, null, null);
                break;
            case TextEntryPopup prompt:
                if (textEntryField != null)
                {
                    textEntryField.SetTextWithoutNotify("");
                    if (textEntryField.placeholder is TMP_Text placeholder)
                        placeholder.text = prompt.placeholderText ?? "";
                }
                Wire(buttonLeft, false, null, null);
                Wire(buttonCenter, false, null, null);
                Wire(buttonRight, true, "$menu_cancel", () => { Pop(); prompt.cancelCallback?.Invoke(); });
                Wire(buttonConfirm, true, "$menu_ok", () =>
                {
                    string entered = textEntryField != null ? textEntryField.text : "";
                    if (prompt.validateCallback != null && !prompt.validateCallback(entered))
                        return;
                    Pop();
                    prompt.confirmCallback?.Invoke(entered);
                });
                break;
        }
    }
}

/// <summary>Who asked the text prompt: it gives the starting text and takes the result.</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The text prompt: a topic, an input field and OK/Cancel; the answer goes to the receiver that asked.</summary>
public partial class TextInput : MonoBehaviour
{
    public GameObject m_panel;
    public GuiInputField m_inputField;
    TextReceiver m_queuedSign;

    /// <summary>Opens the prompt for a receiver: its text to start from, a topic and a length limit.</summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        RequestText(topic);
        if (m_panel != null)
            m_panel.SetActive(true);
        if (m_inputField != null)
        {
            m_inputField.characterLimit = charLimit;
            m_inputField.text = sign != null ? sign.GetText() ?? "" : "";
            m_inputField.ActivateInputField();
        }
    }

    void Close()
    {
        m_queuedSign = null;
        if (m_panel != null)
            m_panel.SetActive(false);
        Hide();
    }

    /// <summary>The field's text went in (OK or Enter): the receiver gets it and the prompt closes.</summary>
    public void OnInput()
    {
        string text = m_inputField != null ? m_inputField.text : "";
        TextReceiver receiver = m_queuedSign;
        Close();
        receiver?.SetText(text);
    }

    public void OnEnter() => OnInput();

    public void OnCancel() => Close();
}
