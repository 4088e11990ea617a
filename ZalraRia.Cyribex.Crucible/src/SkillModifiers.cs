/*
 * Keeps a shared, lock-guarded list of per-skill modifiers and folds them per skill into an
 * experience multiplier, a level bonus and a death loss multiplier. Add returns a SkillModifier
 * handle whose Value setter and Dispose call back into the collection that made it. Every
 * effective change raises Revision, so a reader can cache folded results and recompute them only
 * when Revision differs from what it last saw.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>One product's modifier on a skill: disposing it takes it off.</summary>
public sealed class SkillModifier : IDisposable
{
    /// <summary>
    /// The collection this handle was added to; the Value setter and Dispose both call back into
    /// it.
    /// </summary>
    private readonly SkillModifiers modifiers;
    /// <summary>
    /// Read and written through Volatile so that a value set on one thread is seen by folds running
    /// on another.
    /// </summary>
    private float value;

    internal SkillModifier(SkillModifiers modifiers, string owner, SkillId skill, SkillModifierKind kind, float value)
    {
        this.modifiers = modifiers;
        Owner = owner;
        Skill = skill;
        Kind = kind;
        this.value = value;
        Active = true;
    }

    /// <summary>The product that placed it.</summary>
    public string Owner { get; }

    public SkillId Skill { get; }

    public SkillModifierKind Kind { get; }

    /// <summary>False once disposed, when the value can no longer be set.</summary>
    public bool Active { get; internal set; }

    public float Value
    {
        get => Volatile.Read(ref value);
        set
        {
            // A handle taken off by Dispose or RemoveOwner no longer counts toward any total, so
            // writes to it are refused.
            if (!Active)
            {
                throw new ObjectDisposedException(nameof(SkillModifier));
            }
            // Checked against the kind fixed at creation: a Level value may be negative, but the
            // multiplier kinds may not.
            SkillModifiers.Validate(Kind, value, nameof(value));
            Volatile.Write(ref this.value, value);
            // Raises the revision even when the new value equals the old one.
            modifiers.Touch();
        }
    }

    /// <summary>
    /// A second call does nothing: Remove finds the handle inactive and leaves the revision as it
    /// was.
    /// </summary>
    public void Dispose() => modifiers.Remove(this);
}

/// <summary>
/// The modifiers products place on skills: experience and death loss
/// values multiply, level values add. Every change raises the revision.
/// </summary>
public sealed class SkillModifiers
{
    public const float MaximumExperienceMultiplier = 100f;

    public const float MaximumDeathLossMultiplier = 10f;

    private readonly object gate = new();
    private readonly List<SkillModifier> modifiers = new();
    private long revision;

    public long Revision => Interlocked.Read(ref revision);

    /// <summary>Raises the revision after a change.</summary>
    internal void Touch() => Interlocked.Increment(ref revision);

    public SkillModifier Add(string owner, SkillId skill, SkillModifierKind kind, float value)
    {
        if (string.IsNullOrWhiteSpace(owner))
        {
            throw new ArgumentException("A modifier needs its product's id.", nameof(owner));
        }
        if (!Enum.IsDefined(typeof(SkillModifierKind), kind))
        {
            throw new ArgumentException("Unknown modifier kind.", nameof(kind));
        }
        // Checked before the handle exists, so a rejected value leaves both the list and the
        // revision unchanged.
        Validate(kind, value, nameof(value));
        SkillModifier modifier = new(this, owner, skill, kind, value);
        lock (gate)
        {
            modifiers.Add(modifier);
        }
        Touch();
        return modifier;
    }

    internal static void Validate(SkillModifierKind kind, float value, string parameter)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            throw new ArgumentException("Modifier values must be finite.", parameter);
        }
        if (kind != SkillModifierKind.Level && value < 0f)
        {
            throw new ArgumentOutOfRangeException(parameter, "Multipliers cannot be negative.");
        }
    }

    internal void Remove(SkillModifier modifier)
    {
        bool removed;
        lock (gate)
        {
            // Active is tested and cleared under the same lock, so when two Dispose calls race,
            // only one of them raises the revision.
            removed = modifier.Active && modifiers.Remove(modifier);
            modifier.Active = false;
        }
        if (removed)
        {
            Touch();
        }
    }

    /// <summary>Takes off one product's modifiers, all of them.</summary>
    public int RemoveOwner(string owner)
    {
        int removed;
        lock (gate)
        {
            // Copied to an array first because the list cannot change while it is being
            // enumerated. The owner match is exact and case-sensitive.
            SkillModifier[] taken = modifiers.Where(m => m.Owner == owner).ToArray();
            foreach (SkillModifier modifier in taken)
            {
                modifier.Active = false;
                modifiers.Remove(modifier);
            }
            removed = taken.Length;
        }
        if (removed > 0)
        {
            // The whole batch raises the revision by one step; an owner with no modifiers leaves
            // it unchanged and gets 0.
            Touch();
        }
        return removed;
    }

    public IReadOnlyList<SkillModifier> For(SkillId skill)
    {
        lock (gate)
        {
            // A copied snapshot: modifiers added or removed later do not appear in it.
            return modifiers.Where(m => m.Skill == skill).ToArray();
        }
    }

    private float[] Values(SkillId skill, SkillModifierKind kind)
    {
        lock (gate)
        {
            // Values are read while the lock is held, so each fold works on one consistent set
            // even if handles change afterwards.
            return modifiers.Where(m => m.Skill == skill && m.Kind == kind).Select(m => m.Value).ToArray();
        }
    }

    /// <summary>The multiplied experience factor for a gain, clamped to 0 through 100.</summary>
    public float ExperienceMultiplier(SkillId skill)
    {
        float value = 1f;
        // With no experience modifiers the product stays 1. For example, 2 and 0.5 give 1, while
        // 20 and 10 give 200, which is clamped to 100; a single 0 stops all gains.
        foreach (float v in Values(skill, SkillModifierKind.Experience))
        {
            value *= v;
        }
        return SkillMath.Clamp(value, 0f, MaximumExperienceMultiplier);
    }

    /// <summary>The summed level bonus, clamped to -100 through 100.</summary>
    public float LevelBonus(SkillId skill)
    {
        float value = 0f;
        // Summed from 0; for example, +15 and -5 give 10.
        foreach (float v in Values(skill, SkillModifierKind.Level))
        {
            value += v;
        }
        return SkillMath.Clamp(value, -100f, MaximumExperienceMultiplier);
    }

    /// <summary>The multiplied death loss factor, clamped to 0 through 10.</summary>
    public float DeathLossMultiplier(SkillId skill)
    {
        float value = 1f;
        // For example, 3 and 4 give 12, which is clamped to 10; a single 0 removes death loss for
        // the skill.
        foreach (float v in Values(skill, SkillModifierKind.DeathLoss))
        {
            value *= v;
        }
        return SkillMath.Clamp(value, 0f, MaximumDeathLossMultiplier);
    }

    /// <summary>The level with the bonus, floored at zero.</summary>
    public float EffectiveLevel(SkillId skill, float level) =>
        MathF.Max(0f, SkillMath.Finite(level) + LevelBonus(skill));
}
