using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Shared authority arithmetic for the Crucible and its Cyribex products.</summary>
public static class CyribexAuthority
{
    private static readonly Dictionary<string, ServerProduct> serverProducts = new(StringComparer.Ordinal);
    private static AuthorityMemo? memo;
    private static AuthorityMemo Memo
    {
        get
        {
            ProductRegistry registry = Plugin.Services;
            AuthorityMemo? cached = memo;
            // Rebuilds the memo whenever the product registry instance changes, so cached answers
            // never outlive the registry they were computed from.
            if (cached?.IsFor(registry) != true) memo = cached = new(registry);
            return cached;
        }
    }

    /// <summary>Whether this session is the dedicated server whose configuration is synchronized.</summary>
    public static ServerCrucible Server
    {
        get
        {
            if (!Plugin.IsReady) return ServerCrucible.Unknown;
            return ServerPresenceTimer.For(Plugin.Session.Role, Plugin.ServerPresence.State, Plugin.Session.AuthorityReady);
        }
    }

    /// <summary>Installation-wide class of a peer, according to the correlated handshake and beacons.</summary>
    public static PeerClass PeerClassOf(string productId) =>
        Plugin.IsReady ? Memo.PeerClassOf(productId) : PeerClass.RequiredOnAllPeers;

    /// <summary>The generation-scoped classification of a registered server product, or Unknown.</summary>
    public static ServerProduct ServerProductOf(string productId) =>
        serverProducts.TryGetValue(productId ?? "", out ServerProduct state) ? state : ServerProduct.Unknown;

    /// <summary>The complete observation a product becomes eligible for once its capability resolves.</summary>
    public static AuthorityFacts Facts(string productId) => Plugin.IsReady
        ? Memo.Facts(Plugin.Session, Server, productId, ServerProductOf(productId))
        : new AuthorityFacts(SessionRole.Menu, false, false, ServerCrucible.Unknown, PeerClass.RequiredOnAllPeers, ServerProduct.Unknown);

    /// <summary>Decides mutability from current observations; presentation is not an authority input.</summary>
    public static AuthorityDecision Decide(string productId, ConfigScope scope, bool serverLocked = true) =>
        Plugin.IsReady
            ? Memo.Decide(Plugin.Session, Server, productId, ServerProductOf(productId), scope, serverLocked)
            : AuthorityGate.Decide(scope, Facts(productId), serverLocked);

    /// <summary>Whether a product's handshake capability is installed in this stable session.</summary>
    public static bool ProductActive(string productId, out ConfigBlockReason reason) => Plugin.IsReady
        ? Memo.ProductActive(Plugin.Session, Server, productId, ServerProductOf(productId), out reason)
        : AuthorityGate.ProductActive(Facts(productId), out reason);

    internal static void SetServerProducts(IEnumerable<KeyValuePair<string, ServerProduct>> states)
    {
        // Replaces the whole set rather than merging, so a product missing from the new states
        // falls back to Unknown.
        serverProducts.Clear();
        foreach (KeyValuePair<string, ServerProduct> pair in states) serverProducts[pair.Key] = pair.Value;
    }

    internal static void ClearServerProducts() => serverProducts.Clear();
}

public static class CyribexBlockedOptions
{
    /// <summary>
    /// Notices are bounded to 4096 remembered keys.
    /// </summary>
    private static readonly BlockedOptionNotices notices = new(4096);
    private static CyribexLog? log;
    private static CyribexLog Log => log ??= CyribexLog.For(Plugin.Log ?? BepInEx.Logging.Logger.CreateLogSource("Cyribex"), "crucible");

    /// <summary>The language the old host's charter wording is localized for, even with no product loaded.</summary>
    /// <remarks>Read, never stored: nothing may assume the product exists before resolving it.</remarks>
    public static string Language => CyribexTranslations.GameLanguage();

    /// <summary>Evaluates purpose, author license, product and live Server Charter before a setting is used.</summary>
    /// <param name="productId">Registered shared-plugin GUID owning the setting.</param>
    /// <param name="option">Configuration Manager section/key, exactly as shown in the GUI.</param>
    /// <param name="scope">Client/UI rows say Local; gameplay/server/world rows say Server.</param>
    /// <param name="serverLocked">False only when a synchronized row was declared ConfigSyncLockType.NoLock.</param>
    public static BlockedOption Query(string productId, string option, ConfigScope scope, bool serverLocked = true)
    {
        AuthorityDecision decision = CyribexAuthority.Decide(productId, scope, serverLocked);
        // Cheat-scope options that CyribexMischief lets players use are judged for use; every
        // other option is judged for editing.
        return scope == ConfigScope.Cheat && CyribexMischief.PlayersMay(productId, option)
            ? BlockedOption.ForUse(productId, option, decision)
            : BlockedOption.From(productId, option, decision);
    }

