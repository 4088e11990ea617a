// Stand-in for the game's inventory screen and its dialogs (InventoryGui parts Crucible UI reads, InventoryGrid, InventoryElement, SkillsDialog, TextsDialog, SplitDialog, VariantDialog, AchievementsGui, achievement popups, StoreGui, CraftingStation): panels, rows built from prefabs, and the list/refresh methods Crucible UI patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The inventory screen: the player and container panels, crafting, and the books and dialogs it opens.</summary>
public partial class InventoryGui : MonoBehaviour
{
    /// <summary>The screen's root: it stays active and its canvas group fades it in while the inventory is open (the game's animator does this).</summary>
    public GameObject m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public Transform m_infoPanel;
    public InventoryGrid m_playerGrid;

    public Button m_craftButton;
    public Button m_craftCancelButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Button m_dropButton;
    public Button m_repairButton;
    public Button m_variantButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;

    public SkillsDialog m_skillsDialog;
    public TextsDialog m_textsDialog;
    public SplitDialog m_splitDialog;
    public VariantDialog m_variantDialog;

    public AchievementsGui m_achievementsPanel;
    public RectTransform m_achievementsListRoot;
    public GameObject m_achievementsElementPrefab;
    public Scrollbar m_achievementsListScroll;

    public GameObject m_trophiesPanel;
    public RectTransform m_trophieListRoot;
    public GameObject m_trophieElementPrefab;
    public Scrollbar m_trophyListScroll;
    List<GameObject> m_trophyList = new List<GameObject>();

    /// <summary>The trophies the player has, shown as rows made from the row prefab (set by the game from the player's profile).</summary>
    public List<string> m_trophies = new List<string>();

    public bool IsContainerOpen() => m_container != null && m_container.gameObject.activeInHierarchy;

    public void OnCloseTrophies()
    {
        if (m_trophiesPanel != null)
            m_trophiesPanel.SetActive(false);
    }

    public void OnOpenTrophies()
    {
        if (m_trophiesPanel == null)
            return;
        m_trophiesPanel.SetActive(true);
        UpdateTrophyList();
    }

    public void OnOpenAchievements()
    {
        if (m_achievementsPanel == null)
            return;
        m_achievementsPanel.gameObject.SetActive(true);
        UpdateAchievementsList();
    }

    public void OnOpenSkills()
    {
        if (m_skillsDialog != null)
            m_skillsDialog.Setup(Player.m_localPlayer);
    }

    public void OnOpenTexts()
    {
        if (m_textsDialog != null)
            m_textsDialog.Setup(Player.m_localPlayer);
    }

    /// <summary>The variant button: the style dialog opens with a row per variant of the selected recipe's item.</summary>
    public void OnShowVariantSelection()
    {
        if (m_variantDialog != null)
            m_variantDialog.Setup(m_variants);
    }

    /// <summary>The variants of the item of the selected recipe (set by the game from the recipe).</summary>
    public int m_variants = 2;

    /// <summary>Follows the open state: the screen's root shows (and takes the pointer) while the inventory is open.</summary>
    void LateUpdate()
    {
        CanvasGroup group = m_inventoryRoot != null ? m_inventoryRoot.GetComponent<CanvasGroup>() : null;
        if (group == null)
            return;
        group.alpha = m_visible ? 1f : 0f;
        group.interactable = group.blocksRaycasts = m_visible;
    }

    /// <summary>Rebuilds the trophy rows, one per trophy, from the row prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateTrophyList()
    {
        PrefabRows.Clear(m_trophyList);
        if (m_trophieElementPrefab == null || m_trophieListRoot == null)
            return;
        foreach (string trophy in m_trophies)
            m_trophyList.Add(PrefabRows.Make(m_trophieElementPrefab, m_trophieListRoot, ("name", trophy)));
    }

    /// <summary>Rebuilds the achievement list through the achievements panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateAchievementsList()
    {
        if (m_achievementsPanel != null)
            m_achievementsPanel.Refresh(this);
    }
}

/// <summary>A grid of item slots built from the element prefab.</summary>
public partial class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    List<InventoryElement> m_elements = new List<InventoryElement>();
}

/// <summary>One slot of a grid; its tooltip shows the item.</summary>
public partial class InventoryElement : MonoBehaviour
{
    public UITooltip m_tooltip;
}

/// <summary>The skills book: a row per skill made from the element prefab.</summary>
public partial class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    List<GameObject> m_elements = new List<GameObject>();

    /// <summary>The skills shown (name, level); filled by the game from the player.</summary>
    public List<KeyValuePair<string, float>> m_skills = new List<KeyValuePair<string, float>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        PrefabRows.Clear(m_elements);
        if (m_elementPrefab == null || m_listRoot == null)
            return;
        foreach (KeyValuePair<string, float> skill in m_skills)
            m_elements.Add(PrefabRows.Make(m_elementPrefab, m_listRoot, ("name", skill.Key), ("leveltext", ((int)skill.Value).ToString())));
    }

    public void OnClose() => gameObject.SetActive(false);
}

