/*
 * Describes products with validated metadata and registers them by ID in a registry. The registry
 * also owns the session, operation, peer command, capability and step-aside registries and both
 * request routers. The two routers share one Stopwatch clock. Each registration is a handle for
 * adding capabilities and UI while it is still the registry's current entry for its ID. Disposing
 * the handle removes it and notifies its listeners, and disposing the registry stops the routers
 * before tearing down registrations and subsystems.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

public sealed class ProductMetadata
{
    public string Id { get; }
    public string Name { get; }
    public Version Version { get; }
    public Version MinimumApi { get; }
    public Version MaximumApi { get; }
    public MultiplayerPolicy Multiplayer { get; }
    public string Family { get; }
    public ProductMetadata(string id,string name,Version version,Version minimumApi,Version maximumApi,MultiplayerPolicy multiplayer,string family="Foundation")
    {
        Validation.Id(id);
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new ArgumentException("Invalid product name.");
        Validation.Version(version); Validation.Version(minimumApi); Validation.Version(maximumApi);
        if (minimumApi > maximumApi) throw new ArgumentException("Reversed API interval.");
        if (!Enum.IsDefined(typeof(MultiplayerPolicy), multiplayer)) throw new ArgumentException("Invalid multiplayer policy.");
        if (string.IsNullOrWhiteSpace(family) || family.Length > 64 || family.IndexOfAny(new[] {'\r','\n'})>=0) throw new ArgumentException("Invalid product family.");
        Id=id; Name=name; Version=version; MinimumApi=minimumApi; MaximumApi=maximumApi; Multiplayer=multiplayer; Family=family;
    }
}
internal static class Validation
{
    /// <summary>
    /// The first segment allows no underscore, and at least one dotted segment must follow it. For
    /// example, "alpha.beta_2" matches, while "alpha", "Alpha.beta" and "alpha_x.beta" do not.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9]*(\\.[a-z][a-z0-9_]*)+$");
    internal static bool IsId(string? id)=>id!=null&&id.Length<=128&&IdPattern.IsMatch(id);
    internal static void Id(string id) { if (!IsId(id)) throw new ArgumentException("Expected a lowercase namespaced ID."); }
    /// <summary>
    /// Any non-null Version passes; only Major and Minor are examined.
    /// </summary>
    internal static void Version(Version version) { if (version == null || version.Major < 0 || version.Minor < 0) throw new ArgumentException("Expected numeric major.minor version."); }
}
public sealed class ProductRegistry : IDisposable
{
    public static readonly Version ApiVersion = new(0, 1);
    internal readonly Dictionary<string, ProductRegistration> Entries = new(StringComparer.Ordinal);
    private bool disposed;
    public SessionTracker Sessions { get; } = new();
    public OperationRegistry Operations { get; } = new();
    public PeerCommandRegistry PeerCommands { get; } = new();
    public CapabilityRegistry Capabilities { get; }
    public PeerCommandRouter PeerCommandRequests { get; }
    public RequestRouter Requests { get; }
    public StepAsideRegistry StepAside { get; } = new();
    public ProductRegistry()
    {
        Capabilities=new CapabilityRegistry(this);
        var clock=Stopwatch.StartNew();
        // Both routers read elapsed seconds from the same Stopwatch. Their deadlines and ledger
        // times therefore share one monotonic timeline starting at registry construction.
        Requests=new RequestRouter(Operations,Sessions,()=>clock.Elapsed.TotalSeconds);
        PeerCommandRequests=new PeerCommandRouter(PeerCommands,Sessions,()=>clock.Elapsed.TotalSeconds);
    }
    public ProductRegistration Register(ProductMetadata metadata)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ProductRegistry));
        if (metadata == null) throw new ArgumentNullException(nameof(metadata));
        // The interval is inclusive at both ends. With ApiVersion 0.1, a product declaring 0.1 to
        // 1.0 registers, while one declaring a minimum of 0.2 throws.
        if (ApiVersion < metadata.MinimumApi || ApiVersion > metadata.MaximumApi) throw new NotSupportedException("Consumer API interval excludes Crucible API " + (ApiVersion?.ToString() + ".") );
        if (Entries.ContainsKey(metadata.Id)) throw new InvalidOperationException("Product is already registered.");
        var registration = new ProductRegistration(this, metadata); Entries.Add(metadata.Id, registration); return registration;
    }
    public bool TryGetMetadata(string? id, out ProductMetadata? metadata)
    {
        if (id != null && Entries.TryGetValue(id, out var registration)) { metadata = registration.Metadata; return true; }
        metadata = null; return false;
    }
    /// <summary>
    /// Returns a read-only copy sorted by ordinal ID, so later registrations do not change it.
    /// </summary>
    public IReadOnlyList<ProductMetadata> Snapshot() => Array.AsReadOnly(Entries.Values.Select(r => r.Metadata).OrderBy(p => p.Id, StringComparer.Ordinal).ToArray());
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Routers are stopped first so pending work is cancelled before registrations and
        // registries are disposed beneath it.
        Requests.Stop();
        PeerCommandRequests.Stop();
        foreach (var registration in Entries.Values.ToArray()) registration.Dispose();
        Operations.Dispose();
        PeerCommands.Dispose();
        Sessions.Reset();
    }
    public DiagnosticSnapshot Diagnostics() => new(
        Snapshot(),
        Capabilities.All(),
        Array.AsReadOnly(Entries.Values.Where(r => r.Ui != null).OrderBy(r => r.Metadata.Id, StringComparer.Ordinal).Select(r => r.Ui!).ToArray()), Requests.Diagnostics());
    internal void Remove(ProductRegistration registration)
    {
        // The reference check keeps a stale registration from removing a newer registration that
        // holds the same ID.
        if (Entries.TryGetValue(registration.Metadata.Id, out var current) && ReferenceEquals(current, registration)) { Capabilities.Remove(registration); Entries.Remove(registration.Metadata.Id); }
    }
}
public sealed class ProductRegistration : IDisposable
{
    private readonly ProductRegistry registry; private bool disposed;
    internal event Action? Disposed;
    public ProductMetadata Metadata { get; }
    public bool IsActive => !disposed;
    public UiDescriptor? Ui { get; private set; }
    internal ProductRegistration(ProductRegistry registry, ProductMetadata metadata) { this.registry = registry; Metadata = metadata; }
    /// <summary>
    /// Throws for a disposed handle, and also for a handle that is no longer the registry's current
    /// entry for its ID.
    /// </summary>
    internal void EnsureActive() { if (disposed || !registry.Entries.TryGetValue(Metadata.Id, out var current) || !ReferenceEquals(current, this)) throw new ObjectDisposedException(Metadata.Id); }
    public void AddCapability<T>(string id,Version version,T service) where T : class { EnsureActive(); registry.Capabilities.Add(this,id,version,service); }
    public void AddUi(UiDescriptor descriptor) { EnsureActive(); Ui = descriptor ?? throw new ArgumentNullException(nameof(descriptor)); }
    /// <summary>
    /// Listeners are detached before being invoked, so each runs at most once. Each runs in its own
    /// try block, so one throwing callback does not stop the rest.
    /// </summary>
    public void Dispose()
    { if (disposed) return; disposed = true; registry.Remove(this); Ui = null; var callbacks=Disposed; Disposed=null; if(callbacks!=null) foreach(Action callback in callbacks.GetInvocationList()) try { callback(); } catch { } }
}
