// Stand-in for the game's world start-up (assembly_valheim): what the game does when a world is hosted — session (ZNet as host), prefabs, global keys, the game and its UI, the local player — in one call, so the example and the tests start the world the same way.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class StandInWorldOptions
{
    public string WorldName = "Stand-in World";
    public string Seed = "standin";
    /// <summary>The world's uid (0: a random one).</summary>
    public long WorldUid;
    /// <summary>A dedicated server: batch mode, no graphics device, no HUD and no local player.</summary>
    public bool Dedicated;
    public string ServerName = "server";
    public string Password = "";
    public string PlayerName = "Player";
    /// <summary>The character's player id (0: a random one).</summary>
    public long PlayerId;
    /// <summary>The local platform user id.</summary>
    public string PlatformUserId = "Steam_76561190000000001";
    /// <summary>Spawn the local player (default: when not dedicated).</summary>
    public bool? SpawnPlayer;
    /// <summary>Platform ids (host names) on the admin list.</summary>
    public List<string> Admins = new List<string>();
    /// <summary>This process's session uid (0: a random one).</summary>
    public long SessionId;
    public string Language = "English";
}

public static partial class StandInWorld
{
    static GameObject s_root;
    static Font s_uiFont;

    /// <summary>
    /// Hosts a world. Creates, in order: ZNet (host; Awake makes ZDOMan and ZRoutedRpc), ZNetScene (with the Player
    /// prefab), ZoneSystem, Game, the console (always) and, unless dedicated, the HUD and menus with the game's font;
    /// the UI's event system; then spawns the local player unless dedicated. Plugins loaded before see the patched
    /// Awake/OnSpawned calls happen.
    /// </summary>
    public static ZNet Start(StandInWorldOptions options = null)
    {
        options ??= new StandInWorldOptions();
        if (s_root)
            throw new InvalidOperationException("A world is already running; call StandInWorld.Stop first.");

        StartProcess(options);
        UserInfo.SetLocalUser(new UserInfo(options.PlayerName, options.PlatformUserId));
        var world = new World(options.WorldName, options.Seed, options.WorldUid != 0L ? options.WorldUid : Utils.GenerateUID());
        ZNet.SetServer(!options.Client, true, false, options.ServerName, options.Password, options.Client ? null : world);
        ZDOMan.s_nextSessionID = options.SessionId;
        Localization.instance.SetupLanguage(options.Language);

        s_root = new GameObject("_GameMain");

        var prefabs = new GameObject("_Prefabs");
        prefabs.transform.SetParent(s_root.transform, false);
        prefabs.SetActive(false);
        var playerPrefab = new GameObject("Player");
        playerPrefab.transform.SetParent(prefabs.transform, false);
        playerPrefab.AddComponent<ZNetView>();
        playerPrefab.AddComponent<Skills>();
        playerPrefab.AddComponent<Player>();

        var netObject = new GameObject("_NetScene");
        netObject.transform.SetParent(s_root.transform, false);
        ZNet net = netObject.AddComponent<ZNet>();
        foreach (string admin in options.Admins)
            net.m_adminList.Add(admin);

        var sceneObject = new GameObject("_ZNetScene");
        sceneObject.SetActive(false);
        sceneObject.transform.SetParent(s_root.transform, false);
        ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(playerPrefab);
        sceneObject.SetActive(true);

        var zoneObject = new GameObject("_ZoneSystem");
        zoneObject.transform.SetParent(s_root.transform, false);
        zoneObject.AddComponent<ZoneSystem>();

        var gameObject = new GameObject("_Game");
        gameObject.transform.SetParent(s_root.transform, false);
        Game game = gameObject.AddComponent<Game>();
        game.m_playerPrefab = playerPrefab;
        game.SetPlayerProfile(new PlayerProfile(options.PlayerName, options.PlayerId != 0L ? options.PlayerId : Utils.GenerateUID()));

        var gui = new GameObject("GUI");
        gui.transform.SetParent(s_root.transform, false);
        gui.AddComponent<Console>();
        if (!options.Dedicated)
        {
            gui.AddComponent<Chat>();
            gui.AddComponent<MessageHud>();
            gui.AddComponent<Hud>();
            gui.AddComponent<Menu>();
            gui.AddComponent<InventoryGui>();
            gui.AddComponent<StoreGui>();
            gui.AddComponent<Minimap>();
            gui.AddComponent<TextInput>();
            s_uiFont = new Font("AveriaSerifLibre-Bold");
            BuildScreens(gui, options);
            BuildBuildMenu(gui, game);
        }
        BuildSceneUi(s_root, gui);

        if (options.Client)
            WaitForJoin(game, options);
        else if (options.SpawnPlayer ?? !options.Dedicated)
            game.SpawnPlayer(Vector3.zero);
        return net;
    }

    /// <summary>What the process is from its launch, before BepInEx loads any plugin: batch mode and no graphics device when dedicated.</summary>
    public static void StartProcess(StandInWorldOptions options)
    {
        Application.isBatchMode = options.Dedicated;
        SystemInfo.graphicsDeviceType = options.Dedicated
            ? UnityEngine.Rendering.GraphicsDeviceType.Null
            : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
    }

    /// <summary>Leaves the world: ZNet shuts down, then the players and the world's objects are destroyed (OnDestroy runs).</summary>
    public static void Stop()
    {
        if (ZNet.instance != null)
            ZNet.instance.Shutdown();
        foreach (Player player in Player.GetAllPlayers().ToArray())
            if (player)
                UnityEngine.Object.DestroyImmediate(player.gameObject);
        if (s_root)
            UnityEngine.Object.DestroyImmediate(s_root);
        s_root = null;
        if (s_uiFont)
            UnityEngine.Object.DestroyImmediate(s_uiFont);
        s_uiFont = null;
        Terminal.SetCheatsEnabled(false);
        Achievements.SetWorldCheated(false);
        Achievements.s_reportedStats.Clear();
        Achievements.s_unlocked.Clear();
        ZNet.SetServer(true, true, false, "", "", null);
    }
}
