/*
 * Keeps services that product registrations offer under capability ids, each tagged with a
 * version, the owning product id and the type T it was added as. Add checks the owner, id prefix
 * and duplicates, and Remove drops all of an owner's entries. Both increase Generation when the
 * list changes. Lookups accept entries with the same major version as the requested minimum, at
 * least that version, and exactly the same contract type. TryResolve needs a single such entry,
 * while ResolveEach returns every one, ordered by owner id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

public sealed class CapabilityRegistry
{
    public int Generation { get; private set; }
    private readonly List<Entry> entries = [];
    internal CapabilityRegistry(ProductRegistry registry) { }
    internal void Add<T>(ProductRegistration owner, string id, Version version, T service) where T : class
    {
        owner.EnsureActive(); Validation.Id(id); Validation.Version(version);
        // Ids must start with "cyribex." or the owner's product id plus a dot, so "acme.sync" is
        // accepted only from product "acme".
        if (!id.StartsWith("cyribex.", StringComparison.Ordinal) && !id.StartsWith(owner.Metadata.Id + ".", StringComparison.Ordinal))
        {
            throw new ArgumentException("Capabilities use the cyribex namespace or the owning product id as prefix.");
        }
        if (service == null)
        {
            throw new ArgumentNullException(nameof(service));
        }
        // Duplicates are checked per owner by reference, so two products may each provide the same
        // id.
        if (entries.Any(e => ReferenceEquals(e.Owner, owner) && e.Metadata.Id == id))
        {
            throw new InvalidOperationException("Owner already provides this capability.");
        }
        entries.Add(new Entry(owner, id, version, service, typeof(T)));
        Generation++;
    }
    public bool TryResolve<T>(string id, Version minimumVersion, out T? service) where T : class
    {
        service = null;
        // Bad input returns false here instead of going through the Validation checks.
        if (!Validation.IsId(id) || minimumVersion == null || minimumVersion.Major < 0 || minimumVersion.Minor < 0)
        {
            return false;
        }
        Entry? candidate = null;
        foreach (Entry e in entries)
        {
            // A minimum of 2.1 matches 2.3 but not 2.0 or 3.0. The contract must equal typeof(T)
            // exactly, so asking for a base type or an interface of the added type finds nothing.
            if (e.Metadata.Id != id || e.Metadata.Version.Major != minimumVersion.Major
                || e.Metadata.Version < minimumVersion || e.Contract != typeof(T))
            {
                continue;
            }
            // A second match makes the result ambiguous, so the lookup fails instead of picking
            // one.
            if (candidate != null)
            {
                return false;
            }
            candidate = e;
        }
        if (candidate == null)
        {
            return false;
        }
        service = (T)candidate.Service;
        return true;
    }
    /// <summary>
    /// Uses the same match rules as TryResolve, but returns all matches keyed by owner product id
    /// in ordinal order.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, T>> ResolveEach<T>(string id, Version minimumVersion) where T : class
    {
        Validation.Id(id);
        Validation.Version(minimumVersion);
        return Array.AsReadOnly(
            entries.Where(e => e.Metadata.Id == id
                && e.Metadata.Version.Major == minimumVersion.Major
                && e.Metadata.Version >= minimumVersion
                && e.Contract == typeof(T))
                .OrderBy(e => e.Metadata.Owner, StringComparer.Ordinal)
                .Select(e => new KeyValuePair<string, T>(e.Metadata.Owner, (T)e.Service))
                .ToArray());
    }
    public IReadOnlyList<CapabilityMetadata> Providers(string id)
    {
        Validation.Id(id);
        return Array.AsReadOnly(
            entries.Where(e => e.Metadata.Id == id)
                .OrderBy(e => e.Metadata.Owner, StringComparer.Ordinal)
                .Select(e => e.Metadata)
                .ToArray());
    }
    internal IReadOnlyList<CapabilityMetadata> All() =>
        Array.AsReadOnly(
            entries.OrderBy(e => e.Metadata.Id, StringComparer.Ordinal)
                .ThenBy(e => e.Metadata.Owner, StringComparer.Ordinal)
                .Select(e => e.Metadata)
                .ToArray());
    /// <summary>
    /// Checks the id alone, ignoring version and contract type.
    /// </summary>
    public bool Any(string id)
    {
        if (id == null)
        {
            return false;
        }
        foreach (Entry e in entries)
        {
            if (e.Metadata.Id == id)
            {
                return true;
            }
        }
        return false;
    }
    internal void Remove(ProductRegistration owner)
    {
        // Generation only increases when at least one entry was removed.
        if (entries.RemoveAll(e => ReferenceEquals(e.Owner, owner)) > 0)
        {
            Generation++;
        }
    }
    /// <summary>
    /// Holds the owner reference for duplicate checks and removal, and the contract type fixed at
    /// Add time for lookups.
    /// </summary>
    private sealed class Entry
    {
        internal readonly ProductRegistration Owner;
        internal readonly CapabilityMetadata Metadata;
        internal readonly object Service;
        internal readonly Type Contract;
        internal Entry(ProductRegistration owner, string id, Version version, object service, Type contract)
        { Owner = owner; Metadata = new CapabilityMetadata(id, version, owner.Metadata.Id); Service = service; Contract = contract; }
    }
}
