namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One Grindstone custom skill and where it moves.</summary>
public sealed class GrindstoneSkillMapping
{
    internal GrindstoneSkillMapping(string source, string target, string product, string legacyPublishKey)
    {
        Source = source;
        SourceId = SkillId.FromIdentity(source);
        Target = target;
        Product = product;
        LegacyPublishKey = legacyPublishKey;
    }

    /// <summary>The Grindstone identity.</summary>
    public string Source { get; }

    public SkillId SourceId { get; }

    /// <summary>The new identity, under this product's prefix.</summary>
    public string Target { get; }

    /// <summary>The product that takes the skill over.</summary>
    public string Product { get; }

    /// <summary>The key the skill published its level under before the move.</summary>
    public string LegacyPublishKey { get; }
}

/// <summary>
/// Grindstone's four custom skills and the identities they move to under
/// the cyribex prefix.
/// </summary>
public static class GrindstoneSkillsMap
{
    /// <summary>
    /// Grindstone identities are used as given here; they are not checked against the identity
    /// rules.
    /// </summary>
    public const string SourceMod = "com.GrindstoneSkills";

    public static IReadOnlyList<GrindstoneSkillMapping> Skills => Mappings;

    private static readonly GrindstoneSkillMapping[] Mappings =
    [
        new("grindstone_husbandry", "cyribex_husbandry", "Shepherd", "grindstone_husbandry_level"),
        new("grindstone_sailing", "cyribex_sailing", "Keel", "grindstone_sailing_level"),
        new("grindstone_foraging", "cyribex_foraging", "Saga", "grindstone_foraging_level"),
        new("grindstone_defense", "cyribex_defense", "Saga", "grindstone_defense_level"),
    ];

    public static bool TryMap(string source, out GrindstoneSkillMapping mapping)
    {
        // Matching is exact and case-sensitive; on no match the mapping comes back null.
        mapping = Mappings.FirstOrDefault(m => m.Source == source);
        return mapping != null;
    }

    /// <summary>
    /// Returns null for a target that is not in the map.
    /// </summary>
    public static GrindstoneSkillMapping ForTarget(string target) =>
        Mappings.FirstOrDefault(m => m.Target == target);

    /// <summary>
    /// The skill a product registers for a Grindstone skill: the new
    /// identity, importing from the Grindstone one, with the product's name,
    /// text and keys.
    /// </summary>
    public static SkillDefinition Definition(string source, string owner, string name, string description, float increaseStep = 1f, string publishKey = null, string textKey = null) =>
        TryMap(source, out GrindstoneSkillMapping mapping)
            ? new SkillDefinition(owner, mapping.Target, name, description, increaseStep, publishKey, [mapping.Source], textKey)
            : throw new ArgumentException("Not a GrindstoneSkills custom skill: " + source, nameof(source));

    /// <summary>The products that take over the domains of these vanilla skills.</summary>
    public static IReadOnlyDictionary<SkillId, string> VanillaDomains { get; } = new Dictionary<SkillId, string>
    {
        [VanillaSkills.Farming] = "Wildroot",
        [VanillaSkills.Cooking] = "Larder",
        [VanillaSkills.WoodCutting] = "Saga",
        [VanillaSkills.Pickaxes] = "Saga",
    };
}
