/*
 * Flattens INI-style config text into ordered id/value pairs named prefix.section.key. It also
 * defines immutable records for key renames: a rename ties a section to an old and a new key, a
 * carry pairs a rename with the value it moves, and a plan gathers carries and skipped ids and
 * derives the old ids it consumes from its carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CfgText
    {
        const int MaxLength = 1048576;

        public static IReadOnlyList<KeyValuePair<string, string>> Read(string text, string prefix)
        {
            // The 1048576-character bound is checked before splitting, so oversized text fails
            // before any line is read.
            if (text == null || text.Length > MaxLength) throw new ArgumentException("Config text exceeds bounds.", "text");
            if (string.IsNullOrWhiteSpace(prefix)) throw new ArgumentException("Expected a source prefix.", "prefix");
            var entries = new List<KeyValuePair<string, string>>();
            string section = null;
            // Splitting on '\n' and then trimming also strips a trailing '\r', so CRLF text reads
            // the same as LF text.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var split = line.IndexOf('=');
                // Lines with no key before '=', and any line before the first [section] header,
                // are dropped.
                if (split <= 0 || section == null) continue;
                // Only the first '=' splits, so a=b=c gives key a and value b=c. Example: prefix
                // mod, header [General] and line Speed = 5 give mod.General.Speed = 5. Duplicate
                // ids are all kept, in text order.
                entries.Add(new KeyValuePair<string, string>(prefix + "." + section + "." + line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()));
            }
            return entries.AsReadOnly();
        }
    }

    public sealed class RenamedKey
    {
        public string Section { get; }
        public string OldKey { get; }
        public string NewKey { get; }

        public RenamedKey(string section, string oldKey, string newKey)
        {
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(oldKey) || string.IsNullOrWhiteSpace(newKey))
                throw new ArgumentException("Rename needs section, old key and new key.");
            // Ordinal comparison means a case-only change, such as speed to Speed, counts as a
            // real rename.
            if (string.Equals(oldKey, newKey, StringComparison.Ordinal))
                throw new ArgumentException("Rename must change the key.");
            Section = section;
            OldKey = oldKey;
            NewKey = newKey;
        }

        public string OldId { get { return Section + "." + OldKey; } }
        public string NewId { get { return Section + "." + NewKey; } }
    }

    public sealed class RenameCarry
    {
        public RenamedKey Rename { get; }
        public string Value { get; }
        internal RenameCarry(RenamedKey rename, string value) { Rename = rename; Value = value; }
    }

    public sealed class RenamePlan
    {
        public IReadOnlyList<RenameCarry> Carry { get; }
        public IReadOnlyList<string> Consume { get; }
        public IReadOnlyList<string> Skipped { get; }
        internal RenamePlan(List<RenameCarry> carry, List<string> skipped)
        {
            Carry = carry.AsReadOnly();
            // Holds one old id per carry, in carry order.
            Consume = carry.Select(c => c.Rename.OldId).ToList().AsReadOnly();
            Skipped = skipped.AsReadOnly();
        }
    }
}
