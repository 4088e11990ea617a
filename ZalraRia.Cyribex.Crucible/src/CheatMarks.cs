using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// Pure cheat-mark semantics. No game symbols live here; MonoMod wrappers map the verified
/// vanilla methods and Unity collections to these plain values.
/// </summary>
public static class CheatMarks
{
	/// <summary>
	/// Every action other than Cheat counts as quality-of-life; an undefined enum value throws
	/// instead of being treated as either.
	/// </summary>
	public static bool IsQol(GuardAction action)
	{
		Validate(action);
		return action != GuardAction.Cheat;
	}

	/// <summary>
	/// Postfix rule: the marked flag is ORed with its existing value and existing inputs.
	/// A QoL method may clear a mark only when every input in its scope was clean.
	/// </summary>
	public static bool Result(GuardAction action, bool anyInputMarked)
	{
		// Non-short-circuit OR, so IsQol always runs and validates the action. A cheat always
		// marks; a QoL action marks only when some input was marked.
		return !IsQol(action) | anyInputMarked;
	}

	/// <summary>
	/// Cheat actions may merge marked and clean stacks (the result is marked anyway); QoL actions
	/// may only merge stacks whose marks agree, so a mark is never diluted away.
	/// </summary>
	public static bool CanStack(GuardAction action, bool target, bool incoming)
	{
		return !IsQol(action) || target == incoming;
	}

	public static bool Split(bool sourceMarked)
	{
		return sourceMarked;
	}

	/// <summary>
	/// A crafted result is marked when the cost was skipped by a cheat, the station is marked,
	/// or any consumed input is marked.
	/// </summary>
	public static bool StorageCraft(IEnumerable<bool> consumedMarked, bool noCostCheat, bool stationMarked)
	{
		if (consumedMarked == null) throw new ArgumentNullException(nameof(consumedMarked));
		// Any() short-circuits on the first marked input; an empty sequence contributes nothing,
		// so a free craft at a clean station gives a clean result.
		return noCostCheat | stationMarked || consumedMarked.Any(static m => m);
	}

	public static GuardAudit Audit(GuardAction action, int markedBefore, int markedAfter, int incomingMarked = 0)
	{
		// The single | evaluates all three checks, but the exception names markedBefore even when
		// another count is the negative one.
		if (markedBefore < 0 | markedAfter < 0 | incomingMarked < 0)
			throw new ArgumentOutOfRangeException(nameof(markedBefore), "Counts must not be negative.");
		// Cheat actions are expected to add marks, so their counts are not compared.
		if (!IsQol(action)) return GuardAudit.Expected;
		// A QoL action may add no more marks than it received: before 2, incoming 1, after 3 is
		// Clean; after 4 is a Violation.
		return markedAfter <= markedBefore + incomingMarked ? GuardAudit.Clean : GuardAudit.Violation;
	}

	internal static void Validate(GuardAction action)
	{
		if (!Enum.IsDefined(typeof(GuardAction), action))
			throw new ArgumentException("Unknown guard action.", nameof(action));
	}
}

/// <summary>
/// One guarded user action; consumed inputs are reported as they are used.
/// </summary>
public sealed class GuardScope : IDisposable
{
	public string Product { get; }
	public GuardAction Action { get; }
	public bool? ConsumedMarked { get; private set; }
	public bool Disposed { get; private set; }

	readonly GuardScopes owner;

	internal GuardScope(GuardScopes owner, string product, GuardAction action)
	{
		this.owner = owner;
		Product = product;
		Action = action;
	}

	/// <summary>
	/// Null means nothing was reported yet; once any report is marked, the value stays true.
	/// </summary>
	public void ReportConsumed(bool marked) =>
		ConsumedMarked = (ConsumedMarked ?? false) || marked;

	internal void Close() => Disposed = true;

	public void Dispose()
	{
		// Disposing twice is harmless; the second call sees Disposed and does nothing.
		if (!Disposed) owner.End(this);
	}

	public override string ToString() =>
		$"{Product} {Action}{(ConsumedMarked is { } marked ? $" consumed-marked={marked}" : "")}";
}

/// <summary>
/// Nested scopes; the most recently entered one is current. Scopes may be disposed out of
/// order, so no assumption is made beyond depth safety.
/// </summary>
public sealed class GuardScopes
{
	public const int MaxDepth = 32;
	readonly List<GuardScope> active = [];

	/// <summary>
	/// The last-entered scope still active is current, even when an earlier one was disposed out of
	/// order.
	/// </summary>
	public GuardScope? Current => active.Count == 0 ? null : active[^1];
	public int Depth => active.Count;

	/// <summary>
	/// The most recently entered scope determines whether vanilla's guarded calls may preserve
	/// a clean result. A cheat scope deliberately leaves them cheat-marking.
	/// </summary>
	public bool ActiveQol => Current is not null && CheatMarks.IsQol(Current.Action);

	public GuardScope Begin(string product, GuardAction action)
	{
		if (string.IsNullOrWhiteSpace(product))
			throw new ArgumentException("Expected a product id.", nameof(product));
		CheatMarks.Validate(action);
		// The depth cap turns a leaked, never-disposed scope into an exception instead of
		// unbounded growth.
		if (active.Count >= MaxDepth)
			throw new InvalidOperationException("Too many nested achievement guard scopes; a scope was not disposed.");
		GuardScope scope = new(this, product, action);
		active.Add(scope);
		return scope;
	}

	internal void End(GuardScope scope)
	{
		// Remove works by position-independent lookup, so out-of-order disposal keeps the
		// remaining scopes in entry order.
		active.Remove(scope);
		scope.Close();
	}

	public void Reset()
	{
		// Close marks each scope disposed, so a later Dispose on a reset scope does not call End
		// again.
		foreach (GuardScope scope in active) scope.Close();
		active.Clear();
	}
}
