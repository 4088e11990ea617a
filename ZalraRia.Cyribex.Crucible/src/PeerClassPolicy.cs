using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>What happens to one product at one join: which side is missing, and whether the rule refuses on it.</summary>
    public sealed class PeerProductResult
    {
        public string Id { get; }
        public string Name { get; }
        public PeerProductOutcome Outcome { get; }

        /// <summary>Null when the product is absent from the server's side: the server never named it.</summary>
        public PeerProduct Server { get; }

        /// <summary>Null when the product is absent from the client's side: the client announced nothing.</summary>
        public PeerProduct Client { get; }

        /// <summary>Null for an outcome the rule says nothing about (client-only, server-only, a match).</summary>
        public string Message { get; }

        internal PeerProductResult(PeerProduct server, PeerProduct client, PeerProductOutcome outcome, string message)
        {
            // At least one side is always non-null when Evaluate builds a result; id and name are
            // then taken from the server side when it exists.
            var s = server ?? client;
            Id = s.Id;
            Name = s.Name;
            Server = server;
            Client = client;
            Outcome = outcome;
            Message = message;
        }

        /// <summary>Whether this outcome, on its own, refuses the join.</summary>
        public bool Refuses => Outcome == PeerProductOutcome.MissingOnClient
                               || Outcome == PeerProductOutcome.VersionMismatch;
    }

    /// <summary>
    /// The whole decision, as data rather than as one message token per outcome.
    ///
    /// <c>Admit</c> is false when any product refuses, and every refusing product still
    /// gets its own line.
    /// </summary>
    public sealed class PeerClassVerdict
    {
        public IReadOnlyList<PeerProductResult> Products { get; }

        /// <summary>Only the server's side can refuse a join.</summary>
        public bool Admit => RefusalLines.Count == 0;

        /// <summary>One line per refusing outcome, for the join screen; several products may refuse at once.</summary>
        public IReadOnlyList<string> RefusalLines { get; }

        /// <summary>One line per non-refusing finding that should still reach the player.</summary>
        public IReadOnlyList<string> Notices { get; }

        /// <summary>The ids <c>MissingOnServer</c> says must be disabled for this session.</summary>
        public IReadOnlyList<string> DisabledForSession { get; }

        internal PeerClassVerdict(List<PeerProductResult> products)
        {
            Products = products.AsReadOnly();
            // Refusing outcomes always carry a message, so no null lines reach the join screen.
            RefusalLines = products.Where(p => p.Refuses).Select(p => p.Message).ToList().AsReadOnly();
            Notices = products.Where(p => !p.Refuses && p.Message != null).Select(p => p.Message)
                              .ToList().AsReadOnly();
            // Only products the client requires on all peers but the server lacks are switched
            // off.
            DisabledForSession = products.Where(p => p.Outcome == PeerProductOutcome.MissingOnServer)
                                         .Select(p => p.Id).ToList().AsReadOnly();
        }

        /// <summary>The server's state for <paramref name="productId"/>, for the authority input.</summary>
        public ServerProduct ServerStateOf(string productId)
        {
            // Ids are compared ordinally; an unknown id reads the same as a product the client
            // lacks.
            var r = Products.FirstOrDefault(p => p.Id == productId);
            if (r == null) return ServerProduct.Unknown;
            switch (r.Outcome)
            {
                // The client lacks what the server requires.
                case PeerProductOutcome.MissingOnClient: return ServerProduct.Unknown;
                // The product takes no part on the server's side for this client.
                case PeerProductOutcome.MissingOnServer:
                // Client-only and server-only products both report Missing, because neither side
                // takes part in the other's session.
                case PeerProductOutcome.ClientOnly:
                case PeerProductOutcome.ServerOnlyIgnored: return ServerProduct.Missing;
                default: return ServerProduct.Present;
            }
        }

        /// <summary>The refusal message, for the connection error the client already shows.</summary>
        public string RefusalMessage(string code)
        {
            // The code must match what RefusalCodes.New produces: six characters from a-z and 0-9.
            if (code == null || !System.Text.RegularExpressions.Regex.IsMatch(code, "^[a-z0-9]{6}$"))
                throw new ArgumentException("Refusal codes are six characters a-z0-9.", nameof(code));
            return string.Join("\n", RefusalLines) + "\nRefusal code " + code + "; the same code is in the server's log.";
        }
    }

    /// <summary>
    /// The peer-class rule. Product-neutral: there is not one product id in this file,
    /// and none may be added.
    /// </summary>
    public static class PeerClassPolicy
    {
        /// <summary>
        /// Evaluates <paramref name="server"/> against <paramref name="client"/>. Either side
        /// holding a duplicate id is refused; the verdict is taken once per distinct product.
        /// </summary>
        public static PeerClassVerdict Evaluate(IEnumerable<PeerProduct> server, IEnumerable<PeerProduct> client)
        {
            // Duplicate ids on either side throw ArgumentException instead of producing a verdict.
            var s = CapabilityCodec.Distinct(server ?? throw new ArgumentNullException(nameof(server)));
            var c = CapabilityCodec.Distinct(client ?? throw new ArgumentNullException(nameof(client)));
            var results = new List<PeerProductResult>();
            // Each id appears once across both sides, in ordinal order, so lines keep a stable
            // order.
            foreach (var id in s.Select(p => p.Id).Union(c.Select(p => p.Id), StringComparer.Ordinal)
                                .OrderBy(i => i, StringComparer.Ordinal))
            {
                var sp = s.FirstOrDefault(p => p.Id == id);
                var cp = c.FirstOrDefault(p => p.Id == id);
                // The server's side decides whenever it names the product; the client side is
                // consulted only for products the server lacks.
                var r = sp != null ? ServerSide(sp, cp) : ClientSide(cp);
                // Null means the rule has nothing to say about the product.
                if (r != null) results.Add(r);
            }
            return new PeerClassVerdict(results);
        }

        private static PeerProductResult ServerSide(PeerProduct s, PeerProduct c)
        {
            // A server-only product never refuses, whether or not the client has it.
            if (s.PeerClass == PeerClass.ServerOnly)
                return c == null ? null : new PeerProductResult(s, c, PeerProductOutcome.ServerOnlyIgnored, null);

            if (c == null)
                return s.PeerClass == PeerClass.RequiredOnAllPeers
                    ? new PeerProductResult(s, null, PeerProductOutcome.MissingOnClient,
                        "This server requires " + s.Name + " " + s.VersionText + ". Install " + s.Name + " " + s.VersionText + " to join.")
                    : null; // ClientOptional: a slot that does nothing without an install.

            // No version either side means no verdict at all, not a mismatch on whatever values one wrote.
            if (s.Legacy || c.Legacy)
                return new PeerProductResult(s, c, PeerProductOutcome.VersionUnverified, null);

            // Version's == compares by value; for example, 1.2 equals 1.2 as two separate objects.
            if (s.Version == c.Version)
                return new PeerProductResult(s, c, PeerProductOutcome.Match, null);

            var firstPart = "This server runs " + s.Name + " " + s.VersionText + "; you have " + c.VersionText + ". ";
            // A ClientOptional mismatch is only a notice; the client keeps its own settings.
            if (s.PeerClass == PeerClass.ClientOptional)
                return new PeerProductResult(s, c, PeerProductOutcome.Unsynced,
                    firstPart + s.Name + " uses your own settings until the versions match.");
            // An older client is told to update; a newer one is told to install the server's
            // version or ask the host to update.
            return new PeerProductResult(s, c, PeerProductOutcome.VersionMismatch,
                firstPart + (c.Version < s.Version
                    ? "Update " + s.Name + " to " + s.VersionText + " to join."
                    : "Install " + s.Name + " " + s.VersionText + " to join, or ask the host to update."));
        }

        private static PeerProductResult ClientSide(PeerProduct c)
        {
            switch (c.PeerClass)
            {
                case PeerClass.RequiredOnAllPeers:
                    // The only text that says a product is DISABLED rather than broken.
                    return new PeerProductResult(null, c, PeerProductOutcome.MissingOnServer,
                        "This server does not run " + c.Name + "; " + c.Name + " is turned off for this session.");
                case PeerClass.ClientOptional:
                    return new PeerProductResult(null, c, PeerProductOutcome.ClientOnly, null);
                // A ServerOnly product announced only by the client is ignored.
                default:
                    return new PeerProductResult(null, c, PeerProductOutcome.ServerOnlyIgnored, null);
            }
        }
    }

    /// <summary>
    /// A client refusal's code: six characters <c>a-z0-9</c> from a CSPRNG, placed in the
    /// existing error as <c>Refusal code {code}; the same code is in the server's log.</c>
    /// and logged against the cause. Correlation only, never trusted.
    /// </summary>
    public static class RefusalCodes
    {
        private const string Alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>A fresh code.</summary>
        public static string New()
        {
            // Six random bytes are drawn, one per character of the code.
            var bytes = new byte[6];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var chars = new char[6];
            // 256 is not a multiple of 36, so the first 4 characters of the alphabet come up
            // slightly more often; for example, byte 250 maps to 250 % 36 = 34.
            for (int i = 0; i < 6; i++) chars[i] = Alphabet[bytes[i] % Alphabet.Length];
            return new string(chars);
        }
    }
}
