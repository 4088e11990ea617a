/*
 * Pairs a non-zero world id with an instance token and converts the pair to and from the text
 * "world:token". The constructor and TryParse enforce the same two rules, so every reference built
 * through them has a non-zero world and a valid token. Equality and hashing combine both parts,
 * and the token part is compared ordinally.
 */
using System;
using System.Globalization;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>World-local durable source reference.</summary>
    public readonly struct InstanceReference : IEquatable<InstanceReference>
    {
        public long World { get; }
        public InstanceToken Token { get; }

        /// <summary>Creates a reference to <paramref name="token"/> under <paramref name="world"/>.</summary>
        public InstanceReference(long world, InstanceToken token)
        {
            // Because zero is refused, a constructed reference never equals
            // default(InstanceReference), whose world is 0.
            if (world == 0L) throw new ArgumentOutOfRangeException("world", "World id must be non-zero.");
            // Checking token.Value also rejects a default InstanceToken, whose Value is null.
            if (!InstanceToken.IsValid(token.Value)) throw new ArgumentException("Invalid instance token.", "token");
            World = world;
            Token = token;
        }

        /// <summary>True when the reference belongs to <paramref name="world"/>.</summary>
        public bool BelongsTo(long world) { return World == world; }

        /// <inheritdoc />
        public override string ToString() { return World.ToString(CultureInfo.InvariantCulture) + ":" + Token.Value; }

        /// <summary>Parses a <c>world:token</c> string without throwing.</summary>
        public static bool TryParse(string text, out InstanceReference reference)
        {
            reference = default(InstanceReference);
            if (text == null) return false;
            int separator = text.IndexOf(':');
            // A missing colon or a colon in first place fails. The split is at the first colon, so
            // any later colon lands in the token part and fails the token's shape check.
            if (separator <= 0) return false;

            string raw = text.Substring(0, separator);
            long world;
            // The round-trip comparison rejects non-canonical numbers such as "+5" or "007" but
            // keeps "-5", and whitespace is not allowed. For example, "5:" followed by 32 valid
            // hex digits parses to world 5.
            if (!long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out world)
                || world == 0L || world.ToString(CultureInfo.InvariantCulture) != raw) return false;

            InstanceToken token;
            if (!InstanceToken.TryParse(text.Substring(separator + 1), out token)) return false;
            // Both parts have already been validated, so this constructor call does not throw.
            reference = new InstanceReference(world, token);
            return true;
        }

        /// <inheritdoc />
        public bool Equals(InstanceReference other) { return World == other.World && Token == other.Token; }

        /// <inheritdoc />
        public override bool Equals(object obj) { return obj is InstanceReference other && Equals(other); }

        /// <inheritdoc />
        public override int GetHashCode() { unchecked { return (World.GetHashCode() * 397) ^ Token.GetHashCode(); } }

        /// <summary>Equality operator.</summary>
        public static bool operator ==(InstanceReference left, InstanceReference right) { return left.Equals(right); }

        /// <summary>Inequality operator.</summary>
        public static bool operator !=(InstanceReference left, InstanceReference right) { return !left.Equals(right); }
    }
}
