/*
 * Names the game's built-in skill ids and maps between those names and SkillId values. Each id is
 * a static field built from the game's enum number. The private Names table pairs every field with
 * its name and backs All, TryParse and NameOf, which both scan it in order. The numbers fall into
 * two runs, 1 to 14 and 100 upward, and 109 is not listed.
 */
namespace ZalraRia.Cyribex.Crucible;


using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The vanilla skill ids, the values of Valheim's own Skills.SkillType enum.
/// </summary>
public static class VanillaSkills
{
    public static readonly SkillId Swords = SkillId.Vanilla(1);

    public static readonly SkillId Knives = SkillId.Vanilla(2);

    public static readonly SkillId Clubs = SkillId.Vanilla(3);

    public static readonly SkillId Polearms = SkillId.Vanilla(4);

    public static readonly SkillId Spears = SkillId.Vanilla(5);

    public static readonly SkillId Blocking = SkillId.Vanilla(6);

    public static readonly SkillId Axes = SkillId.Vanilla(7);

    public static readonly SkillId Bows = SkillId.Vanilla(8);

    public static readonly SkillId ElementalMagic = SkillId.Vanilla(9);

    public static readonly SkillId BloodMagic = SkillId.Vanilla(10);

    public static readonly SkillId Unarmed = SkillId.Vanilla(11);

    public static readonly SkillId Pickaxes = SkillId.Vanilla(12);

    public static readonly SkillId WoodCutting = SkillId.Vanilla(13);

    public static readonly SkillId Crossbows = SkillId.Vanilla(14);

    /// <summary>
    /// The second run starts at 100; no numbers between 14 and 100 are used here.
    /// </summary>
    public static readonly SkillId Jump = SkillId.Vanilla(100);

    public static readonly SkillId Sneak = SkillId.Vanilla(101);

    public static readonly SkillId Run = SkillId.Vanilla(102);

    public static readonly SkillId Swim = SkillId.Vanilla(103);

    public static readonly SkillId Fishing = SkillId.Vanilla(104);

    public static readonly SkillId Cooking = SkillId.Vanilla(105);

    public static readonly SkillId Farming = SkillId.Vanilla(106);

    public static readonly SkillId Crafting = SkillId.Vanilla(107);

    public static readonly SkillId Dodge = SkillId.Vanilla(108);

    public static readonly SkillId Ride = SkillId.Vanilla(110);

    /// <summary>The vanilla skills by name.</summary>
    public static IReadOnlyList<KeyValuePair<string, SkillId>> All => Names;

    /// <summary>
    /// Matching ignores case, so "woodcutting" and "WoodCutting" both give the id built from 13.
    /// When nothing matches, the id is left at its default and false is returned.
    /// </summary>
    public static bool TryParse(string name, out SkillId id)
    {
        foreach (KeyValuePair<string, SkillId> pair in Names)
        {
            if (string.Equals(pair.Key, name, System.StringComparison.OrdinalIgnoreCase))
            {
                id = pair.Value;
                return true;
            }
        }
        id = default;
        return false;
    }

    /// <summary>
    /// Returns the table's spelling, such as "WoodCutting"; an id not in the table, 109 for
    /// example, gives null.
    /// </summary>
    public static string NameOf(SkillId id) => Names.Where(pair => pair.Value == id).Select(pair => pair.Key).FirstOrDefault();

    /// <summary>
    /// Must stay below the id fields: static initializers run in textual order, so placed above
    /// them this table would copy the fields before they were assigned and hold only their default
    /// values. Its order is also the order in which All lists the skills.
    /// </summary>
    private static readonly KeyValuePair<string, SkillId>[] Names =
    [
        new("Swords", Swords),
        new("Knives", Knives),
        new("Clubs", Clubs),
        new("Polearms", Polearms),
        new("Spears", Spears),
        new("Blocking", Blocking),
        new("Axes", Axes),
        new("Bows", Bows),
        new("ElementalMagic", ElementalMagic),
        new("BloodMagic", BloodMagic),
        new("Unarmed", Unarmed),
        new("Pickaxes", Pickaxes),
        new("WoodCutting", WoodCutting),
        new("Crossbows", Crossbows),
        new("Jump", Jump),
        new("Sneak", Sneak),
        new("Run", Run),
        new("Swim", Swim),
        new("Fishing", Fishing),
        new("Cooking", Cooking),
        new("Farming", Farming),
        new("Crafting", Crafting),
        new("Dodge", Dodge),
        new("Ride", Ride),
    ];
}
