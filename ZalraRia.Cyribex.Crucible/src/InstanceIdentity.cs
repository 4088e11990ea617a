/*
 * Defines the shape of per-save identity keys and reads or assigns instance tokens in an
 * IInstanceIdentityStore. Read and Ensure both reject a malformed key before they touch the store.
 * Read only reports a token that parses, while Ensure may also generate one and write it. Resolve,
 * ResolveObject and Duplicates match sources against tokens, and they treat a token carried by
 * more than one source as ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Pure helpers for per-save instance identity.</summary>
    public static class InstanceIdentity
    {
        /// <summary>
        /// A single segment: a lowercase letter, then lowercase letters, digits or underscores.
        /// </summary>
        private static readonly Regex Segment = new Regex("^[a-z][a-z0-9_]*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Two or more segments joined by dots, such as "inv.instance"; one segment with no dot
        /// fails.
        /// </summary>
        private static readonly Regex Key = new Regex("^[a-z][a-z0-9_]*(\\.[a-z][a-z0-9_]*)+$", RegexOptions.CultureInvariant);

        /// <summary>Returns the identity key for <paramref name="product"/> (<c>product.instance</c>).</summary>
        public static string KeyFor(string product)
        {
            if (product == null || !Segment.IsMatch(product))
                throw new ArgumentException("Invalid product identity namespace.");
            // The product has already passed Segment, and "instance" is a valid segment, so the
            // result always passes IsValidKey.
            return product + ".instance";
        }

        /// <summary>True when <paramref name="key"/> is a valid identity key shape.</summary>
        public static bool IsValidKey(string key) { return key != null && Key.IsMatch(key); }

        private static void RequireKey(string key)
        {
            if (!IsValidKey(key)) throw new ArgumentException("Invalid instance identity key.");
        }

        /// <summary>Reads a valid token for <paramref name="key"/> from the store, if any.</summary>
        public static InstanceToken? Read(IInstanceIdentityStore store, string key)
        {
            if (store == null) throw new ArgumentNullException("store");
            RequireKey(key);
            InstanceToken token;
            // A missing, blank or malformed stored value gives null rather than an exception.
            return InstanceToken.TryParse(store.Read(key), out token) ? token : null;
        }

        /// <summary>
        /// Ensures the store has a valid token for <paramref name="key"/>.
        /// </summary>
        public static InstanceIdentityResult Ensure(IInstanceIdentityStore store, string key,
            Func<Guid> generator = null, bool repairInvalid = false)
        {
            if (store == null) throw new ArgumentNullException("store");
            RequireKey(key);
            // A null read is treated as empty, so an absent value and a blank one take the same
            // path.
            string raw = store.Read(key) ?? string.Empty;
            InstanceToken existing;
            if (InstanceToken.TryParse(raw, out existing))
                return new InstanceIdentityResult(InstanceIdentityStatus.Existing, existing);

            // Non-empty here means an unparsable value is stored, and it is overwritten only when
            // repairInvalid is set: raw "abc" with repairInvalid false returns Invalid and writes
            // nothing.
            bool nonEmpty = raw.Length > 0;
            if (nonEmpty && !repairInvalid)
                return new InstanceIdentityResult(InstanceIdentityStatus.Invalid, null);
            // Without write access the store is left unchanged: a bad value reports Invalid and an
            // empty slot reports NotOwner.
            if (!store.CanWrite)
                return new InstanceIdentityResult(nonEmpty ? InstanceIdentityStatus.Invalid : InstanceIdentityStatus.NotOwner, null);

            Func<Guid> source = generator ?? Guid.NewGuid;
            // From throws on Guid.Empty, so a custom generator must return a non-empty GUID.
            InstanceToken created = InstanceToken.From(source());
            store.Write(key, created.Value);
            return new InstanceIdentityResult(InstanceIdentityStatus.Assigned, created);
        }

        /// <summary>
        /// Returns the single unique source whose identity token equals <paramref name="token"/>, or null.
        /// </summary>
        public static T? Resolve<T>(IEnumerable<T> sources, InstanceToken token, Func<T, InstanceToken?> identity) where T : struct
        {
            T? winner = null;
            foreach (var source in sources)
            {
                InstanceToken? match = identity(source);
                // Sources whose identity is null never equal a real token, so they are skipped.
                if (match != token) continue;
                // A second match makes the token ambiguous, so the method returns null at once
                // instead of choosing one.
                if (winner != null) return null;
                winner = source;
            }
            return winner;
        }

        /// <summary>Reference-type variant of <see cref="Resolve{T}(IEnumerable{T},InstanceToken,Func{T,InstanceToken?})"/>.</summary>
        public static T ResolveObject<T>(IEnumerable<T> sources, InstanceToken token, Func<T, InstanceToken?> identity) where T : class
        {
            T winner = null;
            foreach (var source in sources)
            {
                InstanceToken? match = identity(source);
                if (match != token) continue;
                if (winner != null) return null;
                winner = source;
            }
            return winner;
        }

        /// <summary>Distinct tokens that appear on more than one source (collision diagnostic).</summary>
        public static IReadOnlyList<InstanceToken> Duplicates<T>(IEnumerable<T> sources, Func<T, InstanceToken?> identity)
        {
            var seen = new HashSet<InstanceToken>();
            var dupes = new HashSet<InstanceToken>();
            var result = new List<InstanceToken>();
            foreach (var source in sources)
            {
                InstanceToken? token = identity(source);
                if (token == null) continue;
                // seen.Add fails from the second sighting on, and dupes.Add succeeds only once, so
                // a token found on three sources is listed once, at its second appearance.
                if (!seen.Add(token.Value) && dupes.Add(token.Value)) result.Add(token.Value);
            }
            return result.AsReadOnly();
        }
    }
}
