// Stand-in for the game's HUD parts Crucible UI reads (Hud's build texts, status list and achievement popups, HotkeyBar, the Minimap panels, MessageHud's texts, unlock messages (removed once their bar is done), biome messages and log, EnvMan's sun) and UITooltip (a tooltip box made from its prefab while the pointer is over the control).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>The HUD: the parts Crucible UI reads (the status effect list, the build menu's hovered-piece texts) and the achievement popups it shows.</summary>
public partial class Hud : MonoBehaviour
{
    public RectTransform m_statusEffectListRoot;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public Image m_buildIcon;
    public GameObject m_achievementPopupPrefab;
    Piece m_hoveredPiece;

    /// <summary>Shows the popup of an unlocked achievement on the HUD, made from the popup prefab with the achievement's name.</summary>
    public void ShowAchievementPopup(string name)
    {
        if (m_achievementPopupPrefab == null)
            return;
        GameObject popup = Instantiate(m_achievementPopupPrefab, m_rootObject.transform, false);
        popup.GetComponent<AchievementUnlockPopup>().m_title.text = Localization.instance.Localize(name);
        popup.SetActive(true);
    }

    /// <summary>Shows the name, description and icon of the piece under the pointer in the build menu.</summary>
    public void OnHoverPiece(Piece piece)
    {
        m_hoveredPiece = piece;
        if (m_buildSelection != null)
            m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        if (m_pieceDescription != null)
            m_pieceDescription.text = piece != null ? Localization.instance.Localize(piece.m_description) : "";
        if (m_buildIcon != null)
        {
            m_buildIcon.enabled = piece != null;
            m_buildIcon.sprite = piece != null ? piece.m_icon : null;
        }
    }
}

/// <summary>The hotbar of quick slots.</summary>
public partial class HotkeyBar : MonoBehaviour
{
}

/// <summary>The minimap and the large map: their roots, map images, biome names and the public-position toggle.</summary>
public partial class Minimap : MonoBehaviour
{
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public TMP_Text m_biomeNameSmall;
    public TMP_Text m_biomeNameLarge;
    public Toggle m_publicPosition;
}

/// <summary>The message HUD's parts Crucible UI reads: the top-left message text and icon, the unlock messages, the biome banner and the message log.</summary>
public partial class MessageHud : MonoBehaviour
{
    public TMP_Text m_messageText;
    public Image m_messageIcon;
    public GameObject m_unlockMsgPrefab;
    public int m_maxUnlockMsgSpace = 110;
    public GameObject m_biomeFoundPrefab;
    List<GameObject> m_unlockMessages = new List<GameObject>();
    GameObject m_biomeMsgInstance;
    readonly List<string> m_messageLog = new List<string>();

    void AddLog(string logText)
    {
        m_messageLog.Add(logText);
        while (m_messageLog.Count > 50)
            m_messageLog.RemoveAt(0);
    }

