// Stand-in for the game's socket layer (assembly_valheim): ISocket is the one seam every ZRpc package passes through; ZLoopbackSocket is the in-process transport (a connected pair and a listening host), a TCP socket can take its place later.
using System;
using System.Collections.Generic;

public partial interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    void Dispose();
    void Close();
    string GetEndPointString();
    string GetHostName();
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

    public void Dispose() => Close();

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

    public bool Flush() => true;

    public ISocket Accept() => null;
}

/// <summary>
/// A listening in-process host: the server end of a connection made to it is accepted by the host's ZNet on its next
/// update.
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

    public ISocket Accept()
    {
        lock (m_pending)
            return m_open && m_pending.Count > 0 ? m_pending.Dequeue() : null;
    }

    public bool IsConnected() => m_open;
    public void Send(ZPackage pkg) { }
    public ZPackage Recv() => null;
    public int GetSendQueueSize() => 0;
    public void Dispose() => Close();
    public void Close() => m_open = false;
    public string GetEndPointString() => "loopback:" + m_name;
    public string GetHostName() => m_name;
    public bool Flush() => true;
}
