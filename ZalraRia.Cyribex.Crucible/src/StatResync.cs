/*
 * Decides whether raw stats may be copied into the achievement stats, and plans and converts that
 * copy. ResyncFacts holds the inputs as read-only flags, and With returns a changed copy. Check
 * reduces those flags to a single refusal, and Describe turns it into a message. Plan compares the
 * two stat tables without reading any facts, so the caller decides whether to run it after Check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

public sealed class ResyncFacts
{
	public bool Enabled { get; }
	public bool SteppedAside { get; }
	public bool ProfileUsedCheats { get; }
	public bool WorldCheated { get; }
	public bool MarkedItemsHeld { get; }
	public bool CheatsForgiven { get; }

	public ResyncFacts(
		bool enabled,
		bool steppedAside,
		bool profileUsedCheats,
		bool worldCheated,
		bool markedItemsHeld,
		bool cheatsForgiven)
	{
		Enabled = enabled;
		SteppedAside = steppedAside;
		ProfileUsedCheats = profileUsedCheats;
		WorldCheated = worldCheated;
		MarkedItemsHeld = markedItemsHeld;
		CheatsForgiven = cheatsForgiven;
	}

	/// <summary>
	/// A null argument keeps the current value, so With(worldCheated: true) copies every other flag
	/// unchanged.
	/// </summary>
	public ResyncFacts With(
		bool? enabled = null,
		bool? steppedAside = null,
		bool? profileUsedCheats = null,
		bool? worldCheated = null,
		bool? markedItemsHeld = null,
		bool? cheatsForgiven = null) =>
		new(
			enabled ?? Enabled,
			steppedAside ?? SteppedAside,
			profileUsedCheats ?? ProfileUsedCheats,
			worldCheated ?? WorldCheated,
			markedItemsHeld ?? MarkedItemsHeld,
			cheatsForgiven ?? CheatsForgiven);
}

public readonly struct StatChange
{
	public int Stat { get; }
	public float From { get; }
	public float To { get; }

	public StatChange(int stat, float from, float to)
	{
		Stat = stat;
		From = from;
		To = to;
	}

	public override string ToString() => $"{Stat}: {From} -> {To}";
}

public static class StatResync
{
	public const int RawTable = 0;
	public const int AchievementTable = 1;
	const float Epsilon = 0.001f;

	public static ResyncRefusal Check(ResyncFacts facts)
	{
		if (facts is null) throw new ArgumentNullException(nameof(facts));
		if (!facts.Enabled) return ResyncRefusal.Disabled;
		if (facts.SteppedAside) return ResyncRefusal.SteppedAside;
		// Forgiveness comes after Disabled and SteppedAside, so it cannot lift those two, but it
		// does override all three cheat refusals. For example, enabled, not stepped aside,
		// forgiven and world cheated gives None.
		if (facts.CheatsForgiven) return ResyncRefusal.None;
		if (facts.ProfileUsedCheats) return ResyncRefusal.ProfileUsedCheats;
		if (facts.WorldCheated) return ResyncRefusal.WorldCheated;
		if (facts.MarkedItemsHeld) return ResyncRefusal.MarkedItemsHeld;
		return ResyncRefusal.None;
	}

	public static string Describe(ResyncRefusal refusal) => refusal switch
	{
		ResyncRefusal.None => "",
		ResyncRefusal.Disabled => "Stat resync is turned off.",
		ResyncRefusal.SteppedAside => "AchievementSync is installed and keeps the achievement stats.",
		ResyncRefusal.ProfileUsedCheats => "This character has used cheats, so past stats are not copied to achievements.",
		ResyncRefusal.WorldCheated => "This world uses cheated world modifiers, so past stats are not copied to achievements.",
		ResyncRefusal.MarkedItemsHeld => "The inventory holds items obtained through cheats, so past stats are not copied to achievements.",
		_ => throw new ArgumentException("Unknown resync refusal.", nameof(refusal))
	};

	public static IReadOnlyList<StatChange> Plan(
		IReadOnlyDictionary<int, float> raw,
		IReadOnlyDictionary<int, float> achievement)
	{
		if (raw is null) throw new ArgumentNullException(nameof(raw));
		if (achievement is null) throw new ArgumentNullException(nameof(achievement));

		var changes = new List<StatChange>();
		// Sorting by key orders the returned changes by stat id, whatever the dictionary's own
		// order.
		foreach (var pair in raw.OrderBy(static p => p.Key))
		{
			float value = pair.Value;
			// Only finite positive raw values are planned, so a raw zero, negative, NaN or
			// infinite stat is skipped.
			if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0f) continue;
			// A missing or non-finite achievement value counts as zero, so a raw 5 with no entry
			// gives the change 0 -> 5.
			float current = achievement.TryGetValue(pair.Key, out var existing) &&
				!double.IsNaN(existing) && !double.IsInfinity(existing)
				? existing
				: 0f;
			// Only raises larger than Epsilon are kept, so the plan never lowers a stat. For
			// example, a raw 3.0005 against 3 is skipped.
			if (value - current > Epsilon) changes.Add(new StatChange(pair.Key, current, value));
		}
		return changes;
	}

	/// <summary>
	/// Clamps a stat to the platform's unsigned range: NaN, negative and zero become zero,
	/// values past the range saturate, and the rest are floored.
	/// </summary>
	public static uint PlatformValue(float value)
	{
		if (float.IsNaN(value) || value <= 0f) return 0;
		// Values at or past the range, including positive infinity, saturate instead of
		// overflowing the cast. For example, 5e9 gives uint.MaxValue, while 7.9 floors to 7.
		if (value >= uint.MaxValue) return uint.MaxValue;
		return (uint)System.Math.Floor(value);
	}
}
