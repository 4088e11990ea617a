/*
 * Declares five enums that name states and carry no behaviour of their own.
 */
namespace ZalraRia.Cyribex.Crucible;
public enum VanillaSupport
{
	ClientRequired,
	Mixed,
	ServerOnlyCapable
}
public enum PeerProductOutcome
{
	Match,
	VersionUnverified,
	MissingOnClient,
	VersionMismatch,
	MissingOnServer,
	ClientOnly,
	Unsynced,
	ServerOnlyIgnored
}
public enum ServerCrucible
{
	/// <summary>
	/// Unknown is listed first, so it is value zero and the default of any unset field.
	/// </summary>
	Unknown,
	Present,
	Absent
}
public enum ServerProduct
{
	Unknown,
	Present,
	Missing
}
public enum RefusalAction
{
	Install,
	Update,
	InstallOrAskHost
}
