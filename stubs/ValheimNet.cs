// Stand-in for the game Valheim's network (ZNet, ZNetPeer, ZRpc, ZPackage): a server and its clients
// over TCP on this machine's loopback address only, with named calls that carry a package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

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

    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

public class ZRpc
{
    private readonly TcpClient m_socket;
    private readonly BinaryReader m_reader;
    private readonly BinaryWriter m_writer;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    internal ZRpc(TcpClient socket)
    {
        m_socket = socket;
        m_reader = new BinaryReader(socket.GetStream());
        m_writer = new BinaryWriter(socket.GetStream());
    }

    // Only calls that carry one package are served here.
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, pkg) => f(rpc, (T)(object)pkg);

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method);
        // Each parameter is cast to ZPackage, so any other type throws here, unlike the game's
        // ZRpc, which also sends ints, strings and other plain values.
        foreach (ZPackage parameter in parameters) pkg.Write(parameter);
        byte[] data = pkg.GetArray();
        try
        {
            m_writer.Write(data.Length);
            m_writer.Write(data);
            m_writer.Flush();
        }
        catch (IOException) { }
    }

    public bool IsConnected() => m_socket.Connected && !(m_socket.Client.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0);

    internal void Update()
    {
        while (m_socket.Connected && m_socket.Available > 0)
        {
            var pkg = new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
            if (m_functions.TryGetValue(pkg.ReadString(), out var f)) f(this, pkg.ReadPackage());
        }
    }

    internal void Close()
    {
        // What is still unread is dropped first, so the peer gets what was sent before the close.
        if (m_socket.Connected && m_socket.Available > 0) m_reader.ReadBytes(m_socket.Available);
        m_socket.Close();
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;

    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private bool m_isServer;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        Shutdown();
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public void StartServer(int port)
    {
        m_isServer = true;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    public void Connect(int port)
    {
        var socket = new TcpClient();
        socket.Connect(IPAddress.Loopback, port);
        OnNewConnection(new ZNetPeer(new ZRpc(socket)));
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) OnNewConnection(new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient())));
        foreach (var peer in m_peers.ToList())
        {
            peer.m_rpc.Update();
            if (m_peers.Contains(peer) && !peer.m_rpc.IsConnected()) Disconnect(peer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    // A client that leaves its server shuts its network down.
    public void Disconnect(ZNetPeer peer)
    {
        peer.m_rpc.Close();
        m_peers.Remove(peer);
        if (!m_isServer) Shutdown();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_listener?.Stop();
        m_listener = null;
        m_isServer = false;
        foreach (var peer in m_peers) peer.m_rpc.Close();
        m_peers.Clear();
    }
}
