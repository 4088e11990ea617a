// Stand-in for the game's Inventory, ItemDrop.ItemData, Piece.Requirement and Vector2i (assembly_valheim): a grid of item stacks; adding fills free stacks of the same item first, then empty slots; crafting requirements consume items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);

    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);

    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);

    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public partial class ItemData
    {
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        /// <summary>Marked as obtained through cheats.</summary>
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos = Vector2i.zero;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>(StringComparer.Ordinal);
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData, StringComparer.Ordinal);
            return copy;
        }

        /// <summary>Same item, quality and variant (so they may share a slot).</summary>
        public bool IsSameType(ItemData other)
            => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality &&
               m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;
    }

    public ItemData m_itemData = new ItemData();
}

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
                return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public Requirement[] m_resources = Array.Empty<Requirement>();
}

public partial class Inventory
{
    readonly string m_name;
    readonly Sprite m_bkg;
    readonly int m_width;
    readonly int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
                return item;
        return null;
    }

    Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null)
                        return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null)
                        return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>A stack of the item (name, quality, world level) that still has room, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_stack < item.m_shared.m_maxStackSize &&
                item.m_worldLevel == worldLevel)
                return item;
        return null;
    }

    /// <summary>Adds the item: its units go onto free stacks of the same item first, the rest into an empty slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool result = true;
        if (item.m_shared.m_maxStackSize > 1)
        {
            int i = 0;
            while (i < item.m_stack)
            {
                ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (stack != null)
                {
                    stack.m_stack++;
                    i++;
                    continue;
                }
                item.m_stack -= i;
                Vector2i slot = FindEmptySlot(true);
                if (slot.x >= 0)
                {
                    item.m_gridPos = slot;
                    m_inventory.Add(item);
                }
                else
                {
                    result = false;
                }
                break;
            }
        }
        else
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x >= 0)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
            }
            else
            {
                result = false;
            }
        }
        Changed();
        return result;
    }

    /// <summary>Adds the item at a slot: merged onto the same item there when it has room, else into the empty slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData itemAt = GetItemAt(pos.x, pos.y);
        if (itemAt != null)
        {
            if (!itemAt.IsSameType(item) || itemAt.m_stack + item.m_stack > itemAt.m_shared.m_maxStackSize)
                return false;
            itemAt.m_stack += item.m_stack;
        }
        else
        {
            if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height)
                return false;
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>
    /// Moves <paramref name="amount"/> units of the item into slot (x, y): onto the same item there when it has room,
    /// or as a new stack in the empty slot. With <paramref name="allowMerge"/> false an occupied slot refuses.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowMerge)
    {
        amount = Math.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0)
            return false;
        ItemDrop.ItemData itemAt = GetItemAt(x, y);
        bool result;
        if (itemAt != null)
        {
            if (!allowMerge || !itemAt.IsSameType(item))
                return false;
            int room = itemAt.m_shared.m_maxStackSize - itemAt.m_stack;
            if (room <= 0)
                return false;
            int moved = Math.Min(room, amount);
            itemAt.m_stack += moved;
            item.m_stack -= moved;
            result = moved == amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            item.m_stack -= amount;
            result = true;
        }
        Changed();
        return result;
    }

    /// <summary>Whether the items that crafting with these requirements would consume include one marked as cheated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ItemCheated(Piece.Requirement[] requirements, int qualityLevel, bool worldLevelBased)
    {
        if (requirements == null)
            return false;
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement?.m_resItem == null)
                continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            int amount = requirement.GetAmount(qualityLevel);
            foreach (ItemDrop.ItemData item in m_inventory)
            {
                if (amount <= 0)
                    break;
                if (item.m_shared.m_name != name)
                    continue;
                if (item.m_cheated)
                    return true;
                amount -= item.m_stack;
            }
        }
        return false;
    }

    void Changed() => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_shared.m_maxStackSize);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
            pkg.Write(item.m_cheated);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version number is read and thrown away, and every field is read back in the order
        // Save wrote it, maximum stack size included, so a package only round-trips with this
        // stub's Save. Valheim's Inventory.Load branches on the version and takes each item's
        // shared data from its prefab by name rather than from the package.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = pkg.ReadString();
            item.m_shared.m_maxStackSize = pkg.ReadInt();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            item.m_cheated = pkg.ReadBool();
            int data = pkg.ReadInt();
            for (int j = 0; j < data; j++)
            {
                string key = pkg.ReadString();
                item.m_customData[key] = pkg.ReadString();
            }
            m_inventory.Add(item);
        }
        Changed();
    }
}
