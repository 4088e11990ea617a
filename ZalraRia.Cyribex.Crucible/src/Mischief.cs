using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// Pure model of Mischief: a fixed list of gameplay categories, each a family of commands with
/// one server-side policy between <c>Everyone</c>, <c>Listed</c>, and <c>Admins</c>.
/// </summary>
public static class MischiefCategories
{
	/// <summary>Default for a command carrying no category: the strictest scope.</summary>
	public const MischiefCategory Untagged = MischiefCategory.World;

	/// <summary>Case-insensitive; a number or a leading minus is rejected.</summary>
	public static bool TryParse(string text, out MischiefCategory category)
	{
		// The out value is Untagged even on failure.
		category = Untagged;
		string value = text?.Trim();
		// Without these checks Enum.TryParse would accept numeric strings.
		if (string.IsNullOrEmpty(value) || char.IsDigit(value[0]) || value[0] == '-') return false;
		// IsDefined also rejects combined values the parse can produce, such as comma lists.
		return Enum.TryParse(value, true, out category) && Enum.IsDefined(typeof(MischiefCategory), category);
	}

	internal static void Validate(MischiefCategory category)
	{
		if (!Enum.IsDefined(typeof(MischiefCategory), category))
			throw new ArgumentException("Unknown cheat category.", nameof(category));
	}

	/// <summary>
	/// Every category in a fixed order - the one list the settings, console lines, gate
	/// wording and self-tests all read.
	/// </summary>
	public static IReadOnlyList<MischiefCategory> All { get; } = new MischiefCategory[]
	{
		MischiefCategory.Personal, MischiefCategory.Economy, MischiefCategory.World,
		MischiefCategory.Information, MischiefCategory.Travel, MischiefCategory.Progress
	};
}

/// <summary>
/// The players the <c>Listed</c> level opens. Ids are kept in a normalised form: a platform
/// qualified id (<c>Platform_rest</c>, with the Steam prefix spelled canonically), or bare
/// digits, which are taken as a Steam id.
/// </summary>
public sealed class MischiefPlayers
{
	public const int MaxEntries = 512;
	const string Steam = "Steam";

	readonly System.Collections.Generic.HashSet<string> ids;
	readonly string[] ordered;

	MischiefPlayers(IEnumerable<string> normalized)
	{
		// The sorted, distinct order gives Format and Ids a stable output for equal sets.
		ordered = [.. normalized.Distinct(StringComparer.Ordinal).OrderBy(static x => x, StringComparer.Ordinal)];
		ids = new System.Collections.Generic.HashSet<string>(ordered, StringComparer.Ordinal);
	}

	public int Count => ordered.Length;

	/// <summary>Normalised ids, ordinally sorted.</summary>
	public IReadOnlyList<string> Ids => ordered;

	public static MischiefPlayers Empty { get; } = new([]);

	/// <summary>
	/// The normalised form of an id; null when it is empty, longer than 96 characters, holds
	/// characters other than letters, digits, '_', '-' and '.', or has an empty part on either
	/// side of its first underscore.
	/// </summary>
	public static string Normalize(string id)
	{
		string value = id?.Trim();
		if (string.IsNullOrEmpty(value) || value.Length > 96) return null;
		foreach (char ch in value)
			if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-' && ch != '.') return null;
		int separator = value.IndexOf('_');
		if (separator < 0)
			return value.All(char.IsDigit)
				? Steam + "_" + value // bare digits are the Steam convention
				: null;

		// A leading underscore gives an empty platform and is rejected.
		string platform = value[..separator].Length == 0 ? null : value[..separator];
		string rest = value[(separator + 1)..];
		if (platform is null || rest.Length == 0) return null;
		// Only the Steam prefix is recased; other platforms keep their given case and compare
		// ordinally.
		if (string.Equals(platform, Steam, StringComparison.OrdinalIgnoreCase)) platform = Steam;
		return platform + "_" + rest;
	}

