using System;

namespace ZalraRia.Cyribex.Crucible;

public static class PeerClasses
{
	/// <summary>
	/// ClientOnly and Optional both map to ClientOptional; an undefined policy throws.
	/// </summary>
	public static PeerClass From(MultiplayerPolicy policy) => policy switch
	{
		MultiplayerPolicy.RequiredOnAllPeers => PeerClass.RequiredOnAllPeers,
		MultiplayerPolicy.ClientOnly or MultiplayerPolicy.Optional => PeerClass.ClientOptional,
		MultiplayerPolicy.ServerOnly => PeerClass.ServerOnly,
		_ => throw new ArgumentException("Unknown multiplayer policy.", nameof(policy))
	};

	/// <summary>
	/// A null product throws here instead of when Multiplayer is read.
	/// </summary>
	public static PeerClass Of(ProductMetadata product) =>
		From((product ?? throw new ArgumentNullException(nameof(product))).Multiplayer);
}

/// <summary>
/// Pure facts the authority gate decides from.
/// </summary>
public sealed class AuthorityFacts
{
	public SessionRole Role { get; }
	public bool AuthorityReady { get; }
	public bool IsAdmin { get; }
	public ServerCrucible Server { get; }
	public PeerClass PeerClass { get; }

	/// <summary>
	/// What this peer's negotiation learned about the host's product set.
	/// </summary>
	public ServerProduct ServerProduct { get; }

	public AuthorityFacts(
		SessionRole role,
		bool authorityReady,
		bool isAdmin,
		ServerCrucible server,
		PeerClass peerClass,
		ServerProduct serverProduct = ServerProduct.Unknown)
	{
		// Each enum is validated up front so the gate never decides from an undefined state.
		if (!Enum.IsDefined(typeof(SessionRole), role)) throw new ArgumentException("Unknown session role.", nameof(role));
		if (!Enum.IsDefined(typeof(ServerCrucible), server)) throw new ArgumentException("Unknown server state.", nameof(server));
		if (!Enum.IsDefined(typeof(PeerClass), peerClass)) throw new ArgumentException("Unknown peer class.", nameof(peerClass));
		if (!Enum.IsDefined(typeof(ServerProduct), serverProduct)) throw new ArgumentException("Unknown server product state.", nameof(serverProduct));
		Role = role;
		AuthorityReady = authorityReady;
		IsAdmin = isAdmin;
		Server = server;
		PeerClass = peerClass;
		ServerProduct = serverProduct;
	}

	public static AuthorityFacts From(
		SessionSnapshot session, ServerCrucible server, PeerClass peerClass,
		ServerProduct serverProduct = ServerProduct.Unknown)
	{
		if (session is null) throw new ArgumentNullException(nameof(session));
		return new(session.Role, session.AuthorityReady, session.IsAdmin, server, peerClass, serverProduct);
	}

	/// <summary>
	/// The config-level subset of facts; peer class and host product state are decided here, not by
	/// ConfigEditPolicy.
	/// </summary>
	internal ConfigAuthorityFacts Config =>
		new(Role, AuthorityReady, IsAdmin, Server);
}

public sealed class AuthorityDecision
{
	public bool Allowed { get; }
	public ConfigBlockReason Reason { get; }
	public ConfigValueSource Source { get; }
	public bool RequiresServerAmendment { get; }

	/// <summary>
	/// Whether this product is in force for the session.
	/// </summary>
	public bool ProductActive { get; }

	/// <summary>Which scope this decision answers.</summary>
	public ConfigScope Scope { get; }

	internal AuthorityDecision(
		ConfigScope scope, bool allowed, ConfigBlockReason reason, ConfigValueSource source, bool amend, bool active)
	{
		Scope = scope;
		Allowed = allowed;
		Reason = reason;
		Source = source;
		RequiresServerAmendment = amend;
		ProductActive = active;
	}

