/*
 * BepInEx entry point that builds the Crucible service graph in Awake, pumps it every frame in
 * Update and tears it down in OnDestroy. Awake installs config guards and feature modules, creates
 * the ProductRegistry and registers Crucible's own metadata. It then wires the session adapter, a
 * shared dispatcher, the request transport and client, the peer-command transport and client, and
 * the join handshake, exposing them through static properties. IsReady is set only near the end of
 * Awake, so Update does nothing until those objects exist. OnDestroy clears IsReady first, then
 * uninstalls hooks and disposes clients before transports, dispatcher, sessions and registry.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ZalraRia.Cyribex.Crucible
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.crucible";
        public const string Name = "ZalraRia Cyribex: Crucible";
        public const string Version = "0.3.40";

        public static ProductRegistry Services { get; private set; }
        public static bool IsReady { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        /// <summary>Join-handshake compatibility mode, snapshotted at startup (Awake). Restart the game
        /// after changing this setting ([Network] PeerClassHandshake).</summary>
        public static bool PeerClassHandshake { get; private set; }
        public static NativeRequestClient RequestClient { get; private set; }
        public static NativePeerCommandClient PeerCommandClient { get; private set; }
        /// <summary>
        /// Starts with a 10-second timer so the property is never null, and Awake replaces it with
        /// one built from the configured timeout.
        /// </summary>
        public static ServerPresenceTimer ServerPresence { get; private set; } = new ServerPresenceTimer(10);
        /// <summary>
        /// Both Session and Requests dereference Services, which is null until Awake has run.
        /// </summary>
        public static SessionSnapshot Session => Services.Sessions.Current;
        public static RequestRouter Requests => Services.Requests;

        private ProductRegistration registration;
        private NativeSessionAdapter sessions;
        private NativeRequestTransport transport;
        private RequestDispatcher dispatcher;
        private NativePeerCommandTransport peerCommands;
        private CyribexTranslations blockedText;

        private void Awake()
        {
            Log = Logger;
            SyncedConfigGuard.Install();
            // Schema version 1, with no note.
            CyribexConfig.EnsureSchema(Config, 1, note: null);
            CyribexLogging.Bind(Config);
            CyribexMischief.Bind(Config, Logger);
            CyribexStepAside.Bind(Config);
            CyribexSkills.Install(Config, Logger);
            CyribexAchievementGuard.Install(Config, Logger);
            Services = new ProductRegistry();
            // Crucible's operation protocol is the fixed PeerProtocol revision.
            Services.Operations.RemoteProtocol = PeerProtocol.Version;
            CyribexSettingTiers.Install(Services, Logger);
            // The registration handle is reused below by CyribexAdmission and CyribexBuildHashes.
            // The Version constant is parsed here with new Version.
            registration = Services.Register(new ProductMetadata(
                Guid,
                Name,
                new Version(Version),
                minimumApi: new Version(0, 1),
                maximumApi: new Version(0, 1),
                multiplayer: MultiplayerPolicy.RequiredOnAllPeers,
                family: "Foundation"));
            var helloTimeout = CyribexConfig.Bind(
                Config,
                "Authority",
                "VanillaServerTimeoutSeconds",
                10f,
                "Seconds a client waits for the server's Crucible Hello before treating the server as vanilla (cheats locked, required products off). Crucible owns this local installation setting.",
                ConfigScope.Local,
                new BepInEx.Configuration.AcceptableValueRange<float>(2f, 120f));
            // Clamped to 2..120 seconds on top of the config's acceptable range. For example, 150
            // gives 120 and 1 gives 2.
            ServerPresence = new ServerPresenceTimer(Math.Max(2.0, Math.Min(120.0, helloTimeout.Value)));
            // Updates TimeoutSeconds on the existing timer rather than replacing it, so the
            // instance already handed to the transport sees the new value.
            helloTimeout.SettingChanged += (_, _) => ServerPresence.TimeoutSeconds = Math.Max(2.0, Math.Min(120.0, helloTimeout.Value));
            sessions = new NativeSessionAdapter(Services);
            // One dispatcher is shared by the request transport and the peer-command transport, so
            // both feed the same bounded queue that Update drains.
            dispatcher = new RequestDispatcher();
            transport = new NativeRequestTransport(Services, sessions, dispatcher, ServerPresence);
            RequestClient = new NativeRequestClient(Services, sessions, transport);
            // Value is read once here; later changes reach neither the transport nor the
            // NativePeerJoin.Install decision until the game restarts.
            PeerClassHandshake = transport.PeerClassHandshake = CyribexConfig.Bind(Config, "Network", "PeerClassHandshake", true, "Checks CyriBex versions when a player joins: the server turns away clients missing a required CyriBex mod or running a different major.minor version, and a client turns off required mods the server lacks. On by default; turn it off only to diagnose join problems. Restart the game after changing this setting. Crucible owns this local installation setting.").Value;
            CyribexAdmission.Bind(Config);
            CyribexAdmission.Register(registration);
            CyribexBuildHashes.Register(registration);
            CyribexAdmission.Report();
            // The join hook is installed only when the handshake is on, but the peer info gate
            // below is installed in either case.
            if (PeerClassHandshake)
            {
                NativePeerJoin.Install(Services);
            }
            NativePeerJoin.InstallPeerInfoGate();
            // Ownership is a live check.
            Services.Requests.ValidateLiveAuthority = context => sessions.Validate(context);
            peerCommands = new NativePeerCommandTransport(Services, dispatcher);
            PeerCommandClient = new NativePeerCommandClient(Services, peerCommands);
            Services.PeerCommandRequests.ValidateLiveAuthority = peerCommands.Validate;
            CommandManager.Instance.AddConsoleCommand(new DiagnosticsCommand());
            // If registration throws, blockedText stays null, and the null-conditional calls in
            // Update and OnDestroy skip it.
            try
            {
                blockedText = CyribexTranslations.Register(Info.Metadata, BlockedOptionText.Default, log: Logger);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Blocked-option texts stay built-in; translation overrides unavailable: " + ex.GetType().Name);
            }
            // A mismatch only logs a warning; startup continues.
            var buildVersion = AssemblyVersions.Of(typeof(Plugin).Assembly);
            if (buildVersion != Version)
            {
                Logger.LogWarning("Crucible plugin constant " + Version + " differs from build version " + buildVersion + ".");
            }
            // Opens the Update gate before CyribexWorldSettings.Install and the ready log line.
            IsReady = true;
            CyribexWorldSettings.Install();
            Logger.LogInfo(
                $"Crucible {Version} | ZalraRia | miteRen | API {ProductRegistry.ApiVersion} | network {PeerProtocol.Version} ready");
        }

        private void Update()
        {
            if (!IsReady)
            {
                return;
            }
            // Order each frame: sessions, then transports and join checks, then the dispatcher
            // runs queued handlers, then the clients, and finally the routers drain.
            sessions.Update();
            transport.Update();
            NativePeerJoin.Update();
            peerCommands.Update();
            dispatcher.Update();
            RequestClient.Update();
            PeerCommandClient.Update();
            Services.Requests.Drain();
            Services.PeerCommandRequests.Drain();
            CyribexLogging.Update();
            blockedText?.Update();
            // Blocked options use unscaled time, while skills use scaled deltaTime.
            CyribexBlockedOptions.Update(UnityEngine.Time.unscaledTime, UnityEngine.Time.unscaledDeltaTime);
            CyribexSkills.Update(UnityEngine.Time.deltaTime);
            CyribexAchievementGuard.Update();
        }

        private void OnDestroy()
        {
            // Cleared first so Update stops touching services while they are torn down.
            IsReady = false;
            CyribexSettingTiers.Uninstall();
            SyncedConfigGuard.Uninstall();
            CyribexWorldSettings.Shutdown();
            NativePeerJoin.Uninstall();
            CyribexSkills.Uninstall();
            CyribexAchievementGuard.Uninstall();
            CyribexBlockedOptions.Shutdown();
            blockedText?.Dispose();
            CyribexLogging.Shutdown();
            // Clients are disposed before the transports they were built on. The null-conditionals
            // cover an Awake that failed before these were created.
            PeerCommandClient?.Dispose();
            RequestClient?.Dispose();
            peerCommands?.Dispose();
            transport?.Dispose();
            dispatcher?.Dispose();
            sessions?.Dispose();
            Services?.Dispose();
            registration = null;
        }
    }
}
