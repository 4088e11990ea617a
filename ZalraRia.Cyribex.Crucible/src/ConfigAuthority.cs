using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// Presence timeout, explicit about the cost: slow servers can be Absent for one connection.
/// </summary>
public sealed class ServerPresenceTimer
{
	double started;
	double timeout;

	public double TimeoutSeconds
	{
		get => timeout;
		set
		{
			// NaN fails every comparison, so it is tested explicitly; the bounds are 0 exclusive
			// and 300 inclusive.
			if (double.IsNaN(value) || value <= 0 || value > 300)
				throw new ArgumentOutOfRangeException(nameof(value), "Timeout must be in (0, 300] seconds.");
			timeout = value;
		}
	}

	public ServerCrucible State { get; private set; }
	public bool Waiting { get; private set; }

	public ServerPresenceTimer(double timeoutSeconds = 10.0)
	{
		// Goes through the setter, so a bad constructor argument throws the same way.
		TimeoutSeconds = timeoutSeconds;
	}

	public void Connect(double now)
	{
		// Repeated resends by clients that auto-connect every frame must not postpone Absent
		// forever. Callers with explicit reconnect intent call Disconnect() first.
		if (Waiting) return;
		State = ServerCrucible.Unknown;
		Waiting = true;
		started = now;
	}

	public void Hello()
	{
		State = ServerCrucible.Present;
		Waiting = false;
	}

	public void Disconnect()
	{
		State = ServerCrucible.Unknown;
		Waiting = false;
	}

	public ServerCrucible Tick(double now)
	{
		// At exactly the timeout the server becomes Absent: started 2, timeout 10, Absent from now
		// = 12.
		if (Waiting && now - started >= TimeoutSeconds)
		{
			State = ServerCrucible.Absent;
			Waiting = false;
		}
		return State;
	}

	/// <summary>
	/// Only a remote client that is not yet authority-ready relies on the timer; every other role
	/// is Present, except Menu, which is Unknown.
	/// </summary>
	public static ServerCrucible For(SessionRole role, ServerCrucible timerState, bool authorityReady)
	{
		if (role == SessionRole.Menu) return ServerCrucible.Unknown;
		return role == SessionRole.RemoteClient && !authorityReady
			? timerState
			: ServerCrucible.Present;
	}
}

/// <summary>
/// Per-product authority cache. An entry is checked against the current facts on every read
/// and rebuilt when they differ; decisions are memoised per scope and lock state.
/// </summary>
public sealed class AuthorityMemo
{
	const int MaxEntries = 512;
	const int ScopeCount = 3;

	readonly ProductRegistry registry;
	readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);

	/// <summary>Whether this cache was built for the given registry.</summary>
	public bool IsFor(ProductRegistry other) => ReferenceEquals(registry, other);

	sealed class Entry
	{
		public SessionRole Role;
		public bool Ready;
		public bool Admin;
		public ServerCrucible Server;
		public PeerClass Peer;
		public ServerProduct ServerProduct;
		public AuthorityFacts Facts;
		/// <summary>
		/// Two slots per scope: index = scope * 2 + (serverLocked ? 1 : 0).
		/// </summary>
		public readonly AuthorityDecision[] Decisions = new AuthorityDecision[ScopeCount * 2];
	}

	public AuthorityMemo(ProductRegistry registry)
	{
		this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
	}

	public PeerClass PeerClassOf(string productId)
	{
		// An unknown or null product id falls back to the strictest class, RequiredOnAllPeers.
		return registry.TryGetMetadata(productId ?? "", out var product)
			? PeerClasses.Of(product)
			: PeerClass.RequiredOnAllPeers;
	}

	public AuthorityFacts Facts(SessionSnapshot session, ServerCrucible server, string productId, ServerProduct serverProduct) =>
		Resolve(session, server, productId, serverProduct).Facts;

	public bool ProductActive(
		SessionSnapshot session,
		ServerCrucible server,
		string productId,
		ServerProduct serverProduct,
		out ConfigBlockReason reason) =>
		AuthorityGate.ProductActive(Resolve(session, server, productId, serverProduct).Facts, out reason);

	public AuthorityDecision Decide(
		SessionSnapshot session,
		ServerCrucible server,
		string productId,
		ServerProduct serverProduct,
		ConfigScope scope,
		bool serverLocked = true)
	{
		Entry entry = Resolve(session, server, productId, serverProduct);
		// Unsigned comparison also catches negative values; scopes beyond the cache are decided
		// each time without memoising.
		if ((uint)scope >= ScopeCount)
			return AuthorityGate.Decide(scope, entry.Facts, serverLocked);
		int index = (int)scope * 2 + (serverLocked ? 1 : 0);
		// Caches the first decision for this slot; it stays until Resolve sees changed facts.
		return entry.Decisions[index] ??= AuthorityGate.Decide(scope, entry.Facts, serverLocked);
	}

	Entry Resolve(SessionSnapshot session, ServerCrucible server, string productId, ServerProduct serverProduct)
	{
		if (session is null) throw new ArgumentNullException(nameof(session));
		productId ??= "";
		// The peer class is re-read every call, so a registry change is also detected as changed
		// facts.
		var peerClass = PeerClassOf(productId);

		if (entries.TryGetValue(productId, out var entry) &&
			entry.Role == session.Role && entry.Ready == session.AuthorityReady &&
			entry.Admin == session.IsAdmin && entry.Server == server && entry.Peer == peerClass &&
			entry.ServerProduct == serverProduct)
			return entry;

		// When the cap is reached for a new id, the whole cache is dropped instead of evicting one
		// entry.
		if (entry is null && entries.Count >= MaxEntries) entries.Clear();
		entry ??= new Entry();
		var facts = AuthorityFacts.From(session, server, peerClass, serverProduct);
		entry.Role = session.Role;
		entry.Ready = session.AuthorityReady;
		entry.Admin = session.IsAdmin;
		entry.Server = server;
		entry.Peer = peerClass;
		entry.ServerProduct = serverProduct;
		entry.Facts = facts;
		// The entry object is reused, so its cached decisions must be cleared when the facts
		// change.
		Array.Clear(entry.Decisions, 0, entry.Decisions.Length);
		entries[productId] = entry;
		return entry;
	}
}
