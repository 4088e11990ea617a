// Stand-in for the game's Game, PlayerProfile, PlayerStats, Achievements and UserInfo (assembly_valheim): the character profile with its stat tables and cheat flag, saved to and loaded from its character file, the spawn of the local player (profile loaded, Player.Load then OnSpawned), achievements unlocked by stat reports, the platform user.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum PlayerStatType
{
    Deaths = 0,
    CraftsOrUpgrades = 1,
    Builds = 2,
    Jumps = 3,
    Cheats = 4,
    EnemyHits = 5,
    EnemyKills = 6,
    EnemyKillsLastHits = 7,
    PlayerHits = 8,
    PlayerKills = 9,
    HitsTakenEnemies = 10,
    ItemsPickedUp = 11,
    Crafts = 12,
    Upgrades = 13,
    PortalsUsed = 14,
    DistanceTraveled = 15,
    DistanceWalk = 16,
    DistanceRun = 17,
    DistanceSail = 18,
    DistanceAir = 19,
    TimeInBase = 20,
    TimeOutOfBase = 21,
    Sleep = 22,
    ItemStandUses = 23,
    ArmorStandUses = 24,
    WorldLoads = 25,
    TreeChops = 26,
    Tree = 27,
    MineHits = 28,
    Mines = 29,
    CreatureTamed = 30,
    FoodEaten = 31,
    SkeletonSummons = 32,
    ArrowsShot = 33,
    TombstonesOpenedOwn = 34,
    TombstonesFit = 35
}

public partial class PlayerStats
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
}

/// <summary>A character: name, id, whether cheats were used, and its stat tables ([0] saved, [1] live).</summary>
public partial class PlayerProfile
{
    string m_playerName = "Player";
    long m_playerID;
    readonly ZPackage m_playerData = new ZPackage();

    public bool m_usedCheats;

    public PlayerStats[] m_playerStats = { new PlayerStats(), new PlayerStats() };

    public PlayerProfile(string name, long playerID)
    {
        m_playerName = name ?? "Player";
        m_playerID = playerID;
    }

    /// <summary>The folder characters are saved in (the game's save folder): the working folder unless set.</summary>
    public static string SaveDataPath { get; set; }

    /// <summary>This character's file: SaveDataPath/characters/NAME.fch.</summary>
    public string GetPath() => Path.Combine(SaveDataPath ?? Directory.GetCurrentDirectory(), "characters", m_playerName + ".fch");

    public string GetName() => m_playerName;

    /// <summary>Keeps the player's block (Player.Save) as the character's saved data.</summary>
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData.Load(pkg.GetArray());
    }

    /// <summary>Writes the character file: id, name, cheat flag, both stat tables and the player's saved block.</summary>
    public void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_usedCheats);
        foreach (PlayerStats table in m_playerStats)
        {
            pkg.Write(table.m_stats.Count);
            foreach (KeyValuePair<PlayerStatType, float> stat in table.m_stats)
            {
                pkg.Write((int)stat.Key);
                pkg.Write(stat.Value);
            }
        }
        pkg.Write(GetPlayerData());
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllBytes(GetPath(), pkg.GetArray());
    }

    /// <summary>Reads what <see cref="Save"/> wrote; false (and nothing changes) when the character has no file yet.</summary>
    public bool Load()
    {
        if (!File.Exists(GetPath()))
            return false;
        var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
        pkg.ReadInt();
        m_playerID = pkg.ReadLong();
        m_playerName = pkg.ReadString();
        m_usedCheats = pkg.ReadBool();
        foreach (PlayerStats table in m_playerStats)
        {
            table.m_stats.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
                table.m_stats[(PlayerStatType)pkg.ReadInt()] = pkg.ReadSingle();
        }
        SetPlayerData(pkg.ReadByteArray());
        return true;
    }

    /// <summary>Gives the player its saved block (Player.Load), when there is one.</summary>
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData.Size() > 0)
        {
            m_playerData.SetPos(0);
            player.Load(m_playerData);
        }
    }

    /// <summary>Sets the saved block from bytes (what Player.Save writes).</summary>
    public void SetPlayerData(byte[] data) => m_playerData.Load(data ?? Array.Empty<byte>());

    public byte[] GetPlayerData() => m_playerData.GetArray();
}

public partial class Game : MonoBehaviour
{
    static Game m_instance;

    PlayerProfile m_playerProfile = new PlayerProfile("Player", 1L);

    public GameObject m_playerPrefab;

    public static Game instance => m_instance;

    void Awake() => m_instance = this;

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile ?? m_playerProfile;

    /// <summary>
    /// Spawns the local player: the player prefab is instantiated (its ZNetView gets a networked object), it becomes the
    /// local player, the character is loaded from its file (when saved before) and its data given to the player
    /// (Player.Load), and it is told it has spawned (OnSpawned).
    /// </summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        if (Player.m_localPlayer)
            return Player.m_localPlayer;
        GameObject go = m_playerPrefab ? Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity) : null;
        if (go == null)
            throw new InvalidOperationException("Game has no player prefab.");
        go.SetActive(true);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.Load();
        Debug.Log("Spawning player " + m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        player.OnSpawned(true);
        return player;
    }

    /// <summary>Saves the local player's block into the profile and writes the character file.</summary>
    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer)
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }
}

/// <summary>The platform achievement system: stat reports, which unlock achievements (each shows its popup on the HUD), and whether this world was played with cheats.</summary>
public static partial class Achievements
{
    internal static bool s_worldCheated;

    /// <summary>The achievements: name, and the stat and the value of it that unlock it.</summary>
    static readonly (string name, PlayerStatType stat, uint goal)[] s_achievements =
    {
        ("$achievement_firststeps", PlayerStatType.Crafts, 1u),
        ("$achievement_builder", PlayerStatType.Builds, 1u),
        ("$achievement_jumper", PlayerStatType.Jumps, 100u)
    };

    /// <summary>Every stat reported to the platform, oldest first.</summary>
    public static readonly List<KeyValuePair<PlayerStatType, uint>> s_reportedStats = new List<KeyValuePair<PlayerStatType, uint>>();

    /// <summary>The names of the achievements unlocked.</summary>
    public static readonly HashSet<string> s_unlocked = new HashSet<string>();

    public static bool IsWorldCheated() => s_worldCheated;

    public static void SetWorldCheated(bool cheated) => s_worldCheated = cheated;

    public static void AchievementStatSetEvent(PlayerStatType stat, uint value)
    {
        s_reportedStats.Add(new KeyValuePair<PlayerStatType, uint>(stat, value));
        foreach ((string name, PlayerStatType unlockStat, uint goal) in s_achievements)
            if (unlockStat == stat && value >= goal && s_unlocked.Add(name) && Hud.instance != null)
                Hud.instance.ShowAchievementPopup(name);
    }
}

/// <summary>A platform user: display name and platform id ("Steam_7656...").</summary>
public partial class UserInfo
{
    static UserInfo s_localUser = new UserInfo("Player", "Steam_76561190000000001");

    public string Name;

    private string UserId;

    public UserInfo(string name, string userId)
    {
        Name = name ?? "";
        UserId = userId ?? "";
    }

    public static UserInfo GetLocalUser() => s_localUser;

    public static void SetLocalUser(UserInfo user) => s_localUser = user;

    internal string PlatformId => UserId;

    public override string ToString() => UserId;
}
