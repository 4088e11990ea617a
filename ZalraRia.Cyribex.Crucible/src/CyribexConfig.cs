/*
 * Validates, records and applies ownership metadata for BepInEx configuration entries, and routes
 * edits through an authority decision. Edits go straight to disk, through Jotunn publication, or
 * to a peer's clause object found by reflection. Binding helpers record the owning product, scope,
 * safe value and visibility in a weak table keyed by entry. Amend, AmendBatch and
 * AmendRegisteredClause read that table to choose a route, and TryGetMetadata falls back to a
 * reflected clause lookup. Local writes go through PersistOwnValue or PersistPresetEntries, which
 * write a staging copy, read it back and atomically replace the real file. A per-thread timing
 * record gathers step durations across nested calls and emits one debug line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Applies effective assignment policy to a product's configuration entry.</summary>
    public static partial class CyribexConfig
    {
        /// <summary>
        /// Per-thread timing record for the outermost edit in progress; nested EditTiming.Begin
        /// calls on the same thread reuse it, and only the owning timing clears it on Dispose.
        /// </summary>
        [ThreadStatic] private static EditTimingData activeEditTiming;
        /// <summary>
        /// Per-thread marker that exists only while CreateOwnValueStaging runs the ConfigFile
        /// constructor, so code running inside that constructor on this thread can see it through
        /// CurrentOwnValueStagingConstruction.
        /// </summary>
        [ThreadStatic] private static OwnValueStagingConstruction ownValueStagingConstruction;

        /// <summary>
        /// Weak-keyed so the metadata lives exactly as long as its entry; a dropped entry never
        /// stays alive because of this table.
        /// </summary>
        private static readonly ConditionalWeakTable<ConfigEntryBase, ManagedEntry>
            managedEntries = new ConditionalWeakTable<ConfigEntryBase, ManagedEntry>();

        /// <summary>
        /// Resolved once at type initialisation: the generic Amend overload with one type argument
        /// and six parameters. Single throws if zero or several overloads match, which fails the
        /// whole class's initialisation.
        /// </summary>
        private static readonly MethodInfo TypedAmend = typeof(CyribexConfig)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(method => method.Name == "Amend" && method.IsGenericMethodDefinition
                              && method.GetGenericArguments().Length == 1 && method.GetParameters().Length == 6);

        /// <summary>
        /// Weak set of staging ConfigFile objects built by CreateOwnValueStaging; only key presence
        /// is checked, so every entry shares one marker value.
        /// </summary>
        private static readonly ConditionalWeakTable<ConfigFile, OwnValueStagingMarker>
            ownValueStaging = new ConditionalWeakTable<ConfigFile, OwnValueStagingMarker>();
        private static readonly OwnValueStagingMarker ownValueStagingMarker = new OwnValueStagingMarker();

        /// <summary>
        /// Per-entry ownership record. Product, Scope and ServerLocked are the effective values
        /// read by TryGetMetadata and ServerBound. BoundProduct and BoundScope keep the real
        /// binding so EndTracking can restore them after a provisional override.
        /// </summary>
        private sealed class ManagedEntry
        {
            /// <summary>
            /// Set by RecordBinding; an entry that was never bound is removed outright when its
            /// tracking ends.
            /// </summary>
            internal bool Bound;
            /// <summary>
            /// True while RecordTracking's provisional product and scope override the bound ones;
            /// RecordBinding leaves the effective fields untouched while it is set.
            /// </summary>
            internal bool Tracked;
            internal string BoundProduct = "";
            internal ConfigScope BoundScope;
            internal string Product = "";
            internal ConfigScope Scope;
            /// <summary>
            /// Defaults to locked; only RecordTracking can store false, and EndTracking and
            /// untracked binding reset it to true.
            /// </summary>
            internal bool ServerLocked = true;
            internal object Safe;
            internal ConfigVisibility Visibility;
        }

        /// <summary>Atomically publishes a preset to its exact file without invoking product apply.</summary>
        internal static void PersistPresetEntries(
            IReadOnlyList<ConfigEntryBase> entries)
        {
            // An empty list is rejected because the first entry's file is the one the whole preset
            // writes to.
            if (entries == null || entries.Count == 0)
                throw new ArgumentException("A preset needs entries.", nameof(entries));

            // Every other entry must belong to this same ConfigFile instance; a mix of files would
            // need more than one atomic replace.
            var file = entries[0].ConfigFile;
            var seen = new HashSet<ConfigEntryBase>();
            var originals = new List<(ConfigEntryBase entry, object value, string text)>();
            foreach (var entry in entries)
            {
                // Each entry must be non-null, not repeated, and still the object the file holds
                // under its definition. An entry left over from a rebind or a removed definition
                // fails here before any file work starts.
                if (entry == null || entry.ConfigFile != file || !seen.Add(entry)
                    || !file.ContainsKey(entry.Definition)
                    || !ReferenceEquals(file[entry.Definition], entry))
                    throw new ArgumentException("Preset entries must be distinct current entries from one file.",
                        nameof(entries));
                // Both the value and its TOML text are captured up front; the text is the
                // reference for the serializer check and the readback check later.
                originals.Add((entry, entry.BoxedValue,
                    TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType)));
            }

            var path = Path.GetFullPath(file.ConfigFilePath);
            // A random suffix makes the staging name unique beside the target, so concurrent edits
            // do not collide and File.Replace stays on one volume.
            var stagedPath = path + ".preset-" + Guid.NewGuid().ToString("N") + ".tmp";
            // A missing file is recorded as null, not as empty bytes, so the conflict check can
            // tell "still absent" from "created meanwhile".
            var originalBytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
            var stagingCreated = false;
            var published = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // CreateNew fails if the name already exists, so this code never writes into
                // someone else's staging file; stagingCreated is set only after creation succeeds.
                using (var stagingStream = new FileStream(stagedPath,
                           FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stagingCreated = true;
                    if (originalBytes != null)
                        stagingStream.Write(originalBytes, 0, originalBytes.Length);
                }

                // The preset is bound on a separate staging ConfigFile, so assigning values there
                // changes new entry objects and never raises change events on the live entries.
                var stage = CreateOwnValueStaging(stagedPath);
                // Finds ConfigFile.Bind<T>(ConfigDefinition, T, ConfigDescription) so each entry
                // can be rebound with its runtime SettingType.
                var bind = typeof(ConfigFile).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Single(method => method.Name == "Bind" && method.IsGenericMethodDefinition
                                      && method.GetParameters().Length == 3
                                      && method.GetParameters()[0].ParameterType == typeof(ConfigDefinition));
                var expected = new List<(ConfigEntryBase entry, string text)>();
                foreach (var original in originals)
                {
                    var bound = (ConfigEntryBase)bind.MakeGenericMethod(original.entry.SettingType).Invoke(stage,
                        new[] { original.entry.Definition, original.entry.DefaultValue, original.entry.Description });
                    // Rebinding reads the current on-disk text into the staged entry first; this
                    // assignment replaces it with the preset value.
                    bound.BoxedValue = original.value;
                    // If the entry's own validation or conversion changes the value, the
                    // serialized text differs from what was captured and the preset is refused
                    // before anything is saved.
                    if (TomlTypeConverter.ConvertToString(bound.BoxedValue, bound.SettingType) != original.text)
                        throw new IOException("The configuration serializer changed a preset value.");
                    expected.Add((bound, original.text));
                }

                // Save writes the staging file; the extra stream opened with Flush(true) asks the
                // OS to push the file's buffers to disk before the result is trusted.
                stage.Save();
                using (var flush = new FileStream(stagedPath, FileMode.Open, FileAccess.Write, FileShare.None))
                    flush.Flush(true);
                // Reloading parses the saved staging file back into the staged entries, so the
                // loop below compares what was actually written with what was requested.
                stage.Reload();
                foreach (var staged in expected)
                {
                    if (TomlTypeConverter.ConvertToString(staged.entry.BoxedValue, staged.entry.SettingType) != staged.text)
                        throw new IOException("A saved preset value failed readback.");
                }

                // Captured before publication so the final readback can compare the published file
                // byte for byte.
                var stagedBytes = File.ReadAllBytes(stagedPath);
                // Optimistic conflict check. With no original, any file now present is a conflict;
                // otherwise the file must still exist with identical bytes. An edit made by
                // another writer in the meantime aborts the publish instead of being overwritten.
                if (originalBytes == null ? File.Exists(path)
                        : !File.Exists(path) || !originalBytes.SequenceEqual(File.ReadAllBytes(path)))
                    throw new IOException("The configuration changed on disk during the preset edit.");
                // Move is used when there was no file to replace; File.Replace swaps the staging
                // file over the existing one in a single filesystem operation.
                if (originalBytes == null)
                    File.Move(stagedPath, path);
                else
                    File.Replace(stagedPath, path, null);
                // After publication the staging path no longer exists as a separate file, so
                // cleanup is turned off and later failures are marked as post-publication.
                stagingCreated = false;
                published = true;
                if (!stagedBytes.SequenceEqual(File.ReadAllBytes(path)))
                    throw new IOException("The published preset configuration failed readback.");
            }
            catch (Exception failure) when (published)
            {
                // Only failures after the file was replaced are wrapped, so callers can tell "disk
                // already changed" apart from "nothing was written".
                throw new PresetPublicationException(failure);
            }
            finally
            {
                // Removes the staging file only if this call created it and it was not consumed by
                // Move or Replace.
                if (stagingCreated && File.Exists(stagedPath))
                    File.Delete(stagedPath);
            }
        }

        /// <summary>
        /// Applies one action covering several entries of one product under a single route. The
        /// apply callback is run locally or handed to the Jotunn bridge; it is never called for a
        /// refused batch.
        /// </summary>
        public static ConfigAmendResult AmendBatch(string productId, IReadOnlyList<ConfigEntryBase> entries,
            Action apply, string label = null)
        {
            if (string.IsNullOrWhiteSpace(productId))
                throw new ArgumentException("A product owner is required.", nameof(productId));
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            if (apply == null) throw new ArgumentNullException(nameof(apply));
            // An empty batch has no decision to derive a route from, and decisions[0] is read
            // below.
            if (entries.Count == 0)
                throw new ArgumentException("An amendment batch needs at least one entry.", nameof(entries));

            var seen = new HashSet<ConfigEntryBase>();
            var decisions = new List<AuthorityDecision>(entries.Count);
            foreach (var entry in entries)
            {
                if (entry == null || !seen.Add(entry))
                    throw new ArgumentException("A batch needs distinct non-null entries.", nameof(entries));
                // Every entry must already have metadata whose product matches exactly (ordinal,
                // case-sensitive); without that the batch has no authority record to route.
                if (!TryGetMetadata(entry, out var metadata)
                    || !string.Equals(metadata.ProductId, productId, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "The batch contains an entry without the exact registered product owner.");
                decisions.Add(metadata.Decision);
            }

            // Before the plugin is ready the role is treated as Menu.
            var role = Plugin.IsReady ? Plugin.Session.Role : SessionRole.Menu;
            // The batch route is computed from all decisions together; the per-entry Route calls
            // below are used only to pick which entry to report or to return.
            var route = ConfigAmendment.BatchRoute(role, decisions);
            if (route == AmendRoute.Refused)
            {
                // For a refused batch, the first entry whose own route is Refused is reported as
                // blocked and returned as the result's decision, with applied set to false.
                for (var index = 0; index < decisions.Count; index++)
                {
                    if (ConfigAmendment.Route(role, decisions[index]) == AmendRoute.Refused)
                    {
                        CyribexBlockedOptions.Notify(
                            BlockedOption.From(productId, entries[index].Definition.Key, decisions[index]), label);
                        return new ConfigAmendResult(route, decisions[index], false);
                    }
                }
            }
            // The returned decision is the first one whose individual route equals the batch
            // route, or decisions[0] if none does. For example, with routes [Own, Publish] and
            // batch route Publish, the second decision is returned.
            var decision = decisions[0];
            foreach (var candidate in decisions)
            {
                if (ConfigAmendment.Route(role, candidate) != route) continue;
                decision = candidate;
                break;
            }

            // The Own route calls apply directly on this peer and reports it as applied.
            if (route == AmendRoute.Own)
            {
                apply();
                return new ConfigAmendResult(route, decision, true);
            }
            // Any other route needs Jotunn synchronization; without it the batch is logged as not
            // applied and apply is never called.
            if (!JotunnConfigBridge.Available)
            {
                Plugin.Log?.LogWarning("[Cyribex:Crucible] Configuration batch not applied: "
                                       + "Jotunn synchronization is unavailable.");
                return new ConfigAmendResult(route, decision, false);
            }
            // The applied flag is whatever the bridge's Publish returns for the action.
            return new ConfigAmendResult(route, decision, JotunnConfigBridge.Publish(apply));
        }

        /// <summary>
        /// Reads a property or field by name through reflection. Passing a Type reads static
        /// members (instance is null); any other object reads its instance and static members. It
        /// walks base types with DeclaredOnly so private members declared on a base class are
        /// found, and at each level a property wins over a field. A missing member and a member
        /// holding null both return null.
        /// </summary>
        private static object ClauseMember(object target, string name)
        {
            var staticOnly = target as Type;
            var type = staticOnly ?? target.GetType();
            var instance = staticOnly == null ? target : null;
            for (var current = type; current != null; current = current.BaseType)
            {
                const BindingFlags Access = BindingFlags.Public | BindingFlags.NonPublic
                                            | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
                var property = current.GetProperty(name, Access);
                if (property != null) return property.GetValue(instance);
                var field = current.GetField(name, Access);
                if (field != null) return field.GetValue(instance);
            }
            return null;
        }

        /// <summary>Returns the exact bound clause that owns a product setting.</summary>
        public static bool TryGetRegisteredClause(ConfigEntryBase entry,
            out ConfigClauseRegistration registration)
        {
            // Returns false unless the entry is still the live object its file holds, the same
            // identity rule PersistOwnValue enforces.
            registration = null;
            if (entry == null || !entry.ConfigFile.ContainsKey(entry.Definition)
                || !ReferenceEquals(entry.ConfigFile[entry.Definition], entry)) return false;
            try
            {
                // Only one clause binding may claim the entry; owner remembers the first match so
                // a second, different binding makes the whole lookup fail.
                object owner = null;
                ConfigClauseRegistration resolved = null;
                // Only these two product names are searched; each one's plugin GUID is
                // "com.cyribex." plus the lowercased name, e.g. "com.cyribex.burrow".
                foreach (var product in new[] { "Burrow", "Mantle" })
                {
                    var guid = "com.cyribex." + product.ToLowerInvariant();
                    // The plugin must be loaded, its instance must pass Unity's object truth test
                    // (a destroyed instance counts as false), and its Config must be the same
                    // ConfigFile that holds the entry.
                    if (!Chainloader.PluginInfos.TryGetValue(guid, out var information) || !information.Instance
                                                                                         || information.Instance
                                                                                             .Config != entry
                                                                                             .ConfigFile) continue;
                    var assembly = information.Instance.GetType().Assembly;
                    var source = "ZalraRia." + product + ".Embedded.Charter";
                    // Types are looked up by full name inside the plugin's own assembly, with
                    // throwOnError false, so a product lacking them is skipped.
                    var hooksType = assembly.GetType(source + ".GameHooks", false);
                    if (hooksType == null
                        || !(ClauseMember(hooksType, "charters") is IEnumerable registrations)) continue;
                    // The plugin type's static Synced object must point at the same ConfigFile and
                    // expose a Sync object; only the charter that is that Sync object is accepted
                    // below.
                    if (!(ClauseMember(information.Instance.GetType(), "Synced") is object synced)
                        || ClauseMember(synced, "Config") != entry.ConfigFile
                        || !(ClauseMember(synced, "Sync") is object sync)) continue;
                    foreach (var candidate in registrations)
                    {
                        // A candidate charter is skipped unless it is the Sync instance, has the
                        // exact Charter type from the plugin's assembly, carries a Guid equal to
                        // the plugin GUID, and exposes Ledger.Clauses.
                        if (candidate == null || candidate != sync
                                              || candidate.GetType().Assembly != assembly
                                              || candidate.GetType().FullName != source + ".Charter"
                                              || ClauseMember(candidate, "Guid") is not string guidValue
                                              || guidValue != guid || ClauseMember(candidate, "Ledger") is not object
                                              ledger || ClauseMember(ledger, "Clauses") is not IEnumerable clauses)
                            continue;
                        foreach (var binding in clauses)
                        {
                            // Bindings for other entries are skipped; a binding for this entry
                            // must then match the expected shape in full.
                            if (binding == null || ClauseMember(binding, "Entry") != entry) continue;
                            var type = binding.GetType();
                            // Once a binding names this entry, a shape mismatch fails the whole
                            // lookup instead of skipping it. The binding must be a Clause<T> from
                            // the same assembly with T equal to the entry's SettingType, Local
                            // must be a bool, OwnValue must be non-null and exactly that type, and
                            // the charter must expose bool IsBound and MayAmend.
                            if (type.Assembly != assembly || !type.IsGenericType
                                                          || type.GetGenericTypeDefinition().FullName != source +
                                                          ".Clause`1"
                                                          || type.GetGenericArguments()[0] != entry.SettingType
                                                          || !(ClauseMember(binding, "Local") is bool localValue)
                                                          || ClauseMember(binding, "OwnValue") is not
                                                          { } ownValue
                                                          || ownValue.GetType() != entry.SettingType
                                                          || !(ClauseMember(candidate, "IsBound") is bool isBound)
                                                          || !(ClauseMember(candidate, "MayAmend")
                                                              is bool mayAmend)) return false;
                            // Two distinct bindings for one entry are ambiguous, so no owner is
                            // reported.
                            if (owner != null && !ReferenceEquals(owner, binding)) return false;
                            owner = binding;
                            resolved = new ConfigClauseRegistration(guidValue, localValue, ownValue,
                                isBound, mayAmend, candidate, binding);
                        }
                    }
                }

                // Either no product matched or no binding named the entry.
                if (resolved == null) return false;
                registration = resolved;
                return true;
            }
            catch
            {
                // Any reflection failure, such as a getter that throws, is reported as "no
                // registered clause" instead of propagating.
                return false;
            }
        }

        /// <summary>Whether this peer may submit to the exact live clause owner of a setting.</summary>
        public static bool CanAmendRegisteredClause(ConfigEntryBase entry)
        {
            if (!TryGetRegisteredClause(entry, out var owner)) return false;
            // Local-scope clauses are always editable locally.
            if (owner.Scope == ConfigScope.Local) return true;
            // Outside local scope, the clause's own MayAmend flag must allow it before network
            // state is considered.
            if (!owner.MayAmend) return false;
            var net = ZNet.instance;
            // With no network object (offline or menu) or on the server itself, the value can be
            // written locally.
            if (net == null || net.IsServer()) return true;
            var serverRpc = net.GetServerRPC();
            // A client needs a connected server RPC; every later check compares against this exact
            // connection.
            if (serverRpc == null || !serverRpc.IsConnected()) return false;
            var negotiated = ClauseMember(owner.System, "Receiver");
            // The clause system's Receiver counts as negotiated only if it is bound to this same
            // server RPC and has received at least one push (PushCount above 0).
            var negotiatedSession = negotiated != null && ClauseMember(negotiated, "Rpc") == serverRpc
                                                       && ClauseMember(negotiated, "PushCount")
                                                           is int pushes && pushes > 0;
            if (negotiatedSession) return true;
            // A bound clause without a negotiated session on the current connection may not be
            // amended.
            if (owner.IsBound) return false;
            // For an unbound clause, the Crucible plugin's transport must have its presenceRpc on
            // this same server connection; any other link, or none, refuses.
            if (!Chainloader.PluginInfos.TryGetValue("com.cyribex.crucible", out var coreInformation)
                || !(ClauseMember(coreInformation.Instance, "transport") is object coreTransport)
                || ClauseMember(coreTransport, "presenceRpc") != serverRpc) return false;

            // Allowed when the server reports Crucible present, or reports this clause's product
            // present.
            return CyribexAuthority.Server == ServerCrucible.Present
                   || CyribexAuthority.ServerProductOf(owner.ProductId) == ServerProduct.Present;
        }

        /// <summary>Submits a value to a peer-owned clause instead of locally overwriting it.</summary>
        public static bool AmendRegisteredClause(ConfigEntryBase entry, object value)
        {
            // Re-checks permission, resolves the clause again, and rejects null, wrongly typed
            // values or values the entry's AcceptableValues rejects, all before any change. Every
            // refusal returns false; nothing is written.
            if (!CanAmendRegisteredClause(entry) || !TryGetRegisteredClause(entry, out var owner)
                                                 || value == null || !entry.SettingType.IsInstanceOfType(value)
                                                 || entry.Description.AcceptableValues is { } acceptableValues
                                                 && !acceptableValues.IsValid(value)) return false;
            var net = ZNet.instance;
            // Server, offline, local-scope or unbound clauses are written locally; only a bound
            // remote clause is sent to the server.
            if (net == null || net.IsServer() || owner.Scope == ConfigScope.Local || !owner.IsBound)
            {
                // The prior value is kept so any failure other than a post-publication one can
                // roll the live entry back.
                var original = entry.BoxedValue;
                var saveOnSet = entry.ConfigFile.SaveOnConfigSet;
                // Turning off SaveOnConfigSet stops BepInEx from saving the whole live file on
                // assignment; PersistOwnValue writes only through its staged, verified path.
                entry.ConfigFile.SaveOnConfigSet = false;
                try
                {
                    entry.BoxedValue = value;
                    // Compares serialized text, so a value that the entry clamped or rewrote on
                    // assignment is treated as not retained and rolled back.
                    if (TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType)
                        != TomlTypeConverter.ConvertToString(value, entry.SettingType))
                        throw new InvalidOperationException(
                            "The native owner did not retain the requested setting.");
                    PersistOwnValue(entry);
                    return true;
                }
                catch (OwnValuePublicationException)
                {
                    // A publication failure means the file already holds the new value, so the
                    // in-memory value is left as is to match the disk.
                    throw;
                }
                catch
                {
                    entry.BoxedValue = original;
                    throw;
                }
                finally
                {
                    // The caller's SaveOnConfigSet setting is restored on every path, including
                    // rethrown failures.
                    entry.ConfigFile.SaveOnConfigSet = saveOnSet;
                }
            }

            // Remote path: the clause system's Ledger and Amendments objects are resolved by
            // reflection; if either, or its Quietly or Send method, is missing, nothing is sent
            // and the call returns false.
            var ledger = ClauseMember(owner.System, "Ledger");
            var amendments = ClauseMember(owner.System, "Amendments");
            if (ledger == null || amendments == null) return false;
            const BindingFlags Access = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var quietly = ledger.GetType().GetMethod("Quietly", Access);
            var send = amendments.GetType().GetMethod("Send", Access);
            if (quietly == null || send == null) return false;
            // The entry holds the new value only while Send runs inside Quietly; the finally block
            // puts the prior value back, so the local entry keeps its old value after this call.
            var before = entry.BoxedValue;
            quietly.Invoke(ledger, new object[]
            {
                entry,
                new Action(() =>
                {
                    try
                    {
                        entry.BoxedValue = value;
                        send.Invoke(amendments, new object[] { owner.Clause });
                    }
                    finally
                    {
                        entry.BoxedValue = before;
                    }
                })
            });
            // True means the action was handed to Quietly; nothing here checks what Send did with
            // it.
            return true;
        }

        /// <summary>BindConfig with explicit ownership of synchronized and private settings.</summary>
        public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
            string description, ConfigScope scope = ConfigScope.Local, AcceptableValueBase acceptableValues = null)
        {
            // Enum.IsDefined rejects integer values cast to ConfigScope that name no member.
            if (!Enum.IsDefined(typeof(ConfigScope), scope))
                throw new ArgumentException("Unknown configuration scope.");
            // Any scope other than Local is registered as synced with Jotunn.
            var entry = config.BindConfig(section, key, defaultValue, description,
                synced: scope != ConfigScope.Local, acceptableValues: acceptableValues);
            // The owning product comes from CyribexMischief.OwnerOf for the file, and the default
            // value is stored as the entry's safe value.
            RecordBinding(entry, CyribexMischief.OwnerOf(config), scope, defaultValue);
            return entry;
        }

        /// <summary>
        /// Binds a Hidden entry; the scope and Hidden visibility are first checked with
        /// ConfigVisibilityRules.Require, and the ConfigurationManager attributes Browsable and
        /// ReadOnly come from the same rules.
        /// </summary>
        public static ConfigEntry<T> BindHidden<T>(ConfigFile config, string section, string key, T defaultValue,
            string description, ConfigScope scope = ConfigScope.Local, AcceptableValueBase acceptableValues = null)
        {
            const ConfigVisibility visibility = ConfigVisibility.Hidden;
            ConfigVisibilityRules.Require(scope, visibility);
            var attribute = new ConfigurationManagerAttributes
            {
                Browsable = ConfigVisibilityRules.Browsable(visibility),
                ReadOnly = ConfigVisibilityRules.ReadOnly(visibility)
            };
            var entry = config.BindConfig(section, key, defaultValue, description,
                scope != ConfigScope.Local, null, acceptableValues, null, attribute);
            RecordBinding(entry, CyribexMischief.OwnerOf(config), scope, defaultValue, visibility);
            return entry;
        }

        /// <summary>A baseline switch owned by this plugin's conspicuous cheats document.</summary>
        public static ConfigEntry<T> BindCheat<T>(ConfigFile config, string section, string key, T safeValue,
            string description, AcceptableValueBase acceptableValues = null)
        {
            // Cheat switches are always Cheat-scoped, and their default is the safe value.
            var entry = Bind(config, section, key, safeValue, description, ConfigScope.Cheat,
                acceptableValues);
            // The cheat is tagged under the key "Section.Key" with no category.
            CyribexMischief.Cheats.Tag(CyribexMischief.OwnerOf(config), section + "." + key, null);
            return entry;
        }

        /// <summary>A switch carrying its exact category — it joins that document's corpus.</summary>
        public static ConfigEntry<T> BindCheat<T>(ConfigFile config, string section, string key, T safeValue,
            string description, MischiefCategory category, AcceptableValueBase acceptableValues = null)
        {
            var entry = Bind(config, section, key, safeValue, description, ConfigScope.Cheat,
                acceptableValues);
            // The same tag key as the uncategorised overload, but carrying the given category.
            CyribexMischief.Cheats.Tag(CyribexMischief.OwnerOf(config), section + "." + key, category);
            return entry;
        }

        /// <summary>
        /// Always false before the plugin is ready, whatever the scope.
        /// </summary>
        public static bool CanEdit(ConfigScope scope)
            => Plugin.IsReady && ConfigAuthority.CanEdit(scope, Plugin.Session);

        /// <summary>The complete edit/config decision, including for a locked remote server.</summary>
        public static ConfigEditDecision EditDecision(ConfigScope scope, bool serverLocked = true,
            ServerCrucible? server = null)
        {
            // Before the plugin is ready the decision is made from fixed facts: Menu role, both
            // flags false, and an Unknown server.
            if (!Plugin.IsReady)
                return ConfigEditPolicy.Decide(scope,
                    new ConfigAuthorityFacts(SessionRole.Menu, false, false, ServerCrucible.Unknown),
                    serverLocked);
            // A caller-supplied server state overrides the currently known
            // CyribexAuthority.Server.
            return ConfigEditPolicy.Decide(scope,
                ConfigAuthorityFacts.From(Plugin.Session, server ?? CyribexAuthority.Server), serverLocked);
        }

        public static T Effective<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T safe,
            bool serverLocked = true)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            // The stored value and the safe value are both handed to ConfigValues.Resolve along
            // with the authority decision for the product and scope.
            return ConfigValues.Resolve(CyribexAuthority.Decide(productId, scope, serverLocked),
                entry.Value, safe);
        }

        public static ConfigAmendResult Amend<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T value,
            string label = null, bool serverLocked = true)
        {
            // If an outer call already owns timing on this thread, this timing joins it and
            // neither Success nor Dispose here ends the record.
            using var timing = EditTiming.Begin("Amend<T>");
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            AuthorityDecision decision;
            AmendRoute route;
            // Only the authority decision and routing are timed under the Authority step.
            using (var authority = timing.Step(EditStep.Authority))
            {
                decision = CyribexAuthority.Decide(productId, scope, serverLocked);
                route = ConfigAmendment.Route(Plugin.IsReady ? Plugin.Session.Role : SessionRole.Menu, decision);
            }
            // Describe records product and route only for the first amendment in a timed
            // operation; later nested amendments just raise the count.
            timing.Describe(productId, route);
            // A refused edit is reported through CyribexBlockedOptions and returns unapplied; the
            // entry is never touched. Timing still marks it completed, since it ended without an
            // exception.
            if (route == AmendRoute.Refused)
            {
                CyribexBlockedOptions.Notify(
                    BlockedOption.From(productId, entry.Definition.Key, decision), label);
                timing.Success();
                return new ConfigAmendResult(route, decision, false);
            }
            // The Own route assigns and persists through AssignOwn on this peer, without Jotunn.
            if (route == AmendRoute.Own)
            {
                AssignOwn(entry, value);
                timing.Success();
                return new ConfigAmendResult(route, decision, true);
            }
            // A publish route also writes the file locally; other routes only set the value
            // that Jotunn then publishes.
            var result = new ConfigAmendResult(route, decision,
                route == AmendRoute.Publish
                    ? JotunnConfigBridge.Publish(() => AssignOwn(entry, value))
                    : JotunnConfigBridge.Publish(() => entry.Value = value));
            timing.Success();
            return result;
        }

        /// <summary>
        /// Convenience overload that binds with Local scope.
        /// </summary>
        public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
            ConfigDescription description)
            => Bind(config, section, key, defaultValue, description, ConfigScope.Local);

        /// <summary>
        /// Plain BepInEx Bind with Cyribex ownership. The description is rebuilt to carry a sync
        /// suffix and an admin-only marker, and the binding is then recorded.
        /// </summary>
        public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
            ConfigDescription description, ConfigScope scope)
        {
            if (description == null) throw new ArgumentNullException(nameof(description));
            if (!Enum.IsDefined(typeof(ConfigScope), scope))
                throw new ArgumentException("Unknown configuration scope.", nameof(scope));
            var synced = scope != ConfigScope.Local;
            // A null Tags array is treated as empty so the copy below needs no special case.
            var existing = description.Tags ?? Array.Empty<object>();
            var tags = new object[existing.Length + 1];
            // The ConfigurationManager attribute goes first and the caller's tags follow, in
            // order; e.g. tags [a, b] become [attributes, a, b]. IsAdminOnly is set only for
            // non-local scopes.
            tags[0] = new ConfigurationManagerAttributes { IsAdminOnly = synced };
            Array.Copy(existing, 0, tags, 1, existing.Length);
            // The description text gets " [Synced with Server]" or " [Not Synced with Server]"
            // appended, e.g. "Speed" becomes "Speed [Not Synced with Server]" for Local scope.
            var effective = new ConfigDescription(
                description.Description + (synced ? " [Synced with Server]" : " [Not Synced with Server]"),
                description.AcceptableValues, tags);
            var entry = config.Bind(section, key, defaultValue, effective);
            RecordBinding(entry, CyribexMischief.OwnerOf(config), scope, defaultValue);
            return entry;
        }

        /// <summary>Records an amending product or standalone library as authority for its setting.</summary>
        internal static void RecordBinding(ConfigEntryBase entry, string product, ConfigScope scope, object safe,
            ConfigVisibility visibility = ConfigVisibility.Shown)
        {
            // GetValue creates the record on the first binding and returns the existing one
            // afterwards, so a prior RecordTracking call keeps its provisional values here.
            var metadata = managedEntries.GetValue(entry, _ => new ManagedEntry());
            // Product amendment owns the configured authority. A cooperating wrapper may be invoked before it;
            // preserve the exact bound scope, but never keep that wrapper's provisional visibility.
            metadata.Bound = true;
            metadata.BoundProduct = product;
            metadata.BoundScope = scope;
            // Safe and Visibility are overwritten on every binding, even while a provisional
            // tracking override is active.
            metadata.Safe = safe;
            metadata.Visibility = visibility;
            if (!metadata.Tracked)
            {
                metadata.Product = product;
                metadata.Scope = scope;
                metadata.ServerLocked = true;
            }

            // Only non-local scopes need watching for synced changes.
            if (scope != ConfigScope.Local)
                SyncedConfigGuard.Watch(entry);
        }

        /// <summary>Records a provisional authority decision for a setting until tracking ends.</summary>
        internal static void RecordTracking(ConfigEntryBase entry, string product, ConfigScope scope,
            bool serverLocked)
        {
            // A blank product or an undefined scope is ignored silently, leaving any existing
            // record unchanged.
            if (string.IsNullOrWhiteSpace(product) || !Enum.IsDefined(typeof(ConfigScope), scope)) return;

            // A record created here gets the entry's default as its safe value and stays unbound,
            // so EndTracking will remove it entirely.
            var metadata = managedEntries.GetValue(entry, _ => new ManagedEntry { Safe = entry.DefaultValue });
            metadata.Tracked = true;
            metadata.Product = product;
            metadata.Scope = scope;
            metadata.ServerLocked = serverLocked;
        }

        /// <summary>Ends a scoped provisional decision while preserving a real exact binding.</summary>
        internal static void EndTracking(ConfigEntryBase entry)
        {
            // A null or never-recorded entry has nothing to end.
            if (entry == null || !managedEntries.TryGetValue(entry, out var metadata)) return;
            if (!metadata.Bound)
            {
                // A tracking-only record is dropped, so TryGetMetadata falls back to the clause
                // lookup afterwards.
                managedEntries.Remove(entry);
                return;
            }

            // For a bound entry, the bound product and scope become effective again and the server
            // lock returns to its default of true.
            metadata.Tracked = false;
            metadata.Product = metadata.BoundProduct;
            metadata.Scope = metadata.BoundScope;
            metadata.ServerLocked = true;
        }

        /// <summary>
        /// Looks up the table first, then the reflected clause owner. A table record whose product
        /// is blank is treated as absent.
        /// </summary>
        public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigEntryMetadata metadata)
        {
            if (entry != null && managedEntries.TryGetValue(entry, out var managed)
                              && !string.IsNullOrWhiteSpace(managed.Product))
            {
                metadata = new ConfigEntryMetadata(managed.Product, managed.Scope,
                    managed.Safe, managed.ServerLocked, managed.Visibility);
                return true;
            }

            // A clause owner is reported only for local scope; its safe value is the default, and it
            // is server-locked.
            if (TryGetRegisteredClause(entry, out var clause)
                && clause.Scope == ConfigScope.Local)
            {
                var visibility = ConfigVisibility.Shown;
                try
                {
                    // Visibility is Hidden if any tag has a bool Browsable member that is false;
                    // tags without such a member are ignored. A null Tags array throws here and is
                    // reported as no metadata.
                    foreach (var tag in entry.Description.Tags)
                    {
                        if (tag == null
                            || !(ClauseMember(tag, "Browsable") is bool browsable)) continue;
                        if (!browsable) visibility = ConfigVisibility.Hidden;
                    }
                }
                catch
                {
                    metadata = null;
                    return false;
                }

                metadata = new ConfigEntryMetadata(clause.ProductId, ConfigScope.Local,
                    entry.DefaultValue, true, visibility);
                return true;
            }

            metadata = null;
            return false;
        }

        /// <summary>
        /// Amends a registered Cyribex entry through its recorded owner, scope and server lock.
        /// </summary>
        public static ConfigAmendResult Amend(ConfigEntryBase entry, object value, string label = null)
        {
            using var timing = EditTiming.Begin(nameof(Amend));
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (!TryGetMetadata(entry, out var metadata))
                throw new InvalidOperationException("No registered Cyribex owner for this configuration entry.");
            var type = entry.SettingType;
            // Only the exact ConfigEntry<T> for the setting type is accepted; Amend<T> is then
            // invoked with that T.
            if (entry.GetType() != typeof(ConfigEntry<>).MakeGenericType(type))
                throw new ArgumentException("Expected the exact registered BepInEx configuration entry type.",
                    nameof(entry));
            // A null value is accepted only when the setting type is a reference type or a
            // Nullable<T>; a non-null value must be an instance of the setting type.
            if (value == null
                ? type.IsValueType && Nullable.GetUnderlyingType(type) == null
                : !type.IsInstanceOfType(value))
                throw new ArgumentException("The value must have the entry's exact managed setting type.",
                    nameof(value));

            try
            {
                var result = (ConfigAmendResult)TypedAmend.MakeGenericMethod(type).Invoke(null,
                    new[] { entry, metadata.ProductId, metadata.Scope, value, label, metadata.ServerLocked });
                // This outer timing owns the record when timing is enabled, so its Success is what
                // marks the logged operation completed.
                timing.Success();
                return result;
            }
            catch (TargetInvocationException invocation) when (invocation.InnerException != null)
            {
                // Rethrows the exception raised inside Amend<T> with its original stack instead of
                // the reflection wrapper; the following throw is never reached, because Throw does
                // not return.
                ExceptionDispatchInfo.Capture(invocation.InnerException).Throw();
                throw;
            }
        }

        private static void ReadEditTimingEnabled(ref bool enabled)
        {
            // Timing is enabled only when a logger exists and Crucible debug logging is on; the
            // result is read once, when the outermost timing begins.
            enabled = Plugin.Log != null && CyribexLogging.Enabled("Crucible", LogSeverity.Debug);
        }

        private static void CaptureEditFrame(ref int frame)
        {
            // Records the Unity frame in which the edit began, so a logged stall can be matched to
            // a frame.
            frame = UnityEngine.Time.frameCount;
        }

        private static void WriteEditTiming(string line)
        {
            // Logging is checked again at write time, so a line is dropped if debug logging was
            // turned off during the edit.
            if (CyribexLogging.Enabled("Crucible", LogSeverity.Debug))
                Plugin.Log?.LogDebug("[Cyribex:Crucible] " + line);
        }

        /// <summary>Serializes and writes one registered setting without letting BepInEx call product apply.</summary>
        public static void PersistOwnValue(ConfigEntryBase entry)
        {
            using var timing = EditTiming.Begin(nameof(PersistOwnValue));
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            var file = entry.ConfigFile;
            // The entry must still be the live object its file holds; a stale entry would write a
            // value nobody reads.
            if (!file.ContainsKey(entry.Definition) || !ReferenceEquals(file[entry.Definition], entry))
                throw new InvalidOperationException("The configuration entry is no longer bound to its file.");
            string requested;
            using (var span = timing.Step(EditStep.Serialize))
                requested = TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType);
            var path = Path.GetFullPath(file.ConfigFilePath);
            var stagedPath = path + ".edit-" + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] originalBytes;
            using (var span = timing.Step(EditStep.ReadOriginal))
                originalBytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
            // Adds the original file's size (0 when absent) to the timing record and counts one
            // persist.
            timing.FileBytes(originalBytes?.Length ?? 0);
            var stagingCreated = false;
            var published = false;
            try
            {
                using (var span = timing.Step(EditStep.StageCopy))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var stagingStream = new FileStream(
                               stagedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stagingCreated = true;
                        if (originalBytes != null)
                            stagingStream.Write(originalBytes, 0, originalBytes.Length);
                    }
                }

                ConfigFile staging;
                using (var span = timing.Step(EditStep.Parse))
                    staging = CreateOwnValueStaging(stagedPath);
                ConfigEntryBase stagedEntry;
                using (var span = timing.Step(EditStep.Bind))
                {
                    var bind = typeof(ConfigFile).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                        .Single(method => method.Name == "Bind" && method.IsGenericMethodDefinition
                                                                && method.GetParameters().Length == 3
                                                                && method.GetParameters()[0].ParameterType
                                                                    == typeof(ConfigDefinition));

                    // Rebinding on the staging file uses the live entry's definition, default and
                    // description, so validation and conversion match the live entry.
                    stagedEntry = (ConfigEntryBase)bind.MakeGenericMethod(entry.SettingType).Invoke(staging,
                        new[] { entry.Definition, entry.DefaultValue, entry.Description });
                    stagedEntry.BoxedValue = entry.BoxedValue;
                    // A serializer or validator that alters the value stops the edit before
                    // anything is written.
                    if (TomlTypeConverter.ConvertToString(stagedEntry.BoxedValue, stagedEntry.SettingType)
                        != requested)
                        throw new IOException("The configuration serializer changed the requested value.");
                }

                using (var span = timing.Step(EditStep.Save))
                    staging.Save();
                using (var span = timing.Step(EditStep.Flush))
                {
                    using (var flush = new FileStream(stagedPath, FileMode.Open, FileAccess.Write, FileShare.None))
                        flush.Flush(true);
                }

                using (var span = timing.Step(EditStep.Reload))
                {
                    // A targeted reload of this one entry is tried first; only if that returns
                    // false is the whole staging file reparsed.
                    if (!ConfigValueReadback.TryReload(stagedEntry, stagedPath))
                        staging.Reload();
                    if (TomlTypeConverter.ConvertToString(stagedEntry.BoxedValue, stagedEntry.SettingType)
                        != requested)
                        throw new IOException("The saved configuration value failed readback.");
                }

                byte[] stagedBytes;
                using (var span = timing.Step(EditStep.ReadStaged))
                    stagedBytes = File.ReadAllBytes(stagedPath);
                using (var span = timing.Step(EditStep.ConflictRead))
                {
                    // The same optimistic conflict rule as for presets: the target must be
                    // unchanged, or still absent, since it was first read.
                    if (originalBytes == null ? File.Exists(path)
                            : !File.Exists(path) || !originalBytes.SequenceEqual(File.ReadAllBytes(path)))
                        throw new IOException("The configuration changed on disk during the edit.");
                }

                using (var span = timing.Step(EditStep.Publish))
                {
                    try
                    {
                        if (originalBytes == null)
                            File.Move(stagedPath, path);
                        else
                            File.Replace(stagedPath, path, null);
                    }
                    catch (IOException failure)
                    {
                        // The rethrown message keeps the HRESULT in hexadecimal and says whether a
                        // creation or a replacement failed; the original exception is kept as the
                        // inner exception.
                        throw new IOException(
                            $"Configuration atomic {(originalBytes == null ? "creation" : "replacement")} "
                            + $"failed (HRESULT 0x{failure.HResult:X8}): {failure.Message}", failure);
                    }
                }

                stagingCreated = false;
                published = true;
                // The published file must match the verified staging bytes exactly; a mismatch
                // after replace is reported as a publication failure.
                using (var span = timing.Step(EditStep.Readback))
                {
                    if (!stagedBytes.SequenceEqual(File.ReadAllBytes(path)))
                        throw new IOException("The published configuration failed readback.");
                }
            }
            catch (Exception failure) when (published)
            {
                throw new OwnValuePublicationException(failure);
            }
            finally
            {
                // Cleanup is timed as a step even when it has nothing to delete.
                using (var span = timing.Step(EditStep.Cleanup))
                {
                    if (stagingCreated && File.Exists(stagedPath))
                        File.Delete(stagedPath);
                }
            }

            timing.Success();
        }

        /// <summary>
        /// Times one step with Stopwatch ticks. With null data (timing disabled) it reads no clock
        /// and records nothing.
        /// </summary>
        private readonly struct EditSpan : IDisposable
        {
            private readonly EditTimingData data;
            private readonly EditStep step;
            private readonly long start;

            internal EditSpan(EditTimingData data, EditStep step)
            {
                this.data = data;
                this.step = step;
                start = data == null ? 0L : Stopwatch.GetTimestamp();
            }

            public void Dispose()
            {
                // Elapsed ticks are added, not stored, so a step entered more than once in one
                // operation, such as Serialize across several nested persists, accumulates into
                // one total.
                if (data != null)
                    data.Steps[(int)step] += Stopwatch.GetTimestamp() - start;
            }
        }

        /// <summary>
        /// Handle for one timed call. The outermost Begin on a thread owns the shared data; nested
        /// Begins only contribute to it. default(EditTiming) is the disabled form, and all its
        /// methods do nothing.
        /// </summary>
        private readonly struct EditTiming : IDisposable
        {
            private readonly EditTimingData data;
            private readonly bool owner;

            private EditTiming(EditTimingData data, bool owner)
            {
                this.data = data;
                this.owner = owner;
            }

            internal static EditTiming Begin(string operation)
            {
                // Nested case: joins the active record without ownership, so the inner Dispose
                // leaves it open.
                if (activeEditTiming != null) return new EditTiming(activeEditTiming, false);
                var enabled = false;
                ReadEditTimingEnabled(ref enabled);
                // With timing disabled no data is created, so Step, Describe and FileBytes do
                // nothing for the whole call chain.
                if (!enabled) return default;
                return new EditTiming(activeEditTiming = new EditTimingData(operation), true);
            }

            internal EditSpan Step(EditStep step) => new EditSpan(data, step);

            internal void Describe(string product, AmendRoute route)
            {
                // Amendments is incremented on every call; only the first one, where it was 0,
                // sets product and route.
                if (data == null || data.Amendments++ != 0) return;
                data.Product = product;
                data.Route = route.ToString();
            }

            internal void FileBytes(int bytes)
            {
                if (data == null) return;
                data.Bytes += bytes;
                data.Persists++;
            }

            internal void Success()
            {
                // Only the owner can mark completion, so an inner call finishing cleanly does not
                // hide an exception thrown later in the outer call.
                if (owner && data != null) data.Complete = true;
            }

            public void Dispose()
            {
                if (!owner || data == null) return;
                // End time and GC counts are sampled before anything else, so the logged duration
                // and collection deltas exclude the logging itself.
                var end = Stopwatch.GetTimestamp();
                var gc0 = System.GC.CollectionCount(0);
                var gc1 = System.GC.CollectionCount(1);
                var gc2 = System.GC.CollectionCount(2);
                // The thread slot is cleared before writing, so a logging failure cannot leave a
                // stale record for the next edit on this thread.
                activeEditTiming = null;
                try
                {
                    WriteEditTiming(data.Line(end, gc0, gc1, gc2));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Accumulated data for one timed operation, written out as a single key=value line. Start,
        /// thread and GC baselines are captured when it is created.
        /// </summary>
        private sealed class EditTimingData
        {
            internal int Bytes;
            internal int Persists;
            internal int Amendments;
            /// <summary>
            /// Stays -1 only if CaptureEditFrame does not assign it.
            /// </summary>
            internal int Frame = -1;

            internal EditTimingData(string operation)
            {
                Operation = operation;
                CaptureEditFrame(ref Frame);
            }

            internal readonly long Start = Stopwatch.GetTimestamp();
            internal readonly long[] Steps = new long[(int)EditStep.Count];
            internal readonly int Thread = System.Environment.CurrentManagedThreadId;
            internal readonly int Gc0 = System.GC.CollectionCount(0);
            internal readonly int Gc1 = System.GC.CollectionCount(1);
            internal readonly int Gc2 = System.GC.CollectionCount(2);
            internal string Operation;
            internal string Product = "unknown";
            internal string Route = "unresolved";
            internal bool Complete;

            /// <summary>
            /// Builds the log line. total_ms is ticks times 1000 divided by Stopwatch.Frequency: a
            /// 25,000-tick span at 10,000,000 ticks per second gives 2.500. gc shows collections
            /// per generation during the edit, e.g. gc=1/0/0.
            /// </summary>
            internal string Line(long end, int gc0, int gc1, int gc2)
            {
                var line = new StringBuilder("stall-timing config-edit ")
                    .Append("operation=").Append(Operation)
                    .Append(" product=").Append(Product)
                    .Append(" route=").Append(Route)
                    .Append(" status=").Append(Complete ? "completed" : "exception")
                    .Append(" frame=").Append(Frame)
                    .Append(" thread=").Append(Thread)
                    .Append(" start_ticks=").Append(Start)
                    .Append(" end_ticks=").Append(end)
                    .Append(" frequency=").Append(Stopwatch.Frequency)
                    .Append(" total_ms=").Append(((end - Start) * 1000.0 / Stopwatch.Frequency)
                        .ToString("F3", CultureInfo.InvariantCulture))
                    .Append(" bytes=").Append(Bytes)
                    .Append(" persists=").Append(Persists)
                    .Append(" amendments=").Append(Amendments)
                    .Append(" gc=").Append(gc0 - Gc0).Append('/')
                    .Append(gc1 - Gc1).Append('/').Append(gc2 - Gc2);
                // One "<step>_ticks=" field per EditStep, in enum order, including steps that
                // stayed at 0.
                for (var i = 0; i < Steps.Length; i++)
                    line.Append(' ').Append((EditStep)i).Append("_ticks=").Append(Steps[i]);
                return line.ToString();
            }
        }

        /// <summary>
        /// Indexes into EditTimingData.Steps; Count sizes that array, so new steps must be placed
        /// before Count.
        /// </summary>
        private enum EditStep
        {
            Authority,
            Assignment,
            Serialize,
            ReadOriginal,
            StageCopy,
            Parse,
            Bind,
            Save,
            Flush,
            Reload,
            ReadStaged,
            ConflictRead,
            Publish,
            Readback,
            Cleanup,
            Count,
        }

        /// <summary>
        /// Empty marker object; only its presence in ownValueStaging carries meaning.
        /// </summary>
        private sealed class OwnValueStagingMarker
        {
        }

        /// <summary>
        /// Lets other code recognise a ConfigFile that is a private staging copy rather than a
        /// product's live file.
        /// </summary>
        public static bool IsOwnValueStaging(ConfigFile file)
            => file != null && ownValueStaging.TryGetValue(file, out _);

        /// <summary>
        /// Non-null only while CreateOwnValueStaging is constructing a ConfigFile on the calling
        /// thread; typed as object so the nested class stays private.
        /// </summary>
        public static object CurrentOwnValueStagingConstruction => ownValueStagingConstruction;

        /// <summary>
        /// True while the given object is a construction that has not yet completed; any other
        /// object returns false.
        /// </summary>
        public static bool IsOwnValueStagingConstructionPending(object construction)
            => construction is OwnValueStagingConstruction staging && staging.Pending;

        private sealed class OwnValueStagingConstruction
        {
            /// <summary>
            /// 0 while pending and 1 once complete; Volatile access lets a thread holding this
            /// object see completion written by the constructing thread.
            /// </summary>
            private int complete;

            internal bool Pending => Volatile.Read(ref complete) == 0;

            internal void Complete()
            {
                Volatile.Write(ref complete, 1);
            }
        }

        private static ConfigFile CreateOwnValueStaging(string path)
        {
            // The previous value is kept and restored, so the marker stays correct if staging
            // construction ever nests.
            var previous = ownValueStagingConstruction;
            var pending = new OwnValueStagingConstruction();
            ownValueStagingConstruction = pending;
            try
            {
                // The second argument stops the constructor from saving, and SaveOnConfigSet is
                // off so staged assignments do not write until Save is called explicitly.
                var staging = new ConfigFile(path, false) { SaveOnConfigSet = false };
                ownValueStaging.Add(staging, ownValueStagingMarker);
                return staging;
            }
            finally
            {
                // Completion is signalled and the slot restored even if the ConfigFile constructor
                // throws.
                pending.Complete();
                ownValueStagingConstruction = previous;
            }
        }

        /// <summary>
        /// Assigns a typed value to the live entry with auto-save suspended, verifies it was kept,
        /// then persists it through PersistOwnValue.
        /// </summary>
        private static void AssignOwn<T>(ConfigEntry<T> entry, T value)
        {
            using var timing = EditTiming.Begin(nameof(AssignOwn));
            var file = entry.ConfigFile;
            var saveOnSet = file.SaveOnConfigSet;
            // The prior value is kept to restore the entry if assignment, verification or
            // persistence fails before publication.
            var before = entry.Value;
            file.SaveOnConfigSet = false;
            try
            {
                using (var span = timing.Step(EditStep.Assignment))
                    entry.Value = value;
                // The value is compared as serialized TOML, so a setter that clamps or replaces
                // the value counts as a failure and triggers rollback.
                if (TomlTypeConverter.ConvertToString(entry.Value, typeof(T))
                    != TomlTypeConverter.ConvertToString(value, typeof(T)))
                    throw new InvalidOperationException("The mod did not retain the requested setting.");
                PersistOwnValue(entry);
            }
            catch (OwnValuePublicationException)
            {
                // After publication the disk holds the new value, so the entry is not rolled back.
                throw;
            }
            catch
            {
                entry.Value = before;
                throw;
            }
            finally
            {
                // Restores the caller's auto-save setting on every path.
                file.SaveOnConfigSet = saveOnSet;
            }

            timing.Success();
        }

        /// <summary>
        /// Chooses display text for an entry's label, section and help. The passed-in strings are
        /// the fallback for any failure or missing text.
        /// </summary>
        public static ConfigPresentationText Presentation(ConfigEntryBase entry, string language,
            string label, string section, string help)
        {
            var fallback = new ConfigPresentationText(label, section, help);
            // A stale or null entry gets the fallback text unchanged.
            if (entry == null || !entry.ConfigFile.ContainsKey(entry.Definition)
                              || !ReferenceEquals(entry.ConfigFile[entry.Definition], entry))
                return fallback;

            IConfigPresentation presentation = null;
            // Exactly one IConfigPresentation tag is allowed; a second one makes the choice
            // ambiguous and returns the fallback.
            foreach (var tag in entry.Description.Tags ?? Array.Empty<object>())
            {
                if (!(tag is IConfigPresentation candidate)) continue;
                if (presentation != null) return fallback;
                presentation = candidate;
            }
            // With no presentation tag, conventional translation lookup by owner is used instead.
            if (presentation == null) return Conventional(entry, language, fallback);
            // The presentation must accept the entry and declare the same product, compared
            // ordinally, as the entry's resolved owner.
            if (!presentation.Supports(entry) || !TryPresentationOwner(entry, out var owner)
                                              || !string.Equals(presentation.ProductId, owner, StringComparison.Ordinal))
                return fallback;
            try
            {
                // A null language is treated as "English"; each resolved field that is null or
                // whitespace falls back to the supplied text.
                var text = presentation.Resolve(entry, language ?? "English");
                if (text == null) return fallback;
                return new ConfigPresentationText(Prefer(text.Label, fallback.Label),
                    Prefer(text.Section, fallback.Section), Prefer(text.Help, fallback.Help));
            }
            catch
            {
                // A presentation that throws is ignored in favour of the fallback text.
                return fallback;
            }
        }

        private static string Prefer(string value, string fallback) =>
            string.IsNullOrWhiteSpace(value) ? fallback : value;

        /// <summary>
        /// Resolves the product that owns an entry for presentation: recorded metadata first,
        /// otherwise the config file's base name.
        /// </summary>
        private static bool TryPresentationOwner(ConfigEntryBase entry, out string owner)
        {
            if (TryGetMetadata(entry, out var metadata))
            {
                owner = metadata.ProductId;
                return true;
            }
            // With no metadata, the owner comes from the config file name, which must be
            // com.cyribex. followed by a non-empty suffix.
            owner = Path.GetFileNameWithoutExtension(entry.ConfigFile.ConfigFilePath) ?? "";
            // For example "com.cyribex.mantle.cfg" gives owner "com.cyribex.mantle", while a file
            // named just "com.cyribex." gives no owner.
            return owner.StartsWith("com.cyribex.", StringComparison.Ordinal)
                   && owner.Length > "com.cyribex.".Length;
        }

        private static ConfigPresentationText Conventional(ConfigEntryBase entry, string language,
            ConfigPresentationText fallback)
        {
            // Without an owner or a translation set registered for it, the fallback is used as is.
            if (!TryPresentationOwner(entry, out var owner)
                || !SettingTranslations.TryGet(owner, out var translations))
                return fallback;
            var section = entry.Definition.Section;
            var key = entry.Definition.Key;
            language = language ?? "English";
            // Maps a text key to a translated string. A null key keeps the raw text; a translation
            // equal to its own key, or blank, is treated as missing and also keeps the raw text.
            string T(string textKey, string raw)
            {
                if (textKey == null) return raw;
                var text = translations.Text(textKey, language);
                return string.Equals(text, textKey, StringComparison.Ordinal) ? raw : Prefer(text, raw);
            }
            // Label, section and help each come from their own key built from the entry's section
            // and key, so any one of them can be translated while the others fall back.
            return new ConfigPresentationText(T(SettingTextKeys.Name(section, key), fallback.Label),
                T(SettingTextKeys.Heading(section), fallback.Section),
                T(SettingTextKeys.Help(section, key), fallback.Help));
        }

        /// <summary>True when a bound entry is server-owned, or synchronized while its server lock holds.</summary>
        internal static bool ServerBound(ConfigEntryBase entry, out string product)
        {
            product = "";
            // Only bound entries count; tracking-only records and unknown entries report false
            // with an empty product.
            if (entry == null || !managedEntries.TryGetValue(entry, out var metadata)
                              || !metadata.Bound) return false;
            // Reads the effective product and scope, so an active tracking override decides the
            // result instead of the original binding.
            product = metadata.Product;
            // ServerAuthoritative always counts; Cheat counts only while its server lock is set;
            // every other scope returns false.
            return metadata.Scope == ConfigScope.ServerAuthoritative
                   || (metadata.Scope == ConfigScope.Cheat && metadata.ServerLocked);
        }
    }
}
