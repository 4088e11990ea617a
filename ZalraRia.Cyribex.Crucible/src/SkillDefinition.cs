namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A skill a product created: the identity that fixes its id, the English
/// name, the translation key it is shown under, the increase step, the key
/// the skill publishes its level under, and the identities of old skills
/// it imports its level from.
/// </summary>
public sealed class SkillDefinition
{
    public SkillDefinition(string owner, string identity, string name, string description, float increaseStep = 1f, string publishKey = null, IEnumerable<string> importFrom = null, string textKey = null)
    {
        if (string.IsNullOrWhiteSpace(owner))
        {
            throw new ArgumentException("A skill needs its product's id.", nameof(owner));
        }
        Identity = SkillIdentities.Require(identity, nameof(identity));
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A skill needs an English name.", nameof(name));
        }
        // The step must be finite and greater than 0, and at most 100.
        if (float.IsNaN(increaseStep) || float.IsInfinity(increaseStep) || increaseStep <= 0f || increaseStep > SkillMath.MaxLevel)
        {
            throw new ArgumentOutOfRangeException(nameof(increaseStep), "The increase step is above 0 and at most 100.");
        }
        Owner = owner;
        Name = name.Trim();
        Description = description ?? "";
        IncreaseStep = increaseStep;
        // Computed from the identity as passed; Require is not assumed to return it unchanged.
        Id = SkillId.FromIdentity(identity);
        // Only whitespace is removed, so punctuation in the name stays in the command name.
        CommandName = new string(Name.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        // The default key adds 6 characters, so a long identity can push it over the 64-character
        // limit and throw here.
        PublishKey = publishKey ?? identity + "_level";
        if (!SkillIdentities.IsValid(PublishKey))
        {
            throw new ArgumentException("Publish keys are 3 to 64 characters of a-z, 0-9, '_' and '.'.", nameof(publishKey));
        }
        NameKey = textKey ?? identity;
        if (!TranslationJson.IsValidKey(NameKey))
        {
            // Without textKey the identity itself must be a valid translation key.
            throw new ArgumentException(textKey == null ? "This identity is not a translation key; pass textKey." : "Invalid text key.", nameof(textKey));
        }
        DescriptionKey = NameKey + "_description";
        if (!TranslationJson.IsValidKey(DescriptionKey))
        {
            throw new ArgumentException("The text key is too long.", nameof(textKey));
        }
        List<string> sources = new();
        foreach (string source in importFrom ?? Array.Empty<string>())
        {
            SkillIdentities.Require(source, nameof(importFrom));
            if (source == identity)
            {
                throw new ArgumentException("A skill cannot import from itself.", nameof(importFrom));
            }
            // Duplicate sources are dropped, keeping first-seen order, which sets the import
            // priority.
            if (!sources.Contains(source))
            {
                sources.Add(source);
            }
        }
        ImportFrom = sources.AsReadOnly();
    }

    public string Owner { get; }

    /// <summary>The skill's identity, which fixes its id.</summary>
    public string Identity { get; }

    public SkillId Id { get; }

    /// <summary>The English name, trimmed.</summary>
    public string Name { get; }

    public string Description { get; }

    public float IncreaseStep { get; }

    /// <summary>The name in lowercase and without spaces, for the skill command.</summary>
    public string CommandName { get; }

    /// <summary>The key the skill publishes its level under; by default the identity with "_level".</summary>
    public string PublishKey { get; }

    /// <summary>The translation key of the name; by default the identity.</summary>
    public string NameKey { get; }

    /// <summary>The translation key of the description: the name key with "_description".</summary>
    public string DescriptionKey { get; }

    /// <summary>Other skills this one continues: the first of them with a saved level is imported, once.</summary>
    public IReadOnlyList<string> ImportFrom { get; }

    public override string ToString() => Identity + " (" + Id + ")";
}

/// <summary>A skill definition's claim, released by disposing it.</summary>
public sealed class SkillRegistration : IDisposable
{
    private readonly SkillRegistry registry;

    internal SkillRegistration(SkillRegistry registry, SkillDefinition definition)
    {
        this.registry = registry;
        Definition = definition;
    }

    public SkillDefinition Definition { get; }

    /// <summary>
    /// Release is handed to the registry; whether repeated disposal is allowed depends on Remove.
    /// </summary>
    public void Dispose() => registry.Remove(this);
}