	/// <summary>
	/// Splits a comma- (or semicolon-, or newline-) separated list; empty pieces drop, normalised
	/// duplicates collapse. <paramref name="rejected" /> carries every piece that normalised to
	/// nothing, and pieces past <see cref="MaxEntries" /> (a distinct hostile list could otherwise
	/// grow the list without bound).
	/// </summary>
	public static MischiefPlayers Parse(string text, out IReadOnlyList<string> rejected)
	{
		var bad = new List<string>();
		var kept = new List<string>();
		var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
		// With \r and \n both separators, CRLF lists split cleanly.
		foreach (string piece in (text ?? "").Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
		{
			string trimmed = piece.Trim();
			if (trimmed.Length == 0) continue;
			string normalized = Normalize(trimmed);
			if (normalized is null) { bad.Add(trimmed); continue; }
			// Duplicates are checked before the cap, so a repeat of a kept id is neither kept nor
			// rejected.
			if (seen.Contains(normalized)) continue;
			// Past MaxEntries, new distinct ids are reported as rejected, not dropped silently.
			if (kept.Count >= MaxEntries) { bad.Add(trimmed); continue; }
			seen.Add(normalized);
			kept.Add(normalized);
		}
		rejected = bad;
		// An empty result reuses the shared Empty instance.
		return kept.Count == 0 ? Empty : new MischiefPlayers(kept);
	}

	/// <summary>True when this list names <paramref name="platformId" />, given in any
	/// <see cref="Normalize" />-able shape.</summary>
	public bool Contains(string platformId)
	{
		string value = Normalize(platformId);
		// An unnormalisable id never matches, even when the list is empty.
		return value is not null && ids.Contains(value);
	}

	public string Format() => string.Join(",", ordered);

	public override string ToString() => Format();
}

/// <summary>
/// Each category's allowed audience, plus the players the <see cref="MischiefAccess.Listed" />
/// level opens.
/// </summary>
public sealed class MischiefPolicy
{
	public const MischiefAccess DefaultAccess = MischiefAccess.Admins;

	/// <summary>The config section every Mischief setting lives under.</summary>
	public const string Section = "Mischief";

	public const string ListedKey = "ListedPlayers";

	readonly MischiefAccess[] access;

	/// <summary>Platform ids (any <see cref="MischiefPlayers.Normalize"/>-able shape) the
	/// <see cref="MischiefAccess.Listed"/> level opens, beside admins.</summary>
	public MischiefPlayers Listed { get; }

	MischiefPolicy(MischiefAccess[] access, MischiefPlayers listed)
	{
		this.access = access;
		Listed = listed;
	}

	public MischiefAccess Access(MischiefCategory category)
	{
		MischiefCategories.Validate(category);
		// Indexes by the enum value, so category values must stay 0..n-1 in the same order as
		// MischiefCategories.All.
		return access[(int)category];
	}

	public MischiefPolicy With(MischiefCategory category, MischiefAccess value)
	{
		MischiefCategories.Validate(category);
		if (!Enum.IsDefined(typeof(MischiefAccess), value))
			throw new ArgumentException("Unknown access level.", nameof(value));
		// The array is cloned so policies stay immutable and can share Listed safely.
		var copy = (MischiefAccess[])access.Clone();
		copy[(int)category] = value;
		return new MischiefPolicy(copy, Listed);
	}

	public MischiefPolicy WithListed(MischiefPlayers listed) =>
		new(access, listed ?? throw new ArgumentNullException(nameof(listed)));

