/*
 * Centralizes logging for CyriBex products and reshapes BepInEx's global listener list. Bind reads
 * the Logging config entries into Policy, ConsoleFilter and a RepeatSuppressor. Every product line
 * then passes through Write: a level check, repeat suppression, and emission to its logger once
 * the lock is released, while Update periodically flushes summaries of held-back lines.
 * ApplyFilter wraps the console listener, and optionally the disk listener, in noise and severity
 * filters and can undo them; a separate listener counts lines per source. Console commands and the
 * Set methods write to the config, whose SettingChanged event reloads this state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// One bounded log authority for every installed CyriBex add-on. Lines a product's level suppresses
    /// return before any logger line is built.
    /// </summary>
    public static class CyribexLogging
    {
        /// <summary>
        /// Guards Policy, ConsoleFilter, repeats and sourceCounts; the filtering and counting
        /// listeners take it too.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Monotonic seconds since load, used for repeat windows and the one-second flush cadence.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static LogPolicy Policy { get; } = new LogPolicy();
        public static ConsoleFilter ConsoleFilter { get; } = new ConsoleFilter();
        /// <summary>
        /// Wrappers currently placed in BepInEx's listener list, kept so ApplyFilter can swap them
        /// back for the listeners they wrap.
        /// </summary>
        private static readonly List<ILogListener> installed = new List<ILogListener>();
        private static long hiddenNoise;
        /// <summary>
        /// Replaced rather than changed when the window changes, so counts pending in the old
        /// instance are dropped.
        /// </summary>
        private static RepeatSuppressor repeats = new RepeatSuppressor(60d, 256);
        /// <summary>
        /// Set by Shutdown so ApplyFilter stops installing the noise filter; Bind clears it.
        /// </summary>
        private static bool stopped;
        private static ConfigEntry<LogVerbosity> level;
        private static ConfigEntry<string> overrides;
        private static ConfigEntry<string> filterRules;
        private static ConfigEntry<bool> filterEnabled;
        private static ConfigEntry<bool> filterDisk;
        private static ConfigEntry<bool> showAll;
        private static ConfigEntry<float> window;
        /// <summary>
        /// True while Persist writes config values, so the SettingChanged handler does not reload
        /// halfway through.
        /// </summary>
        private static bool persisting;
        private static double nextFlush;
        /// <summary>
        /// Lines are collected under the lock and written after it is released, so logger output
        /// and listener callbacks do not run while gate is held.
        /// </summary>
        private sealed class Line
        {
            internal readonly ManualLogSource Logger;
            internal readonly LogSeverity Severity;
            internal readonly string Text;
            internal Line(ManualLogSource logger, LogSeverity severity, string text)
            {
                Logger = logger;
                Severity = severity;
                Text = text;
            }
        }

        /// <summary>
        /// Stored as the tag of a repeat entry so a later flushed summary goes to the same logger,
        /// prefix and severity as the suppressed line.
        /// </summary>
        private sealed class Origin
        {
            internal readonly ManualLogSource Logger;
            internal readonly string Prefix;
            internal readonly LogSeverity Severity;
            internal Origin(ManualLogSource logger, string prefix, LogSeverity severity)
            {
                Logger = logger;
                Prefix = prefix;
                Severity = severity;
            }
        }

        /// <summary>
        /// Entries must all be bound before Load runs, since Load reads every one of them; counting
        /// starts first so lines logged during binding are tallied.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            stopped = false;
            StartCounting();
            level = CyribexConfig.Bind(config, "Logging", "Level", LogVerbosity.Normal,
                "CyriBex log level: Quiet (errors and warnings), Normal, Verbose or Debug. Also: console 'cyribex log <level> [product]'. Crucible owns this local installation setting.");
            overrides = CyribexConfig.Bind(config, "Logging", "ProductOverrides", "",
                "Per-product levels, for example 'Wildroot=Debug,Burrow=Normal'. Crucible owns this local installation setting.");
            window = CyribexConfig.Bind<float>(config, "Logging", "RepeatWindowSeconds", 60f,
                new ConfigDescription("Identical lines inside this window are written once and counted; 0 writes every line. Crucible owns this local installation setting.", new AcceptableValueRange<float>(0f, 3600f)));
            filterEnabled = CyribexConfig.Bind(config, "Logging", "ConsoleFilterEnabled", false,
                "Filter the BepInEx console for all installed mods by the rules below. Crucible owns this local installation setting.");
            filterRules = CyribexConfig.Bind(config, "Logging", "ConsoleFilterRules", "",
                "Per-source console levels: 'Source=All|Info|Warning|Error|None', separated by ';'. '*' sets the level for unlisted sources. Crucible owns this local installation setting.");
            filterDisk = CyribexConfig.Bind(config, "Logging", "ConsoleFilterAppliesToDiskLog", false,
                "Also apply the console filter rules to BepInEx's LogOutput.log. Crucible owns this local installation setting.");
            showAll = CyribexConfig.Bind(config, "Logging", "ShowAllConsoleMessages", false,
                "Show every message on the BepInEx console. By default Crucible hides a short, exact list of " +
                "known-harmless vanilla and Unity messages (world-generation hints, missing audio or video shaders " +
                "on a dedicated server and similar); LogOutput.log always keeps everything. Crucible owns this local installation setting.");
            // Persist sets level before overrides; without the persisting check, the first write
            // would trigger Load, which would reload the old overrides into Policy before
            // FormatOverrides reads them.
            config.SettingChanged += (_, args) => { if (!persisting && args.ChangedSetting.Definition.Section == "Logging") Load(); };
            Load();
            if (!showAll.Value && Plugin.Log != null)
                Plugin.Log.LogInfo("Crucible: hiding " + KnownConsoleNoise.Embedded.Rules.Count +
                    " known-harmless vanilla console messages (full log in LogOutput.log)");
        }

        /// <summary>How many known-noise lines the console filter has hidden in this session.</summary>
        public static long HiddenNoiseCount => Interlocked.Read(ref hiddenNoise);

        /// <summary>
        /// Invalid override and rule entries are gathered under the lock and reported after it. An
        /// undefined level value falls back to Normal.
        /// </summary>
        private static void Load()
        {
            List<string> invalid;
            lock (gate)
            {
                Policy.Level = Enum.IsDefined(typeof(LogVerbosity), level.Value) ? level.Value : LogVerbosity.Normal;
                invalid = Policy.LoadOverrides(overrides.Value).ToList();
                invalid.AddRange(ConsoleFilter.Load(filterRules.Value));
                ConsoleFilter.Enabled = filterEnabled.Value;
                // Clamps to 0–3600 even though the entry declares that range: 5000 becomes 3600
                // and -1 becomes 0.
                float seconds = Math.Max(0f, Math.Min(3600f, window.Value));
                if (repeats.WindowSeconds != seconds)
                    repeats = new RepeatSuppressor(seconds, 256);
            }
            ApplyFilter();
            if (invalid.Count > 0 && Plugin.Log != null)
                Plugin.Log.LogWarning("[Cyribex:Crucible] Ignored invalid logging entries: " + string.Join(", ", invalid));
        }

        public static bool Enabled(string product, LogSeverity severity)
        {
            lock (gate) return Policy.Allows(product, severity);
        }

        /// <summary>
        /// Disallowed severities leave after one lock and policy check, before any string is built.
        /// The repeat key joins product, severity and message, for example "Wildroot|Warning|text",
        /// so the same text at another severity or from another product is counted separately.
        /// </summary>
        internal static void Write(ManualLogSource logger, string product, string prefix, LogSeverity severity, string message)
        {
            var lines = new List<Line>(2);
            lock (gate)
            {
                if (!Policy.Allows(product, severity)) return;
                var verdict = repeats.Admit(product + "|" + severity + "|" + message, clock.Elapsed.TotalSeconds, new Origin(logger, prefix, severity));
                if (!verdict.Emit) return;
                // When earlier copies were suppressed, their summary is written just before the
                // line that reopens the window.
                if (verdict.SuppressedBefore > 0)
                    lines.Add(new Line(logger, severity, prefix + RepeatSuppressor.Summary(verdict.SuppressedBefore, repeats.WindowSeconds)));
                lines.Add(new Line(logger, severity, prefix + message));
            }
            Emit(lines);
        }

        /// <summary>
        /// Expected to be called repeatedly; it does work at most once per second and writes a
        /// summary for each expired repeat window whose tag is an Origin.
        /// </summary>
        internal static void Update()
        {
            double now = clock.Elapsed.TotalSeconds;
            if (now < nextFlush) return;
            nextFlush = now + 1d;
            var lines = new List<Line>();
            lock (gate)
                foreach (var summary in repeats.Flush(now))
                    if (summary.Tag is Origin o)
                        lines.Add(new Line(o.Logger, o.Severity, o.Prefix + RepeatSuppressor.Summary(summary.Count, repeats.WindowSeconds)));
            Emit(lines);
        }

        /// <summary>
        /// Info, Verbose and any other severity not listed go to LogInfo.
        /// </summary>
        private static void Emit(List<Line> lines)
        {
            foreach (var line in lines)
                switch (line.Severity)
                {
                    case LogSeverity.Error: line.Logger.LogError(line.Text); break;
                    case LogSeverity.Warning: line.Logger.LogWarning(line.Text); break;
                    case LogSeverity.Debug: line.Logger.LogDebug(line.Text); break;
                    default: line.Logger.LogInfo(line.Text); break;
                }
        }

        /// <summary>
        /// The command runs against the live Policy and ConsoleFilter under the lock; a change is
        /// then written back to the config and the listener wrappers are rebuilt.
        /// </summary>
        internal static IReadOnlyList<string> Command(IReadOnlyList<string> args)
        {
            LogCommandResult result;
            lock (gate) result = LogCommand.Run(Policy, ConsoleFilter, args);
            if (result.Changed)
            {
                Persist();
                ApplyFilter();
            }
            return result.Lines;
        }

        /// <summary>
        /// Does nothing before Bind. The finally clears persisting even if a config write throws,
        /// so reloading on later setting changes is not disabled for good.
        /// </summary>
        private static void Persist()
        {
            if (level == null) return;
            persisting = true;
            try
            {
                lock (gate)
                {
                    level.Value = Policy.Level;
                    overrides.Value = Policy.FormatOverrides();
                    filterEnabled.Value = ConsoleFilter.Enabled;
                    filterRules.Value = ConsoleFilter.Format();
                }
            }
            finally
            {
                persisting = false;
            }
        }

        /// <summary>
        /// First restores every previously installed wrapper to its innermost listener, then wraps
        /// again from the current state. showNoise is true when known noise should be hidden:
        /// ShowAllConsoleMessages off and no Shutdown.
        /// </summary>
        private static void ApplyFilter()
        {
            bool active, fileOn = filterDisk?.Value ?? false, showNoise = !(showAll?.Value ?? false) && !stopped;
            lock (gate) active = ConsoleFilter.Enabled;
            var listeners = BepInEx.Logging.Logger.Listeners;
            foreach (var old in installed)
            {
                listeners.Remove(old);
                listeners.Add(Unwrap(old));
            }
            installed.Clear();
            if (!active && !showNoise) return;
            // Iterates a snapshot because the loop removes and adds entries in the same
            // collection.
            foreach (var listener in listeners.ToArray())
            {
                bool console = listener is ConsoleLogListener;
                // With the filter off and ShowAll off, only the console listener is wrapped, in a
                // NoiseListener. With the filter and its disk option on, the disk listener gets a
                // FilteringListener but never the noise filter.
                if (!console && !(active && fileOn && listener is DiskLogListener)) continue;
                ILogListener replacement = listener;
                // Noise filter innermost, so the user's severity rules still see every line first.
                if (console && showNoise) replacement = new NoiseListener(replacement);
                if (active) replacement = new FilteringListener(replacement);
                listeners.Remove(listener);
                listeners.Add(replacement);
                installed.Add(replacement);
            }
        }

        /// <summary>
        /// Peels any stack of filtering and noise wrappers down to the listener underneath.
        /// </summary>
        private static ILogListener Unwrap(ILogListener listener)
        {
            for (; ; )
            {
                if (listener is FilteringListener filtering) listener = filtering.Inner;
                else if (listener is NoiseListener noise) listener = noise.Inner;
                else return listener;
            }
        }

        /// <summary>
        /// With stopped set and the filter disabled, ApplyFilter removes every wrapper and installs
        /// none; the disabled state is not persisted to config.
        /// </summary>
        internal static void Shutdown()
        {
            stopped = true;
            lock (gate) ConsoleFilter.Enabled = false;
            ApplyFilter();
            StopCounting();
        }

        /// <summary>
        /// Tests flags in order, so the most severe bit wins: Warning|Info maps to Warning, and
        /// Debug or no known bit maps to Debug.
        /// </summary>
        private static LogSeverity Map(LogLevel level)
        {
            if ((level & (LogLevel.Fatal | LogLevel.Error)) != 0) return LogSeverity.Error;
            if ((level & LogLevel.Warning) != 0) return LogSeverity.Warning;
            if ((level & (LogLevel.Message | LogLevel.Info)) != 0) return LogSeverity.Info;
            return LogSeverity.Debug;
        }

        /// <summary>
        /// Keeps Fatal apart from Error for the noise rules; anything below Warning, Debug
        /// included, counts as Info.
        /// </summary>
        private static NoiseSeverity NoiseLevel(LogLevel level)
        {
            if ((level & LogLevel.Fatal) != 0) return NoiseSeverity.Fatal;
            if ((level & LogLevel.Error) != 0) return NoiseSeverity.Error;
            if ((level & LogLevel.Warning) != 0) return NoiseSeverity.Warning;
            return NoiseSeverity.Info;
        }

        private sealed class NoiseListener : ILogListener
        {
            internal readonly ILogListener Inner;
            internal NoiseListener(ILogListener inner) { Inner = inner; }

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                // Non-string event data is passed as null. A match is counted with Interlocked
                // because HiddenNoiseCount reads it without taking gate.
                if (KnownConsoleNoise.Embedded.IsKnown(eventArgs.Source?.SourceName, NoiseLevel(eventArgs.Level), eventArgs.Data as string))
                {
                    Interlocked.Increment(ref hiddenNoise);
                    return;
                }
                Inner.LogEvent(sender, eventArgs);
            }

            public void Dispose() => Inner.Dispose();
        }

        private sealed class FilteringListener : ILogListener
        {
            internal readonly ILogListener Inner;
            internal FilteringListener(ILogListener inner) { Inner = inner; }

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                bool allowed;
                // Rules are read under gate because Load and Command can replace them while other
                // code logs.
                lock (gate) allowed = ConsoleFilter.Allows(eventArgs.Source?.SourceName, Map(eventArgs.Level));
                if (allowed) Inner.LogEvent(sender, eventArgs);
            }

            public void Dispose() => Inner.Dispose();
        }

        /// <summary>
        /// Returns a copy taken under the lock, sorted case-insensitively; slot 0 of each array is
        /// Written and slot 1 is Hidden.
        /// </summary>
        public static IReadOnlyList<LogSourceCounts> SourceCounters { get { lock (gate) return sourceCounts.Select(p => new LogSourceCounts(p.Key, p.Value[0], p.Value[1])).OrderBy(p => p.Source, StringComparer.OrdinalIgnoreCase).ToArray(); } }
        /// <summary>
        /// Keys compare ordinally, so "Foo" and "foo" are counted as separate rows.
        /// </summary>
        private static readonly Dictionary<string, long[]> sourceCounts = new Dictionary<string, long[]>(StringComparer.Ordinal);
        private sealed class SourceListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs args)
            {
                lock (gate)
                {
                    string source = args.Source?.SourceName ?? "Unknown";
                    if (!sourceCounts.TryGetValue(source, out var counts))
                    {
                        // Caps distinct names: with 1023 entries, a new source goes to "Other
                        // sources", which becomes entry 1024, and every later new name shares it.
                        if (sourceCounts.Count >= 1023) source = "Other sources"; // bound memory
                        if (!sourceCounts.TryGetValue(source, out counts))
                        {
                            counts = new long[2];
                            sourceCounts.Add(source, counts);
                        }
                    }
                    // Written or Hidden follows the console filter rules for the source and mapped
                    // severity.
                    int slot = ConsoleFilter.Allows(args.Source?.SourceName, Map(args.Level)) ? 0 : 1;
                    // Saturates at long.MaxValue instead of wrapping to a negative count.
                    if (counts[slot] < long.MaxValue) counts[slot]++;
                }
            }

            public void Dispose() { }
        }
        /// <summary>
        /// Adds the counting listener only once, so repeated Bind calls do not double-count.
        /// </summary>
        private static void StartCounting() { if (sourceListener == null) { sourceListener = new SourceListener(); BepInEx.Logging.Logger.Listeners.Add(sourceListener); } }
        private static void StopCounting() { if (sourceListener != null) BepInEx.Logging.Logger.Listeners.Remove(sourceListener); sourceListener = null; lock (gate) sourceCounts.Clear(); }
        private static SourceListener sourceListener;
        /// <summary>
        /// Only writes the config entry; Policy follows through the SettingChanged handler and
        /// Load.
        /// </summary>
        public static void SetLevel(LogVerbosity value) { if (!Enum.IsDefined(typeof(LogVerbosity), value)) throw new ArgumentOutOfRangeException(nameof(value)); if (level == null) throw new InvalidOperationException("Logging is not bound."); level.Value = value; }
        /// <summary>
        /// ',' and '=' are rejected because they separate entries in the overrides string. A null
        /// value removes the product. The dictionary is case-insensitive, so setting "burrow"
        /// updates an existing "Burrow" entry and keeps its spelling; the result is rebuilt sorted,
        /// for example "Burrow=Normal,Wildroot=Debug".
        /// </summary>
        public static void SetProductLevel(string product, LogVerbosity? value) { if (string.IsNullOrWhiteSpace(product) || product.IndexOfAny(new[] { ',', '=' }) >= 0) throw new ArgumentException("Invalid product.", nameof(product)); if (value.HasValue && !Enum.IsDefined(typeof(LogVerbosity), value.Value)) throw new ArgumentOutOfRangeException(nameof(value)); if (overrides == null) throw new InvalidOperationException("Logging is not bound."); Dictionary<string, LogVerbosity> current; lock (gate) current = Policy.Overrides.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase); if (value.HasValue) current[product] = value.Value; else current.Remove(product); overrides.Value = string.Join(",", current.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key + "=" + p.Value)); }
        /// <summary>
        /// Parses into a throwaway filter so invalid text throws without touching the live rules;
        /// null counts as empty, and the stored value is the filter's own formatting.
        /// </summary>
        public static void SetConsoleRules(string text) { var probe = new ConsoleFilter(); var invalid = probe.Load(text ?? ""); if (invalid.Count > 0) throw new ArgumentException(string.Join(", ", invalid)); if (filterRules == null) throw new InvalidOperationException("Logging is not bound."); filterRules.Value = probe.Format(); }
        public static void SetConsoleEnabled(bool enabled) { if (filterEnabled == null) throw new InvalidOperationException("Logging is not bound."); filterEnabled.Value = enabled; }
        public static bool FilterDiskEnabled => filterDisk?.Value ?? false;
        public static void SetFilterDisk(bool enabled) { if (filterDisk == null) throw new InvalidOperationException("Logging is not bound."); filterDisk.Value = enabled; }
    }

    /// <summary>
    /// Per-source totals of lines that the console filter rules would allow (Written) or reject
    /// (Hidden).
    /// </summary>
    public sealed class LogSourceCounts
    {
        public string Source { get; }
        public long Written { get; }
        public long Hidden { get; }
        internal LogSourceCounts(string source, long written, long hidden) { Source = source; Written = written; Hidden = hidden; }
    }
}
