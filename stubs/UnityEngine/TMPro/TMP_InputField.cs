// Stand-in for TMPro.TMP_InputField and TMP_Dropdown (TextMesh Pro): a field keeps its text, focus and limits and fires its events; a dropdown expands into a list cloned from its template.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A text field. Focus comes from selection, a click or ActivateInputField and ends with DeactivateInputField
    /// (onEndEdit). While focused it reads the keyboard each frame: typed characters (Input.inputString) go through
    /// onValidateInput and the character limit and replace text selected on focus; Esc cancels (the text before
    /// focus comes back and wasCanceled is set); Enter submits (onSubmit). The text component shows the text (asterisks for a
    /// password); the placeholder shows while the text is empty.
    /// </summary>
    public partial class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }

        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public partial class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public partial class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public partial class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] char m_AsteriskChar = '*';
        [SerializeField] bool m_ReadOnly;
        [SerializeField] bool m_RichText = true;
        [SerializeField] bool m_OnFocusSelectAll = true;
        [SerializeField] bool m_CustomCaretColor;
        [SerializeField] Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] int m_CaretWidth = 1;
        [SerializeField] Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        [SerializeField] protected string m_Text = "";
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();
        [NonSerialized] OnValidateInput m_OnValidateInput;
        [NonSerialized] bool m_Focused;
        [NonSerialized] bool m_WasCanceled;
        [NonSerialized] string m_OriginalText = "";
        [NonSerialized] bool m_AllSelected;

        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }

        public TMP_Text textComponent
        {
            get => m_TextComponent;
            set
            {
                m_TextComponent = value;
                ShowText();
            }
        }

        public Graphic placeholder
        {
            get => m_Placeholder;
            set
            {
                m_Placeholder = value;
                ShowText();
            }
        }

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                ShowText();
            }
        }

        public LineType lineType { get => m_LineType; set => m_LineType = value; }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
                    text = m_Text.Substring(0, m_CharacterLimit);
            }
        }

        public char asteriskChar
        {
            get => m_AsteriskChar;
            set
            {
                m_AsteriskChar = value;
                ShowText();
            }
        }

        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }

        public bool richText { get => m_RichText; set => m_RichText = value; }

        public bool onFocusSelectAll { get => m_OnFocusSelectAll; set => m_OnFocusSelectAll = value; }

        /// <summary>
        /// Caret and selection settings are only stored here, because this stub draws no caret and
        /// no selection highlight.
        /// </summary>
        public bool customCaretColor { get => m_CustomCaretColor; set => m_CustomCaretColor = value; }

        public Color caretColor { get => m_CaretColor; set => m_CaretColor = value; }

        public int caretWidth { get => m_CaretWidth; set => m_CaretWidth = value; }

        public Color selectionColor { get => m_SelectionColor; set => m_SelectionColor = value; }

        public OnValidateInput onValidateInput { get => m_OnValidateInput; set => m_OnValidateInput = value; }

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }

        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }

        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }

        public bool isFocused => m_Focused;

        public bool wasCanceled => m_WasCanceled;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected virtual void SetText(string value, bool sendCallback)
        {
            string v = value ?? "";
            if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit)
                v = v.Substring(0, m_CharacterLimit);
            if (v == m_Text)
                return;
            m_Text = v;
            ShowText();
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Text);
        }

        /// <summary>Writes what the field shows into its text component and placeholder.</summary>
        void ShowText()
        {
            if (m_TextComponent != null && Object.IsAlive(m_TextComponent))
                m_TextComponent.text = m_ContentType == ContentType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null && Object.IsAlive(m_Placeholder))
                m_Placeholder.enabled = m_Text.Length == 0;
        }

        protected override void Awake()
        {
            base.Awake();
            ShowText();
        }

        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable())
                return;
            if (!m_Focused)
            {
                m_Focused = true;
                m_WasCanceled = false;
                m_OriginalText = m_Text;
                m_AllSelected = m_OnFocusSelectAll;
            }
            EventSystem system = EventSystem.current;
            if (system != null && system.currentSelectedGameObject != gameObject && !system.alreadySelecting)
                system.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField() => DeactivateInputField(false);

        public void DeactivateInputField(bool clearSelection)
        {
            if (!m_Focused)
                return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
            EventSystem system = EventSystem.current;
            if (clearSelection && system != null && system.currentSelectedGameObject == gameObject && !system.alreadySelecting)
                system.SetSelectedGameObject(null);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            m_OnDeselect.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            ActivateInputField();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>Each frame a focused field takes what was typed (Input.inputString, '\r' read as '\n'), then Esc or Enter.</summary>
        protected virtual void LateUpdate()
        {
            if (!m_Focused)
                return;
            string keys = Input.inputString.Replace('\r', '\n');
            if (Input.GetKeyDown(KeyCode.Escape))
                keys += '\u001b';
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                keys += '\n';
            ProcessTyping(keys);
        }

        /// <summary>
        /// Types into the focused field. '\b' deletes the last character (or the text selected on focus), '\u001b' (Esc)
        /// cancels, '\n' submits a single-line field (or a multi-line submit field) and is a new line otherwise.
        /// Other characters pass onValidateInput ('\0' drops one) and the character limit.
        /// </summary>
        void ProcessTyping(string keys)
        {
            if (!m_Focused || keys == null)
                return;
            foreach (char key in keys)
            {
                if (!m_Focused)
                    return;
                if (key == '\u001b')
                {
                    m_WasCanceled = true;
                    SetText(m_OriginalText, true);
                    DeactivateInputField(true);
                    return;
                }
                if (key == '\n' && m_LineType != LineType.MultiLineNewline)
                {
                    Submitted();
                    return;
                }
                if (m_ReadOnly)
                    continue;
                // Text selected on focus goes with the first key that edits it.
                string kept = m_AllSelected ? "" : m_Text;
                // This stub has no caret position, so backspace always removes the last character,
                // while TextMesh Pro removes the character before the caret.
                if (key == '\b')
                {
                    m_AllSelected = false;
                    if (m_Text.Length > 0)
                        SetText(kept.Length > 0 ? kept.Substring(0, kept.Length - 1) : "", true);
                    continue;
                }
                // Only onValidateInput filters the key here. TextMesh Pro also checks the key
                // against the content type (digits only for IntegerNumber, for example), which
                // this stub does not do.
                char added = m_OnValidateInput != null ? m_OnValidateInput(kept, kept.Length, key) : key;
                if (added == '\0')
                    continue;
                if (m_CharacterLimit > 0 && kept.Length >= m_CharacterLimit)
                    continue;
                m_AllSelected = false;
                SetText(kept + added, true);
            }
        }

        /// <summary>Enter on a field that submits: onSubmit, then the field is left.</summary>
        protected virtual void Submitted()
        {
            m_OnSubmit.Invoke(m_Text);
            DeactivateInputField(true);
        }
    }

    /// <summary>
    /// A dropdown. Show clones the template next to it as "Dropdown List" with one item (a clone of the template's
    /// toggle) per option, the chosen one on; choosing an item sets the value and closes the list.
    /// </summary>
    public partial class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class OptionData
        {
            public OptionData() { }

            public string text { get; set; }
        }

        [Serializable]
        public partial class DropdownEvent : UnityEvent<int> { }

        [SerializeField] RectTransform m_Template;
        [SerializeField] TMP_Text m_CaptionText;
        [SerializeField] TMP_Text m_ItemText;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();
        [NonSerialized] GameObject m_Dropdown;

        public RectTransform template { get => m_Template; set => m_Template = value; }

        public bool IsExpanded => m_Dropdown != null;

        public int value
        {
            get => m_Value;
            set => SetValue(value, true);
        }

        void SetValue(int input, bool sendCallback)
        {
            int v = m_Options.Count == 0 ? 0 : Mathf.Clamp(input, 0, m_Options.Count - 1);
            if (v == m_Value)
                return;
            m_Value = v;
            RefreshShownValue();
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            if (m_CaptionText != null)
                m_CaptionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                Show();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null || m_Template == null)
                return;
            // Unlike TextMesh Pro, this stub puts no blocker behind the list, so a click outside
            // the list doesn't close it. The list closes only when an item is chosen or Hide is
            // called.
            GameObject list = Object.Instantiate(m_Template.gameObject, m_Template.parent, false);
            list.name = "Dropdown List";
            list.SetActive(true);
            Toggle itemTemplate = list.GetComponentInChildren<Toggle>(true);
            if (itemTemplate != null)
            {
                Transform items = itemTemplate.transform.parent;
                for (int i = 0; i < m_Options.Count; i++)
                {
                    int index = i;
                    GameObject item = Object.Instantiate(itemTemplate.gameObject, items, false);
                    item.name = "Item " + i + ": " + (m_Options[i].text ?? "");
                    item.SetActive(true);
                    var toggle = item.GetComponent<Toggle>();
                    toggle.SetIsOnWithoutNotify(i == m_Value);
                    TMP_Text label = m_ItemText != null ? FindLabel(item.transform, m_ItemText.name) : item.GetComponentInChildren<TMP_Text>(true);
                    if (label != null)
                        label.text = m_Options[i].text ?? "";
                    toggle.onValueChanged.AddListener(on =>
                    {
                        if (on)
                        {
                            value = index;
                            Hide();
                        }
                    });
                }
                itemTemplate.gameObject.SetActive(false);
            }
            m_Dropdown = list;
        }

        static TMP_Text FindLabel(Transform root, string name)
        {
            foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true))
                if (t.name == name)
                    return t;
            return null;
        }

        public void Hide()
        {
            if (m_Dropdown == null)
                return;
            // The list is destroyed at once here, while TextMesh Pro fades it out and destroys it
            // after a short delay.
            Object.Destroy(m_Dropdown);
            m_Dropdown = null;
        }
    }
}
