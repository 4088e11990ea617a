/*
 * Carries the caller's session snapshot, sender and actor ids and flags for request handling.
 * ForRequest makes a per-request copy that also holds the request identity. MarkDecisionMade is
 * valid only on such a copy, and the router then turns later cancellations or rejections of that
 * request into RecoveryRequired.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class AuthorityContext
    {
        public SessionSnapshot Session { get; }
        public RequestIdentity Identity { get; private set; }
        public string SenderId { get; }
        public string ActorId { get; }
        public bool IsAdmin { get; }
        public bool IsLocal { get; }
        public bool DecisionMade { get; private set; }
        public AuthorityContext(SessionSnapshot session, string sender, string actor, bool admin, bool local = false)
        {
            Session = session ?? throw new ArgumentNullException(nameof(session));
            RequestIdentity.IdentityText(sender); RequestIdentity.IdentityText(actor);
            SenderId = sender; ActorId = actor; IsAdmin = admin; IsLocal = local;
        }
        internal AuthorityContext ForRequest(RequestIdentity id) => new AuthorityContext(Session, SenderId, ActorId, IsAdmin, IsLocal) { Identity = id };
        /// <summary>
        /// Throws on a context that ForRequest did not produce, because a decision must belong to
        /// one dispatched request.
        /// </summary>
        public void MarkDecisionMade() { if (Identity == null) throw new InvalidOperationException("No dispatched request."); DecisionMade = true; }
    }
}
