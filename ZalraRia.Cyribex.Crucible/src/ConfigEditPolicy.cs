using System;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class ConfigEditDecision
    {
        public bool Allowed { get; }
        public ConfigBlockReason Reason { get; }
        public ConfigValueSource Source { get; }

        // An administrator's permission in a server-authoritative setting. The
        // value still does not apply until the server says so.
        public bool RequiresServerAmendment { get; }

        /// <summary>
        /// Built only through Edit and Block, so a blocked decision never carries an amendment.
        /// </summary>
        ConfigEditDecision(bool allowed, ConfigBlockReason reason, ConfigValueSource source, bool amend)
        {
            Allowed = allowed; Reason = reason; Source = source; RequiresServerAmendment = amend;
        }
        internal static ConfigEditDecision Edit(ConfigValueSource source, bool amend = false) => new ConfigEditDecision(true, ConfigBlockReason.None, source, amend);
        internal static ConfigEditDecision Block(ConfigBlockReason reason, ConfigValueSource source)
            => new ConfigEditDecision(false, reason, source, false);
        public override string ToString() => (Allowed ? "Allowed" : "Blocked:" + Reason) + " source=" + Source + (RequiresServerAmendment ? " amend" : "");
    }

    // The complete settings-edit policy.
    //
    // A Local setting is a client-only cosmetic one: it stays editable in every
    // session, because no host can set what the player sees under it.
    // ServerAuthoritative and Cheat settings decide what the server does.
    public static class ConfigEditPolicy
    {
        /// <summary>
        /// serverLocked defaults to true, so a caller that does not know whether the server locks a
        /// setting gets the stricter answer.
        /// </summary>
        public static ConfigEditDecision Decide(ConfigScope scope, ConfigAuthorityFacts facts, bool serverLocked = true)
        {
            if (!Enum.IsDefined(typeof(ConfigScope), scope)) throw new ArgumentException("Unknown configuration scope.", nameof(scope));
            if (facts == null) throw new ArgumentNullException(nameof(facts));
            // Local settings, and every session that is not a remote client,
            // have nothing to defer to.
            if (scope == ConfigScope.Local || facts.Role != SessionRole.RemoteClient)
                return ConfigEditDecision.Edit(ConfigValueSource.Own);
            var cheat = scope == ConfigScope.Cheat;
            // A vanilla server cannot enforce anything: cheats are refused outright and other
            // settings stay the player's own.
            if (facts.Server == ServerCrucible.Absent)
                return cheat
                    ? ConfigEditDecision.Block(ConfigBlockReason.VanillaServer, ConfigValueSource.Locked)
                    : ConfigEditDecision.Edit(ConfigValueSource.Own);
            // Until authority is settled, nothing host-owned is editable.
            if (!facts.AuthorityReady) return ConfigEditDecision.Block(ConfigBlockReason.AuthorityPending, cheat ? ConfigValueSource.Locked : ConfigValueSource.Own);
            // A server that does not lock a non-cheat setting is not an
            // authority to defer to.
            if (!cheat && !serverLocked) return ConfigEditDecision.Edit(ConfigValueSource.Own);
            // An administrator may edit, but the value comes from the server, so it takes an
            // amendment.
            if (facts.IsAdmin) return ConfigEditDecision.Edit(ConfigValueSource.Server, true);
            return ConfigEditDecision.Block(cheat ? ConfigBlockReason.NotAdmin : ConfigBlockReason.ServerLocked, ConfigValueSource.Server);
        }
    }
}
