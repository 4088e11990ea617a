/*
 * Parses the arguments of the `cyribex log` command, applies them to a LogPolicy and a
 * ConsoleFilter, and returns the lines to show plus whether anything was written. Run checks its
 * inputs, then routes them: an empty list goes to Status, a leading "filter" goes to Filter, and
 * anything else takes the verbosity path. The verbosity path sets either the global level or one
 * product's override. Invalid names are caught as ArgumentException and reported as result lines
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    // The `cyribex log` command. It acts on console and file logging only.
    public sealed class LogCommandResult
    {
        /// <summary>
        /// Changed marks a command that wrote to the policy or the filter. Status and error results
        /// set it to false.
        /// </summary>
        public IReadOnlyList<string> Lines { get; }
        public bool Changed { get; }

        internal LogCommandResult(bool changed, params string[] lines)
        {
            Changed = changed;
            Lines = Array.AsReadOnly(lines);
        }

        /// <summary>
        /// Copies the sequence once, so the lines cannot change after the result is built.
        /// </summary>
        internal LogCommandResult(bool changed, IEnumerable<string> lines)
            : this(changed, lines.ToArray()) { }
    }

    public static class LogCommand
    {
        public const string Usage =
            "Usage: cyribex log <quiet|normal|verbose|debug|default> [product] | cyribex log filter [on|off|<source> <all|info|warning|error|none|default>]";

        public static LogCommandResult Run(LogPolicy policy, ConsoleFilter filter, IReadOnlyList<string> args)
        {
            if (policy == null)
            {
                throw new ArgumentNullException(nameof(policy));
            }
            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }
            // With no arguments, the command only reports state.
            if (args.Count == 0)
            {
                return Status(policy, filter);
            }
            if (string.Equals(args[0], "filter", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after "filter" goes to Filter, so "log filter Unity Log none" passes
                // the three words "Unity", "Log" and "none".
                return Filter(filter, args.Skip(1).ToArray());
            }
            // The level path takes at most a level word and one product word, so a product name
            // containing a space gets the usage text.
            if (args.Count > 2)
            {
                return new LogCommandResult(false, Usage);
            }
            // "default" with no product falls through with level Quiet, so "cyribex log default"
            // sets the global level to Quiet.
            bool revert = string.Equals(args[0].Trim(), "default", StringComparison.OrdinalIgnoreCase);
            LogVerbosity level = LogVerbosity.Quiet;
            if (!revert && !LogLevels.TryParse(args[0], out level))
            {
                return new LogCommandResult(false, $"Unknown log level '{args[0]}'. Use quiet, normal, verbose or debug.");
            }
            // One argument changes the global level; "cyribex log verbose" makes it Verbose.
            if (args.Count == 1)
            {
                policy.Level = level;
                return new LogCommandResult(true, $"Cyribex log level is now {policy.Level}.");
            }
            string product = args[1].Trim();
            // SetOverride throws ArgumentException for names that fail LogLevels.ValidateName,
            // such as a name containing '=' or ';' or one longer than 128 characters.
            try
            {
                if (revert)
                {
                    policy.ClearOverride(product);
                    return new LogCommandResult(true, $"{product} follows the Cyribex log level ({policy.Level}).");
                }
                policy.SetOverride(product, level);
                return new LogCommandResult(true, $"{product} log level is now {level}.");
            }
            catch (ArgumentException)
            {
                return new LogCommandResult(false, $"Invalid product name '{product}'.");
            }
        }

        private static LogCommandResult Status(LogPolicy policy, ConsoleFilter filter)
        {
            // Lists the global level, then each override sorted by name, then the filter state and
            // the usage line.
            List<string> lines = new List<string> { $"Cyribex log level: {policy.Level}" };
            lines.AddRange(policy.Overrides.OrderBy(o => o.Key, StringComparer.OrdinalIgnoreCase)
                .Select(o => $"  {o.Key}={o.Value}"));
            lines.Add($"Console filter: {(filter.Enabled ? "on" : "off")}");
            lines.Add(Usage);
            return new LogCommandResult(false, lines);
        }

        private static LogCommandResult Filter(ConsoleFilter filter, string[] args)
        {
            if (args.Length == 0)
            {
                List<string> lines = new List<string> { $"Console filter: {(filter.Enabled ? "on" : "off")}" };
                // Uses the same order as ConsoleFilter.Format: the wildcard rule first, then the
                // other names ignoring case.
                lines.AddRange(filter.Rules.OrderBy(r => r.Key == "*" ? 0 : 1).ThenBy(r => r.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(r => $"  {r.Key}={r.Value}"));
                lines.Add(Usage);
                return new LogCommandResult(false, lines);
            }
            if (args.Length == 1)
            {
                if (string.Equals(args[0], "on", StringComparison.OrdinalIgnoreCase))
                {
                    filter.Enabled = true;
                    return new LogCommandResult(true, "Console filter is now on.");
                }
                if (string.Equals(args[0], "off", StringComparison.OrdinalIgnoreCase))
                {
                    filter.Enabled = false;
                    return new LogCommandResult(true, "Console filter is now off.");
                }
                return new LogCommandResult(false, Usage);
            }
            // All words but the last form the source, so "Unity Log warning" gives the source
            // "Unity Log" and the level word "warning".
            string source = string.Join(" ", args.Take(args.Length - 1)).Trim();
            string word = args[args.Length - 1];
            // "default" removes the rule, so the source falls back to the wildcard rule or to All.
            if (string.Equals(word.Trim(), "default", StringComparison.OrdinalIgnoreCase))
            {
                return filter.Remove(source)
                    ? new LogCommandResult(true, $"Console filter rule for {source} removed.")
                    : new LogCommandResult(false, $"No console filter rule for {source}.");
            }
            // Besides the enum names, this also accepts "off", which maps to None.
            if (!ConsoleFilter.TryParseLevel(word, out ConsoleFilterLevel level))
            {
                return new LogCommandResult(false, $"Unknown filter level '{word}'. Use all, info, warning, error, none or default.");
            }
            try
            {
                filter.Set(source, level);
            }
            catch (ArgumentException)
            {
                return new LogCommandResult(false, $"Invalid log source '{source}'.");
            }
            return new LogCommandResult(true, Describe(source, level));
        }

        private static string Describe(string source, ConsoleFilterLevel level)
        {
            switch (level)
            {
                case ConsoleFilterLevel.All:
                    return $"Console shows everything from {source}.";
                case ConsoleFilterLevel.Error:
                    return $"Console shows only errors from {source}.";
                case ConsoleFilterLevel.None:
                    return $"Console hides {source}.";
                default:
                    // Info and Warning reach this branch, e.g. "Console shows Warning and worse
                    // from Unity Log."
                    return $"Console shows {level} and worse from {source}.";
            }
        }
    }
}
