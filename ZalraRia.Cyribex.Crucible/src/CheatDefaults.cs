using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// Review helpers for cheat settings: a cheat must default to its safe value and carry a
/// Mischief category.
/// </summary>
public static class CheatDefaults
{
	/// <summary>Null when <paramref name="defaultValue" /> equals the safe default; else a
	/// message naming both values.</summary>
	public static string Review<T>(string key, T defaultValue, T safeValue)
	{
		if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Expected a setting key.", nameof(key));
		// Uses the type's default equality, so for reference types without value equality two
		// equal-looking values still produce a message.
		if (EqualityComparer<T>.Default.Equals(defaultValue, safeValue)) return null;
		// Invariant culture keeps the message identical regardless of the player's locale, e.g.
		// 1.5 never prints as 1,5.
		string safeText = Convert.ToString(safeValue, CultureInfo.InvariantCulture);
		return $"{key} defaults to {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}; a cheat must default to its safe value {safeText}.";
	}

	/// <summary>
	/// Reports a cheat setting bound without a Mischief category; such a setting is treated as
	/// <see cref="MischiefCategory.World" />, the strictest.
	/// </summary>
	public static string ReviewCategory(string key, MischiefCategory? category)
	{
		if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Expected a setting key.", nameof(key));
		// Null is returned when a category is present, matching Review, where null means no
		// finding.
		return category is null
			? $"{key} has no Mischief category; it is treated as {MischiefCategory.World} (strictest). Bind it with a category."
			: null;
	}
}
