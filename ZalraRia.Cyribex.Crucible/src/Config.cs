/*
 * Keeps Jotunn-synchronized configuration consistent between server and clients, and carries the
 * data types that products use to describe, present and amend their settings. JotunnConfigBridge
 * publishes a local change by calling two private SynchronizationManager methods through
 * reflection, with the change itself run inside SyncedConfigGuard.AsServer. SyncedConfigGuard
 * patches Jotunn's apply step and ZNet's shutdown and destroy methods, and listens for the first
 * synchronization and for every SettingChanged on the files it watches. On a remote client, a
 * ledger then decides whether a local write to a server-bound entry is put back to the server's
 * value. SettingTranslations and the presentation types only hold product-supplied strings and
 * resolvers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>One configuration row seen by a product's optional bare-clause edit amendment.</summary>
/// <remarks>For the clause's scope and target only; refusal reasons come from <see cref="CyribexAuthority"/>.</remarks>
public sealed class ConfigClauseRegistration
{
    public string ProductId { get; }
    public ConfigScope Scope { get; }
    public object? OwnValue { get; }
    public bool IsBound { get; }
    public bool MayAmend { get; }

    internal object System { get; }
    internal object Clause { get; }

    internal ConfigClauseRegistration(string product, bool local, object? own, bool bound, bool mayAmend,
        object system, object clause)
    {
        ProductId = product;
        // A true local flag maps to Local, and any other value maps to ServerAuthoritative, so a
        // clause never reports the Cheat scope.
        Scope = local ? ConfigScope.Local : ConfigScope.ServerAuthoritative;
        OwnValue = own;
        IsBound = bound;
        MayAmend = mayAmend;
        System = system;
        Clause = clause;
    }
}

public sealed class ConfigAmendResult
{
    public AmendRoute Route { get; }
    public AuthorityDecision Decision { get; }
    public bool Applied { get; }

    internal ConfigAmendResult(AmendRoute route, AuthorityDecision decision, bool applied)
    {
        Route = route;
        Decision = decision;
        Applied = applied;
    }

    /// <summary>
    /// Produces text such as "&lt;route&gt; applied (&lt;decision&gt;)", or "not applied" when
    /// nothing was changed.
    /// </summary>
    public override string ToString() => Route + (Applied ? " applied" : " not applied") + " (" + Decision + ")";
}

/// <summary>The synchronization bridge to Jotunn.</summary>
internal static class JotunnConfigBridge
{
    /// <summary>
    /// Both methods are private to SynchronizationManager and are looked up by name; if either
    /// lookup fails, Available is false and Publish only changes this machine.
    /// </summary>
    private static readonly MethodInfo? Cache =
        AccessTools.Method(typeof(SynchronizationManager), "CacheConfigurationValues");
    private static readonly MethodInfo? Send =
        AccessTools.Method(typeof(SynchronizationManager), "SynchronizeChangedConfig");

    internal static bool Available => Cache is not null && Send is not null;

    /// <summary>
    /// Returns true only when the change was sent through Jotunn. On the fallback path, apply still
    /// runs but outside AsServer, so the guard classifies its writes as local ones.
    /// </summary>
    internal static bool Publish(Action apply)
    {
        if (!Available)
        {
            apply();
            Plugin.Log?.LogWarning("[Cyribex:Crucible] Jotunn configuration synchronization is unavailable; the change stays on this machine.");
            return false;
        }
        // The cache is taken before apply and the send comes after it, so the change sits between
        // them; AsServer raises the applying counter so OnChanged records these writes as coming
        // from the server.
        Cache!.Invoke(SynchronizationManager.Instance, null);
        SyncedConfigGuard.AsServer(apply);
        Send!.Invoke(SynchronizationManager.Instance, null);
        return true;
    }
}

/// <summary>Product-owned descriptions for the shared Configuration Manager translations.</summary>
public sealed class ConfigEntryMetadata
{
    public string ProductId { get; }
    public ConfigScope Scope { get; }
    public object? SafeValue { get; }
    public bool ServerLocked { get; }
    public ConfigVisibility Visibility { get; }
    /// <summary>
    /// Recomputed on every read from the current authority state rather than stored, so it follows
    /// session changes.
    /// </summary>
    public AuthorityDecision Decision => CyribexAuthority.Decide(ProductId, Scope, ServerLocked);

    internal ConfigEntryMetadata(string product, ConfigScope scope, object? safe, bool locked,
        ConfigVisibility visibility = ConfigVisibility.Shown)
    {
        ProductId = product;
        Scope = scope;
        SafeValue = safe;
        ServerLocked = locked;
        Visibility = visibility;
    }
}

/// <summary>The shared value was synchronized, but this side could not read the final value back.</summary>
internal sealed class OwnValuePublicationException : IOException
{
    internal OwnValuePublicationException(Exception error) : base("Configuration was published, but final readback failed.", error) { }
}

/// <summary>Localized field copy for one registered setting, returned by the product that owns its strings.</summary>
public sealed class ConfigPresentationText
{
    public string Label { get; }
    public string Section { get; }
    public string Help { get; }

    public ConfigPresentationText(string? label = null, string? section = null, string? help = null)
    {
        // Null arguments become empty strings, so callers never have to check for null.
        Label = label ?? "";
        Section = section ?? "";
        Help = help ?? "";
    }
}

/// <summary>Renders a generic entry for one product without giving that product an accidental presentation claim.</summary>
public sealed class ConfigPresentation<T> : IConfigPresentation
{
    private readonly string productId;
    private readonly Func<ConfigEntry<T>, string, ConfigPresentationText> resolve;

    public ConfigPresentation(string productId, Func<ConfigEntry<T>, string, ConfigPresentationText> resolve)
    {
        if (string.IsNullOrWhiteSpace(productId))
            throw new ArgumentException("A registered product owner is required.", nameof(productId));
        this.productId = productId;
        this.resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
    }

    string IConfigPresentation.ProductId => productId;
    /// <summary>
    /// Matches the exact runtime type, so an entry of a different T is refused; Resolve casts
    /// without checking and relies on Supports returning true first.
    /// </summary>
    bool IConfigPresentation.Supports(ConfigEntryBase entry) => entry.GetType() == typeof(ConfigEntry<T>);

    ConfigPresentationText IConfigPresentation.Resolve(ConfigEntryBase entry, string language) =>
        resolve((ConfigEntry<T>)entry, language);
}

/// <summary>Product display strings, keyed by the product's plugin GUID rather than its owner token.</summary>
internal static class SettingTranslations
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ProductTranslations> byPlugin =
        new(StringComparer.Ordinal);

    internal static void Add(string pluginGuid, ProductTranslations translations)
    {
        // TryAdd keeps the first translations registered for a GUID; a later registration under
        // the same GUID is ignored.
        if (!string.IsNullOrEmpty(pluginGuid) && translations is not null) byPlugin.TryAdd(pluginGuid, translations);
    }

    internal static void Remove(string pluginGuid, ProductTranslations translations)
    {
        // Removes the entry only if it still holds this same instance, so an owner cannot remove
        // translations that a different registration added.
        if (pluginGuid is not null && byPlugin.TryGetValue(pluginGuid, out ProductTranslations? current)
            && ReferenceEquals(current, translations)) byPlugin.TryRemove(pluginGuid, out _);
    }

    internal static bool TryGet(string pluginGuid, out ProductTranslations translations) =>
        byPlugin.TryGetValue(pluginGuid ?? "", out translations);
}

internal static class SyncedConfigGuard
{
    private static readonly SyncedValueLedger Ledger = new();
    private static readonly HashSet<ConfigFile> Files = new();
    private static readonly HashSet<ConfigEntryBase> Reported = new();
    private static Harmony? harmony;
    private static bool active;
    private static int applying;
    private static bool restoring;

    internal static void Install()
    {
        // A non-null harmony makes Install a one-time call, even when the apply method was missing
        // and the guard stayed inactive; only Uninstall resets it.
        if (harmony is not null) return;
        harmony = new Harmony("com.cyribex.crucible.synced-config");
        MethodInfo? apply = AccessTools.Method(typeof(SynchronizationManager), "ApplyConfigZPackage");
        if (apply is null)
        {
            Plugin.Log?.LogWarning("[Cyribex:Crucible] Jotunn's configuration apply step was not found; server values on clients are not re-applied after local changes.");
            return;
        }
        try
        {
            // The finalizer runs even when Jotunn's apply throws, so the applying counter raised
            // by the prefix is always lowered again.
            harmony.Patch(apply, prefix: new HarmonyMethod(typeof(SyncedConfigGuard), nameof(ApplyPrefix)),
                finalizer: new HarmonyMethod(typeof(SyncedConfigGuard), nameof(ApplyFinalizer)));
            // Priority.First makes the ledger forget server values before other patches on ZNet
            // shutdown or destroy run.
            HarmonyMethod forget = new(typeof(SyncedConfigGuard), nameof(ForgetPrefix)) { priority = Priority.First };
            foreach (string methodName in new[] { nameof(ZNet.Shutdown), "OnDestroy" })
            {
                MethodInfo? method = AccessTools.Method(typeof(ZNet), methodName);
                if (method is not null) harmony.Patch(method, prefix: forget);
            }
            SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
            active = true;
        }
        catch (Exception error)
        {
            // On any failure the partial patches are removed and active stays false, so OnChanged
            // and OnSynchronized do nothing.
            harmony.UnpatchAll(harmony.Id);
            active = false;
            Plugin.Log?.LogWarning($"[Cyribex:Crucible] Server-value guard is off: {error.GetType().Name}: {error.Message}");
        }
    }

    internal static void Uninstall()
    {
        SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;
        foreach (ConfigFile file in Files) file.SettingChanged -= OnChanged;
        Files.Clear();
        Forget();
        active = false;
        harmony?.UnpatchAll(harmony.Id);
        // Clearing harmony lets a later Install patch again.
        harmony = null;
    }

    internal static void Watch(ConfigEntryBase entry)
    {
        ConfigFile? file = entry?.ConfigFile;
        // HashSet.Add subscribes each ConfigFile only once, however many of its entries are
        // watched.
        if (file is null || !Files.Add(file)) return;
        file.SettingChanged += OnChanged;
    }

    internal static void AsServer(Action apply)
    {
        // A counter rather than a flag, so nested or overlapping server applies stay marked until
        // the outermost one ends.
        applying++;
        try { apply(); }
        finally { applying--; }
    }

    private static void ApplyPrefix() => applying++;
    private static void ApplyFinalizer() => applying = Math.Max(0, applying - 1);
    private static void ForgetPrefix() => Forget();

    private static void Forget()
    {
        Ledger.Forget();
        Reported.Clear();
    }

    private static bool RemoteClient()
    {
        ZNet? network = ZNet.instance;
        // A client that is connected to a server: a ZNet exists, it is not the server, and it has
        // a server RPC.
        return network != null && !network.IsServer() && network.GetServerRPC() is not null;
    }

    private static void OnSynchronized(object? sender, ConfigurationSynchronizationEventArgs args)
    {
        // Only the initial synchronization on a remote client sets the baseline; the ledger
        // records the current value of each server-bound entry whose plugin GUID Jotunn lists as
        // updated, and nothing is recorded when that list is null.
        if (!active || !args.InitialSynchronization || !RemoteClient()) return;
        HashSet<string>? updated = args.UpdatedPluginGUIDs;
        foreach (ConfigFile file in Files)
        {
            foreach (var pair in file)
            {
                if (CyribexConfig.ServerBound(pair.Value, out string? plugin) && updated is not null
                    && updated.Contains(plugin)) Ledger.Record(pair.Value, pair.Value.BoxedValue);
            }
        }
    }

    private static void OnChanged(object? sender, SettingChangedEventArgs args)
    {
        ConfigEntryBase? entry = args?.ChangedSetting;
        // restoring stops the handler from reacting to its own write-back further down.
        if (!active || restoring || entry is null) return;
        bool remote = RemoteClient();
        bool serverBound = CyribexConfig.ServerBound(entry, out string? owner);
        // Example: on a remote client, outside any apply, a non-admin changes a server-bound
        // entry, so the writer is Player; the same change inside Jotunn's apply is Server, and
        // anything on a host or on an entry that is not server-bound is Inactive.
        SyncedWriter writer = !remote ? SyncedWriter.Inactive
            : applying > 0 ? (serverBound ? SyncedWriter.Server : SyncedWriter.Inactive)
            : !serverBound ? SyncedWriter.Inactive
            : SynchronizationManager.Instance.PlayerIsAdmin ? SyncedWriter.Administrator : SyncedWriter.Player;

        if (Ledger.Observe(entry, entry.BoxedValue, writer, out object? restore) != SyncedChange.Restore) return;
        ConfigFile file = entry.ConfigFile;
        bool saveOnSet = file.SaveOnConfigSet;
        restoring = true;
        // Saving is switched off during the write-back so the restored server value is not written
        // into the local file; both flags are reset in finally even if the assignment throws.
        file.SaveOnConfigSet = false;
        try { entry.BoxedValue = restore; }
        finally
        {
            file.SaveOnConfigSet = saveOnSet;
            restoring = false;
        }
        // Logged once per entry until Forget clears the set on shutdown or uninstall.
        if (Reported.Add(entry))
        {
            Plugin.Log?.LogInfo("[Cyribex:Crucible] " + owner + $" {entry.Definition.Section} / {entry.Definition.Key}: the server's value {restore?.ToString()} stays in effect; a local change is ignored while connected.");
        }
    }
}
