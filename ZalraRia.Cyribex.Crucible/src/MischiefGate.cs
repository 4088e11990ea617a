using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Admits or denies one category for one setting against what a peer reports
    /// and what the server's own policy grants. May not mutate what it reads.
    ///
    /// A local session decides exactly as the setting's gate decides, and the
    /// policy is never read.
    /// </summary>
    public static class MischiefGate
    {
        /// <param name="category">The category to decide; it is validated first.</param>
        /// <param name="facts">What the local peer is: role, cheats, admin, his own Crucible.</param>
        /// <param name="policy">The server's rule for that category.</param>
        /// <param name="platformId">
        /// The peer's platform identity, for the Select category; null when the peer did not
        /// send one.
        /// </param>
        public static MischiefDecision Decide(MischiefCategory category, AuthorityFacts facts,
                                              MischiefPolicy policy, string platformId = null)
        {
            // Validation runs before the null checks, so an undefined category throws even when
            // facts or policy are also null.
            MischiefCategories.Validate(category);
            if (facts == null) throw new ArgumentNullException(nameof(facts));
            if (policy == null) throw new ArgumentNullException(nameof(policy));

            // The plain authority gate for cheats.
            var authority = AuthorityGate.Decide(ConfigScope.Cheat, facts, true);

            // Only a remote client is bound by the host's policy; every other role takes the
            // authority gate's answer with no policy access attached.
            if (facts.Role != SessionRole.RemoteClient)
                // Singleplayer, a dedicated server's own console, or a host with nobody
                // connected. There is no host to be bound by.
                return new MischiefDecision(category, authority.Allowed, authority.Reason,
                                            authority.Source, authority.RequiresServerAmendment,
                                            authority.ProductActive, null, authority);

            // A NotAdmin denial is the one refusal the host's policy may overturn; any other
            // refusal stands and is reported as Locked.
            if (!authority.Allowed && authority.Reason != ConfigBlockReason.NotAdmin)
            {
                // Locked for admins-only, or Crucible is here but says he has nothing.
                // "I am not on anybody's list" cannot override a LOCKED host policy.
                return new MischiefDecision(category, false, authority.Reason, ConfigValueSource.Locked,
                                            false, authority.ProductActive, null, authority);
            }

            // Read before Grants so the access is carried on both the denied and the granted
            // decision.
            var access = policy.Access(category);
            // The policy's own denial reason is passed through unchanged, so the menu shows why
            // the host refused.
            if (!policy.Grants(category, facts.IsAdmin, platformId, out var denial))
                return new MischiefDecision(category, false, denial, ConfigValueSource.Locked,
                                            false, authority.ProductActive, access, authority);

            // Reached only when the policy grants; the source is Server even when the authority
            // gate also allowed it.
            return new MischiefDecision(category, true, ConfigBlockReason.None,
                                        ConfigValueSource.Server,
                                        // Crucible's value wins, but the packet admits it
                                        // differs from what was used - the wire contract stays honest.
                                        authority.Allowed && authority.RequiresServerAmendment,
                                        authority.ProductActive, access, authority);
        }

        /// <summary>
        /// Decides for one peer from the server's side. The gate above answers for <i>this</i>
        /// process; here the peer stands in for it, as a remote client with cheats on, so
        /// Select's verdict is the one a listen host computes about the player he is hosting.
        /// </summary>
        public static MischiefDecision DecideForPeer(MischiefCategory category, MischiefPolicy policy,
                                                     bool peerIsAdmin, string peerPlatformId)
            => Decide(category,
                      new AuthorityFacts(SessionRole.RemoteClient, true, peerIsAdmin,
                                         ServerCrucible.Present, PeerClass.RequiredOnAllPeers, ServerProduct.Present),
                      policy, platformId: peerPlatformId);
    }
}
