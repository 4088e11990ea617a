/*
 * Decides whether a log entry is known noise. A rule matches only when the source is ordinally
 * equal, the severity is Warning or Error and is named in the rule's levels, and the message
 * either equals the rule's text or matches its pattern.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class KnownNoiseRule
    {
        private readonly Regex regex;
        private readonly string[] levels;
        public string Id { get; }
        public string Source { get; }
        public IReadOnlyList<string> Levels { get { return levels; } }
        public bool IsPattern { get; }
        public string Text { get; }
        public string Emitter { get; }
        public string Sample { get; }

        internal KnownNoiseRule(string id, string source, string[] levels,
            bool isPattern, string text, string emitter, string sample)
        {
            Id = id;
            Source = source;
            this.levels = levels;
            IsPattern = isPattern;
            Text = text;
            Emitter = emitter;
            Sample = sample;
            if (isPattern)
            {
                // ECMAScript mode limits patterns to JavaScript-style syntax. The 100 ms timeout
                // bounds each match, and Matches treats a timeout as no match.
                regex = new Regex(text, RegexOptions.ECMAScript,
                    TimeSpan.FromMilliseconds(100));
            }
        }

        public bool Matches(string source, NoiseSeverity severity, string message)
        {
            if (!string.Equals(source, Source, StringComparison.Ordinal)) return false;
            if (severity != NoiseSeverity.Warning && severity != NoiseSeverity.Error)
                return false;
            // Levels are compared with enum names, so "Warning" matches but "warning" does not.
            if (Array.IndexOf(levels, severity.ToString()) < 0) return false;
            if (!IsPattern) return string.Equals(message, Text, StringComparison.Ordinal);
            try { return regex.IsMatch(message); }
            catch (RegexMatchTimeoutException) { return false; }
        }
    }
}
