// Stand-in for the game's Skills (assembly_valheim): levels 0..100 with an accumulator, raised by experience, lowered on death, cheat raise/reset from the console, saved as version, count, then type/level/accumulator.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999
    }

    [Serializable]
    public partial class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>Adds experience; true when the level went up.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
                return false;
            float step = (m_info != null ? m_info.m_increseStep : 1f) * factor;
            m_accumulator += step;
            float requirement = GetNextLevelRequirement();
            if (m_accumulator >= requirement)
            {
                m_level += 1f;
                m_level = Mathf.Clamp(m_level, 0f, 100f);
                m_accumulator = 0f;
                return true;
            }
            return false;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
    }

    public const int c_saveDataVersion = 2;

    /// <summary>
    /// The stub fills this list from the enum with one definition for each skill type except None
    /// and All, each with an increase step of 1, no icon and a generated description key. In the
    /// game the list is a serialized field whose definitions come from the player prefab, not from
    /// the enum.
    /// </summary>
    public List<SkillDef> m_skills = ((SkillType[])Enum.GetValues(typeof(SkillType)))
        .Where(t => t != SkillType.None && t != SkillType.All)
        .Select(t => new SkillDef { m_skill = t, m_description = "$skill_" + t.ToString().ToLowerInvariant() + "_description" })
        .ToList();
    public bool m_useSkillCap;
    public float m_totalSkillCap = 400f;

    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    Player m_player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_player = GetComponent<Player>();
    }

    /// <summary>Writes the version, the count, then type, level and accumulator of every skill.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(c_saveDataVersion);
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    /// <summary>Reads what <see cref="Save"/> wrote; skills that are not valid here are skipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var skillType = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = version >= 2 ? pkg.ReadSingle() : 0f;
            if (IsSkillValid(skillType))
            {
                Skill skill = GetSkill(skillType);
                skill.m_level = level;
                skill.m_accumulator = accumulator;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None)
            return 0f;
        return GetSkill(skillType).m_level;
    }

    public float GetTotalSkill() => m_skillData.Values.Sum(s => s.m_level);

    /// <summary>Gains experience in a skill; a level-up is announced to the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
            return;
        Skill skill = GetSkill(skillType);
        float before = skill.m_level;
        if (!skill.Raise(factor))
            return;
        if (m_useSkillCap)
            RebalanceSkills(skillType);
        MessageHud.MessageType type = (int)before == 0 ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft;
        m_player?.Message(type, "$msg_skillup $skill_" + skill.m_info?.m_skill.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info?.m_icon);
    }

    /// <summary>On death: every skill loses the factor of its level, and its progress.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
        {
            float loss = pair.Value.m_level * factor;
            pair.Value.m_level -= loss;
            pair.Value.m_accumulator = 0f;
        }
        m_player?.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType skillType in Enum.GetValues(typeof(SkillType)))
        {
            if (skillType == SkillType.None || skillType == SkillType.All)
                continue;
            if (skillType.ToString().ToLowerInvariant() != (name ?? "").ToLowerInvariant() && (name ?? "").ToLowerInvariant() != "all")
                continue;
            Skill skill = GetSkill(skillType);
            skill.m_level += value;
            skill.m_level = Mathf.Clamp(skill.m_level, 0f, 100f);
            if (m_useSkillCap)
                RebalanceSkills(skillType);
            if (showMessage)
            {
                m_player?.Message(MessageHud.MessageType.TopLeft, "Skill increased " + skillType + ": " + (int)skill.m_level, 0, skill.m_info?.m_icon);
                Console.instance?.Print("Skill " + skillType + " = " + skill.m_level);
            }
            if ((name ?? "").ToLowerInvariant() != "all")
                return;
        }
        if ((name ?? "").ToLowerInvariant() != "all")
            Console.instance?.Print("Skill not found " + name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatResetSkill(string name)
    {
        foreach (SkillType skillType in Enum.GetValues(typeof(SkillType)))
        {
            if (skillType == SkillType.None || skillType == SkillType.All)
                continue;
            if (skillType.ToString().ToLowerInvariant() != (name ?? "").ToLowerInvariant() && (name ?? "").ToLowerInvariant() != "all")
                continue;
            ResetSkill(skillType);
            Console.instance?.Print("Skill " + skillType + " reset");
            if ((name ?? "").ToLowerInvariant() != "all")
                return;
        }
        if ((name ?? "").ToLowerInvariant() != "all")
            Console.instance?.Print("Skill not found " + name);
    }

    public void ResetSkill(SkillType skillType) => m_skillData.Remove(skillType);

    public void Clear() => m_skillData.Clear();

    /// <summary>With the skill cap on, the other skills shrink so the total stays at the cap.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebalanceSkills(SkillType skillType)
    {
        if (GetTotalSkill() < m_totalSkillCap)
            return;
        float level = GetSkillLevel(skillType);
        float room = m_totalSkillCap - level;
        float others = 0f;
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
            if (pair.Key != skillType)
                others += pair.Value.m_level;
        if (others <= 0f)
            return;
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
            if (pair.Key != skillType)
                pair.Value.m_level = pair.Value.m_level / others * room;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill value))
            return value;
        value = new Skill(GetSkillDef(skillType));
        m_skillData.Add(skillType, value);
        return value;
    }

    SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef skill in m_skills)
            if (skill != null && skill.m_skill == type)
                return skill;
        return null;
    }
}
