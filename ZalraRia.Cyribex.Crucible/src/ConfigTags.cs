using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    // A setting's Tags built anew rather than mutated: the read-only marker
    // is added or removed on a fresh array.
    public static class ConfigTags
    {
        /// <summary>
        /// Markers compare by reference, so an equal but distinct object is not removed. The marker
        /// always ends up last, and at most once.
        /// </summary>
        public static object[] Apply(object[] tags, object marker, bool readOnly)
        {
            if (marker == null) throw new System.ArgumentNullException(nameof(marker));
            // A null tags array is treated as empty. The input array is never modified.
            var kept = (tags ?? System.Array.Empty<object>()).Where(t => t != marker);
            return readOnly ? kept.Append(marker).ToArray() : kept.ToArray();
        }

        public static bool Has(object[] tags, object marker)
            => tags != null && tags.Any(t => t == marker);

        // Whether applying the marker would change anything: an event that
        // did nothing must not push another.
        public static bool Changed(bool applied, bool readOnly) => applied != readOnly;
    }
}
