// Stand-in for Jotunn's configuration helpers (Jotunn mod library): BindConfig with ConfigurationManagerAttributes, and the SynchronizationManager that sends admin-only (synced) settings from the server to its clients over a routed RPC.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

/// <summary>What the configuration manager reads from a setting's tags.</summary>
public sealed partial class ConfigurationManagerAttributes
{
    public Action<ConfigEntryBase> CustomDrawer;
    public bool? Browsable;
    public string Description;
    public int? Order;
    public bool? ReadOnly;

    /// <summary>Synced with the server; only an admin may change it while connected.</summary>
    public bool IsAdminOnly;
}

namespace Jotunn.Configs
{
    /// <summary>A key binding a mod registers. No members are called; kept so the project's <c>using Jotunn.Configs;</c> resolves.</summary>
    public partial class ButtonConfig
    {
    }
}

namespace Jotunn.Extensions
{
    public static partial class ConfigFileExtensions
    {
        /// <summary>
        /// Binds a setting whose description ends with "[Synced with Server]" or "[Not Synced with Server]" and whose tags
        /// carry ConfigurationManagerAttributes (IsAdminOnly = synced).
        /// </summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null, Action<ConfigEntryBase> customDrawer = null,
            ConfigurationManagerAttributes configAttributes = null)
        {
            configAttributes ??= new ConfigurationManagerAttributes();
            configAttributes.IsAdminOnly = synced;
            if (order.HasValue)
                configAttributes.Order = order;
            if (customDrawer != null)
                configAttributes.CustomDrawer = customDrawer;
            string text = (description ?? "") + (synced ? " [Synced with Server]" : " [Not Synced with Server]");
            return configFile.Bind(section, key, defaultValue, new ConfigDescription(text, acceptableValues, configAttributes));
        }

        public static bool IsSyncedConfig(this ConfigEntryBase entry)
            => entry?.Description?.Tags != null &&
               entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);
    }
}

namespace Jotunn.Utils
{
    public partial class ConfigurationSynchronizationEventArgs : EventArgs
    {
        /// <summary>The first package after joining (every synced value).</summary>
        public bool InitialSynchronization { get; set; }

        /// <summary>GUIDs of the plugins whose settings the package changed.</summary>
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>(StringComparer.Ordinal);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Extensions;
    using Jotunn.Utils;

    /// <summary>
    /// Sends the synced settings of loaded plugins over the routed RPC "JotunnConfigSync". A joining client asks for them
    /// (an empty package); the server answers with all of them (initial). Later changes go out after
    /// <c>SynchronizeChangedConfig</c> compares the settings with the values <c>CacheConfigurationValues</c> kept: from
    /// the server to every client, or from an admin client to the server, which applies and passes them on.
    /// A client applies a package without saving it to its own files.
    /// </summary>
    public partial class SynchronizationManager
    {
        internal const string RpcName = "JotunnConfigSync";

        static SynchronizationManager _instance;

        readonly Dictionary<(string guid, string section, string key), string> cachedValues =
            new Dictionary<(string, string, string), string>();
        ZRoutedRpc registeredOn;
        bool requestedInitial;
        ZRpc requestedFrom;

        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        public static event Action OnAdminStatusChanged;

        /// <summary>Whether the local player may change synced settings (the host always).</summary>
        public bool PlayerIsAdmin { get; private set; }

        /// <summary>Per frame (Jotunn's plugin drives it): joins the session's routed RPC, asks for the initial package, follows admin status.</summary>
        internal void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != null && !ReferenceEquals(rpc, registeredOn))
            {
                rpc.Register<ZPackage>(RpcName, RPC_Jotunn_SyncConfig);
                registeredOn = rpc;
                requestedInitial = false;
                requestedFrom = null;
            }
            ZNet net = ZNet.instance;
            if (net != null && !net.IsServer())
            {
                ZNetPeer server = net.GetServerPeer();
                if (server != null && server.IsReady() && (!requestedInitial || !ReferenceEquals(requestedFrom, server.m_rpc)))
                {
                    requestedInitial = true;
                    requestedFrom = server.m_rpc;
                    rpc?.InvokeRoutedRPC(server.m_uid, RpcName, new ZPackage());
                }
            }
            bool admin = net != null && net.LocalPlayerIsAdminOrHost();
            if (admin != PlayerIsAdmin)
            {
                PlayerIsAdmin = admin;
                OnAdminStatusChanged?.Invoke();
            }
        }

        static IEnumerable<(string guid, ConfigEntryBase entry)> SyncedEntries()
        {
            foreach (KeyValuePair<string, PluginInfo> plugin in Chainloader.PluginInfos.ToArray())
            {
                ConfigFile config = plugin.Value.Instance ? plugin.Value.Instance.Config : null;
                if (config == null)
                    continue;
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
                    if (pair.Value.IsSyncedConfig())
                        yield return (plugin.Key, pair.Value);
            }
        }

