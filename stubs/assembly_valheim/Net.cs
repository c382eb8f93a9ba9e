// Stand-in for the game's network code (part of the assembly_valheim stand-in): packages, remote
// calls over a TCP connection, and ZNet's peer-info handshake. A client sends its peer info first;
// the server answers with its own, from which the client builds the world and generates it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A byte buffer; strings carry a 7-bit length prefix and UTF-8 bytes.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
}

/// <summary>
/// Named remote calls over one connection. Each call goes as a length-prefixed package: the
/// method's name, then its parameters. Update runs the calls that have arrived.
/// </summary>
public class ZRpc
{
    private readonly Socket m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly List<byte> m_received = new List<byte>();
    private bool m_closed;

    public ZRpc(Socket socket)
    {
        m_socket = socket;
    }

    public bool IsConnected() => !m_closed;

    public void Register(string name, Action<ZRpc> function) => m_functions[name] = (rpc, pkg) => function(rpc);

    public void Register<T>(string name, Action<ZRpc, T> function) =>
        m_functions[name] = (rpc, pkg) => function(rpc, (T)ReadParameter(pkg, typeof(T)));

    /// <summary>Does nothing once the connection is closed.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (m_closed) return;
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object parameter in parameters)
        {
            if (parameter is int number) pkg.Write(number);
            else if (parameter is string text) pkg.Write(text);
            else if (parameter is ZPackage inner) pkg.Write(inner.GetArray());
            else throw new ArgumentException("Unsupported parameter type " + parameter?.GetType());
        }
        byte[] data = pkg.GetArray();
        try
        {
            m_socket.Send(BitConverter.GetBytes(data.Length));
            m_socket.Send(data);
        }
        catch (SocketException)
        {
            Close();
        }
    }

    private static object ReadParameter(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(string)) return pkg.ReadString();
        return new ZPackage(pkg.ReadByteArray());
    }

    public void Update()
    {
        if (m_closed) return;
        bool remoteClosed;
        try
        {
            while (m_socket.Available > 0)
            {
                byte[] buffer = new byte[m_socket.Available];
                m_received.AddRange(new ArraySegment<byte>(buffer, 0, m_socket.Receive(buffer)));
            }
            remoteClosed = m_socket.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0;
        }
        catch (SocketException)
        {
            remoteClosed = true;
        }

        while (!m_closed && m_received.Count >= 4)
        {
            int length = BitConverter.ToInt32(m_received.ToArray(), 0);
            if (m_received.Count < 4 + length) break;
            var pkg = new ZPackage(m_received.GetRange(4, length).ToArray());
            m_received.RemoveRange(0, 4 + length);
            string method = pkg.ReadString();
            if (m_functions.TryGetValue(method, out Action<ZRpc, ZPackage> function)) function(this, pkg);
            else Console.WriteLine($"[ZRpc] No handler for '{method}'.");
        }
        if (remoteClosed) Close();
    }

    public void Close()
    {
        if (m_closed) return;
        m_closed = true;
        try { m_socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
        m_socket.Close();
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;

    public ZNetPeer(ZRpc rpc)
    {
        m_rpc = rpc;
    }
}

/// <summary>
/// The network session of a started world (a server) or of a joined one (a client). A server
/// listens on this machine for clients; Update accepts them and runs their calls.
/// </summary>
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected
    }

    public static ZNet instance;
    public static World m_world;

    public double m_netTime;
    private bool m_isServer = true;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    private void Awake()
    {
        instance = this;
    }

    public bool IsServer() => m_isServer;

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    public int GetPeerConnections() => m_peers.Count;

    /// <summary>Server: listens for clients on this machine's loopback address.</summary>
    public void OpenServer(int port)
    {
        m_listener?.Stop();
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Console.WriteLine($"[ZNet] Serving world '{m_world.m_worldName}' on port {port}.");
    }

    /// <summary>Client: connects to a server and sends it this client's peer info.</summary>
    public void Connect(string host, int port)
    {
        m_isServer = false;
        m_connectionStatus = ConnectionStatus.Connecting;
        var client = new TcpClient();
        client.Connect(host, port);
        OnNewConnection(new ZNetPeer(new ZRpc(client.Client)));
    }

    private void Update()
    {
        m_netTime += 0.02;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected() && m_peers.Contains(peer)) Disconnect(peer);
        }
        // A client accepted in this frame is read from the next one, so it is counted in between.
        while (m_listener != null && m_listener.Pending())
        {
            Console.WriteLine("[ZNet] A client connected.");
            OnNewConnection(new ZNetPeer(new ZRpc(m_listener.AcceptSocket())));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        if (!IsServer()) SendPeerInfo(peer.m_rpc);
    }

    /// <summary>
    /// A client sends its password; a server sends its world: name, seed name, seed, generator
    /// version, and last the network time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPeerInfo(ZRpc rpc, string password = "")
    {
        ZPackage pkg = new ZPackage();
        if (IsServer())
        {
            pkg.Write(m_world.m_worldName);
            pkg.Write(m_world.m_seedName);
            pkg.Write(m_world.m_seed);
            pkg.Write(m_world.m_worldGenVersion);
            pkg.Write(m_netTime);
        }
        else
        {
            pkg.Write(password);
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    /// <summary>A server answers with its own peer info; a client builds the world and generates it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        if (IsServer())
        {
            pkg.ReadString();
            SendPeerInfo(rpc);
            return;
        }

        string worldName = pkg.ReadString();
        string seedName = pkg.ReadString();
        int seed = pkg.ReadInt();
        int worldGenVersion = pkg.ReadInt();
        m_world = new World(worldName, seedName) { m_seed = seed, m_worldGenVersion = worldGenVersion };
        WorldGenerator.Initialize(m_world);
        m_netTime = pkg.ReadDouble();
        if (!rpc.IsConnected()) return;
        m_connectionStatus = ConnectionStatus.Connected;
        Console.WriteLine($"[ZNet] Joined world '{worldName}' (seed '{seedName}').");
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Console.WriteLine($"[ZNet] Connection failed: {m_connectionStatus}.");
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    private ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(peer => peer.m_rpc == rpc);

    public void Disconnect(ZNetPeer peer)
    {
        peer.m_rpc.Close();
        m_peers.Remove(peer);
        if (m_connectionStatus == ConnectionStatus.Connecting) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        Console.WriteLine(IsServer() ? "[ZNet] A client left." : "[ZNet] Disconnected from the server.");
    }

    /// <summary>Tells every peer that this side leaves, then closes the connections.</summary>
    public void SendDisconnect()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Invoke("Disconnect");
            Disconnect(peer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        SendDisconnect();
        m_listener?.Stop();
        if (instance == this) instance = null;
    }
}
