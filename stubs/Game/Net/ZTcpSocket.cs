// Stand-in for the game's network socket (assembly_valheim): ZTcpSocket carries ZRpc packages between two processes over a TCP connection (each package one length-prefixed frame, reads polled without blocking; a joining client's first frame names its platform user id), ZTcpHost listens for them; loopback addresses only.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// One end of a TCP connection. <see cref="Send"/> frames a package as a 4-byte little-endian length and its bytes and
/// writes what the connection takes at once (the rest waits in the send queue until <see cref="Flush"/> or the next send);
/// <see cref="Recv"/> reads whatever has arrived without blocking and returns one whole package, or null. The connection
/// counts as closed once the other end has closed it and every package it sent before has been received.
/// A client that connects sends its platform user id as the first frame; the host's end of the connection keeps it
/// and returns it from <see cref="GetHostName"/>, as the game's socket names a peer by its platform id.
/// </summary>
public partial class ZTcpSocket : ISocket
{
    /// <summary>The largest package accepted; a larger length prefix closes the connection.</summary>
    public const int MaxPackageSize = 16 * 1024 * 1024;

    Socket m_socket;
    readonly bool m_host;
    readonly string m_address;
    readonly int m_hostPort;
    string m_hostName;
    bool m_awaitingPlatformId;
    readonly Queue<ZPackage> m_received = new Queue<ZPackage>();
    readonly byte[] m_readBuffer = new byte[64 * 1024];
    byte[] m_partial = new byte[1024];
    int m_partialLength;
    readonly List<byte[]> m_sendQueue = new List<byte[]>();
    int m_sendOffset;
    int m_sendQueueSize;
    bool m_connected;
    bool m_remoteClosed;
    readonly Stopwatch m_clock = Stopwatch.StartNew();
    double m_rateWindow;
    int m_sentInWindow;
    int m_lastSendRate;

    /// <summary>
    /// Wraps a connected socket. <paramref name="remoteIsHost"/> is true on the client's end (the other end hosts).
    /// </summary>
    public ZTcpSocket(Socket socket, bool remoteIsHost)
    {
        m_socket = socket ?? throw new ArgumentNullException(nameof(socket));
        m_host = remoteIsHost;
        m_socket.NoDelay = true;
        m_socket.Blocking = false;
        var remote = socket.RemoteEndPoint as IPEndPoint;
        m_address = remote != null ? remote.Address.ToString() : "";
        m_hostPort = remote != null ? remote.Port : 0;
        m_hostName = m_address;
        m_awaitingPlatformId = !remoteIsHost;
        m_connected = true;
    }