    /// <summary>Evaluates only whether a config row may be changed; product defaults do not permit editing it.</summary>
    public static BlockedOption QueryEdit(string productId, string option, ConfigScope scope, bool serverLocked = true) =>
        BlockedOption.From(productId, option, CyribexAuthority.Decide(productId, scope, serverLocked));

    /// <summary>Logs a blocked edit once per generation, config target and reason, and posts one bounded local notice.</summary>
    /// <param name="label">localized displayed setting name; never worth a translation per row, so the raw key passes through unchanged</param>
    public static bool TryEdit(string productId, string option, ConfigScope scope, string? label = null, bool serverLocked = true)
    {
        BlockedOption status = QueryEdit(productId, option, scope, serverLocked);
        Notify(status, label);
        return status.Allowed;
    }

    /// <summary>The reason in the current language.</summary>
    public static string Reason(ConfigBlockReason reason) => BlockedOptionText.Reason(reason, Language, null);

    /// <summary>Logs a blocked activation once per generation, setting and reason, and posts one bounded local notice.</summary>
    /// <param name="label">localized displayed setting name; never worth a translation per row, so the raw key passes through unchanged</param>
    public static bool TryUse(string productId, string option, ConfigScope scope, string? label = null, bool serverLocked = true)
    {
        BlockedOption status = Query(productId, option, scope, serverLocked);
        Notify(status, label);
        return status.Allowed;
    }

    /// <summary>Reports one allowed or blocked use through Cyribex' shared once-per-reason path.</summary>
    public static void Notify(BlockedOption status, string? label = null)
    {
        // A null status is refused up front, before any notice bookkeeping.
        if (status is null) throw new ArgumentNullException(nameof(status));
        // Before the plugin is ready, every notice shares generation 0.
        long generation = Plugin.IsReady ? Plugin.Session.Generation : 0;
        // Only the first observation of a generation, product, option and reason emits; repeats
        // return silently.
        if (notices.Observe(generation, status.Product, status.Option, status.Reason) != NoticeOutcome.Show) return;

        // A blank or whitespace label falls back to the raw option key.
        string text = status.Message(string.IsNullOrWhiteSpace(label) ? status.Option : label, Language, null);
        Log.Info(status.ToString());
        // The HUD path shows the text on screen; any other channel writes it to the log instead.
        if (CyribexHeadless.Channel == NoticeChannel.Hud) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
        else Log.Info(text);
    }

    private sealed class Tracked
    {
        public readonly string Product;
        public readonly ConfigEntryBase Entry;
        public readonly ConfigScope Scope;
        public readonly bool ServerLocked;
        public readonly bool ValidNames;
        public bool Applied;

        public Tracked(string product, ConfigEntryBase entry, ConfigScope scope, bool serverLocked)
        {
            Product = product;
            Entry = entry;
            Scope = scope;
            ServerLocked = serverLocked;
            // Rows whose product or key fails the notice name check are never marked read-only.
            ValidNames = BlockedOptionNotices.IsValidName(product) && BlockedOptionNotices.IsValidName(entry.Definition.Key);
        }
    }

    private static readonly List<Tracked> tracked = new();
    private static readonly FieldInfo? TagsField = AccessTools.Field(typeof(ConfigDescription), "<Tags>k__BackingField");
    private static readonly ConfigurationManagerAttributes ManagerMarker = new();
    private static readonly ReadOnlyTag CharterMarker = new();
    /// <summary>
    /// The sweep refreshes tracked rows in slices rather than all in one frame.
    /// </summary>
    private static readonly SweepSlicer sweep = new(0.5f, 32);

    public static void Track(string productId, ConfigEntryBase entry, ConfigScope scope, bool serverLocked = true)
    {
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        CyribexConfig.RecordTracking(entry, productId, scope, serverLocked);
        Tracked item = new(productId, entry, scope, serverLocked);
        tracked.Add(item);
        Refresh(item);
    }

