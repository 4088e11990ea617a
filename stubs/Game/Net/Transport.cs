// Stand-in for the game's socket layer (assembly_valheim): ISocket is the one seam every ZRpc package passes through; ZLoopbackSocket is the in-process transport (a connected pair and a listening host), a TCP socket can take its place later.
using System;
using System.Collections.Generic;

public partial interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    int GetCurrentSendRate();
    bool IsHost();
    void Dispose();
    bool GotNewData();
    void Close();
    string GetEndPointString();
    string GetHostName();
    int GetHostPort();
    bool Flush();
    /// <summary>A listening socket returns a newly connected socket, or null.</summary>
    ISocket Accept();
}

/// <summary>
/// One end of an in-process connection. Packages sent on one end wait in the other end's queue until it receives them
/// (the receiving ZRpc's Update), so delivery takes a frame as on a network. GetHostName names the remote end.
/// </summary>
public partial class ZLoopbackSocket : ISocket
{
    readonly Queue<byte[]> m_incoming = new Queue<byte[]>();
    readonly object m_lock = new object();
    ZLoopbackSocket m_remote;
    readonly string m_remoteName;
    readonly bool m_host;
    bool m_connected = true;
    int m_sentThisSecond;

    ZLoopbackSocket(string remoteName, bool host)
    {
        m_remoteName = remoteName ?? "";
        m_host = host;
    }

    /// <summary>
    /// Creates a connected pair: <paramref name="serverEnd"/> is the server's end (its host name is the client's name),
    /// <paramref name="clientEnd"/> the client's end (its host name is the server's name).
    /// </summary>
    public static void CreatePair(string clientName, string serverName, out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd)
    {
        serverEnd = new ZLoopbackSocket(clientName, false);
        clientEnd = new ZLoopbackSocket(serverName, true);
        serverEnd.m_remote = clientEnd;
        clientEnd.m_remote = serverEnd;
    }

    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg)
    {
        if (!m_connected || pkg == null)
            return;
        byte[] data = pkg.GetArray();
        ZLoopbackSocket remote = m_remote;
        if (remote == null)
            return;
        lock (remote.m_lock)
            remote.m_incoming.Enqueue(data);
        m_sentThisSecond += data.Length;
    }

    public ZPackage Recv()
    {
        lock (m_lock)
        {
            if (m_incoming.Count == 0)
                return null;
            return new ZPackage(m_incoming.Dequeue());
        }
    }

    /// <summary>Bytes sent from this end that the other end has not received yet.</summary>
    public int GetSendQueueSize()
    {
        ZLoopbackSocket remote = m_remote;
        if (remote == null)
            return 0;
        lock (remote.m_lock)
        {
            int total = 0;
            foreach (byte[] data in remote.m_incoming)
                total += data.Length;
            return total;
        }
    }

    public int GetCurrentSendRate() => m_sentThisSecond;

    /// <summary>True on the client's end: the remote is the host.</summary>
    public bool IsHost() => m_host;

    public void Dispose() => Close();

    public bool GotNewData()
    {
        lock (m_lock)
            return m_incoming.Count > 0;
    }

    /// <summary>Closes both ends.</summary>
    public void Close()
    {
        if (!m_connected)
            return;
        m_connected = false;
        ZLoopbackSocket remote = m_remote;
        m_remote = null;
        if (remote != null && remote.m_connected)
            remote.Close();
    }

    public string GetEndPointString() => "loopback:" + m_remoteName;

    public string GetHostName() => m_remoteName;

    public int GetHostPort() => 0;

    public bool Flush() => true;

    public ISocket Accept() => null;
}

/// <summary>
/// A listening in-process host: <see cref="Connect"/> makes a connection whose server end the host's ZNet accepts on
/// its next update.
/// </summary>
public partial class ZLoopbackHost : ISocket
{
    readonly Queue<ISocket> m_pending = new Queue<ISocket>();
    readonly string m_name;
    bool m_open = true;

    public ZLoopbackHost(string serverName)
    {
        m_name = serverName ?? "server";
    }

    /// <summary>Connects a client named <paramref name="clientName"/>; returns the client's end.</summary>
    public ZLoopbackSocket Connect(string clientName)
    {
        ZLoopbackSocket.CreatePair(clientName, m_name, out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd);
        lock (m_pending)
            m_pending.Enqueue(serverEnd);
        return clientEnd;
    }

    public ISocket Accept()
    {
        lock (m_pending)
            return m_open && m_pending.Count > 0 ? m_pending.Dequeue() : null;
    }

    public bool IsConnected() => m_open;
    public void Send(ZPackage pkg) { }
    public ZPackage Recv() => null;
    public int GetSendQueueSize() => 0;
    public int GetCurrentSendRate() => 0;
    public bool IsHost() => true;
    public void Dispose() => Close();
    public bool GotNewData() => false;
    public void Close() => m_open = false;
    public string GetEndPointString() => "loopback:" + m_name;
    public string GetHostName() => m_name;
    public int GetHostPort() => 0;
    public bool Flush() => true;
}
