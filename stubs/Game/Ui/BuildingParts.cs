// Stand-in for the building parts of the game's Player, Piece, ItemDrop and ObjectDB that Crucible UI uses: the build tool's piece table, known pieces, the selected piece, placing and removing, controls; a character's default items, equipping from the hotbar (a hammer's piece table is the build tool) and the build menu button; piece categories and icons; item icons; the item database.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Piece
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100
    }

    public PieceCategory m_category;
    public string m_description = "";
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    public bool m_canRotate = true;
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public Sprite[] m_icons = Array.Empty<Sprite>();
            /// <summary>What a build tool (the hammer) builds; null for other items.</summary>
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>The item database: every item prefab.</summary>
public partial class ObjectDB : MonoBehaviour
{
    static ObjectDB m_instance;

    public static ObjectDB instance => m_instance;

    public List<GameObject> m_items = new List<GameObject>();

    void Awake() => m_instance = this;

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }
}

/// <summary>
/// Building: the equipped build tool's piece table, the pieces the player knows (by name), the selected piece,
/// placing and removing pieces, and the movement controls (crouch among them).
/// </summary>
public partial class Player
{
    /// <summary>The piece table of the equipped build tool (null when none is equipped).</summary>
    public PieceTable m_buildPieces;
    /// <summary>The piece the removal ray points at.</summary>
    public Piece m_hoveringPiece;
    public CraftingStation m_currentStation;
    HashSet<string> m_knownRecipes = new HashSet<string>();
    Piece m_selectedPiece;
    readonly List<GameObject> m_placedPieces = new List<GameObject>();
    bool m_crouch;
    bool m_run;
    Vector3 m_moveDir;

    public PieceTable GetBuildTool() => m_buildPieces;

    public bool InPlaceMode() => m_buildPieces != null;

    public Piece GetSelectedPiece() => m_selectedPiece;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>Buttons would click here; nothing plays in the stand-in.</summary>
    public void PlayButtonSound() { }

    /// <summary>Selects a piece of the build tool that the player may build; false when it is not one.</summary>
    public bool SetSelectedPiece(Piece piece)
    {
        if (piece == null || m_buildPieces == null || !m_buildPieces.m_availablePieces.Contains(piece))
            return false;
        m_selectedPiece = piece;
        return true;
    }

    /// <summary>Learns a piece: its name joins the known set and the available list is rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddKnownPiece(Piece piece)
    {
        if (piece == null || !m_knownRecipes.Add(piece.m_name))
            return;
        UpdateAvailablePiecesList();
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_newpiece: " + piece.m_name, 0, piece.m_icon);
    }

    /// <summary>The build tool's available pieces become those the player knows.</summary>
    void UpdateAvailablePiecesList()
    {
        if (m_buildPieces == null)
            return;
        m_buildPieces.m_availablePieces.Clear();
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && m_knownRecipes.Contains(piece.m_name))
                m_buildPieces.m_availablePieces.Add(piece);
        }
        if (m_selectedPiece != null && !m_buildPieces.m_availablePieces.Contains(m_selectedPiece))
            m_selectedPiece = null;
    }

    /// <summary>Places a copy of the piece in front of the player; false when not building or the piece is unknown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TryPlacePiece(Piece piece)
    {
        if (piece == null || !InPlaceMode() || !m_buildPieces.m_availablePieces.Contains(piece))
            return false;
        GameObject placed = Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        placed.SetActive(true);
        m_placedPieces.Add(placed);
        return true;
    }

    /// <summary>Removes the piece the player points at, when it may be removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool RemovePiece()
    {
        Piece target = m_hoveringPiece;
        if (!InPlaceMode() || target == null || !target.m_canBeRemoved)
            return false;
        m_placedPieces.Remove(target.gameObject);
        Destroy(target.gameObject);
        m_hoveringPiece = null;
        return true;
    }

    /// <summary>Takes the frame's movement controls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool block, bool jump, bool crouch, bool run)
    {
        m_moveDir = movedir;
        m_crouch = crouch;
        m_run = run;
    }

    /// <summary>The local player's keys: a hotbar key uses the item in that slot of the first row; the build menu button opens or closes the build menu while a build tool is held; with the build menu closed, Attack places the selected piece and Remove removes the hovered one.</summary>
    void Update()
    {
        if (this != m_localPlayer || !TakeInput())
            return;
        for (int slot = 1; slot <= 8; slot++)
            if (ZInput.GetButtonDown("Hotbar" + slot))
                UseHotbarItem(slot);
        if (InPlaceMode() && ZInput.GetButtonDown("BuildMenu") && Hud.instance != null)
            Hud.instance.TogglePieceSelection();
        if (InPlaceMode() && !Hud.IsPieceSelectionVisible())
        {
            if (ZInput.GetButtonDown("Attack"))
                TryPlacePiece(m_selectedPiece);
            if (ZInput.GetButtonDown("Remove"))
                RemovePiece();
        }
    }

    /// <summary>Keys reach the character unless a text line, the console, the pause menu, a text prompt or the inventory has them.</summary>
    bool TakeInput() => !Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()) && !Menu.IsVisible()
        && !TextInput.IsVisible() && !InventoryGui.IsVisible();

    /// <summary>Uses the item in a hotbar slot (1 to 8): equips it, or puts it away when it is the one held.</summary>
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null)
            return;
        if (item == m_rightItem)
            UnequipItem(item);
        else
            EquipItem(item);
    }
}

public partial class Humanoid
{
    /// <summary>The items the character is given when it arrives without them (set on the prefab).</summary>
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    protected ItemDrop.ItemData m_rightItem;

    /// <summary>Gives each default item the inventory lacks (by name) into the first free slot.</summary>
    protected void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && !m_inventory.GetAllItems().Exists(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name))
                m_inventory.AddItem(drop.m_itemData.Clone());
        }
    }

    /// <summary>Takes the item in the right hand, putting away the one held.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null)
            return false;
        if (m_rightItem != null)
            UnequipItem(m_rightItem);
        m_rightItem = item;
        item.m_equipped = true;
        OnEquipChanged();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != m_rightItem)
            return;
        item.m_equipped = false;
        m_rightItem = null;
        OnEquipChanged();
    }

    protected virtual void OnEquipChanged() { }
}

public partial class Player
{
    /// <summary>A held build tool puts the player in place mode with its piece table; putting it away closes the build menu.</summary>
    protected override void OnEquipChanged()
    {
        m_buildPieces = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        UpdateAvailablePiecesList();
        if (m_buildPieces == null && Hud.IsPieceSelectionVisible())
            Hud.instance.HidePieceSelection();
    }
}