	/// <summary>
	/// Decisions built from the edit policy always have the product active; only AuthorityGate
	/// builds inactive ones.
	/// </summary>
	internal static AuthorityDecision From(ConfigScope scope, ConfigEditDecision d) =>
		new(scope, d.Allowed, d.Reason, d.Source, d.RequiresServerAmendment, true);

	/// <summary>
	/// Whether a value from this decision may be used: the product is active and the value
	/// is not locked.
	/// </summary>
	public bool MayUse => ProductActive && Source != ConfigValueSource.Locked;

	/// <summary>The value this decision's source selects.</summary>
	public T Effective<T>(ScopedValue<T> value) =>
		(value ?? throw new ArgumentNullException(nameof(value))).Effective(Source);

	public string Message => AuthorityGate.Describe(Reason);

	public override string ToString() =>
		(Allowed ? "Allowed" : "Blocked:" + Reason) +
		" source=" + Source + (RequiresServerAmendment ? " amend" : "") + (ProductActive ? "" : " product-off");
}

public static class AuthorityGate
{
	/// <summary>
	/// Whether this product is in force for the session at all, and if not, why. Hosts and
	/// single-player always run it; a remote client never runs a server-only product, and a
	/// product required on all peers needs a host that runs both the framework and the product.
	/// </summary>
	public static bool ProductActive(AuthorityFacts facts, out ConfigBlockReason reason)
	{
		if (facts is null) throw new ArgumentNullException(nameof(facts));
		reason = ConfigBlockReason.None;
		// Hosts and single-player return before any check, so reason stays None.
		if (facts.Role != SessionRole.RemoteClient) return true;
		// Checks run in order; a server-only product reports ServerOnly even when the host is
		// absent.
		if (facts.PeerClass == PeerClass.ServerOnly)
			reason = ConfigBlockReason.ServerOnly;
		else if (facts.PeerClass == PeerClass.RequiredOnAllPeers && facts.Server == ServerCrucible.Absent)
			reason = ConfigBlockReason.VanillaServer;
		else if (facts.PeerClass == PeerClass.RequiredOnAllPeers && facts.ServerProduct == ServerProduct.Missing)
			reason = ConfigBlockReason.ProductDisabled;
		// Client-optional products always count as active here; a host without them is handled in
		// Decide.
		return reason == ConfigBlockReason.None;
	}

	public static AuthorityDecision Decide(
		ConfigScope scope,
		AuthorityFacts facts,
		bool serverLocked = true)
	{
		if (!Enum.IsDefined(typeof(ConfigScope), scope)) throw new ArgumentException("Unknown configuration scope.", nameof(scope));
		if (facts is null) throw new ArgumentNullException(nameof(facts));

		bool cheat = scope == ConfigScope.Cheat;
		// Local scope and non-remote roles skip all product checks.
		if (scope == ConfigScope.Local || facts.Role != SessionRole.RemoteClient)
			return AuthorityDecision.From(scope, ConfigEditPolicy.Decide(scope, facts.Config, serverLocked));

		// An inactive product's cheat setting is locked; any other setting falls back to its own
		// value.
		if (!ProductActive(facts, out var reason))
			return new(scope, false, reason, cheat ? ConfigValueSource.Locked : ConfigValueSource.Own,
				false, false);

		// A host without the product leaves a client-optional feature local, except for cheats,
		// which stay locked.
		bool optional = facts.PeerClass == PeerClass.ClientOptional;
		if (optional && facts.ServerProduct == ServerProduct.Missing)
			return cheat
				? new(scope, false, ConfigBlockReason.ProductDisabled, ConfigValueSource.Locked, false, true)
				: new(scope, true, ConfigBlockReason.None, ConfigValueSource.Own, false, true);

		// A non-optional product always takes the server's value; a client-optional one does so
		// only when serverLocked asks for it.
		bool global = !optional | serverLocked;
		return AuthorityDecision.From(scope, ConfigEditPolicy.Decide(scope, facts.Config, global));
	}

	public static string Describe(ConfigBlockReason reason) => BlockedOptionText.English(reason);
}
