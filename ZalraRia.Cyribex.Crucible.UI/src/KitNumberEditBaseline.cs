using System;
namespace ZalraRia.Cyribex.Crucible.UI {
    /// <summary>
    /// Remembers the text last shown while the box was unfocused, so a commit only counts when the
    /// edited value differs from it.
    /// </summary>
    internal sealed class KitNumberEditBaseline {
        string shown = "";
        /// <summary>
        /// Returns false while focused so typing does not move the baseline.
        /// </summary>
        internal bool Observe(string value, bool focused) {
            if (focused) return false;
            shown = value ?? "";
            return true;
        }
        internal bool ShouldCommit(bool commit, string value) {
            // Null compares as empty, so an unchanged empty box never commits.
            return commit && !string.Equals(shown, value ?? "", StringComparison.Ordinal);
        }
    }
}
