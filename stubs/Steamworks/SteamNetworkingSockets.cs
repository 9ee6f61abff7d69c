// Stands in for Steam (Steamworks.NET): Steam networking connections, carried over loopback TCP sockets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
namespace Steamworks;

/// <summary>
/// Every message is a frame: a 4-byte little-endian length, then the bytes. The first frame each way is the
/// sender's Steam id: the connecting side sends it at once, the listening side only when it accepts.
/// A P2P listen socket binds a free loopback port and records it in the shared folder as listen/ID-VPORT.
/// </summary>
public static class SteamNetworkingSockets
{
    private sealed class Connection
    {
        public TcpClient Tcp;
        public HSteamListenSocket Listen;
        public ulong Remote;
        public ESteamNetworkingConnectionState State = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting;
        public readonly Queue<byte[]> Inbox = new();
        public readonly object WriteGate = new();
        public bool Closed, Ended;
        public long Sent;
    }

    private sealed class Listener
    {
        public TcpListener Tcp;
        public string Record;
    }

    private static readonly object gate = new();
    private static readonly Dictionary<uint, Connection> connections = new();
    private static readonly Dictionary<uint, Listener> listeners = new();
    private static uint lastHandle;

    /// <summary>
    /// The options are ignored here, as they are in CreateListenSocketIP, ConnectP2P and
    /// ConnectByIPAddress. Steam applies them to the socket and its connections.
    /// </summary>
    public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
    {
        SteamHub.Check();
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        string record = SteamHub.PathOf("listen", SteamHub.Me + "-" + nLocalVirtualPort);
        SteamHub.Write(record, ((IPEndPoint)tcp.LocalEndpoint).Port.ToString());
        return Listen(tcp, record);
    }

