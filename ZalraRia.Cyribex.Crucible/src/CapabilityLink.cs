using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Metadata copy for diagnostics. Providers are never retained or exposed as storage.
    /// </summary>
    public sealed class CapabilityMetadata
    {
        internal CapabilityMetadata(string id, Version version, string owner)
        {
            Id = id;
            Version = version;
            Owner = owner;
        }

        public string Id { get; }
        public Version Version { get; }
        public string Owner { get; }
    }

    /// <summary>
    /// Per-consumer cache of one provider. It resolves again whenever the registry or its
    /// generation changes.
    /// </summary>
    public sealed class CapabilityLink<T> where T : class
    {
        private readonly string id;
        private readonly Version minimum;
        private CapabilityRegistry seen;
        /// <summary>
        /// Starting at -1 forces a resolve on the first TryGet whenever the registry's generation
        /// is not -1.
        /// </summary>
        private int generation = -1;
        private T service;

        public CapabilityLink(string id, Version minimumVersion)
        {
            Validation.Id(id);
            Validation.Version(minimumVersion);
            this.id = id;
            this.minimum = minimumVersion;
        }

        /// <summary>The exact capability id this link resolves.</summary>
        public string Id { get { return id; } }

        /// <returns>True when a provider resolved; false when none did or the registry is null.</returns>
        public bool TryGet(CapabilityRegistry registry, out T provider)
        {
            if (registry == null)
            {
                provider = null;
                return false;
            }

            // The cache is tied to a single registry instance and generation. A change to either
            // resolves again.
            if (!ReferenceEquals(registry, seen) || registry.Generation != generation)
            {
                seen = registry;
                generation = registry.Generation;
                // A failed resolve caches null until the next change, so misses are not retried on
                // every call.
                if (!registry.TryResolve(id, minimum, out service))
                    service = null;
            }

            provider = service;
            return provider != null;
        }
    }

    /// <summary>
    /// Fail-soft feature activation queries through <see cref="CapabilityLink{T}"/>. A provider
    /// failure reads off; a missing id or failed implementation never throws into callers.
    /// </summary>
    public sealed class FeatureLink
    {
        private readonly CapabilityLink<Func<bool>> link;

        public FeatureLink(string capabilityId)
        {
            // Features always require version 1.0 or later of the capability.
            link = new CapabilityLink<Func<bool>>(capabilityId, new Version(1, 0));
        }

        public string Id { get { return link.Id; } }

        /// <summary>
        /// Resolves the current provider and reads it. False covers a missing provider or a
        /// failed query.
        /// </summary>
        public bool TryOwned(CapabilityRegistry registry, out bool on)
        {
            on = false;
            if (!link.TryGet(registry, out Func<bool> provider)) return false;
            try { on = provider(); return true; }
            catch { on = false; return false; }
        }

        public bool On(CapabilityRegistry registry)
        {
            // A missing provider and a provider reporting false both count as off.
            return TryOwned(registry, out bool enabled) && enabled;
        }
    }
}