/// <summary>The texts book (lore and tutorials): a row per known text.</summary>
public partial class TextsDialog : MonoBehaviour
{
    public partial class TextInfo
    {
        public string m_topic;
        public string m_text;
        public GameObject m_listElement;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public TMP_Text m_textAreaTopic;
    public TMP_Text m_textArea;
    List<TextInfo> m_texts = new List<TextInfo>();

    /// <summary>The texts the player knows (topic, text); filled by the game.</summary>
    public List<KeyValuePair<string, string>> m_known = new List<KeyValuePair<string, string>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        foreach (TextInfo info in m_texts)
            if (info.m_listElement != null)
                Destroy(info.m_listElement);
        m_texts.Clear();
        foreach (KeyValuePair<string, string> known in m_known)
            m_texts.Add(new TextInfo(known.Key, known.Value));
        if (m_elementPrefab == null || m_listRoot == null)
            return;
        foreach (TextInfo info in m_texts)
        {
            GameObject row = PrefabRows.Make(m_elementPrefab, m_listRoot, ("name", info.m_topic));
            info.m_listElement = row;
            TextInfo shown = info;
            Button button = row.GetComponent<Button>();
            if (button != null)
                button.onClick.AddListener(() => ShowText(shown));
        }
    }

    void ShowText(TextInfo info)
    {
        if (m_textAreaTopic != null)
            m_textAreaTopic.text = info.m_topic;
        if (m_textArea != null)
            m_textArea.text = info.m_text;
    }

    public void OnClose() => gameObject.SetActive(false);
}

/// <summary>The stack split dialog: a slider picks how many to split off.</summary>
public partial class SplitDialog : MonoBehaviour
{
    public Slider m_splitSlider;
    [SerializeField] internal RectTransform m_panel;
    [SerializeField] internal Button m_splitOkButton;
    [SerializeField] internal Button m_splitCancelButton;
    [SerializeField] internal TMP_Text m_splitAmount;
    [SerializeField] internal TMP_Text m_splitIconName;
    [SerializeField] internal Image m_splitIcon;

    public bool IsActive => gameObject.activeInHierarchy;

    public void Hide() => gameObject.SetActive(false);

    public void Show(string itemName, Sprite icon, int stack)
    {
        gameObject.SetActive(true);
        if (m_splitIconName != null)
            m_splitIconName.text = itemName;
        if (m_splitIcon != null)
            m_splitIcon.sprite = icon;
        if (m_splitSlider != null)
        {
            m_splitSlider.minValue = 1f;
            m_splitSlider.maxValue = Mathf.Max(1, stack);
            m_splitSlider.value = Mathf.CeilToInt(stack / 2f);
        }
        if (m_splitAmount != null && m_splitSlider != null)
            m_splitAmount.text = ((int)m_splitSlider.value).ToString();
    }
}

/// <summary>The style (variant) dialog: a row per variant of the selected item.</summary>
public partial class VariantDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    List<GameObject> m_elements = new List<GameObject>();

    public void Setup(int variants)
    {
        gameObject.SetActive(true);
        PrefabRows.Clear(m_elements);
        if (m_elementPrefab == null || m_listRoot == null)
            return;
        for (int i = 0; i < variants; i++)
            m_elements.Add(PrefabRows.Make(m_elementPrefab, m_listRoot));
    }

    public void OnClose() => gameObject.SetActive(false);
}

/// <summary>One stat line of an achievement's details.</summary>
public partial class AchievementDetailUnlockCondition : MonoBehaviour
{
    public TMP_Text StatName;
    public TMP_Text Progress;
}

/// <summary>The achievements panel: a row per achievement and a details page per opened one.</summary>
public partial class AchievementsGui : MonoBehaviour
{
    public List<GameObject> m_achievementsList = new List<GameObject>();
    [SerializeField] internal RectTransform m_achievementDetailsListRoot;
    [SerializeField] internal AchievementDetailUnlockCondition m_achievementDetailsElementPrefab;
    [SerializeField] internal Scrollbar m_scrollbar;
    [SerializeField] internal Scrollbar m_detailsScrollbar;
    [SerializeField] internal GameObject m_details;
    readonly List<GameObject> detailRows = new List<GameObject>();

    /// <summary>The achievements (name, stat lines "stat: progress"); filled by the game.</summary>
    public List<KeyValuePair<string, string[]>> m_achievements = new List<KeyValuePair<string, string[]>>();

