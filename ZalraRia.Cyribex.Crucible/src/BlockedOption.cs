using System;

namespace ZalraRia.Cyribex.Crucible
{
    // The per-option answer a product needs to present a setting honestly:
    // not "can this session use the product" but "why may this session not
    // edit this one option, and what value is in force".
    //
    // Product names an actual addon (for example Arbiter) and Option names
    // the offender (for example ArbiterPort). Source is the authority
    // decision's own: Own for a client editing their local choice, Locked
    // for a value the server forces.
    public sealed class BlockedOption
    {
        public string Product { get; }
        public string Option { get; }
        public bool Allowed { get; }
        public ConfigBlockReason Reason { get; }
        public ConfigValueSource Source { get; }

        // ProductActive says whether the product is on this install at all; an
        // option that is Allowed on an inactive product is still moot.
        public bool ProductActive { get; }

        // True when Allowed only because a server with locks came back
        // authoritative: the change must be proposed to it, and applies
        // then, never before.
        public bool RequiresServerAmendment { get; }

        // Read-only collapses what Reason distinguishes.
        public bool ReadOnly => !Allowed;

        BlockedOption(string product, string option, bool allowed, ConfigBlockReason reason,
            ConfigValueSource source, bool active, bool amend)
        {
            BlockedOptionNotices.ValidateName(product, "product");
            BlockedOptionNotices.ValidateName(option, "option");
            Product = product; Option = option; Allowed = allowed; Reason = reason;
            Source = source; ProductActive = active; RequiresServerAmendment = amend;
        }

        // The session half of the question: what may this install do, and
        // is the product even here to do it with.
        public static BlockedOption From(string product, string option, AuthorityDecision decision)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            return new BlockedOption(product, option, decision.Allowed, decision.Reason,
                decision.Source, decision.ProductActive, decision.RequiresServerAmendment);
        }

        // The use half: whether this session may use the product. An allowed
        // use carries no reason; a refused one keeps the decision's.
        public static BlockedOption ForUse(string product, string option, AuthorityDecision decision)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            var allowed = decision.MayUse;
            return new BlockedOption(product, option, allowed,
                allowed ? ConfigBlockReason.None : decision.Reason,
                decision.Source, decision.ProductActive, decision.RequiresServerAmendment);
        }

        // The with-use half: may this session act on the feature.
        public static BlockedOption From(string product, string option, MischiefDecision decision)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            return new BlockedOption(product, option, decision.Allowed, decision.Reason,
                decision.Source, decision.ProductActive, decision.RequiresServerAmendment);
        }

        // The settings-screen half: ConfigEditPolicy's answer for one option,
        // with the product taken as active.
        public static BlockedOption From(string product, string option, ConfigEditDecision decision)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            return new BlockedOption(product, option, decision.Allowed, decision.Reason,
                decision.Source, true, decision.RequiresServerAmendment);
        }

        /// <summary>
        /// An allowed option yields an empty string rather than a reason text, so callers can show
        /// the result unconditionally.
        /// </summary>
        public string Text(string language, ProductTranslations translations = null)
            => Allowed ? string.Empty : BlockedOptionText.Reason(Reason, language, translations);

        public string Message(string label, string language, ProductTranslations translations = null)
            => Allowed ? string.Empty : BlockedOptionText.Message(label, Reason, language, translations);

        public override string ToString()
            => Product + " " + Option + ": " + (Allowed ? "Allowed" : "Blocked:" + Reason) + " source=" + Source
               + (ProductActive ? string.Empty : " product-off");
    }
}
