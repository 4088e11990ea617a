using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Plans which old config values move to their renamed keys.</summary>
    public static class RenamedKeys
    {
        /// <summary>
        /// Ids are "Section.Key". A rename carries the value stored under its old id when the new
        /// id holds nothing yet; a value already under the new id (or already claimed by an
        /// earlier rename) wins, and that rename is listed in Skipped by its old id and consumes
        /// nothing. A rename whose old id has no value does nothing. Renames are taken in order,
        /// and an old id is carried at most once.
        /// </summary>
        public static RenamePlan Plan(IReadOnlyDictionary<string, string> values, IEnumerable<string> existingIds, IEnumerable<RenamedKey> renames)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            if (existingIds == null) throw new ArgumentNullException(nameof(existingIds));
            if (renames == null) throw new ArgumentNullException(nameof(renames));
            var claimed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in existingIds)
                if (id != null) claimed.Add(id);
            var consumed = new HashSet<string>(StringComparer.Ordinal);
            var carry = new List<RenameCarry>();
            var skipped = new List<string>();
            foreach (var rename in renames)
            {
                if (rename == null) throw new ArgumentException("A rename list cannot hold null.", nameof(renames));
                if (!values.TryGetValue(rename.OldId, out var value) || value == null) continue;
                if (claimed.Contains(rename.NewId) || consumed.Contains(rename.OldId))
                {
                    skipped.Add(rename.OldId);
                    continue;
                }
                carry.Add(new RenameCarry(rename, value));
                consumed.Add(rename.OldId);
                claimed.Add(rename.NewId);
            }
            return new RenamePlan(carry, skipped);
        }
    }
}
