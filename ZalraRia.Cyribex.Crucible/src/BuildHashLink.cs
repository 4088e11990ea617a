/*
 * Compares a local and a remote list of loaded assemblies by name and SHA-256. BuildEntry
 * validates and normalises each record. Compare indexes both lists by ordinal name, walks the
 * sorted union of names and puts each into one of four lists. Matches and Summary only read those
 * stored lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>One loaded assembly: name, file version, SHA-256 of its bytes.</summary>
    public sealed class BuildEntry
    {
        public BuildEntry(string assembly, string version, string sha256)
        {
            // A blank or over-long name, or a hash that is not exactly 64 hex digits in either
            // case, throws before any property is set.
            if (string.IsNullOrWhiteSpace(assembly) || assembly.Length > 128)
                throw new ArgumentException("Invalid assembly name.", nameof(assembly));
            if (sha256 == null || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
                throw new ArgumentException("SHA256 must be 64 hex characters.", nameof(sha256));
            Assembly = assembly;
            // A null version becomes empty, and versions longer than 64 characters are truncated.
            Version = (version ?? "").Length <= 64 ? version ?? "" : version.Substring(0, 64);
            // Upper-casing makes the hash comparison in Compare independent of hex case.
            Sha256 = sha256.ToUpperInvariant();
        }

        public string Assembly { get; }
        public string Version { get; }
        public string Sha256 { get; }
    }

    /// <summary>Set arithmetic over two build lists; a verification aid, never an admission basis.</summary>
    public sealed class BuildComparison
    {
        /// <summary>Capability under which the build list is served and read.</summary>
        public const string Capability = "cyribex.crucible.build_hashes";
        public IReadOnlyList<string> Same { get; }
        public IReadOnlyList<string> Different { get; }
        public IReadOnlyList<string> OnlyLocal { get; }
        public IReadOnlyList<string> OnlyRemote { get; }
        /// <summary>
        /// Same may be empty, so two empty lists match and Summary reports "builds match (0
        /// assemblies)".
        /// </summary>
        public bool Matches => Different.Count == 0 && OnlyLocal.Count == 0 && OnlyRemote.Count == 0;

        private BuildComparison(IReadOnlyList<string> same, IReadOnlyList<string> different,
            IReadOnlyList<string> onlyLocal, IReadOnlyList<string> onlyRemote)
        {
            Same = same;
            Different = different;
            OnlyLocal = onlyLocal;
            OnlyRemote = onlyRemote;
        }

        public static BuildComparison Compare(IEnumerable<BuildEntry> local, IEnumerable<BuildEntry> remote)
        {
            // A null list counts as empty, so comparing against nothing puts every name in
            // OnlyLocal or OnlyRemote.
            var localByName = Index(local);
            var remoteByName = Index(remote);
            // Names are sorted ordinally so the lists and Summary are stable from run to run.
            var names = localByName.Keys.Union(remoteByName.Keys, StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
            var same = new List<string>();
            var different = new List<string>();
            var onlyLocal = new List<string>();
            var onlyRemote = new List<string>();
            foreach (string n in names)
            {
                bool inLocal = localByName.TryGetValue(n, out BuildEntry localEntry);
                bool inRemote = remoteByName.TryGetValue(n, out BuildEntry remoteEntry);
                // Every name comes from the union, so a name absent locally must be remote and
                // !inLocal alone is enough.
                if (inLocal && !inRemote) onlyLocal.Add(n);
                else if (!inLocal) onlyRemote.Add(n);
                else if (localEntry.Sha256 == remoteEntry.Sha256) same.Add(n);
                else different.Add(n + " " + localEntry.Version + "/" + remoteEntry.Version);
            }
            return new BuildComparison(same, different, onlyLocal, onlyRemote);
        }

        private static Dictionary<string, BuildEntry> Index(IEnumerable<BuildEntry> entries)
        {
            var result = new Dictionary<string, BuildEntry>(StringComparer.Ordinal);
            // Null entries are dropped, and for a repeated name the first entry wins. Duplicates
            // never throw.
            foreach (var entry in entries ?? Enumerable.Empty<BuildEntry>())
                if (entry != null && !result.ContainsKey(entry.Assembly)) result.Add(entry.Assembly, entry);
            return result;
        }

        public string Summary()
        {
            if (Matches) return "builds match (" + Same.Count + " assemblies)";
            // Empty categories become null and are filtered out. For example, A differing and B
            // only remote, with 3 matches, gives "builds differ: different A 1.0/1.1; only there B
            // (3 same)".
            return "builds differ: " + string.Join("; ", new[]
            {
                Different.Count > 0 ? "different " + string.Join(", ", Different) : null,
                OnlyLocal.Count > 0 ? "only here " + string.Join(", ", OnlyLocal) : null,
                OnlyRemote.Count > 0 ? "only there " + string.Join(", ", OnlyRemote) : null,
            }.Where(s => s != null)) + " (" + Same.Count + " same)";
        }
    }
}
