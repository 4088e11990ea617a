/*
 * Declares two enums; Refuse and Menu are each the zero default of their type.
 */
namespace ZalraRia.Cyribex.Crucible;
public enum SilentPeerAction
{
	Refuse,
	AdmitAsVanilla
}
public enum SessionRole
{
	Menu,
	SinglePlayer,
	Host,
	RemoteClient,
	DedicatedServer
}
