// Stand-in for the game's join from the main menu (assembly_valheim): a session started as a client (ZNet not hosting; the world comes from the server's peer info) joins a host over a connected socket, and the local player spawns when the join completes.
using System;
using UnityEngine;

public sealed partial class StandInWorldOptions
{
    /// <summary>
    /// Start as a client instead of hosting a world: nothing is hosted and no player spawns until
    /// <see cref="StandInWorld.Connect"/> has joined a host.
    /// </summary>
    public bool Client;
}

public static partial class StandInWorld
{
    /// <summary>Client: starts the join handshake with the host at the other end of <paramref name="socket"/>.</summary>
    public static void Connect(ISocket socket)
    {
        if (socket == null)
            throw new ArgumentNullException(nameof(socket));
        if (ZNet.instance == null || ZNet.instance.IsServer())
            throw new InvalidOperationException("Connect needs a world started as a client (StandInWorldOptions.Client).");
        ZNet.instance.Connect(socket);
    }

    static void WaitForJoin(Game game, StandInWorldOptions options)
    {
        var spawner = game.gameObject.AddComponent<StandInJoinSpawn>();
        spawner.m_spawn = options.SpawnPlayer ?? true;
    }
}

/// <summary>The game's wait for the join: once ZNet reports Connected, the local player spawns (once).</summary>
public partial class StandInJoinSpawn : MonoBehaviour
{
    public bool m_spawn = true;
    bool m_done;

    void Update()
    {
        if (m_done || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
            return;
        m_done = true;
        if (m_spawn && Game.instance != null && !Player.m_localPlayer)
            Game.instance.SpawnPlayer(Vector3.zero);
    }
}