    /// <summary>Rebuilds the rows under the inventory's achievement list root from its row prefab.</summary>
    internal void Refresh(InventoryGui gui)
    {
        PrefabRows.Clear(m_achievementsList);
        if (gui == null || gui.m_achievementsElementPrefab == null || gui.m_achievementsListRoot == null)
            return;
        foreach (KeyValuePair<string, string[]> achievement in m_achievements)
            m_achievementsList.Add(PrefabRows.Make(gui.m_achievementsElementPrefab, gui.m_achievementsListRoot, ("name", achievement.Key)));
    }

    /// <summary>Adds a stat line to the open details page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateStatRow(string stat, string progress)
    {
        if (m_achievementDetailsElementPrefab == null || m_achievementDetailsListRoot == null)
            return;
        AchievementDetailUnlockCondition row = Instantiate(m_achievementDetailsElementPrefab, m_achievementDetailsListRoot, false);
        row.gameObject.SetActive(true);
        if (row.StatName != null)
            row.StatName.text = stat;
        if (row.Progress != null)
            row.Progress.text = progress;
        detailRows.Add(row.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenAchievementDetails(int index)
    {
        CloseDetails();
        if (index < 0 || index >= m_achievements.Count)
            return;
        if (m_details != null)
            m_details.SetActive(true);
        foreach (string line in m_achievements[index].Value ?? Array.Empty<string>())
        {
            int colon = line.IndexOf(':');
            CreateStatRow(colon >= 0 ? line.Substring(0, colon) : line, colon >= 0 ? line.Substring(colon + 1).Trim() : "");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CloseDetails()
    {
        PrefabRows.Clear(detailRows);
        if (m_details != null)
            m_details.SetActive(false);
    }

    public void OnCloseAchievementDetails() => CloseDetails();

    public void OnCloseAchievements() => gameObject.SetActive(false);
}

/// <summary>The popup shown on the HUD when an achievement unlocks: its root (title, icon) shows from its start position, and the popup hides itself after its time.</summary>
public partial class AchievementUnlockPopup : MonoBehaviour
{
    public Transform m_root;
    public TMP_Text m_title;
    public float m_showTime = 5f;
    Vector3 m_startPos;
    bool m_shouldHideMe;
    float m_shownFor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (m_root == null)
            m_root = transform;
        m_startPos = m_root != null ? m_root.localPosition : Vector3.zero;
        m_shouldHideMe = false;
        m_shownFor = 0f;
    }

    void Update()
    {
        if (m_shouldHideMe)
            Destroy(gameObject);
        else if ((m_shownFor += Time.deltaTime) >= m_showTime)
            m_shouldHideMe = true;
    }
}

/// <summary>The trader's window: a row per item for sale.</summary>
public partial class StoreGui : MonoBehaviour
{
    public GameObject m_rootPanel;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    public Button m_buyButton;
    public Button m_sellButton;
    public TMP_Text m_coinText;
    public Scrollbar m_listScroll;
    List<GameObject> m_itemList = new List<GameObject>();

    /// <summary>The items for sale (name, price); set by the trader.</summary>
    public List<KeyValuePair<string, int>> m_items = new List<KeyValuePair<string, int>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FillList()
    {
        PrefabRows.Clear(m_itemList);
        if (m_listElement == null || m_listRoot == null)
            return;
        foreach (KeyValuePair<string, int> item in m_items)
            m_itemList.Add(PrefabRows.Make(m_listElement, m_listRoot, ("name", item.Key), ("price", item.Value.ToString())));
    }

    [System.NonSerialized] bool m_shownOpen;

    /// <summary>Follows the store's open state: the root panel shows while open, and the list is filled each time it opens.</summary>
    void LateUpdate()
    {
        bool open = instance == this && IsVisible();
        if (m_rootPanel != null && m_rootPanel.activeSelf != open)
            m_rootPanel.SetActive(open);
        if (open && !m_shownOpen)
            FillList();
        m_shownOpen = open;
    }
}

/// <summary>A crafting station; an upgrader improves items instead of making them.</summary>
public partial class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
}

/// <summary>How the game's list windows rebuild their rows: the old rows go, then each new row is a copy of the row prefab, shown, with its named texts set.</summary>
static class PrefabRows
{
    internal static void Clear(List<GameObject> rows)
    {
        foreach (GameObject row in rows)
            if (row != null)
                UnityEngine.Object.Destroy(row);
        rows.Clear();
    }

    internal static GameObject Make(GameObject prefab, Transform root, params (string child, string text)[] texts)
    {
        GameObject row = UnityEngine.Object.Instantiate(prefab, root, false);
        row.SetActive(true);
        foreach ((string child, string text) in texts)
        {
            Transform part = Utils.FindChild(row.transform, child);
            if (part != null && part.GetComponent<TMP_Text>() is TMP_Text label)
                label.text = text;
        }
        return row;
    }
}
