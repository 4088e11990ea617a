// Stand-in for the game's Character, Humanoid and Player (assembly_valheim): the local player with its networked id, skills, inventory and custom data; Save/Load write and read the player block, OnSpawned runs when the game spawns it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    protected ZNetView m_nview;

    public string m_name = "";

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public virtual Skills GetSkills() => null;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    public static readonly List<Player> s_players = new List<Player>();

    public const int c_playerDataVersion = 1;

    protected Skills m_skills;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>(StringComparer.Ordinal);

    bool m_spawned;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        if (m_nview != null && m_nview.IsValid())
            ZNet.instance?.SetCharacterID(m_nview.GetZDO().m_uid);
    }

    /// <summary>The player's id as stored on its networked object (0 without one).</summary>
    public long GetPlayerID()
    {
        if (m_nview != null && m_nview.IsValid())
            return m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
        return 0L;
    }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name ?? "");
        }
        m_name = name ?? "";
    }

    public override Skills GetSkills() => m_skills;

    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);

    /// <summary>Shows a message on this player's HUD (only the local player has one).</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>Writes the player block: version, skills, inventory, custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(c_playerDataVersion);
        var skills = new ZPackage();
        m_skills?.Save(skills);
        pkg.Write(skills);
        var inventory = new ZPackage();
        m_inventory.Save(inventory);
        pkg.Write(inventory);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    /// <summary>Reads what <see cref="Save"/> wrote (the skills through Skills.Load).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        ZPackage skills = pkg.ReadPackage();
        if (m_skills != null && skills.Size() > 0)
            m_skills.Load(skills);
        ZPackage inventory = pkg.ReadPackage();
        if (inventory.Size() > 0)
            m_inventory.Load(inventory);
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }

    /// <summary>Called by the game once the player is in the world: the character gets the default items it lacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_spawned = true;
        GiveDefaultItems();
        if (this == m_localPlayer && MessageHud.instance != null && spawnValkyrie)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_start");
    }
}
