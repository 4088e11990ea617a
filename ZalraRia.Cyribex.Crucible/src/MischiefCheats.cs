using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The live carriers behind <i>cheats</i>, and nothing else. <c>cheats</c> is a server
    /// setting every CLIENT loads, so it must not fold every cheat carrier the plugin owns
    /// into it.
    ///
    /// <para>A carrier counts only when it is tagged <i>here</i> as a live consumer of cheats,
    /// with its category or with none; carriers tagged with no category are listed by
    /// <see cref="Review"/>.</para>
    /// </summary>
    public sealed class MischiefCheats
    {
        /// <summary>
        /// One lock guards every read and write of the tag table, so Tag may race with menu reads.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Keyed by owner and key together, so the same key under two owners is two carriers; a
        /// null value means tagged with no category.
        /// </summary>
        private readonly Dictionary<(string Owner, string Key), MischiefCategory?> tags
            = new Dictionary<(string, string), MischiefCategory?>();

        /// <summary>How many carriers are live. Zero at boot means the tag is missing.</summary>
        public int Count { get { lock (gate) return tags.Count; } }

        /// <summary>
        /// Tags <paramref name="key"/> as a live cheats carrier and its category. Pass null for a
        /// carrier that has no category.
        /// </summary>
        public void Tag(string owner, string key, MischiefCategory? category)
        {
            // Blank owners and keys are refused here, while lookups map null to an empty string,
            // so a null lookup never matches a tag.
            if (string.IsNullOrWhiteSpace(owner)) throw new ArgumentException("Expected an owner.", nameof(owner));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Expected a setting key.", nameof(key));
            // Retagging the same carrier overwrites its category rather than adding a second
            // entry.
            if (category != null) MischiefCategories.Validate(category.Value);
            lock (gate) tags[(owner, key)] = category;
        }

        public bool Contains(string owner, string key)
        {
            lock (gate) return tags.ContainsKey((owner ?? "", key ?? ""));
        }

        /// <summary>
        /// The category a tag was made with, or <see cref="MischiefCategory.World"/> for a
        /// carrier that was tagged with no category (or is not a live carrier at all). Callers
        /// should still ask <see cref="Contains"/> first; this never throws for a missing carrier.
        /// </summary>
        public MischiefCategory CategoryOf(string owner, string key)
        {
            // A carrier tagged with null and a carrier never tagged both read as World, so
            // only Contains tells them apart.
            lock (gate)
                return tags.TryGetValue((owner ?? "", key ?? ""), out var c) && c.HasValue
                    ? c.Value : MischiefCategory.World;
        }

        /// <summary>
        /// Every carrier that is live but has <b>no category</b>, in a deterministic order:
        /// the list of cheats the server still cannot amend.
        /// </summary>
        public IReadOnlyList<string> Review()
        {
            // Ordinal sorting keeps the review list identical across runs and cultures.
            lock (gate)
                return tags.Where(t => t.Value == null)
                    .Select(t => CheatDefaults.ReviewCategory(t.Key.Owner + " " + t.Key.Key, null))
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToArray();
        }
    }
}
