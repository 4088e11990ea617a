using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    // How visible a setting is to ordinary people. Hidden and locked are two
    // axes (ConfigVisibility and who owns the value): a setting may be player-owned
    // and hidden, or server-owned and visible.
    //
    // Tiers are declared per product in an embedded resource, and a product that
    // ships none declares every setting Advanced.
    public enum SettingTier
    {
        // Shown wherever the product's settings are reached, including its
        // product page.
        Essential,
        // Everything else: shown everywhere but the product page.
        Advanced,
        // Internal wiring and maintenance controls: kept off the product page
        // and out of the Almanac until it is asked for.
        FileOnly,
    }

    public sealed class SettingTierTable
    {
        /// <summary>
        /// Parse accepts only this exact number as "schema". A table with any other schema fails to
        /// parse.
        /// </summary>
        public const int Schema = 1;
        public const string ResourceSuffix = ".settings-tiers.json";

        // Its manifest resource name: the declaring assembly's
        // AssemblyName plus the suffix, so a mod that ships no table adds
        // no resource at all.
        public static string ResourceName(string assemblyName) => assemblyName + ResourceSuffix;
        readonly Dictionary<string, SettingTier> settings;
        readonly KeyValuePair<string, SettingTier>[] patterns;

        SettingTierTable(string product, SettingTier fallback, Dictionary<string, SettingTier> settings, bool declared)
        {
            Product = product;
            Default = fallback;
            this.settings = settings;
            Declared = declared;
            // Exact names win outright; among patterns the most specific match wins,
            // with ties broken on the pattern text so the answer never depends on the
            // order the settings happen to be declared in.
            patterns = settings.Where(pair => pair.Key.IndexOf('*') >= 0)
                .OrderByDescending(pair => pair.Key.Length).ThenBy(pair => pair.Key, StringComparer.Ordinal).ToArray();
        }

        public string Product { get; }
        public SettingTier Default { get; }
        public bool Declared { get; }
        public int Count => settings.Count;
        public IReadOnlyCollection<string> Keys => settings.Keys;

        public static string Key(string section, string key) => section + "/" + key;

        // Returns whether the setting is named here, exactly or through a
        // wildcard pattern; otherwise the tier is Default.
        public bool TryGet(string section, string key, out SettingTier tier)
        {
            var name = Key(section, key);
            // An exact name containing '*' is treated only as a pattern, never as a literal hit.
            if (settings.TryGetValue(name, out tier) && name.IndexOf('*') < 0) return true;
            foreach (var pattern in patterns)
                if (Matches(pattern.Key, name)) { tier = pattern.Value; return true; }
            tier = Default;
            return false;
        }

        // Shell-style matching: '*' is any run of characters, nothing else is
        // special. Iterative with backtracking, so a crafted pattern cannot
        // blow the stack.
        public static bool Matches(string pattern, string text)
        {
            // last marks the most recent '*' and lastText the text position it was tried from. On
            // a mismatch the star takes one more character and matching resumes there.
            int p = 0, t = 0, last = -1, lastText = 0;
            while (t < text.Length)
            {
                if (p < pattern.Length && pattern[p] == '*') { last = p++; lastText = t; }
                else if (p < pattern.Length && pattern[p] == text[t]) { p++; t++; }
                else if (last >= 0) { p = last + 1; t = ++lastText; }
                else return false;
            }
            while (p < pattern.Length && pattern[p] == '*') p++;
            return p == pattern.Length;
        }

        public SettingTier Tier(string section, string key) => TryGet(section, key, out var tier) ? tier : Default;

        // The three tier names a manifest declares. An unknown one is reported
        // rather than silently becoming Advanced.
        public static bool TryParseTier(string text, out SettingTier tier)
        {
            switch (text)
            {
                case "Essential": tier = SettingTier.Essential; return true;
                case "Advanced": tier = SettingTier.Advanced; return true;
                case "FileOnly": tier = SettingTier.FileOnly; return true;
                default: tier = SettingTier.Advanced; return false;
            }
        }

        // Warnings for single entries are collected rather than thrown: a typo
        // in one entry must not knock the product off the air, it costs that
        // one setting its tier.
        public static SettingTierTable Parse(string json, ICollection<string> warnings = null)
        {
            var root = MiniJson.Parse(json) as Dictionary<string, object>;
            if (root == null) throw new FormatException("Setting tiers must be a JSON object.");
            // MiniJson numbers arrive as double, so a schema of 1.0 is accepted and "1" as a
            // string is not.
            if (!root.TryGetValue("schema", out var schema) || !(schema is double number) || number != Schema) throw new FormatException("Setting tiers need \"schema\": " + Schema + ".");
            var product = root.TryGetValue("product", out var productValue) && productValue is string productName ? productName : "";
            if (product.Length == 0) throw new FormatException("Setting tiers need a \"product\" name.");
            var fallback = SettingTier.Advanced;
            // A present but invalid "default" fails the whole table, unlike a bad single entry.
            if (root.TryGetValue("default", out var defaultValue) && (!(defaultValue is string defaultName) || !TryParseTier(defaultName, out fallback))) throw new FormatException("Setting tiers \"default\" must be Essential, Advanced or FileOnly.");
            var settings = new Dictionary<string, SettingTier>(StringComparer.Ordinal);
            if (root.TryGetValue("settings", out var raw) && raw != null)
            {
                if (!(raw is Dictionary<string, object> map)) throw new FormatException("Setting tiers \"settings\" must be an object.");
                foreach (var pair in map)
                {
                    var slash = pair.Key.IndexOf('/');
                    // Rejects keys with no slash, a leading slash or a trailing slash, such as
                    // "/Port" or "Net/". Extra slashes after the first are kept.
                    if (slash <= 0 || slash == pair.Key.Length - 1)
                    {
                        if (warnings != null) warnings.Add(product + ": tier key '" + pair.Key + "' is not Section/Key; skipped.");
                        continue;
                    }
                    if (!(pair.Value is string tierName) || !TryParseTier(tierName, out var tier))
                    {
                        if (warnings != null) warnings.Add(product + ": tier for '" + pair.Key + "' must be Essential, Advanced or FileOnly; skipped.");
                        continue;
                    }
                    // Duplicate keys cannot reach this point from a JSON object map, so this
                    // assignment only ever adds.
                    settings[pair.Key] = tier;
                }
            }
            // Unknown top-level properties are only warned about, so a newer field does not break
            // this schema.
            foreach (var unknown in root.Keys.Where(key => key != "schema" && key != "product" && key != "default" && key != "settings"))
                if (warnings != null) warnings.Add(product + ": unknown setting tiers property '" + unknown + "' ignored.");
            // An empty or missing "settings" still gives a declared table: every setting takes its
            // default.
            return new SettingTierTable(product, fallback, settings, true);
        }

        // What every lookup answers with when nothing is declared: every
        // setting Advanced, so a product that declares no tiers neither gains
        // nor loses anything on screen.
        public static SettingTierTable Missing { get; }
            = new SettingTierTable("", SettingTier.Advanced, new Dictionary<string, SettingTier>(StringComparer.Ordinal), false);
    }

    // Resolution of each product's table, cached per plugin id.
    public static class SettingTiers
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, SettingTierTable> cache = new Dictionary<string, SettingTierTable>(StringComparer.Ordinal);
        static SettingTierSource source;
        static Action<string> warn;
        static Lease current;

        // The caller owns the handle. Only the active lease may clear the
        // process-global resolver, so an overlapping or repeated Crucible context
        // cannot break its successor.
        public static IDisposable Install(SettingTierSource reader, Action<string> warning = null)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            var lease = new Lease();
            lock (gate)
            {
                source = reader;
                warn = warning;
                cache.Clear();
                current = lease;
            }
            return lease;
        }

        public static SettingTierTable For(string pluginGuid)
        {
            // Null and empty ids always resolve to Missing and are never cached.
            if (string.IsNullOrEmpty(pluginGuid)) return SettingTierTable.Missing;
            SettingTierSource reader; Action<string> warning;
            lock (gate)
            {
                if (cache.TryGetValue(pluginGuid, out var cached)) return cached;
                reader = source; warning = warn;
            }
            if (reader == null) return SettingTierTable.Missing;
            var table = SettingTierTable.Missing;
            try
            {
                // A reader that declines returns Missing without caching it, so the next call asks
                // again. A successful read with null text caches Missing.
                if (!reader(pluginGuid, out var text)) return SettingTierTable.Missing;
                if (text != null)
                {
                    var problems = new List<string>();
                    table = SettingTierTable.Parse(text, problems);
                    foreach (var problem in problems) warning?.Invoke(problem);
                }
            }
            catch (Exception e)
            {
                warning?.Invoke(pluginGuid + ": setting tiers unreadable, every setting stays Advanced: " + e.GetBaseException().Message);
                table = SettingTierTable.Missing;
            }
            lock (gate)
                // Cache only if this read still belongs to the active resolver.
                if (ReferenceEquals(source, reader)) cache[pluginGuid] = table;
            return table;
        }

        public static SettingTier Tier(string pluginGuid, string section, string key)
            => For(pluginGuid).Tier(section, key);

        sealed class Lease : IDisposable
        {
            /// <summary>
            /// Disposing an old lease after a newer Install does nothing, and a second Dispose is
            /// harmless.
            /// </summary>
            public void Dispose()
            {
                lock (gate)
                    if (ReferenceEquals(current, this))
                    {
                        current = null;
                        source = null;
                        warn = null;
                        cache.Clear();
                    }
            }
        }
    }

    public static class SettingTierRules
    {
        // Essential alone reaches the product page.
        public static bool ShowOnProductPage(SettingTier tier) => tier == SettingTier.Essential;

        // FileOnly waits in the Almanac until asked for. Essential and
        // Advanced are always there.
        public static bool ShowInAlmanac(SettingTier tier, bool advancedOn) => tier != SettingTier.FileOnly || advancedOn;

        // ServerAuthoritative and Cheat are host-owned scopes.
        public static bool HostOwned(ConfigScope? scope)
            => scope == ConfigScope.ServerAuthoritative || scope == ConfigScope.Cheat;

        // Remote client without administrator rights: host-owned settings are
        // read-only, and the settings page collapses them.
        public static bool CollapseHostOwned(SessionRole role, bool isAdmin, ConfigScope? scope)
            => role == SessionRole.RemoteClient && !isAdmin && HostOwned(scope);

        // A companion product (an expansion that builds on a base product)
        // shows on its base's page instead of having one of its own. The
        // companion's plugin id must extend its base's id by a dotted segment
        // (Cyribex.Crucible.Arbiter.Arcana is companion to
        // Cyribex.Crucible.Arbiter; Cyribex.Crucible.Directors-Cuts is not).
        public static bool Companion(string product, string plugin)
            => !string.IsNullOrEmpty(product) && plugin != null && plugin.Length > product.Length + 1
               && plugin.StartsWith(product + ".", StringComparison.Ordinal);
    }
}
