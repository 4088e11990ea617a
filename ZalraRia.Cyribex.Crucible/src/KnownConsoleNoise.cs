/*
 * Loads a fixed list of known-noise console messages from a JSON resource in the assembly and
 * answers whether a given message belongs to it. Parse checks the whole document strictly and
 * throws FormatException at the first problem, so one bad rule rejects the entire list. Embedded
 * parses the resource on first access and keeps the result in a static field for later calls.
 * IsKnown screens out unsuitable input, then asks each rule in turn and returns true at the first
 * match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZalraRia.Cyribex.Crucible
{
    // The single allow-list of messages that are known noise, embedded in the
    // assembly. Any message not in this list is shown.
    public sealed class KnownConsoleNoise
    {
        public const string ResourceName = "console-noise.json";
        public const string UnitySource = "Unity Log";
        public const string JotunnAssetSource = "Jotunn.Managers.AssetManager";

        /// <summary>
        /// Parse refuses any rule whose source is not exactly one of these two names.
        /// </summary>
        private static readonly string[] AllowedSources = { UnitySource, JotunnAssetSource };

        private static KnownConsoleNoise embedded;
        private readonly KnownNoiseRule[] rules;

        public string Version { get; }
        public IReadOnlyList<KnownNoiseRule> Rules => rules;

        private KnownConsoleNoise(string version, KnownNoiseRule[] rules)
        {
            Version = version;
            this.rules = rules;
        }

        /// <summary>
        /// Reads and parses the resource on first use. A missing resource or bad JSON throws from
        /// here.
        /// </summary>
        public static KnownConsoleNoise Embedded => embedded ?? (embedded = LoadEmbedded());

        private static KnownConsoleNoise LoadEmbedded()
        {
            using Stream stream = typeof(KnownConsoleNoise).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("The console-noise list is not embedded in Crucible.Core.");
            using StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            return Parse(reader.ReadToEnd());
        }

        public static KnownConsoleNoise Parse(string json)
        {
            // The root must be an object with a non-empty string "version" and a "rules" array.
            if (!(MiniJson.Parse(json) is Dictionary<string, object> root)
                || !root.TryGetValue("version", out object versionValue) || !(versionValue is string version) || version.Length == 0)
            {
                throw new FormatException("console-noise: a version is required.");
            }
            if (!root.TryGetValue("rules", out object rulesValue) || !(rulesValue is List<object> list))
            {
                throw new FormatException("console-noise: a rules list is required.");
            }

            List<KnownNoiseRule> parsed = new List<KnownNoiseRule>();
            // Ids are compared with case, so "a" and "A" count as distinct.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in list)
            {
                if (!(item is Dictionary<string, object> rule))
                {
                    throw new FormatException("console-noise: a rule must be an object.");
                }
                // Each of these must be a non-empty string, or Text throws. Emitter and sample are
                // checked the same way, but only when the rule is built below.
                string id = Text(rule, "id");
                string source = Text(rule, "source");
                string match = Text(rule, "match");
                string text = Text(rule, "text");
                if (!ids.Add(id))
                {
                    throw new FormatException($"console-noise: duplicate rule id {id}.");
                }
                if (Array.IndexOf(AllowedSources, source) < 0)
                {
                    throw new FormatException(
                        $"console-noise: rule {id} names source '{source}'; only vanilla Unity and the one listed Jotunn case may be hidden.");
                }
                if (!(rule.TryGetValue("levels", out object levelsValue) && levelsValue is List<object> levelList) || levelList.Count == 0)
                {
                    throw new FormatException($"console-noise: rule {id} needs levels.");
                }
                // Non-string level entries become empty strings, which the check below rejects.
                // That check is case-sensitive, so "warning" fails.
                string[] levels = levelList.Select(entry => entry as string ?? "").ToArray();
                foreach (string level in levels)
                {
                    if (level != "Warning" && level != "Error")
                    {
                        throw new FormatException($"console-noise: rule {id} level '{level}' is not Warning or Error.");
                    }
                }
                bool regex;
                if (match == "exact")
                {
                    regex = false;
                }
                else if (match == "regex")
                {
                    regex = true;
                    // A pattern must start with ^ and end with an unescaped $. A text ending in
                    // \$, a literal dollar, counts as unanchored and is refused.
                    if (!text.StartsWith("^", StringComparison.Ordinal)
                        || !text.EndsWith("$", StringComparison.Ordinal)
                        || text.EndsWith("\\$", StringComparison.Ordinal))
                    {
                        throw new FormatException($"console-noise: pattern {id} must be anchored with ^ and $.");
                    }
                    // Refuses ".*" and ".+" anywhere in the text, so "^Loading .* done$" is
                    // rejected.
                    if (text.Contains(".*") || text.Contains(".+"))
                    {
                        throw new FormatException($"console-noise: pattern {id} may not use an unbounded dot.");
                    }
                }
                else
                {
                    throw new FormatException($"console-noise: rule {id} match must be 'exact' or 'regex'.");
                }
                parsed.Add(new KnownNoiseRule(id, source, levels, regex, text, Text(rule, "emitter"), Text(rule, "sample")));
            }
            // A rules array that is present but empty is also an error.
            if (parsed.Count == 0)
            {
                throw new FormatException("console-noise: the list is empty.");
            }
            return new KnownConsoleNoise(version, parsed.ToArray());
        }

        private static string Text(Dictionary<string, object> map, string key)
        {
            // A missing key, a non-string value and an empty string all throw the same error,
            // which names the key.
            return map.TryGetValue(key, out object value) && value is string s && s.Length > 0
                ? s
                : throw new FormatException($"console-noise: '{key}' is required.");
        }

        // True only for a message in this list, from a listed source, at a
        // listed level. Everything else is 'not known' and is shown.
        public bool IsKnown(string source, NoiseSeverity severity, string message)
        {
            // A null source or message, an empty message, and a message longer than 1024
            // characters are never known, so they stay visible.
            if (source == null || message == null || message.Length == 0 || message.Length > 1024)
            {
                return false;
            }
            if (severity != NoiseSeverity.Warning && severity != NoiseSeverity.Error)
            {
                return false;
            }
            // Multi-line messages never match, whatever the rules say.
            if (message.IndexOf('\n') >= 0 || message.IndexOf('\r') >= 0)
            {
                return false;
            }
            // Rules are tried in list order, and the first match ends the search.
            for (int i = 0; i < rules.Length; i++)
            {
                if (rules[i].Matches(source, severity, message))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
