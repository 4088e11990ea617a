using System;

namespace ZalraRia.Cyribex.Crucible
{
    // Turns what a session knows into the facts ConfigEditPolicy.Decide takes.
    public sealed class ConfigAuthorityFacts
    {
        public SessionRole Role { get; }
        public bool AuthorityReady { get; }
        public bool IsAdmin { get; }
        public ServerCrucible Server { get; }

        public ConfigAuthorityFacts(SessionRole role, bool authorityReady, bool isAdmin, ServerCrucible server)
        {
            Role = role; AuthorityReady = authorityReady; IsAdmin = isAdmin; Server = server;
        }

        /// <summary>
        /// Server is taken as given and may be Unknown. Use InferServer when its presence has not
        /// been proven.
        /// </summary>
        public static ConfigAuthorityFacts From(SessionSnapshot session, ServerCrucible server)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            return new ConfigAuthorityFacts(session.Role, session.AuthorityReady, session.IsAdmin, server);
        }

        // What to believe when the server's presence is not proven: a remote
        // client still waiting for authority cannot know yet, every other
        // session takes Crucible as present.
        public static ServerCrucible InferServer(SessionRole role, bool authorityReady)
        {
            return role == SessionRole.RemoteClient && !authorityReady
                ? ServerCrucible.Unknown : ServerCrucible.Present;
        }
    }
}
