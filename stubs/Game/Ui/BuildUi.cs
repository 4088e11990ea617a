// Stand-in for the game's build menu (BuildUi, its piece and tag buttons, the piece lists, TabHandler, PieceTable, and the HUD's piece selection that opens and closes it): tabs of piece lists, buttons rebuilt from the selected list, selection handed to the local player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>A tab of the build menu: the pieces it offers and its tag column.</summary>
public interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    bool CanCustomizeTags { get; }
    int TagCount { get; }
    int TagSeparatorIndex { get; }
    string GetTagDisplayName(int index);
    int GetTagIdByIndex(int index);
    void UpdateAvailableTags(PieceTable pieceTable);
    void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
}

/// <summary>Shared part of the game's lists: the pieces of the table that the local player may build.</summary>
public abstract partial class StockPieceList : IPieceList
{
    public abstract string DisplayName { get; }
    public virtual bool ShowTags => false;
    public virtual bool CanCustomizeTags => false;
    public virtual int TagCount => 0;
    public virtual int TagSeparatorIndex => -1;
    public virtual string GetTagDisplayName(int index) => "";
    public virtual int GetTagIdByIndex(int index) => -1;
    public virtual void UpdateAvailableTags(PieceTable pieceTable) { }

    protected static IEnumerable<Piece> Available(PieceTable pieceTable)
    {
        if (pieceTable == null)
            yield break;
        foreach (GameObject go in pieceTable.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && (pieceTable.m_availablePieces.Count == 0 || pieceTable.m_availablePieces.Contains(piece)))
                yield return piece;
        }
    }

    public abstract void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut);
}

/// <summary>The pieces grouped by their category (the tag id is the category).</summary>
public partial class ByUsagePieceList : StockPieceList
{
    public override string DisplayName => "$hud_build_usage";
    public override bool ShowTags => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        resultOut.Clear();
        foreach (Piece piece in Available(pieceTable))
            if (tagId < 0 || (int)piece.m_category == tagId)
                resultOut.Add(piece);
    }
}

/// <summary>The pieces that need a given resource (the tag is the index of the resource among those used).</summary>
public partial class ByMaterialPieceList : StockPieceList
{
    readonly List<string> materials = new List<string>();

    public override string DisplayName => "$hud_build_material";
    public override bool ShowTags => true;
    public override int TagCount => materials.Count;
    public override string GetTagDisplayName(int index) => index >= 0 && index < materials.Count ? materials[index] : "";
    public override int GetTagIdByIndex(int index) => index;

    public override void UpdateAvailableTags(PieceTable pieceTable)
    {
        materials.Clear();
        foreach (Piece piece in Available(pieceTable))
            if (piece.m_resources != null)
                foreach (Piece.Requirement requirement in piece.m_resources)
                {
                    string name = requirement?.m_resItem != null ? requirement.m_resItem.name : null;
                    if (!string.IsNullOrEmpty(name) && !materials.Contains(name))
                        materials.Add(name);
                }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        resultOut.Clear();
        string wanted = tagId >= 0 && tagId < materials.Count ? materials[tagId] : null;
        foreach (Piece piece in Available(pieceTable))
        {
            if (wanted == null)
            {
                resultOut.Add(piece);
                continue;
            }
            if (piece.m_resources != null)
                foreach (Piece.Requirement requirement in piece.m_resources)
                    if (requirement?.m_resItem != null && requirement.m_resItem.name == wanted)
                    {
                        resultOut.Add(piece);
                        break;
                    }
        }
    }
}

/// <summary>The pieces selected lately, newest first.</summary>
public partial class RecentPieceList : StockPieceList
{
    internal readonly List<string> recent = new List<string>();

    public override string DisplayName => "$hud_build_recent";