    /// <summary>Shows an unlock message (icon, topic, description) from the unlock prefab, under the ones already shown.</summary>
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        AddLog(topic + ": " + description);
        if (m_unlockMsgPrefab == null)
            return;
        GameObject message = Instantiate(m_unlockMsgPrefab, transform, false);
        message.SetActive(true);
        if (message.transform is RectTransform rt)
            rt.anchoredPosition = new Vector2(0f, -m_maxUnlockMsgSpace * m_unlockMessages.Count);
        Transform iconPart = message.transform.Find("UnlockMessage/icon_bkg/UnlockIcon");
        if (iconPart != null && iconPart.GetComponent<Image>() is Image image)
            image.sprite = icon;
        Transform title = message.transform.Find("UnlockMessage/UnlockTitle");
        if (title != null && title.GetComponent<TMP_Text>() is TMP_Text titleText)
            titleText.text = Localization.instance.Localize(topic);
        Transform body = message.transform.Find("UnlockMessage/UnlockDescription");
        if (body != null && body.GetComponent<TMP_Text>() is TMP_Text bodyText)
            bodyText.text = Localization.instance.Localize(description);
        m_unlockMessages.Add(message);
    }

    /// <summary>Removes the unlock messages whose bar has played out (its animator is in a state tagged "done").</summary>
    void UpdateUnlockMsg()
    {
        for (int i = m_unlockMessages.Count - 1; i >= 0; i--)
        {
            GameObject message = m_unlockMessages[i];
            Animator bar = message != null ? message.GetComponentInChildren<Animator>(true) : null;
            if (message != null && (bar == null || !bar.GetCurrentAnimatorStateInfo(0).IsTag("done")))
                continue;
            if (message != null)
                Destroy(message);
            m_unlockMessages.RemoveAt(i);
        }
    }

    /// <summary>Shows the banner for a biome entered for the first time (replacing one still shown).</summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        if (m_biomeMsgInstance != null)
            Destroy(m_biomeMsgInstance);
        m_biomeMsgInstance = null;
        if (m_biomeFoundPrefab == null)
            return;
        m_biomeMsgInstance = Instantiate(m_biomeFoundPrefab, transform, false);
        m_biomeMsgInstance.SetActive(true);
        TMP_Text title = m_biomeMsgInstance.GetComponentInChildren<TMP_Text>(true);
        if (title != null)
            title.text = Localization.instance.Localize(text);
    }
}

/// <summary>
/// A control's tooltip: while the pointer is over it (after Set gave it text), a box made from m_tooltipPrefab
/// shows the topic and text under the control's canvas. One tooltip shows at a time.
/// </summary>
public partial class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    static UITooltip m_current;
    static GameObject m_tooltip;

    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public string m_text = "";
    public string m_topic = "";

    public void Set(string topic, string text)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        if (m_current == this)
            Refresh();
    }

    public void Set(string topic, string text, RectTransform anchor, Vector2 fixedPosition = default)
    {
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
        Set(topic, text);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        m_current = this;
        Refresh();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (m_current == this)
            HideTooltip();
    }

    void OnDisable()
    {
        if (m_current == this)
            HideTooltip();
    }

    /// <summary>Makes or updates the box for this tooltip; no text and no topic means no box.</summary>
    void Refresh()
    {
        if (string.IsNullOrEmpty(m_text) && string.IsNullOrEmpty(m_topic))
        {
            DestroyBox();
            return;
        }
        if (m_tooltipPrefab == null)
            return;
        if (m_tooltip == null)
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            Transform parent = canvas != null ? canvas.rootCanvas.transform : transform.root;
            m_tooltip = Instantiate(m_tooltipPrefab, parent, false);
            m_tooltip.SetActive(true);
        }
        Transform topic = Utils.FindChild(m_tooltip.transform, "Topic");
        if (topic != null && topic.GetComponent<TMP_Text>() is TMP_Text topicText)
            topicText.text = Localization.instance.Localize(m_topic);
        Transform text = Utils.FindChild(m_tooltip.transform, "Text");
        if (text != null && text.GetComponent<TMP_Text>() is TMP_Text bodyText)
            bodyText.text = Localization.instance.Localize(m_text);
        if (m_tooltip.transform is RectTransform box)
        {
            RectTransform anchor = m_anchor != null ? m_anchor : transform as RectTransform;
            if (anchor != null)
                box.position = anchor.position + new Vector3(m_fixedPosition.x, m_fixedPosition.y, 0f);
        }
    }

    static void DestroyBox()
    {
        if (m_tooltip != null)
            Destroy(m_tooltip);
        m_tooltip = null;
    }

    public static void HideTooltip()
    {
        DestroyBox();
        m_current = null;
    }
}

/// <summary>The environment manager: the sun's directional light.</summary>
public partial class EnvMan : MonoBehaviour
{
    static EnvMan s_instance;

    public static EnvMan instance => s_instance;

    public Light m_dirLight;

    void Awake() => s_instance = this;

    void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }
}