        /// <summary>Keeps the current text of every synced setting, for the next comparison.</summary>
        private void CacheConfigurationValues()
        {
            cachedValues.Clear();
            foreach ((string guid, ConfigEntryBase entry) in SyncedEntries())
                cachedValues[(guid, entry.Definition.Section, entry.Definition.Key)] = entry.GetSerializedValue();
        }

        /// <summary>Sends the synced settings that differ from the cached values, then caches again.</summary>
        private void SynchronizeChangedConfig()
        {
            var changed = new List<(string guid, ConfigEntryBase entry)>();
            foreach ((string guid, ConfigEntryBase entry) in SyncedEntries())
            {
                if (!cachedValues.TryGetValue((guid, entry.Definition.Section, entry.Definition.Key), out string before) ||
                    before != entry.GetSerializedValue())
                    changed.Add((guid, entry));
            }
            CacheConfigurationValues();
            if (changed.Count == 0)
                return;
            ZNet net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (net == null || rpc == null)
                return;
            ZPackage package = Package(changed, false);
            if (net.IsServer())
            {
                foreach (ZNetPeer peer in net.GetPeers().Where(p => p.IsReady()).ToArray())
                    rpc.InvokeRoutedRPC(peer.m_uid, RpcName, package);
            }
            else if (PlayerIsAdmin && net.GetServerPeer() is ZNetPeer server)
            {
                rpc.InvokeRoutedRPC(server.m_uid, RpcName, package);
            }
        }

        static ZPackage Package(IEnumerable<(string guid, ConfigEntryBase entry)> entries, bool initial)
        {
            var list = entries.ToList();
            var pkg = new ZPackage();
            pkg.Write(initial);
            pkg.Write(list.Count);
            foreach ((string guid, ConfigEntryBase entry) in list)
            {
                pkg.Write(guid);
                pkg.Write(entry.Definition.Section);
                pkg.Write(entry.Definition.Key);
                pkg.Write(entry.GetSerializedValue());
            }
            return pkg;
        }

        private void RPC_Jotunn_SyncConfig(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if (net == null || sender == ZNet.GetUID())
                return;
            if (net.IsServer())
            {
                ZNetPeer peer = net.GetPeer(sender);
                if (peer == null)
                    return;
                if (package.Size() == 0)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcName, Package(SyncedEntries(), true));
                    return;
                }
                // Only an admin's changes are taken, and passed on to the other clients.
                if (!net.IsAdmin(peer.m_socket?.GetHostName()))
                    return;
                package.SetPos(0);
                ApplyConfigZPackage(package, out _);
                CacheConfigurationValues();
                foreach (ZNetPeer other in net.GetPeers().Where(p => p.IsReady() && p.m_uid != sender).ToArray())
                {
                    package.SetPos(0);
                    ZRoutedRpc.instance.InvokeRoutedRPC(other.m_uid, RpcName, package);
                }
                return;
            }
            if (package.Size() == 0)
                return;
            package.SetPos(0);
            ApplyConfigZPackage(package, out ConfigurationSynchronizationEventArgs args);
            CacheConfigurationValues();
            InvokeOnConfigurationSynchronized(args);
        }

        /// <summary>Applies a package of synced settings; files are not saved while a client applies server values.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyConfigZPackage(ZPackage package, out ConfigurationSynchronizationEventArgs args)
        {
            bool initial = package.ReadBool();
            int count = package.ReadInt();
            args = new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial };
            bool client = ZNet.instance != null && !ZNet.instance.IsServer();
            for (int i = 0; i < count; i++)
            {
                string guid = package.ReadString();
                string section = package.ReadString();
                string key = package.ReadString();
                string value = package.ReadString();
                if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || !info.Instance)
                    continue;
                ConfigFile config = info.Instance.Config;
                ConfigDefinition definition;
                try
                {
                    definition = new ConfigDefinition(section, key);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                if (!config.TryGetValue(definition, out ConfigEntryBase entry) || !entry.IsSyncedConfig())
                    continue;
                if (entry.GetSerializedValue() == value)
                    continue;
                bool save = config.SaveOnConfigSet;
                if (client)
                    config.SaveOnConfigSet = false;
                try
                {
                    entry.SetSerializedValue(value);
                }
                finally
                {
                    config.SaveOnConfigSet = save;
                }
                args.UpdatedPluginGUIDs.Add(guid);
            }
        }

        static void InvokeOnConfigurationSynchronized(ConfigurationSynchronizationEventArgs args)
        {
            EventHandler<ConfigurationSynchronizationEventArgs> handlers = OnConfigurationSynchronized;
            if (handlers == null)
                return;
            foreach (EventHandler<ConfigurationSynchronizationEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(Instance, args);
                }
                catch (Exception e)
                {
                    Logger.LogError("A configuration synchronization handler failed: " + e);
                }
            }
        }
    }
}
