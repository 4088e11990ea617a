/*
 * Routes a proposed settings change from its authority decision: kept as the session's own value,
 * published by a host or dedicated server, sent to the server as an amendment, or refused.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    public static class ConfigAmendment
    {
        public static AmendRoute BatchRoute(SessionRole role, IReadOnlyList<AuthorityDecision> decisions)
        {
            if (decisions == null) throw new ArgumentNullException(nameof(decisions));
            if (decisions.Count == 0) throw new ArgumentException("An amendment batch needs at least one entry.", nameof(decisions));
            var route = AmendRoute.Own;
            foreach (var decision in decisions)
            {
                var next = Route(role, decision);
                if (next == AmendRoute.Refused) return AmendRoute.Refused;
                // Server outranks Publish, which outranks Own. For example, Own then Publish then
                // Server gives Server, and a later Publish never lowers it.
                if (next == AmendRoute.Server || next == AmendRoute.Publish && route == AmendRoute.Own) route = next;
            }
            return route;
        }

        public static AmendRoute Route(SessionRole role, AuthorityDecision decision)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            if (!Enum.IsDefined(typeof(SessionRole), role)) throw new ArgumentException("Unknown session role.", nameof(role));
            if (!decision.Allowed) return AmendRoute.Refused;
            if (decision.RequiresServerAmendment) return AmendRoute.Server;
            // An allowed decision whose value is not the session's own, with no amendment path,
            // cannot be changed here.
            if (decision.Source != ConfigValueSource.Own) return AmendRoute.Refused;
            if ((role == SessionRole.Host || role == SessionRole.DedicatedServer) && decision.Scope != ConfigScope.Local) return AmendRoute.Publish;
            return AmendRoute.Own;
        }
    }
}
