using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Immutable snapshot of one registered world setting in the active world.
    /// </summary>
    [SuppressMessage(
        "Design",
        "CA1711",
        Justification = "Metadata is Cyribex' documented typed product fact.")]
    public sealed class WorldSettingMetadata
    {
        private readonly WorldSettingBinding binding;

        /// <summary>Stable public product identity that owns this fact.</summary>
        public string ProductId { get; }

        /// <summary>The lower-case world key.</summary>
        public string Key { get; }

        /// <summary>True when the active world contains this key.</summary>
        public bool Present => WorldText != null;

        /// <summary>
        /// Stored record when present, property fallback otherwise.
        /// </summary>
        public WorldSettingSource Source
        {
            get { return WorldText == null ? WorldSettingSource.Config : WorldSettingSource.World; }
        }

        /// <summary>Adapter canonical persisted text; null when absent or unadmitted.</summary>
        public string? WorldText { get; }

        /// <summary>
        /// The associated product's adapter property entry.
        /// The persisted surface is <see cref="Key"/> + <see cref="WorldText"/>, never this entry's text.
        /// </summary>
        public ConfigEntryBase Config { get; }

        /// <summary>World the evaluation concerns.</summary>
        public long WorldId { get; }

        /// <summary>Session generation the evaluation concerns.</summary>
        public long Generation { get; }

        /// <summary>Whether <see cref="Set"/> and <see cref="Clear"/> would be admitted now.</summary>
        public AuthorityDecision Decision { get; }

        /// <summary>Canonicalize <paramref name="text"/> and store it in the active world.</summary>
        public WorldSettingWriteResult Set(string text) =>
            binding.Set(text, WorldId, Generation);

        /// <summary>Remove the value in the active world.</summary>
        public WorldSettingWriteResult Clear() => binding.Clear(WorldId, Generation);

        internal WorldSettingMetadata(WorldSettingBinding binding)
        {
            this.binding = binding;
            ProductId = binding.ProductId;
            Key = binding.Key;
            Config = binding.Config;
            // World and generation are captured at construction, so Set and Clear on the snapshot
            // are abandoned once the session moves on.
            WorldId = CyribexWorldSettings.LiveWorld;
            // Generation 0 is recorded when the plugin is not ready.
            Generation = Plugin.IsReady ? Plugin.Session.Generation : 0L;
            WorldText = binding.WorldText;
            Decision = binding.EditDecision;
        }
    }

    /// <summary>Typed outcome of one global-key write or clear.</summary>
    [SuppressMessage(
        "Design",
        "CA1711",
        Justification = "Result is Cyribex' documented write outcome.")]
    public sealed class WorldSettingWriteResult
    {
        /// <summary>Completed, refused, or abandoned with the specific reason.</summary>
        public WorldSettingWriteStatus Status { get; }

        /// <summary>Whether the server edit was admitted; status says what was done.</summary>
        public AuthorityDecision Decision { get; }

        /// <summary>True exactly when <see cref="Status"/> reports a completed addition or removal.</summary>
        public bool Applied => Status == WorldSettingWriteStatus.Applied;

        internal WorldSettingWriteResult(
            WorldSettingWriteStatus status,
            AuthorityDecision decision)
        {
            Status = status;
            Decision = decision;
        }
    }

    /// <summary>Disposable live-world setting. Dispose cannot remove the adapter property which permits set/remove.</summary>
    public sealed class WorldSettingBinding : IDisposable
    {
        private readonly Func<string?, string?> canonicalize;
        internal bool Disposed;

        /// <summary>Stable public product identity.</summary>
        public string ProductId { get; }

        /// <summary>The lower-case world key.</summary>
        public string Key { get; }

        /// <summary>
        /// The product's own adapter property entry that fixes this key's access.
        /// </summary>
        public ConfigEntryBase Config { get; }

        internal WorldSettingBinding(
            string product,
            string key,
            ConfigEntryBase config,
            Func<string?, string?> canonicalize)
        {
            ProductId = product;
            Key = key;
            Config = config;
            this.canonicalize = canonicalize;
        }

        internal string? Canonical(string? text)
        {
            try
            {
                // Any exception from the product's canonicaliser is read as an invalid value,
                // returned as null.
                return canonicalize(text);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Present only when the active world/key admitted the value.</summary>
        public string? WorldText
        {
            // A disposed binding always reads as absent, whatever the world still stores.
            get { return Disposed ? null : CyribexWorldSettings.Read(this); }
        }

        /// <summary>Whether Set/Clear would be admitted in the present world.</summary>
        public AuthorityDecision EditDecision
        {
            get
            {
                return WorldSettingStorage.Decide(
                    CyribexAuthority.Facts(ProductId),
                    CyribexWorldSettings.LiveWorld,
                    !Disposed && CyribexWorldSettings.StorageReady);
            }
        }

        /// <summary>Immutable snapshot of this setting.</summary>
        public WorldSettingMetadata Metadata
        {
            get { return new WorldSettingMetadata(this); }
        }

        /// <summary>Resolves a value from the current world text.</summary>
        public T Resolve<T>(Func<string?, T> resolve)
        {
            if (resolve == null)
            {
                throw new ArgumentNullException(nameof(resolve));
            }
            return resolve(WorldText);
        }

        /// <summary>Canonicalize and store through ZoneSystem.</summary>
        public WorldSettingWriteResult Set(string text)
        {
            return CyribexWorldSettings.Write(this, text);
        }

        /// <summary>Remove through ZoneSystem.</summary>
        public WorldSettingWriteResult Clear()
        {
            return CyribexWorldSettings.Write(this, null);
        }

        /// <summary>
        /// Canonicalize and store, only if the active world and session generation
        /// still match the expected ones.
        /// </summary>
        public WorldSettingWriteResult Set(
            string text, long expectedWorld, long expectedGeneration)
        {
            return CyribexWorldSettings.Write(
                this, text, expectedWorld, expectedGeneration);
        }

        /// <summary>Remove, only if the active world and session generation still match.</summary>
        public WorldSettingWriteResult Clear(
            long expectedWorld, long expectedGeneration)
        {
            return CyribexWorldSettings.Write(
                this, null, expectedWorld, expectedGeneration);
        }

        /// <inheritdoc />
        /// <remarks>Unregisters only this binding's resolver. Adapter property install/remove and authority records are never retracted.</remarks>
        [SuppressMessage(
            "Design",
            "CA1063",
            Justification = "Dispose is final and idempotent.")]
        public void Dispose()
        {
            if (Disposed)
            {
                return;
            }
            Disposed = true;
            CyribexWorldSettings.Release(this);
        }
    }

    /// <summary>Global-key storage, registration and policy.</summary>
    public static class CyribexWorldSettings
    {
        private static Harmony? harmony;
        private static readonly Dictionary<string, WorldSettingBinding> bindings =
            new Dictionary<string, WorldSettingBinding>(StringComparer.Ordinal);

        internal static long LiveWorld
        {
            // 0 stands for no live world: the plugin is not ready or the session is in the menu.
            get { return Plugin.IsReady && Plugin.Session.Role != SessionRole.Menu ? Plugin.Session.WorldId : 0L; }
        }

        internal static bool StorageReady
        {
            get
            {
                // Storage is ready only when the game's live world UID equals the session's world,
                // so a stale session cannot write into another world.
                return LiveWorld != 0L
                    && ZoneSystem.instance != null
                    && ZNet.instance != null
                    && Plugin.Session.AuthorityReady
                    && ZNet.instance.GetWorld() != null
                    && ZNet.instance.GetWorldUID() == LiveWorld;
            }
        }

        /// <summary>Installs Cyribex' store/remove/receive guards.</summary>
        public static void Install()
        {
            // A second Install is a no-op while patches are installed.
            if (harmony != null)
            {
                return;
            }
            var next = new Harmony("com.cyribex.crucible.world-settings");
            try
            {
                next.CreateClassProcessor(typeof(WorldSettingRoutedContext)).Patch();
                next.CreateClassProcessor(typeof(WorldSettingSetGuard)).Patch();
                next.CreateClassProcessor(typeof(WorldSettingRemoveGuard)).Patch();
                next.CreateClassProcessor(typeof(WorldSettingReceiveGuard)).Patch();
                next.CreateClassProcessor(typeof(WorldSettingRelayGuard)).Patch();
                next.CreateClassProcessor(typeof(WorldSettingNativeDispatch)).Patch();
                harmony = next;
            }
            catch
            {
                // A patch failure undoes every patch already applied, so no partial guard set
                // stays active.
                next.UnpatchAll(next.Id);
                throw;
            }
        }

        /// <summary>
        /// Removes the Harmony guards and resolver registrations at process
        /// teardown. Bindings are disposed and may not be reused.
        /// </summary>
        public static void Shutdown()
        {
            harmony?.UnpatchAll(harmony.Id);
            harmony = null;
            foreach (WorldSettingBinding binding in bindings.Values)
            {
                // Bindings are marked disposed without Release, since the whole dictionary is
                // cleared next.
                binding.Disposed = true;
            }
            bindings.Clear();
            WorldSettingRoutedContext.Reset();
            // A dispatch depth left non-zero would later admit local-sender checks outside a real
            // dispatch.
            WorldSettingNativeDispatch.Depth = 0;
        }

        /// <summary>
        /// Registers the sole resolver for one lower-case key.
        /// Canonicalizer failures read as null.
        /// </summary>
        public static WorldSettingBinding Register(
            string productId,
            string key,
            ConfigEntryBase config,
            Func<string?, string?> canonicalize)
        {
            // The key must pass the storage key rules before any other argument is checked.
            WorldSettingStorage.RequireKey(key);
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            if (canonicalize == null)
            {
                throw new ArgumentNullException(nameof(canonicalize));
            }
            ConfigEntryMetadata metadata;
            // Only a ServerAuthoritative entry owned by the same product may back a world key.
            if (!CyribexConfig.TryGetMetadata(config, out metadata)
                || metadata.ProductId != productId
                || metadata.Scope != ConfigScope.ServerAuthoritative)
            {
                throw new ArgumentException(
                    "Register the exact product-owned C01 ServerAuthoritative fallback entry.",
                    nameof(config));
            }
            // Each key has exactly one resolver; a second registration for the same key throws.
            if (bindings.ContainsKey(key))
            {
                throw new InvalidOperationException("World key already registered: " + key);
            }
            var binding = new WorldSettingBinding(productId, key, config, canonicalize);
#pragma warning disable CA2000 // Ownership transfers to the successful registry, and no later operation can fail.
            bindings.Add(key, binding);
#pragma warning restore CA2000
            return binding;
        }

        /// <summary>
        /// Resolves every live registration, ordered by product, then key.
        /// </summary>
        public static IReadOnlyList<WorldSettingMetadata> Snapshot()
        {
            return Array.AsReadOnly(bindings.Values
                .OrderBy(b => b.ProductId, StringComparer.Ordinal)
                .ThenBy(b => b.Key, StringComparer.Ordinal)
                .Select(b => b.Metadata)
                .ToArray());
        }

        /// <summary>Removes exactly the disposed binding's resolver.</summary>
        internal static void Release(WorldSettingBinding binding)
        {
            WorldSettingBinding? current;
            // The reference check keeps a disposed stale binding from removing a newer binding
            // registered under the same key.
            if (bindings.TryGetValue(binding.Key, out current) && ReferenceEquals(current, binding))
            {
                bindings.Remove(binding.Key);
            }
        }

        /// <summary>Reads, decodes and canonicalizes the active world's stored value, or null.</summary>
        internal static string? Read(WorldSettingBinding binding)
        {
            long world = LiveWorld;
            string stored, text;

            // Each condition yields null: storage unavailable, product inactive, key missing, or
            // text not decodable for this world.
            if (!StorageReady
                || !CyribexAuthority.ProductActive(binding.ProductId, out _)
                || !ZoneSystem.instance.GetGlobalKey(binding.Key, out stored)
                || !WorldSettingStorage.TryDecode(world, stored, out text, false))
            {
                return null;
            }
            return binding.Canonical(text);
        }

        /// <summary>
        /// Canonicalizes, encodes and stores or removes the value when the edit is
        /// admitted, then verifies the stored state.
        /// </summary>
        internal static WorldSettingWriteResult Write(
            WorldSettingBinding binding,
            string? value,
            long? expectedWorld = null,
            long? expectedGeneration = null)
        {
            // Authority is checked first, so a refused edit reports Refused even if storage is
            // also unavailable.
            AuthorityDecision decision = binding.EditDecision;
            if (!decision.Allowed)
            {
                return new WorldSettingWriteResult(
                    WorldSettingWriteStatus.Refused,
                    decision);
            }
            // A disposed binding, missing guards or unavailable storage abandon the write.
            if (binding.Disposed
                || harmony == null
                || !StorageReady)
            {
                return new WorldSettingWriteResult(
                    WorldSettingWriteStatus.Unavailable,
                    decision);
            }
            // The expected generation is compared only when an expected world was supplied.
            if (expectedWorld.HasValue
                && (expectedWorld.Value != LiveWorld
                    || expectedGeneration != Plugin.Session.Generation))
            {
                return new WorldSettingWriteResult(
                    WorldSettingWriteStatus.Unavailable,
                    decision);
            }
            string? canonical, encoded;
            if (value != null)
            {
                canonical = binding.Canonical(value);
                if (canonical == null)
                {
                    return new WorldSettingWriteResult(
                        WorldSettingWriteStatus.Invalid,
                        decision);
                }
            }
            else
            {
                canonical = null;
            }
            try
            {
                // The encoding is bound to the live world, so text encoded for one world does not
                // decode for another.
                encoded = canonical == null
                    ? null
                    : WorldSettingStorage.Encode(LiveWorld, canonical);
            }
            catch (ArgumentException)
            {
                // A value that cannot be encoded is refused, never partially applied.
                return new WorldSettingWriteResult(
                    WorldSettingWriteStatus.Invalid,
                    decision);
            }
            var zone = ZoneSystem.instance;
            string? observed;
            if (encoded == null)
            {
                // Removal carries an encoded empty value, as the removal guard expects.
                zone.RemoveGlobalKey(
                    binding.Key + " " + WorldSettingStorage.Encode(LiveWorld, ""));
            }
            else
            {
                zone.SetGlobalKey(binding.Key + " " + encoded);
            }
            // Success is verified by reading back: removal requires the key to be gone, a set
            // requires the exact encoded text.
            bool applied = encoded == null
                ? !zone.GetGlobalKey(binding.Key)
                : zone.GetGlobalKey(binding.Key, out observed) && observed == encoded;
            return new WorldSettingWriteResult(
                applied ? WorldSettingWriteStatus.Applied : WorldSettingWriteStatus.Queued,
                decision);
        }

        /// <summary>
        /// Decides whether a global-key mutation may proceed. Keys outside the reserved
        /// namespace always pass; a reserved key passes only for an active, registered
        /// binding, an authorized sender and a valid encoded value.
        /// </summary>
        internal static bool AllowMutation(
            string? input,
            bool remove,
            long claimedSender)
        {
            // Only the first space-separated word names the key; a null input yields "" for the
            // reserved check.
            string first = input == null ? "" : input.Split(new[] { ' ' }, 2)[0];
            if (!WorldSettingStorage.Reserved(first))
            {
                return true;
            }
            var net = ZNet.instance;
            // A reserved key can only be changed on a server whose guards are installed and whose
            // storage is ready.
            if (harmony == null
                || net == null
                || !net.IsServer()
                || !StorageReady)
            {
                return false;
            }
            // Registered keys are lower-case, so lookup lowercases the incoming name.
            first = first.ToLowerInvariant();
            WorldSettingBinding? binding;
            if (!bindings.TryGetValue(first, out binding) || binding!.Disposed)
            {
                return false;
            }
            if (!CyribexAuthority.ProductActive(binding.ProductId, out _))
            {
                return false;
            }
            var incoming = WorldSettingRoutedContext.Current;
            if (WorldSettingNativeDispatch.Depth > 0)
            {
                // Inside a native dispatch only the local sender is accepted.
                if (claimedSender != ZNet.GetUID())
                {
                    return false;
                }
            }
            else if (incoming != null)
            {
                // A routed mutation must come from a ready, connected peer whose UID matches the
                // claimed sender and whose host is an admin.
                var peer = net.GetPeers().FirstOrDefault(p => ReferenceEquals(p.m_rpc, incoming));
                string? host = incoming.GetSocket()?.GetHostName();
                if (peer == null
                    || !peer.IsReady()
                    || !incoming.IsConnected()
                    || peer.m_uid != claimedSender
                    || string.IsNullOrEmpty(host)
                    || !net.IsAdmin(host!))
                {
                    return false;
                }
            }
            else if (claimedSender != ZNet.GetUID())
            {
                return false;
            }
            // sep must be positive; a key with no value after a space is refused.
            int sep = input!.IndexOf(' ');
            string authoredValue;
            if (sep > 0 && WorldSettingStorage.TryDecode(
                    LiveWorld,
                    input.Substring(sep + 1),
                    out authoredValue,
                    true))
            {
                // A removal must carry an encoded empty value; a set must carry a value the
                // binding canonicalises.
                return remove ? authoredValue.Length == 0 : binding.Canonical(authoredValue) != null;
            }
            return false;
        }
    }
}
