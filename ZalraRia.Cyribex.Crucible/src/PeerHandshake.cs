/*
 * Binds a fixed challenge to the first accepted world and epoch pair. After that it accepts only
 * repeats of that same pair from an authenticated server.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;

public sealed class PeerHandshake
{
    public string Challenge { get; }
    public long WorldId { get; private set; }
    public string Epoch { get; private set; } = "";
    public PeerHandshake(string challenge) { RequestIdentity.IdentityText(challenge); Challenge=challenge; }
    public bool Accept(bool authenticatedServer,string challenge,long world,string epoch)
    {
        if(!authenticatedServer||challenge!=Challenge||world==0||string.IsNullOrWhiteSpace(epoch)||epoch.Length>128||epoch.IndexOfAny(new[]{'\0','\r','\n'})>=0) return false;
        // A non-empty Epoch means a pair is already bound. A different world or epoch is refused,
        // so the binding cannot be changed.
        if(Epoch.Length>0&&(WorldId!=world||Epoch!=epoch)) return false;
        WorldId=world; Epoch=epoch; return true;
    }
}