    internal void Add(Piece piece)
    {
        if (piece == null)
            return;
        string name = piece.gameObject.name;
        recent.Remove(name);
        recent.Insert(0, name);
        if (recent.Count > 20)
            recent.RemoveAt(recent.Count - 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        resultOut.Clear();
        var available = new List<Piece>(Available(pieceTable));
        foreach (string name in recent)
        {
            Piece piece = available.Find(p => p.gameObject.name == name);
            if (piece != null)
                resultOut.Add(piece);
        }
    }
}

/// <summary>The pieces the player marked as favourites.</summary>
public partial class FavoritePieceList : StockPieceList
{
    internal readonly HashSet<string> favorites = new HashSet<string>();

    public override string DisplayName => "$hud_build_favorites";

    internal void Toggle(Piece piece)
    {
        if (piece == null)
            return;
        string name = piece.gameObject.name;
        if (!favorites.Remove(name))
            favorites.Add(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        resultOut.Clear();
        foreach (Piece piece in Available(pieceTable))
            if (favorites.Contains(piece.gameObject.name))
                resultOut.Add(piece);
    }
}

/// <summary>A row of tab buttons: one tab is selected at a time and its click event runs.</summary>
public partial class TabHandler : MonoBehaviour
{
    [Serializable]
    public partial class Tab
    {
        public Button m_button;
        public UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new List<Tab>();
    public int m_selected = -1;
}

/// <summary>What a build tool can build: the piece prefabs, the available set and the categories.</summary>
public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public Piece.PieceCategory m_selectedCategory;

    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;

    public void SetCategory(int index) => m_selectedCategory = (Piece.PieceCategory)index;
}

/// <summary>A piece's button in the grid.</summary>
public partial class BuildUiPieceButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Piece Piece { get; internal set; }
    internal BuildUi menu;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (menu != null)
            menu.m_currentHoveredPieceButton = this;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (menu != null && menu.m_currentHoveredPieceButton == this)
            menu.m_currentHoveredPieceButton = null;
    }

    void Awake()
    {
        Button button = GetComponent<Button>();
        if (button != null)
            button.onClick.AddListener(() => { if (menu != null) menu.OnSelectPiece(Piece); });
    }
}

/// <summary>A tag button of the tag column: a caption, an id and a toggled look; a click raises Selected.</summary>
public partial class BuildUiTagButton : MonoBehaviour
{
    public event Action<BuildUiTagButton> Selected;

    public int TagId { get; private set; } = -1;
    public bool Toggled { get; private set; }

    public void Setup(string caption, int tagId, bool canCustomize)
    {
        TagId = tagId;
        TMP_Text label = GetComponentInChildren<TMP_Text>(true);
        if (label != null)
            label.text = caption ?? "";
    }

    public void SetToggled(bool toggled) => Toggled = toggled;

    void Awake()
    {
        Button button = GetComponent<Button>();
        if (button != null)
            button.onClick.AddListener(() => Selected?.Invoke(this));
    }
}

