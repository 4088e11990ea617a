using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;

namespace ZalraRia.Cyribex.Crucible {
    /// <summary>
    /// Enforces the server admin's cheat policy: the per-category
    /// who-may-cheat grant set at the configuration gateway. A denied category's
    /// individual cheat settings are suppressed - treated for enforcement as if
    /// they were at the game's non-cheat default - while never written, so a
    /// re-grant needs no reconfiguration. Levels let clients check
    /// locally and show named feedback; the server check is authoritative.
    /// </summary>
    public static class CyribexMischief {
        /// <summary>
        /// One entry per category, filled once in Bind; Read scans it to answer the policy's key
        /// lookups, so an unbound category reads as null.
        /// </summary>
        private static readonly Dictionary<MischiefCategory, ConfigEntry<MischiefAccess>> access =
            new Dictionary<MischiefCategory, ConfigEntry<MischiefAccess>>();
        private static ConfigEntry<string> listed;
        private static ConfigEntry<string> playerCheats;
        private static MischiefPolicy cached;
        private static CyribexLog log;
        private static string platformId;
        /// <summary>
        /// Reflection handle for UserInfo's UserId; when the field is absent this is null and
        /// LocalPlatformId yields null instead of throwing.
        /// </summary>
        private static readonly FieldInfo UserIdField =
            AccessTools.Field(typeof(UserInfo), "UserId");
        /// <summary>
        /// Passed to the memo as a delegate rather than a value, so the ID is read only when a
        /// decision actually needs it.
        /// </summary>
        private static readonly Func<string> readPlatformId = LocalPlatformId;
        private static readonly MischiefMemo memo = new MischiefMemo();

        /// <summary>The machine-readable cheats model (measured keys, no guesses) over the mischief cheat set.</summary>
        public static MischiefCheats Cheats { get; } = new MischiefCheats();

        internal static void Bind(ConfigFile config, ManualLogSource logger) {
            log = CyribexLog.For(logger, "Crucible");
            foreach (MischiefCategory category in MischiefCategories.All) {
                // Every category defaults to Admins, so a fresh server grants cheats to admins and
                // the host until the operator widens or narrows it.
                ConfigEntry<MischiefAccess> entry = CyribexConfig.Bind(config, "Mischief",
                    MischiefPolicy.SettingKey(category), MischiefAccess.Admins,
                    "Who may use " + category + " cheats on this server: Nobody, Admins, Listed (admins and Listed Players) or Everyone. " +
                        "Single player and the host always may. " + Describe(category) + " " +
                        "Crucible owns this server setting; its value applies to joining clients.",
                    ConfigScope.ServerAuthoritative);
                // Any change to a category, or to the listed IDs, rebuilds the whole cached policy
                // rather than patching one category.
                entry.SettingChanged += Changed;
                access[category] = entry;
            }

            listed = CyribexConfig.Bind(config, "Mischief", "ListedPlayers", "",
                "Platform user IDs granted Listed cheat categories, separated by commas (for example Steam_76561198000000000; a bare number means a Steam ID, as in adminlist.txt). " +
                    "Crucible owns this server setting; its value applies to joining clients.",
                ConfigScope.ServerAuthoritative);
            listed.SettingChanged += Changed;

            // Hidden from the ordinary config UI; the menus write it through SetPlayersMay, which
            // keeps the list sorted and free of repeats.
            playerCheats = CyribexConfig.BindHidden(config, "Mischief", "Players May Use", "",
                "Managed by the CyriBex menus: cheat settings the admin lets every player use (config|Section.Key, separated by commas). Cheats not listed stay admins only.",
                ConfigScope.ServerAuthoritative);
            // Builds the first policy now, so Policy never has to fall back to Default once Bind
            // has run.
            Changed(null, EventArgs.Empty);
        }

        private static string Describe(MischiefCategory category) {
            switch (category) {
                case MischiefCategory.Personal:
                    return "Personal: affects only the user (god mode, speed, size).";
                case MischiefCategory.Economy:
                    return "Economy: creates or saves materials (spawning, craft speed, loot multipliers, free build).";
                case MischiefCategory.World:
                    return "World: changes the shared world (weather, unrestricted growth).";
                case MischiefCategory.Information:
                    return "Information: reveals what is hidden (ESP, map reveal, points of interest).";
                case MischiefCategory.Travel:
                    return "Travel: moves players (teleport, portals).";
                // Progress is the only remaining category, so it takes the default branch.
                default:
                    return "Progress: skills, boss powers, achievements, guaranteed upgrades.";
            }
        }