    public static void Untrack(ConfigEntryBase entry)
    {
        // Walks backwards so RemoveAt does not shift rows still to be visited; duplicates of the
        // same entry are all removed.
        for (int i = tracked.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(tracked[i].Entry, entry)) continue;
            // The read-only tags are lifted before the row is dropped, so an untracked entry is
            // left editable.
            Apply(tracked[i], readOnly: false);
            tracked.RemoveAt(i);
            // Tells the sweep which index was removed so its next slice stays aligned with the
            // shortened list.
            sweep.Removed(i);
        }
        CyribexConfig.EndTracking(entry);
    }

    internal static void Update(float now, float deltaTime)
    {
        int count = sweep.Take(now, deltaTime, tracked.Count, out int start);
        // Only the slice handed out by the sweep is refreshed on this call.
        for (int i = start; i < start + count; i++) Refresh(tracked[i]);
    }

    internal static void Shutdown()
    {
        // Every tracked row is made editable and ends tracking before the list is cleared.
        foreach (Tracked item in tracked)
        {
            Apply(item, readOnly: false);
            CyribexConfig.EndTracking(item.Entry);
        }
        tracked.Clear();
        // Clearing notices lets the same block be reported again after a restart.
        notices.Reset();
    }

    private static void Refresh(Tracked item)
    {
        bool blocked;
        try
        {
            bool allowed = CyribexAuthority.Decide(item.Product, item.Scope, item.ServerLocked).Allowed;
            blocked = item.ValidNames && !allowed;
        }
        catch (ArgumentException) { blocked = false; }   // a name that ConfigDefinition itself would refuse
        // Tags are only rewritten when the blocked state differs from what was last applied.
        if (ConfigTags.Changed(item.Applied, blocked)) Apply(item, blocked);
    }

    private static void Apply(Tracked item, bool readOnly)
    {
        ConfigDescription? description = item.Entry.Description;
        // Applied is recorded even when the tags cannot be written, so Refresh does not retry
        // every sweep.
        item.Applied = readOnly;
        // The shared empty description is left alone, since writing tags to it would affect every
        // row using it.
        if (TagsField is null || description is null || ReferenceEquals(description, ConfigDescription.Empty)) return;

        object?[]? tags = ConfigTags.Apply(description.Tags, CharterMarker, readOnly);
        // Both markers are toggled together: one read by Configuration Manager, one as the
        // charter's own read-only tag.
        TagsField.SetValue(description, ConfigTags.Apply(tags, ManagerMarker, readOnly));
    }

    private sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable on purpose, matching the field shape Configuration Manager reads by name.
        /// </summary>
        public bool? ReadOnly = true;
    }

    private sealed class ReadOnlyTag
    {
        public bool ReadOnly = true;
    }
}

/// <summary>Resolved build hashes of every loaded Cyribex assembly, lazily, once.</summary>
internal static class CyribexBuildHashes
{
    internal const string Capability = "cyribex.crucible.build_hashes";
    internal static readonly Version CapabilityVersion = new(1, 0);

    private static IReadOnlyList<BuildEntry>? cached;

    internal static void Register(ProductRegistration crucible) =>
        crucible.AddCapability<Func<IReadOnlyList<BuildEntry>>>(Capability, CapabilityVersion, Local);

    internal static IReadOnlyList<BuildEntry> Local()
    {
        if (cached is not null) return cached;
        var found = new List<BuildEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Candidates are assemblies named Crucible* plus the assemblies of loaded com.cyribex.
        // plugins with a live instance.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()
                     .Where(a => a.GetName().Name.StartsWith("Crucible", StringComparison.Ordinal))
                     .Concat(BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                         .Where(p => p.Metadata.GUID.StartsWith("com.cyribex.", StringComparison.Ordinal)
                                     && p.Instance != null)
                         .Select(p => p.Instance.GetType().Assembly)))
        {
            string name = assembly.GetName().Name;
            // Deduplicated by simple name, so an assembly found both ways is hashed once.
            if (!seen.Add(name)) continue;
            try
            {
                // Dynamic or file-less assemblies have no file to hash and are skipped without a
                // warning.
                if (assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location) || !File.Exists(assembly.Location)) continue;
                using var sha = System.Security.Cryptography.SHA256.Create();
                using var stream = File.OpenRead(assembly.Location);
                found.Add(new BuildEntry(name, assembly.GetName().Version?.ToString() ?? "",
                    BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "")));
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"Build hash of {name} unavailable: {e.GetType().Name}"); }
        }
        // Sorted ordinally so the list order is stable; the result is cached, so assemblies loaded
        // later are never included.
        cached = found.OrderBy(e => e.Assembly, StringComparer.Ordinal).ToList();
        return cached;
    }

    internal static IEnumerable<string> Describe() => Local()
        .Select(e => $"build: {e.Assembly} {e.Version} {e.Sha256[..12]}");
}
