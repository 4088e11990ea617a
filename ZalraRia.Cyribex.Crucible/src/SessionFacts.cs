/*
 * Turns raw engine facts into an immutable session snapshot. SessionFacts checks its inputs.
 * SessionTracker.Update derives a role, decides whether the session lifecycle changed, picks a
 * session id and generation, and passes the new snapshot to the peer table. The router compares
 * these snapshots by generation, session and world, so a new generation invalidates every older
 * context.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class SessionFacts
    {
        public SessionFacts(bool worldReady,bool networkReady,bool isServer,bool isDedicated,int remotePeerCount,long worldId,bool configurationReady,bool isAdmin,string authoritativeSessionId=null,bool hosted=false)
        {
            if(remotePeerCount<0)throw new ArgumentOutOfRangeException(nameof(remotePeerCount));
            if(isDedicated&&!isServer)throw new ArgumentException("A dedicated authority must be a server.");
            // A session id is at most 128 characters with no line breaks; null becomes an empty
            // string.
            if(authoritativeSessionId!=null&&(authoritativeSessionId.Length>128||authoritativeSessionId.IndexOfAny(LineBreaks)>=0))
                throw new ArgumentException("Invalid session identity.");
            WorldReady=worldReady;NetworkReady=networkReady;IsServer=isServer;IsDedicated=isDedicated;RemotePeerCount=remotePeerCount;WorldId=worldId;ConfigurationReady=configurationReady;IsAdmin=isAdmin;AuthoritativeSessionId=authoritativeSessionId ?? "";Hosted=hosted;
        }
        public bool WorldReady { get; }
        public bool NetworkReady { get; }
        public bool IsServer { get; }
        public bool IsDedicated { get; }
        public int RemotePeerCount { get; }
        public long WorldId { get; }
        public bool ConfigurationReady { get; }
        public bool IsAdmin { get; }
        public string AuthoritativeSessionId { get; }
        public bool Hosted { get; }
        static readonly char[] LineBreaks=new[]{'\r','\n'};
    }

    public sealed class SessionSnapshot
    {
        internal SessionSnapshot(SessionRole role,long world,string session,long generation,bool ready,bool admin)
        { Role=role; WorldId=world; SessionId=session; Generation=generation; AuthorityReady=ready; IsAdmin=admin; }
        public SessionRole Role { get; }
        public long WorldId { get; }
        public string SessionId { get; }
        public long Generation { get; }
        public bool AuthorityReady { get; }
        public bool IsAuthority => Role==SessionRole.SinglePlayer||Role==SessionRole.Host||Role==SessionRole.DedicatedServer;
        public bool IsAdmin { get; }
    }

    public sealed class SessionTracker
    {
        /// <summary>
        /// Starts in Menu at generation 0 with no session and no authority.
        /// </summary>
        public SessionSnapshot Current { get; private set; }=new SessionSnapshot(SessionRole.Menu,0,"",0,false,false);
        public PeerCapabilities Peers { get; }=new PeerCapabilities();
        public SessionSnapshot Update(SessionFacts facts)
        {
            if(facts==null)throw new ArgumentNullException(nameof(facts));
            // World 7 on a ready, non-dedicated server with no peers and not hosted gives
            // SinglePlayer; one remote peer or the hosted flag makes it Host; a non-server is
            // RemoteClient.
            var role=!facts.WorldReady||!facts.NetworkReady||facts.WorldId==0?SessionRole.Menu:!facts.IsServer?SessionRole.RemoteClient:facts.IsDedicated?SessionRole.DedicatedServer:facts.Hosted||facts.RemotePeerCount>0?SessionRole.Host:SessionRole.SinglePlayer;
            var authority=role==SessionRole.SinglePlayer||role==SessionRole.Host||role==SessionRole.DedicatedServer;
            // A lifecycle change is a new world, entering or leaving the menu, or a change of
            // authority; SinglePlayer to Host in the same world is none of these.
            bool lifecycle=Current.WorldId!=(role==SessionRole.Menu?0:facts.WorldId)||Current.Role==SessionRole.Menu!=(role==SessionRole.Menu)||Current.IsAuthority!=authority;
            // Authorities mint a fresh id only on a lifecycle change and keep theirs otherwise;
            // clients take the authority's id from the facts.
            var session=role==SessionRole.Menu?"":authority?(lifecycle?Guid.NewGuid().ToString("N"):Current.SessionId):facts.AuthoritativeSessionId;
            lifecycle|=session!=Current.SessionId;
            // Each lifecycle change bumps the generation once; the checked add throws on overflow.
            var generation=lifecycle?checked(Current.Generation+1):Current.Generation;
            // Authority readiness needs a non-menu role, ready configuration and a non-empty
            // session id, so a client without an authoritative id is never ready.
            Current=new SessionSnapshot(role,role==SessionRole.Menu?0:facts.WorldId,session,generation,role!=SessionRole.Menu&&facts.ConfigurationReady&&session.Length>0,role!=SessionRole.Menu&&facts.IsAdmin);
            Peers.UpdateSession(Current);
            return Current;
        }
        public void Reset()
        { Current=new SessionSnapshot(SessionRole.Menu,0,"",checked(Current.Generation+1),false,false);Peers.UpdateSession(Current); }
    }
}
