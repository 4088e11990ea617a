// Stand-in for Jotunn's network compatibility check and its plugin (Jotunn mod library): a joining client sends its mod list (RPC "Jotunn_ReceiveVersionData") before its handshake; the server checks it against its own mods' NetworkCompatibility before the peer info is accepted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced = 0,
        VersionCheckOnly = 1,
        EveryoneMustHaveMod = 2,
        ClientMustHaveMod = 3,
        ServerMustHaveMod = 4,
        NoNeedForSync = 5
    }

    public enum VersionStrictness
    {
        None = 0,
        Major = 1,
        Minor = 2,
        Patch = 3
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce;
            EnforceSameVersion = strictness;
        }

        public CompatibilityLevel EnforceModOnClients { get; set; }

        public VersionStrictness EnforceSameVersion { get; set; }
    }

    /// <summary>
    /// The mod-list check. The server registers <c>RPC_Jotunn_ReceiveVersionData</c> on each new connection; a client
    /// sends its list ahead of its handshake. When the peer info arrives, a client whose list breaks a rule of either
    /// side's NetworkCompatibility is refused with the game's version error (a client that sent no list counts as
    /// having no mods).
    /// </summary>
    public static partial class ModCompatibility
    {
        internal const string RpcName = "Jotunn_ReceiveVersionData";

        internal sealed class ModModule
        {
            public string Guid;
            public string Name;
            public System.Version Version;
            public CompatibilityLevel Level;
            public VersionStrictness Strictness;
        }

        static readonly Dictionary<ZRpc, List<ModModule>> received = new Dictionary<ZRpc, List<ModModule>>();

        /// <summary>The last refusal reason, per client host name.</summary>
        public static readonly Dictionary<string, string> LastRefusals = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(typeof(ModCompatibility), nameof(OnNewConnectionPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "RPC_ClientHandshake"),
                prefix: new HarmonyMethod(typeof(ModCompatibility), nameof(ClientHandshakePrefix)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"),
                prefix: new HarmonyMethod(typeof(ModCompatibility), nameof(PeerInfoPrefix)));
        }

        static void OnNewConnectionPostfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer() && peer?.m_rpc != null)
                peer.m_rpc.Register<ZPackage>(RpcName, RPC_Jotunn_ReceiveVersionData);
        }

        static void ClientHandshakePrefix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer() && rpc != null)
                rpc.Invoke(RpcName, Package(LocalModules()));
        }

        static bool PeerInfoPrefix(ZNet __instance, ZRpc rpc, bool __runOriginal)
        {
            if (!__runOriginal)
                return false;
            if (!__instance.IsServer() || rpc == null)
                return true;
            received.TryGetValue(rpc, out List<ModModule> client);
            received.Remove(rpc);
            string problem = Check(LocalModules(), client ?? new List<ModModule>());
            if (problem == null)
                return true;
            string host = rpc.GetSocket()?.GetHostName() ?? "?";
            LastRefusals[host] = problem;
            Logger.LogWarning("Refusing " + host + ": " + problem);
            // The refused client gets only the game's plain version error in this stub; Jotunn
            // also lets the client show which mods differ.
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            ZNetPeer peer = __instance.GetPeer(rpc);
            if (peer != null)
                __instance.Disconnect(peer);
            return false;
        }

        /// <summary>Server side: keeps the mod list a connecting client sent.</summary>
        private static void RPC_Jotunn_ReceiveVersionData(ZRpc sender, ZPackage data)
        {
            try
            {
                received[sender] = Read(data);
            }
            catch (Exception e)
            {
                Logger.LogWarning("A client's mod list could not be read: " + e.GetType().Name);
                received[sender] = new List<ModModule>();
            }
        }

        internal static List<ModModule> LocalModules()
        {
            var modules = new List<ModModule>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values.ToArray())
            {
                if (info?.Metadata == null)
                    continue;
                Type type = info.Instance ? info.Instance.GetType() : null;
                var attribute = type?.GetCustomAttribute<NetworkCompatibilityAttribute>();
                if (attribute == null)
                    continue;
                modules.Add(new ModModule
                {
                    Guid = info.Metadata.GUID,
                    Name = info.Metadata.Name,
                    Version = info.Metadata.Version ?? new System.Version(0, 0),
                    Level = attribute.EnforceModOnClients,
                    Strictness = attribute.EnforceSameVersion,
                });
            }
            return modules;
        }

        static ZPackage Package(List<ModModule> modules)
        {
            var pkg = new ZPackage();
            pkg.Write(ZNet.GameVersion);
            pkg.Write(modules.Count);
            foreach (ModModule m in modules)
            {
                pkg.Write(m.Guid);
                pkg.Write(m.Name);
                pkg.Write(m.Version.ToString());
                pkg.Write((int)m.Level);
                pkg.Write((int)m.Strictness);
            }
            return pkg;
        }

        static List<ModModule> Read(ZPackage pkg)
        {
            pkg.ReadString();
            int count = pkg.ReadInt();
            var modules = new List<ModModule>();
            for (int i = 0; i < count; i++)
            {
                modules.Add(new ModModule
                {
                    Guid = pkg.ReadString(),
                    Name = pkg.ReadString(),
                    Version = System.Version.Parse(pkg.ReadString()),
                    Level = (CompatibilityLevel)pkg.ReadInt(),
                    Strictness = (VersionStrictness)pkg.ReadInt(),
                });
            }
            return modules;
        }

        /// <summary>The first rule the two lists break, or null when they are compatible.</summary>
        internal static string Check(List<ModModule> server, List<ModModule> client)
        {
            foreach (ModModule s in server)
            {
                ModModule c = client.FirstOrDefault(m => m.Guid == s.Guid);
                if (c == null)
                {
                    if (s.Level == CompatibilityLevel.EveryoneMustHaveMod || s.Level == CompatibilityLevel.ClientMustHaveMod)
                        return "the client lacks " + s.Name + " (" + s.Guid + ")";
                    continue;
                }
                if (s.Level != CompatibilityLevel.NotEnforced && s.Level != CompatibilityLevel.NoNeedForSync &&
                    !SameVersion(s.Version, c.Version, s.Strictness))
                    return s.Name + " differs: server " + s.Version + ", client " + c.Version;
            }
            foreach (ModModule c in client)
            {
                if (server.Any(m => m.Guid == c.Guid))
                    continue;
                if (c.Level == CompatibilityLevel.EveryoneMustHaveMod || c.Level == CompatibilityLevel.ServerMustHaveMod)
                    return "the server lacks " + c.Name + " (" + c.Guid + ")";
            }
            return null;
        }

        static bool SameVersion(System.Version a, System.Version b, VersionStrictness strictness)
        {
            switch (strictness)
            {
                case VersionStrictness.Major:
                    return a.Major == b.Major;
                case VersionStrictness.Minor:
                    return a.Major == b.Major && a.Minor == b.Minor;
                case VersionStrictness.Patch:
                    return a.Major == b.Major && a.Minor == b.Minor && a.Build == b.Build;
                default:
                    return true;
            }
        }
    }
}

namespace Jotunn
{
    using Jotunn.Managers;
    using Jotunn.Utils;

    /// <summary>Jotunn's own plugin: installs its hooks into the game's join and drives configuration synchronization each frame.</summary>
    [BepInPlugin(ModGuid, ModName, Version)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public partial class Main : BaseUnityPlugin
    {
        public const string Version = "2.30.2";
        public const string ModName = "Jotunn";
        public const string ModGuid = "com.jotunn.jotunn";

        static Harmony harmony;

        public static Main Instance { get; private set; }

        void Awake()
        {
            Instance = this;
            if (harmony == null)
            {
                harmony = new Harmony(ModGuid);
                ModCompatibility.Patch(harmony);
            }
            _ = CommandManager.Instance;
            _ = LocalizationManager.Instance;
            _ = SynchronizationManager.Instance;
            GUIManager.Create();
        }

        void Update() => SynchronizationManager.Instance.Update();

        void OnDestroy()
        {
            harmony?.UnpatchAll(ModGuid);
            harmony = null;
            GUIManager.Destroy();
            CommandManager.Unload();
            if (Instance == this)
                Instance = null;
        }
    }
}