/// <summary>
/// The build menu. It shows one piece list at a time (a tab); the piece buttons are rebuilt from the selected
/// list and tag of the current build tool, and a click hands the piece to the local player.
/// </summary>
public partial class BuildUi : MonoBehaviour
{
    [SerializeField] RectTransform m_tabContainer;
    [SerializeField] TabHandler m_tabHandler;
    [SerializeField] RectTransform m_pieceView;
    [SerializeField] RectTransform m_pieceButtonsContainer;
    [SerializeField] GameObject m_pieceButtonPrefab;
    [SerializeField] ScrollRect m_pieceScrollRect;
    [SerializeField] RectTransform m_tagListScrollContent;
    [SerializeField] ScrollRect m_tagListScrollRect;
    [SerializeField] GameObject m_tagButtonPrefab;
    [SerializeField] BuildUiTagButton m_showAllTagsButton;
    [SerializeField] Selectable m_searchField;
    List<IPieceList> m_pieceLists = new List<IPieceList>();
    List<Button> m_tabButtons = new List<Button>();
    List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();
    readonly List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    PieceTable m_currentBuildTool;
    int m_currentPieceList;
    int m_currentTag = -1;
    internal BuildUiPieceButton m_currentHoveredPieceButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        if (m_pieceLists.Count == 0)
        {
            m_pieceLists.Add(new ByUsagePieceList());
            m_pieceLists.Add(new ByMaterialPieceList());
            m_pieceLists.Add(new RecentPieceList());
            m_pieceLists.Add(new FavoritePieceList());
        }
        if (m_tabHandler == null)
            m_tabHandler = GetComponentInChildren<TabHandler>(true);
        if (m_tabHandler != null)
            while (m_tabHandler.m_tabs.Count < m_pieceLists.Count)
            {
                int index = m_tabHandler.m_tabs.Count;
                var onClick = new UnityEvent();
                onClick.AddListener(() => SelectPieceList(index, false));
                Button button = index < m_tabButtons.Count ? m_tabButtons[index] : null;
                m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = button, m_onClick = onClick });
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        m_pieceButtons.Clear();
        m_tagButtons.Clear();
    }

    /// <summary>Opens the menu for the local player's build tool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        Player player = Player.m_localPlayer;
        m_currentBuildTool = player != null ? player.GetBuildTool() : null;
        gameObject.SetActive(true);
        SelectPieceList(Mathf.Clamp(m_currentPieceList, 0, Mathf.Max(0, m_pieceLists.Count - 1)), false);
        ConfigureButtonNavigation();
    }

    public void CloseBuildMenu() => gameObject.SetActive(false);

    public void SelectPieceList(int index, bool playSound)
    {
        if (index < 0 || index >= m_pieceLists.Count)
            return;
        m_currentPieceList = index;
        m_currentTag = -1;
        if (playSound && Player.m_localPlayer != null)
            Player.m_localPlayer.PlayButtonSound();
        if (m_tabHandler != null)
            m_tabHandler.m_selected = index;
        UpdateTagButtons(true);
        UpdatePieceButtons();
    }

    /// <summary>Rebuilds the tag column of the current list.</summary>
    void UpdateTagButtons(bool resetSelection)
    {
        if (resetSelection)
            m_currentTag = -1;
        foreach (BuildUiTagButton button in m_tagButtons)
            if (button != null)
                Destroy(button.gameObject);
        m_tagButtons.Clear();
        IPieceList list = CurrentList;
        if (list == null)
            return;
        list.UpdateAvailableTags(m_currentBuildTool);
        if (m_showAllTagsButton != null)
        {
            m_showAllTagsButton.gameObject.SetActive(list.ShowTags);
            m_showAllTagsButton.SetToggled(m_currentTag < 0);
        }
        if (!list.ShowTags || m_tagButtonPrefab == null || m_tagListScrollContent == null)
            return;
        for (int i = 0; i < list.TagCount; i++)
        {
            GameObject made = Instantiate(m_tagButtonPrefab, m_tagListScrollContent, false);
            made.SetActive(true);
            BuildUiTagButton button = made.GetComponent<BuildUiTagButton>();
            if (button == null)
                continue;
            int tagId = list.GetTagIdByIndex(i);
            button.Setup(list.GetTagDisplayName(i), tagId, list.CanCustomizeTags);
            button.SetToggled(tagId == m_currentTag);
            button.Selected += _ =>
            {
                m_currentTag = tagId;
                UpdatePieceButtons();
            };
            m_tagButtons.Add(button);
        }
    }

    IPieceList CurrentList => m_currentPieceList >= 0 && m_currentPieceList < m_pieceLists.Count ? m_pieceLists[m_currentPieceList] : null;

    /// <summary>Rebuilds the piece buttons from the current list and tag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePieceButtons()
    {
        var pieces = new List<Piece>();
        CurrentList?.GetAvailablePiecesWithTag(m_currentTag, m_currentBuildTool, pieces);
        if (m_pieceButtonsContainer == null)
            return;
        while (m_pieceButtons.Count < pieces.Count)
        {
            GameObject made = m_pieceButtonPrefab != null
                ? Instantiate(m_pieceButtonPrefab, m_pieceButtonsContainer, false)
                : new GameObject("PieceButton", typeof(RectTransform), typeof(Image), typeof(Button));
            if (m_pieceButtonPrefab == null)
                made.transform.SetParent(m_pieceButtonsContainer, false);
            BuildUiPieceButton button = made.GetComponent<BuildUiPieceButton>() ?? made.AddComponent<BuildUiPieceButton>();
            button.menu = this;
            m_pieceButtons.Add(button);
        }
        for (int i = 0; i < m_pieceButtons.Count; i++)
        {
            BuildUiPieceButton button = m_pieceButtons[i];
            bool used = i < pieces.Count;
            button.gameObject.SetActive(used);
            button.Piece = used ? pieces[i] : null;
            if (used)
            {
                Image icon = button.GetComponent<Image>();
                if (icon != null)
                    icon.sprite = pieces[i].m_icon;
            }
        }
    }

    /// <summary>Links the shown piece buttons left/right in order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ConfigureButtonNavigation()
    {
        var shown = m_pieceButtons.FindAll(b => b != null && b.gameObject.activeSelf);
        for (int i = 0; i < shown.Count; i++)
        {
            Button button = shown[i].GetComponent<Button>();
            if (button == null)
                continue;
            Navigation navigation = new Navigation { mode = Navigation.Mode.Explicit };
            navigation.selectOnLeft = i > 0 ? shown[i - 1].GetComponent<Button>() : null;
            navigation.selectOnRight = i + 1 < shown.Count ? shown[i + 1].GetComponent<Button>() : null;
            navigation.selectOnUp = m_searchField;
            button.navigation = navigation;
        }
    }

    /// <summary>A piece button was clicked: the piece becomes the player's selection and a recent piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSelectPiece(Piece piece)
    {
        Player player = Player.m_localPlayer;
        if (piece == null || player == null)
            return;
        if (player.SetSelectedPiece(piece))
            AddRecentPiece(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PressedFavoriteButton(BuildUiPieceButton btn)
    {
        if (btn == null)
            return;
        foreach (IPieceList list in m_pieceLists)
            if (list is FavoritePieceList favorites)
                favorites.Toggle(btn.Piece);
        UpdatePieceButtons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddRecentPiece(Piece piece)
    {
        foreach (IPieceList list in m_pieceLists)
            if (list is RecentPieceList recent)
                recent.Add(piece);
    }

    /// <summary>Scrolls a scroll view so that the target rect lies inside its viewport.</summary>
    static void FocusScrollingAt(RectTransform target, ScrollRect scrollRect)
    {
        if (target == null || scrollRect == null || scrollRect.content == null)
            return;
        RectTransform view = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.transform as RectTransform;
        var corners = new Vector3[4];
        target.GetWorldCorners(corners);
        float top = view.InverseTransformPoint(corners[1]).y;
        float bottom = view.InverseTransformPoint(corners[0]).y;
        Rect r = view.rect;
        float shift = 0f;
        if (top > r.yMax)
            shift = r.yMax - top;
        else if (bottom < r.yMin)
            shift = r.yMin - bottom;
        if (shift != 0f)
        {
            Vector2 p = scrollRect.content.anchoredPosition;
            p.y += shift;
            scrollRect.content.anchoredPosition = p;
        }
    }
}

/// <summary>The HUD's piece selection: the build menu, opened and closed by the player's build menu button.</summary>
public partial class Hud
{
    /// <summary>The build menu (part of the HUD's prefab).</summary>
    public BuildUi m_buildUi;

    public void TogglePieceSelection()
    {
        if (IsPieceSelectionVisible())
            HidePieceSelection();
        else
            ShowPieceSelection();
    }

    public void ShowPieceSelection()
    {
        if (m_buildUi == null)
            return;
        m_pieceSelectionVisible = true;
        m_buildUi.OpenBuildMenu();
    }

    public void HidePieceSelection()
    {
        m_pieceSelectionVisible = false;
        if (m_buildUi != null)
            m_buildUi.CloseBuildMenu();
    }
}
