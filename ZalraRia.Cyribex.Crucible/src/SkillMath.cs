namespace ZalraRia.Cyribex.Crucible;

using System;

/// <summary>A skill's level and progress toward the next: the level is 0 to 100, and Accumulator is the experience gathered toward the next increase.</summary>
public readonly struct SkillProgress(float level, float accumulator)
{
    public float Level { get; } = level;

    public float Accumulator { get; } = accumulator;

    public static SkillProgress Zero => new(0f, 0f);

    public override string ToString() =>
        Level.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
        + " (+" + Accumulator.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")";
}

/// <summary>The result of raising a skill: its new progress, whether it levelled up, and what was added.</summary>
public readonly struct SkillRaise(SkillProgress progress, bool leveledUp, float gained)
{
    public SkillProgress Progress { get; } = progress;

    public bool LeveledUp { get; } = leveledUp;

    public float Gained { get; } = gained;
}

/// <summary>
/// Valheim's skill experience, pure. At level L the next increase needs
/// floor(L + 1) ^ 1.5 times 0.5, plus 0.5, experience.
/// </summary>
public static class SkillMath
{
    public const float MaxLevel = 100f;

    /// <summary>The experience the next level up needs from the current one.</summary>
    public static float NextLevelRequirement(float level) => MathF.Pow(MathF.Floor(level + 1f), 1.5f) * 0.5f + 0.5f;

    /// <summary>
    /// Adds experience: increase step times factor times gain rate; on a
    /// level up the progress starts over at zero.
    /// </summary>
    public static SkillRaise Raise(SkillProgress progress, float increaseStep, float factor, float gainRate = 1f)
    {
        // At the cap nothing is gained, and Gained reports 0.
        if (progress.Level >= MaxLevel)
        {
            return new SkillRaise(progress, false, 0f);
        }
        float gained = increaseStep * factor * gainRate;
        if (float.IsNaN(gained) || float.IsInfinity(gained))
        {
            return new SkillRaise(progress, false, 0f);
        }
        // Leftover experience beyond the requirement is discarded on a level up, and at most one
        // level is gained per call.
        float accumulator = progress.Accumulator + gained;
        return accumulator >= NextLevelRequirement(progress.Level)
            ? new SkillRaise(new SkillProgress(Clamp(progress.Level + 1f, 0f, MaxLevel), 0f), true, gained)
            : new SkillRaise(new SkillProgress(progress.Level, accumulator), false, gained);
    }

    /// <summary>The progress toward the next level, 0 to 1, zero at the cap.</summary>
    public static float LevelPercentage(SkillProgress progress) =>
        progress.Level >= MaxLevel ? 0f : Clamp(progress.Accumulator / NextLevelRequirement(progress.Level), 0f, 1f);

    /// <summary>
    /// Lowers the level by the factor's share of it and drops the progress
    /// toward the next, as on death.
    /// </summary>
    public static SkillProgress Lower(SkillProgress progress, float factor) =>
        new(progress.Level - progress.Level * factor, 0f);

    /// <summary>
    /// The factor a skill loses on one death: the player factor, times the
    /// world reduction rate, times the loss multiplier, clamped to 0 to 1.
    /// </summary>
    public static float DeathLossFactor(float deathLowerFactor, float worldReductionRate, float lossMultiplier)
    {
        float f = deathLowerFactor * worldReductionRate * lossMultiplier;
        // An infinite product clamps to 0 or 1 rather than being zeroed.
        return float.IsNaN(f) ? 0f : Clamp(f, 0f, 1f);
    }

    /// <summary>
    /// The skill command's raise: the level goes up by the delta, clamped,
    /// and the progress toward the next stays as it was.
    /// </summary>
    public static SkillProgress CheatRaise(SkillProgress progress, float delta) =>
        new(Clamp(Finite(progress.Level) + Finite(delta), 0f, MaxLevel), progress.Accumulator);

    /// <summary>The set command: the level, with nothing toward the next.</summary>
    public static SkillProgress SetLevel(float level) => new(Clamp(Finite(level), 0f, MaxLevel), 0f);

    /// <summary>The total experience from one level to another.</summary>
    public static float ExperienceToReach(float fromLevel, float toLevel)
    {
        float total = 0f;
        // The start is floored and the end is not, so going from 0 to 2.5 counts levels 0, 1 and
        // 2: 1 + 1.914 + 3.098, about 6.01.
        for (float level = MathF.Floor(Clamp(Finite(fromLevel), 0f, MaxLevel));
             level < Clamp(Finite(toLevel), 0f, MaxLevel);
             level++)
        {
            total += NextLevelRequirement(level);
        }
        return total;
    }

    /// <summary>The bonus at a level, as a fraction: the percentage given for level 100, scaled by the level, which counts up to the cap.</summary>
    public static float Share(float percentAt100, float level)
    {
        float bonus = MathF.Max(0f, Finite(percentAt100));
        // For example, 20 percent at level 50 gives 0.2 times 0.5, which is 0.1.
        return bonus / MaxLevel * Clamp(Finite(level) / MaxLevel, 0f, 1f);
    }

    /// <summary>Whether a level has reached a milestone; a milestone above the cap is never reached.</summary>
    public static bool Reaches(float level, float milestone) => milestone <= MaxLevel && level >= milestone;

    /// <summary>
    /// The experience a gain lands with: the earned factor times the
    /// modifier multiplier times the setting multiplier, finite and not
    /// negative.
    /// </summary>
    public static float ExperienceFactor(float factor, float modifierMultiplier, float settingMultiplier)
    {
        float v = factor * modifierMultiplier * settingMultiplier;
        return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;
    }

    internal static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    internal static float Finite(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
}

/// <summary>The level a skill publishes: finite and 0 to 100.</summary>
public static class PublishedLevel
{
    public static float Sanitize(float level) => SkillMath.Clamp(SkillMath.Finite(level), 0f, SkillMath.MaxLevel);
}