    /// <summary>
    /// Connects to a host listening on a loopback address; waits at most <paramref name="timeoutMs"/>. The local user's
    /// platform id goes to the host as the connection's first frame. Throws <see cref="ArgumentException"/> for an address other than loopback and <see cref="SocketException"/>
    /// when nothing answers.
    /// </summary>
    public static ZTcpSocket Connect(IPAddress address, int port, int timeoutMs = 5000)
    {
        if (address == null || !IPAddress.IsLoopback(address))
            throw new ArgumentException("Only loopback addresses (127.0.0.1) are supported.", nameof(address));
        if (port <= 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            IAsyncResult pending = socket.BeginConnect(new IPEndPoint(address, port), null, null);
            if (!pending.AsyncWaitHandle.WaitOne(timeoutMs))
                throw new SocketException((int)SocketError.TimedOut);
            socket.EndConnect(pending);
            var connected = new ZTcpSocket(socket, true);
            var id = new ZPackage();
            id.Write(UserInfo.GetLocalUser()?.PlatformId ?? "");
            connected.Send(id);
            return connected;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg)
    {
        if (!m_connected || pkg == null)
            return;
        byte[] data = pkg.GetArray();
        var frame = new byte[data.Length + 4];
        BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), data.Length);
        if (!BitConverter.IsLittleEndian)
            Array.Reverse(frame, 0, 4);
        Buffer.BlockCopy(data, 0, frame, 4, data.Length);
        m_sendQueue.Add(frame);
        m_sendQueueSize += frame.Length;
        Flush();
    }

    /// <summary>Writes as much of the send queue as the connection takes now; true when the queue is empty.</summary>
    public bool Flush()
    {
        while (m_connected && m_sendQueue.Count > 0)
        {
            byte[] frame = m_sendQueue[0];
            int sent;
            SocketError error;
            try
            {
                sent = m_socket.Send(frame, m_sendOffset, frame.Length - m_sendOffset, SocketFlags.None, out error);
            }
            catch (ObjectDisposedException)
            {
                Lost();
                return false;
            }
            if (error == SocketError.WouldBlock || error == SocketError.NoBufferSpaceAvailable)
                return false;
            if (error != SocketError.Success)
            {
                Lost();
                return false;
            }
            CountSent(sent);
            m_sendOffset += sent;
            m_sendQueueSize -= sent;
            if (m_sendOffset < frame.Length)
                return false;
            m_sendQueue.RemoveAt(0);
            m_sendOffset = 0;
        }
        return m_sendQueue.Count == 0;
    }

    public ZPackage Recv()
    {
        if (m_socket == null)
            return null;
        Poll();
        if (m_received.Count > 0)
            return m_received.Dequeue();
        if (m_remoteClosed)
            Lost();
        return null;
    }

    /// <summary>Reads what has arrived and cuts it into packages; notes when the other end has closed.</summary>
    void Poll()
    {
        if (!m_connected || m_remoteClosed)
            return;
        Flush();
        while (m_connected)
        {
            int read;
            SocketError error;
            try
            {
                read = m_socket.Receive(m_readBuffer, 0, m_readBuffer.Length, SocketFlags.None, out error);
            }
            catch (ObjectDisposedException)
            {
                m_remoteClosed = true;
                return;
            }
            if (error == SocketError.WouldBlock)
                return;
            if (error != SocketError.Success || read == 0)
            {
                m_remoteClosed = true;
                return;
            }
            Append(m_readBuffer, read);
            if (!Cut())
            {
                m_remoteClosed = true;
                return;
            }
        }
    }

    void Append(byte[] data, int count)
    {
        if (m_partialLength + count > m_partial.Length)
            Array.Resize(ref m_partial, Math.Max(m_partial.Length * 2, m_partialLength + count));
        Buffer.BlockCopy(data, 0, m_partial, m_partialLength, count);
        m_partialLength += count;
    }

    /// <summary>Moves every whole frame into the received queue; false on a length no package may have.</summary>
    bool Cut()
    {
        int offset = 0;
        while (m_partialLength - offset >= 4)
        {
            int length = m_partial[offset] | m_partial[offset + 1] << 8 | m_partial[offset + 2] << 16 | m_partial[offset + 3] << 24;
            if (length < 0 || length > MaxPackageSize)
                return false;
            if (m_partialLength - offset - 4 < length)
                break;
            var pkg = new ZPackage(new ReadOnlySpan<byte>(m_partial, offset + 4, length).ToArray());
            offset += 4 + length;
            if (m_awaitingPlatformId)
            {
                // The joining client's first frame: its platform id, which names the peer from now on.
                m_awaitingPlatformId = false;
                string id;
                try { id = pkg.ReadString(); }
                catch (Exception e) when (e is System.IO.IOException || e is FormatException) { return false; }
                if (id.Length > 0)
                    m_hostName = id;
                continue;
            }
            m_received.Enqueue(pkg);
        }
        if (offset > 0)
        {
            Buffer.BlockCopy(m_partial, offset, m_partial, 0, m_partialLength - offset);
            m_partialLength -= offset;
        }
        return true;
    }

    void CountSent(int bytes)
    {
        double now = m_clock.Elapsed.TotalSeconds;
        if (now - m_rateWindow >= 1.0)
        {
            m_lastSendRate = m_sentInWindow;
            m_sentInWindow = 0;
            m_rateWindow = now;
        }
        m_sentInWindow += bytes;
    }

    /// <summary>Bytes queued on this end that the connection has not taken yet.</summary>
    public int GetSendQueueSize() => m_sendQueueSize;

    public void Dispose() => Close();

    /// <summary>Sends what is still queued (waiting up to a second), then closes the connection.</summary>
    public void Close()
    {
        Socket socket = m_socket;
        if (socket == null)
            return;
        if (m_connected && m_sendQueue.Count > 0)
        {
            try
            {
                socket.Blocking = true;
                socket.SendTimeout = 1000;
                foreach (byte[] frame in m_sendQueue)
                {
                    socket.Send(frame, m_sendOffset, frame.Length - m_sendOffset, SocketFlags.None);
                    m_sendOffset = 0;
                }
            }
            catch (Exception) { }
        }
        m_sendQueue.Clear();
        m_sendQueueSize = 0;
        m_connected = false;
        m_socket = null;
        try { socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        socket.Close();
    }

    void Lost()
    {
        m_connected = false;
        m_sendQueue.Clear();
        m_sendQueueSize = 0;
    }

    public string GetEndPointString() => m_address + ":" + m_hostPort;

    /// <summary>On the host's end, the joining client's platform user id (its address until that has arrived); on the client's end, the host's address.</summary>
    public string GetHostName() => m_hostName;

    public ISocket Accept() => null;
}

/// <summary>
/// A listening host on a loopback address: each connection that arrives becomes a <see cref="ZTcpSocket"/> that the
/// host's ZNet accepts on its next update.
/// </summary>
public partial class ZTcpHost : ISocket
{
    /// <summary>The game's default port.</summary>
    public const int DefaultPort = 2456;

    TcpListener m_listener;
    readonly int m_port;

    /// <summary>
    /// Starts listening on <paramref name="address"/> (a loopback address) and <paramref name="port"/> (0: a free port).
    /// </summary>
    public ZTcpHost(IPAddress address, int port)
    {
        if (address == null || !IPAddress.IsLoopback(address))
            throw new ArgumentException("Only loopback addresses (127.0.0.1) are supported.", nameof(address));
        if (port < 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        m_listener = new TcpListener(address, port);
        m_listener.Start();
        m_port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    public ISocket Accept()
    {
        if (m_listener == null)
            return null;
        try
        {
            return m_listener.Pending() ? new ZTcpSocket(m_listener.AcceptSocket(), false) : null;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    public bool IsConnected() => m_listener != null;
    public void Send(ZPackage pkg) { }
    public ZPackage Recv() => null;
    public int GetSendQueueSize() => 0;
    public void Dispose() => Close();

    public void Close()
    {
        m_listener?.Stop();
        m_listener = null;
    }

    public string GetEndPointString() => "127.0.0.1:" + m_port;
    public string GetHostName() => "127.0.0.1";

    public bool Flush() => true;
}