        private static void Changed(object sender, EventArgs args) {
            // Values the policy cannot parse are dropped and reported in invalid; per the warning
            // below, those categories stay admins only.
            MischiefPolicy policy = MischiefPolicy.FromSettings(Read, listed?.Value, out var invalid);
            cached = policy;
            if (invalid.Count > 0) {
                log?.Warning("Mischief policy: ignored invalid values (" +
                    string.Join(", ", invalid) + "); those categories stay admins only.");
            }
            log?.Verbose("Mischief policy: " + policy);
        }

        /// <summary>
        /// Maps a policy setting key back to its category entry; returns null for a key no bound
        /// category produces, including every key before Bind runs.
        /// </summary>
        private static string Read(string key) {
            foreach (KeyValuePair<MischiefCategory, ConfigEntry<MischiefAccess>> entry in access) {
                if (MischiefPolicy.SettingKey(entry.Key) == key) {
                    return entry.Value.Value.ToString();
                }
            }
            return null;
        }

        /// <summary>The policy currently in force.</summary>
        public static MischiefPolicy Policy => cached ?? MischiefPolicy.Default;

        /// <summary>The local user's platform ID, memoized. Null when unknown.</summary>
        public static string LocalPlatformId() {
            // Only a non-null ID is memoized, so an unknown user is looked up again on the next
            // call.
            if (platformId != null) {
                return platformId;
            }
            try {
                UserInfo user = UserInfo.GetLocalUser();
                string id = user == null ? null
                    : UserIdField?.GetValue(user)?.ToString();
                platformId = id;
                return id;
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Decides a mod's named category, memoized on the exact
        /// inputs that determine it, so hot paths cost a dictionary
        /// read. The reason is the same named vocabulary the gateway uses.
        /// </summary>
        public static MischiefDecision Decide(string productId, MischiefCategory category)
            => memo.Decide(productId, category, CyribexAuthority.Facts(productId), Policy,
                readPlatformId);

        public static bool Allows(string productId, MischiefCategory category, out ConfigBlockReason reason) {
            MischiefDecision decision = Decide(productId, category);
            reason = decision.Reason;
            return decision.Allowed;
        }

        /// <summary>The canonical per-option identity of a measured cheat: "ConfigFileKey|Section.Key".</summary>
        public static string PlayerCheatId(ConfigEntryBase entry)
            => OwnerOf(entry.ConfigFile) + "|" + entry.Definition.Section + "." + entry.Definition.Key;

        /// <summary>
        /// Empty or missing setting yields no IDs; RemoveEmptyEntries drops stray commas such as in
        /// "a,,b".
        /// </summary>
        private static string[] PlayerCheatIds()
            => (playerCheats?.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>True when the admin lets every player use this measured cheat (its host-owned play grant).</summary>
        public static bool PlayersMay(ConfigEntryBase entry)
            => entry != null && Array.IndexOf(PlayerCheatIds(), PlayerCheatId(entry)) >= 0;

        /// <summary>True when the admin lets every player use the named measured cheat ("ConfigFileKey|Section.Key").</summary>
        public static bool PlayersMay(string productId, string option)
            => Array.IndexOf(PlayerCheatIds(), productId + "|" + option) >= 0;

        /// <summary>
        /// Sets the host-owned play grant for one measured cheat: written to the "Players May Use" setting under the host's command authority (one replicated,
        /// permission-checked write that every client and the server respect), then
        /// reapplied to change game behavior.
        /// </summary>
        public static bool SetPlayersMay(ConfigEntryBase entry, bool allowed) {
            if (entry == null || playerCheats == null) {
                return false;
            }
            // Already in the requested state: reports success without writing, so no replicated
            // write is issued for a no-op.
            if (PlayersMay(entry) == allowed) {
                return true;
            }
            List<string> ids = new List<string>(PlayerCheatIds());
            string id = PlayerCheatId(entry);
            if (allowed) {
                ids.Add(id);
            } else {
                // Removes only the first match; the sorted, deduplicated writes below keep at most
                // one copy.
                ids.Remove(id);
            }
            // Ordinal sort gives one canonical string for the same set, so equal grant sets
            // replicate as equal values.
            ids.Sort(StringComparer.Ordinal);
            // True only when the amend was applied; a refused write leaves the setting unchanged
            // and returns false.
            return CyribexConfig.Amend(playerCheats, string.Join(",", ids)).Applied;
        }

        /// <summary>The Crucible-owned play-grant setting (measured "Players May Use" list).</summary>
        public static ConfigEntry<string> PlayerCheats => playerCheats;

        /// <summary>True when the entry is a measured cheat; out its category.</summary>
        public static bool IsCheat(ConfigEntryBase entry, out MischiefCategory category) {
            // Placeholder out value for the false paths; callers must only use category when this
            // returns true.
            category = MischiefCategory.World;
            if (entry?.ConfigFile == null) {
                return false;
            }
            // A cheat is keyed by its config file name without extension plus "Section.Key", the
            // same shape PlayerCheatId uses before the '|'.
            string owner = OwnerOf(entry.ConfigFile);
            string key = entry.Definition.Section + "." + entry.Definition.Key;
            if (!Cheats.Contains(owner, key)) {
                return false;
            }
            category = Cheats.CategoryOf(owner, key);
            return true;
        }

        /// <summary>
        /// Whether a mod's cheat option operates as a cheat for this productId: its
        /// grant level allows it (host + admins, plus Listed Players for Listed
        /// categories), OR it is a measured cheat the Crucible game host granted to
        /// all players and the product's authority lets players use it. A denied
        /// parent category still allows a player-granted option; a non-cheat option
        /// is governed solely by its category grant.
        /// </summary>
        public static bool AllowsCheat(ConfigEntryBase entry, string productId, MischiefCategory category)
            => Decide(productId, category).Allowed ||
                PlayersMay(entry) && CyribexAuthority.Decide(productId, ConfigScope.Cheat, true).MayUse;

        /// <summary>
        /// Per-option gate for a measured cheat's own reference: the option's play
        /// grant, OR the peer passing the cheat's category grant for the exact peer in
        /// hand. A player-granted option is allowed for the peers the server would let
        /// it operate with anyway (the same rule Effective applies client-side).
        /// </summary>
        public static bool AllowsCheatForPeer(ZRpc rpc, ConfigEntryBase entry, MischiefCategory category)
            => PlayersMay(entry) || DecideForPeer(rpc, category).Allowed;

        /// <summary>
        /// The gate for a measured cheat reference:
        /// <paramref name="safe"/> while the option does not operate as a cheat for
        /// the evaluated principal - a non-cheat option is governed solely by its
        /// category grant, a measured cheat by either that grant or the host's
        /// play grant; otherwise the operator's value. One function drives the
        /// live reference and its display/explanation.
        /// </summary>
        public static T Effective<T>(ConfigEntry<T> entry, string productId, MischiefCategory category, T safe) {
            // Rejected up front, because AllowsCheat treats a null entry as never player-granted,
            // which would silently return safe.
            if (entry == null) {
                throw new ArgumentNullException(nameof(entry));
            }
            return AllowsCheat(entry, productId, category) ? entry.Value : safe;
        }

        /// <summary>The memoized named state of a cheat option.</summary>
        public static BlockedOption Query(string productId, string cheat, MischiefCategory category)
            => memo.Query(productId, cheat, Decide(productId, category));

        /// <summary>The gateway-shaped gate: allowed, blocked with recorded named feedback.</summary>
        public static bool TryUse(string productId, string cheat, MischiefCategory category, string label = null) {
            BlockedOption state = Query(productId, cheat, category);
            CyribexBlockedOptions.Notify(state, label);
            return state.Allowed;
        }

        /// <summary>
        /// The one named verdict (which rule decided and the operator's lane) for
        /// the exact peer triggering a sync or evaluating a check: the server is
        /// authoritative; a local read judges this machine; an arriving peer judges
        /// the named peer.
        /// </summary>
        public static MischiefDecision DecideForPeer(ZRpc rpc, MischiefCategory category) {
            ZNet net = ZNet.instance;
            string platform = null;
            bool peerIsAdmin = false;
            // Only a server holding a live connection can name the peer; every other case falls to
            // the client-side decision below.
            if (net != null && net.IsServer() && rpc != null && rpc.IsConnected()) {
                platform = rpc.GetSocket()?.GetHostName();
                // Admin status is checked by host name, so an empty host name never counts as
                // admin.
                peerIsAdmin = !string.IsNullOrEmpty(platform) && net.IsAdmin(platform);
            }
            // No identifiable peer: decide as an unknown client with no admin or listed standing.
            if (platform == null) {
                return MischiefGate.Decide(category,
                    new AuthorityFacts(SessionRole.RemoteClient, false, false,
                        ServerCrucible.Unknown, PeerClass.RequiredOnAllPeers, ServerProduct.Unknown),
                    Policy, null);
            }
            return MischiefGate.DecideForPeer(category, Policy, peerIsAdmin, platform);
        }

        /// <summary>
        /// Returns the file name without extension, for example "mod.cfg" becomes "mod"; a null
        /// result becomes the empty string.
        /// </summary>
        internal static string OwnerOf(ConfigFile config) =>
            System.IO.Path.GetFileNameWithoutExtension(config.ConfigFilePath) ?? "";

        /// <summary>DIAGNOSTIC: current policy and tag review (untagged entries).</summary>
        public static string Diagnostics() {
            IReadOnlyList<string> untagged = Cheats.Review();
            return "Mischief " + Policy + (untagged.Count == 0 ? "" : " | untagged: " + untagged.Count);
        }
    }
}