	/// <summary>
	/// Reads every category setting through <paramref name="read" /> and parses
	/// <paramref name="listed" />, defaulting anything missing to
	/// <see cref="DefaultAccess" /> / <see cref="MischiefPlayers.Empty" />. Accepts the enum
	/// name case-insensitively; a present value that is a number or no known name counts
	/// as invalid, is named in <paramref name="invalid" />, and keeps the default.
	/// </summary>
	public static MischiefPolicy FromSettings(
		Func<string, string> read, string listed, out IReadOnlyList<string> invalid)
	{
		if (read is null) throw new ArgumentNullException(nameof(read));
		var bad = new List<string>();
		// The array is sized from All and indexed by the enum value, which assumes the two cover
		// the same range.
		var access = new MischiefAccess[MischiefCategories.All.Count];
		foreach (MischiefCategory category in MischiefCategories.All)
		{
			string text = read(SettingKey(category))?.Trim();
			MischiefAccess value = DefaultAccess;
			// Not a digit-first token (ToString of a defined constant round-trips, and a
			// number would rebind an existing enum member to a new meaning).
			if (!string.IsNullOrEmpty(text) && !char.IsDigit(text[0]) &&
				Enum.TryParse(text, ignoreCase: true, out MischiefAccess parsed) &&
				Enum.IsDefined(typeof(MischiefAccess), parsed))
				value = parsed;
			else if (!string.IsNullOrEmpty(text)) bad.Add(SettingKey(category) + "=" + text);
			access[(int)category] = value;
		}
		// A null listed text parses to the empty list.
		var players = MischiefPlayers.Parse(listed, out var rejected);
		foreach (string token in rejected) bad.Add(ListedKey + ": " + token);
		invalid = bad;
		return new MischiefPolicy(access, players);
	}

	/// <summary>Admins satisfy every level; otherwise by <see cref="Access(MischiefCategory)" />.</summary>
	public bool Grants(MischiefCategory category, bool isAdmin, string platformId, out ConfigBlockReason reason)
	{
		reason = ConfigBlockReason.None;
		switch (Access(category))
		{
			case MischiefAccess.Everyone:
				return true;
			case MischiefAccess.Listed:
				// Admins pass Listed too; an unlisted non-admin gets MischiefDenied, not NotAdmin.
				if (isAdmin || Listed.Contains(platformId)) return true;
				reason = ConfigBlockReason.MischiefDenied;
				return false;
			case MischiefAccess.Admins:
				if (isAdmin) return true;
				reason = ConfigBlockReason.NotAdmin;
				return false;
			default:
				reason = ConfigBlockReason.MischiefDenied; // corrupt concrete scope fails closed
				return false;
		}
	}

	/// <summary>
	/// Each category's access level and the number of listed players.
	/// </summary>
	public override string ToString() =>
		string.Join(" ", MischiefCategories.All.Select(c => c + "=" + access[(int)c])) + " listed=" + Listed.Count;

	/// <summary>The config key of a category's setting.</summary>
	public static string SettingKey(MischiefCategory category)
	{
		MischiefCategories.Validate(category);
		// The key is the enum name itself, so renaming a category changes its config key.
		return category.ToString();
	}

	/// <summary>
	/// Every category starts at Admins, with no listed players.
	/// </summary>
	public static MischiefPolicy Default { get; } = new(
		[.. MischiefCategories.All.Select(_ => DefaultAccess)],
		MischiefPlayers.Empty);
}

public sealed class MischiefDecision
{
	public MischiefCategory Category { get; }
	public bool Allowed { get; }
	public ConfigBlockReason Reason { get; }
	public ConfigValueSource Source { get; }
	public bool RequiresServerAmendment { get; }
	public bool ProductActive { get; }
	public MischiefAccess? Access { get; }
	public AuthorityDecision Authority { get; }

	internal MischiefDecision(
		MischiefCategory category, bool allowed, ConfigBlockReason reason, ConfigValueSource source,
		bool amend, bool active, MischiefAccess? access, AuthorityDecision authority)
	{
		Category = category;
		Allowed = allowed;
		Reason = reason;
		Source = source;
		RequiresServerAmendment = amend;
		ProductActive = active;
		Access = access;
		Authority = authority;
	}

	public T Effective<T>(ScopedValue<T> value) =>
		(value ?? throw new ArgumentNullException(nameof(value))).Effective(Source);

	public string Message => AuthorityGate.Describe(Reason);

	public override string ToString() =>
		Category + ": " + (Allowed ? "Allowed" : "Blocked:" + Reason) +
		" source=" + Source + (Access is { } a ? " policy=" + a : "") +
		(RequiresServerAmendment ? " amend" : "") + (ProductActive ? "" : " product-off");
}
