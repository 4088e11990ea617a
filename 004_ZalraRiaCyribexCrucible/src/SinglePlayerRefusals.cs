namespace ZalraRia.Cyribex.Crucible;
public enum SilentPeerAction
{
	Refuse,
	AdmitAsVanilla
}
public enum SyncedWriter
{
	Inactive,
	Server,
	Administrator,
	Player
}
public enum SyncedChange
{
	Accepted,
	Recorded,
	Restore
}
/// <summary>
/// Menu is the default role for an unset field.
/// </summary>
public enum SessionRole
{
	Menu,
	SinglePlayer,
	Host,
	RemoteClient,
	DedicatedServer
}