    public static HSteamListenSocket CreateListenSocketIP(ref SteamNetworkingIPAddr localAddress, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
    {
        SteamHub.Check();
        var tcp = new TcpListener(Address(localAddress.m_ipv4), localAddress.m_port);
        try { tcp.Start(); }
        catch (SocketException) { return HSteamListenSocket.Invalid; }
        return Listen(tcp, null);
    }

    public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
    {
        SteamHub.Check();
        ulong remote = identityRemote.GetSteamID().m_SteamID;
        // With no listen record, the port stays 0 and Connect fails at once with
        // ProblemDetectedLocally. Steam instead keeps trying to find a route before it times out.
        int.TryParse(SteamHub.Read(SteamHub.PathOf("listen", remote + "-" + nRemoteVirtualPort)), out int port);
        return Connect(IPAddress.Loopback, port, remote);
    }

    public static HSteamNetConnection ConnectByIPAddress(ref SteamNetworkingIPAddr address, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
    {
        SteamHub.Check();
        return Connect(Address(address.m_ipv4), address.m_port, 0);
    }

    public static EResult AcceptConnection(HSteamNetConnection hConn)
    {
        Connection connection;
        lock (gate)
        {
            if (!connections.TryGetValue(hConn.m_HSteamNetConnection, out connection) || connection.Listen == HSteamListenSocket.Invalid)
                return EResult.k_EResultInvalidParam;
            if (connection.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting) return EResult.k_EResultInvalidState;
        }
        if (!Write(connection, BitConverter.GetBytes(SteamHub.Me), 0, 8)) return EResult.k_EResultNoConnection;
        lock (gate)
        {
            if (connection.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting) Change(hConn.m_HSteamNetConnection, connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
        }
        return EResult.k_EResultOK;
    }

    /// <summary>Every message is sent reliably, in order.</summary>
    public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
    {
        pOutMessageNumber = 0;
        Connection connection;
        lock (gate)
        {
            if (!connections.TryGetValue(hConn.m_HSteamNetConnection, out connection)) return EResult.k_EResultInvalidParam;
            // A connection not yet accepted cannot send: its first frame must be the acceptance.
            if (connection.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting && connection.Listen != HSteamListenSocket.Invalid)
                return EResult.k_EResultInvalidState;
            if (connection.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting
                && connection.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                return EResult.k_EResultNoConnection;
            pOutMessageNumber = ++connection.Sent;
        }
        var data = new byte[cbData];
        Marshal.Copy(pData, data, 0, data.Length);
        return Write(connection, data, 0, data.Length) ? EResult.k_EResultOK : EResult.k_EResultNoConnection;
    }

    /// <summary>Each message is one unmanaged block (header, then payload) that SteamNetworkingMessage_t.Release frees.</summary>
    public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
    {
        lock (gate)
        {
            if (!connections.TryGetValue(hConn.m_HSteamNetConnection, out Connection connection)) return -1;
            int count = 0;
            int header = Marshal.SizeOf<SteamNetworkingMessage_t>();
            while (count < nMaxMessages && connection.Inbox.Count > 0)
            {
                byte[] data = connection.Inbox.Dequeue();
                IntPtr block = Marshal.AllocHGlobal(header + data.Length);
                Marshal.Copy(data, 0, block + header, data.Length);
                Marshal.StructureToPtr(new SteamNetworkingMessage_t { m_pData = block + header, m_cbSize = data.Length }, block, false);
                ppOutMessages[count++] = block;
            }
            return count;
        }
    }

    /// <summary>
    /// Sends go straight to the socket, so all of them have left when this returns, with or without linger. The
    /// socket closes once the peer has closed its end too.
    /// </summary>
    public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
    {
        // nReason and pszDebug go nowhere here. The peer sees only the socket close and reports
        // ClosedByPeer, while Steam passes both to the peer in its connection info.
        Connection connection;
        lock (gate)
        {
            if (!connections.Remove(hPeer.m_HSteamNetConnection, out connection)) return false;
            connection.Closed = true;
            if (connection.Ended)
            {
                connection.Tcp?.Close();
                return true;
            }
        }
        try { connection.Tcp.Client.Shutdown(SocketShutdown.Send); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        return true;
    }

    /// <summary>Connections that came in on the socket and are still open close with it.</summary>
    public static bool CloseListenSocket(HSteamListenSocket hSocket)
    {
        Listener listener;
        var open = new List<uint>();
        lock (gate)
        {
            if (!listeners.Remove(hSocket.m_HSteamListenSocket, out listener)) return false;
            foreach (var entry in connections)
                if (entry.Value.Listen == hSocket) open.Add(entry.Key);
        }
        listener.Tcp.Stop();
        if (listener.Record != null) SteamHub.Delete(listener.Record);
        foreach (uint handle in open) CloseConnection(new HSteamNetConnection(handle), 0, null, false);
        return true;
    }

    private static IPAddress Address(uint ip) => new(new[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip });

    private static HSteamListenSocket Listen(TcpListener tcp, string record)
    {
        uint handle;
        lock (gate)
        {
            handle = ++lastHandle;
            listeners[handle] = new Listener { Tcp = tcp, Record = record };
        }
        var listen = new HSteamListenSocket(handle);
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var connection = new Connection { Tcp = tcp.AcceptTcpClient(), Listen = listen };
                    new Thread(() => Read(0, connection)) { IsBackground = true, Name = "Steamworks.Receive" }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true, Name = "Steamworks.Listen" }.Start();
        return listen;
    }

    private static HSteamNetConnection Connect(IPAddress address, int port, ulong remote)
    {
        var connection = new Connection { Listen = HSteamListenSocket.Invalid, Remote = remote };
        uint handle;
        lock (gate)
        {
            handle = ++lastHandle;
            connections[handle] = connection;
        }
        try
        {
            if (port == 0) throw new SocketException((int)SocketError.ConnectionRefused);
            connection.Tcp = new TcpClient();
            connection.Tcp.Connect(address, port);
            connection.Tcp.NoDelay = true;
            if (!Write(connection, BitConverter.GetBytes(SteamHub.Me), 0, 8)) throw new SocketException((int)SocketError.ConnectionReset);
            new Thread(() => Read(handle, connection)) { IsBackground = true, Name = "Steamworks.Receive" }.Start();
        }
        catch (SocketException)
        {
            lock (gate)
            {
                connection.Ended = true;
                Change(handle, connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally);
            }
        }
        return new HSteamNetConnection(handle);
    }

    private static bool Write(Connection connection, byte[] data, int offset, int count)
    {
        var frame = new byte[4 + count];
        BitConverter.TryWriteBytes(frame, count);
        Buffer.BlockCopy(data, offset, frame, 4, count);
        try
        {
            lock (connection.WriteGate) connection.Tcp.GetStream().Write(frame, 0, frame.Length);
            return true;
        }
        catch (IOException) { return false; }
        catch (ObjectDisposedException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    private static byte[] ReadFrame(Stream stream)
    {
        var head = new byte[4];
        if (stream.ReadAtLeast(head, 4, false) < 4) return null;
        var data = new byte[BitConverter.ToInt32(head)];
        stream.ReadExactly(data);
        return data;
    }

    /// <summary>
    /// handle is 0 for an incoming connection: it gets its handle once the peer's id has arrived. Outgoing, the
    /// first frame is the acceptance.
    /// </summary>
    private static void Read(uint handle, Connection connection)
    {
        var end = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer;
        try
        {
            Stream stream = connection.Tcp.GetStream();
            byte[] first = ReadFrame(stream);
            if (first != null)
            {
                lock (gate)
                {
                    connection.Remote = BitConverter.ToUInt64(first);
                    if (handle == 0)
                    {
                        handle = ++lastHandle;
                        connections[handle] = connection;
                        Change(handle, connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting);
                    }
                    else if (connection.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting) Change(handle, connection, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
                }
                byte[] message;
                while ((message = ReadFrame(stream)) != null)
                    lock (gate) connection.Inbox.Enqueue(message);
            }
        }
        catch (IOException) { end = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally; }
        catch (ObjectDisposedException) { end = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally; }
        lock (gate)
        {
            connection.Ended = true;
            if (connection.Closed || handle == 0) connection.Tcp.Close();
            else if (connection.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting
                     || connection.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                Change(handle, connection, end);
        }
    }

    /// <summary>Sets the connection's state (under gate) and tells the game on the next RunCallbacks.</summary>
    private static void Change(uint handle, Connection connection, ESteamNetworkingConnectionState to)
    {
        connection.State = to;
        if (connection.Closed) return;
        SteamNetworkingIdentity remote = default;
        remote.SetSteamID(new CSteamID(connection.Remote));
        // Steam also fills in the end reason and debug text in m_info. Here they are absent, so a
        // status handler cannot tell why a connection ended.
        Callback<SteamNetConnectionStatusChangedCallback_t>.Post(new SteamNetConnectionStatusChangedCallback_t
        {
            m_hConn = new HSteamNetConnection(handle),
            m_info = new SteamNetConnectionInfo_t { m_identityRemote = remote, m_hListenSocket = connection.Listen, m_eState = to },
        });
    }
}

public static class SteamNetworkingUtils
{
    /// <summary>There is no relay network here: connections go over loopback.</summary>
    public static void InitRelayNetworkAccess()
    {
    }
}
