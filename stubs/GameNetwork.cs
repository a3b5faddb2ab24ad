/*
 * Stand-in for the game's network, a host program that is not served: ZNet with its peers, the
 * RPC, packages, and the Steam connection. A peer is either added in-process (its socket only
 * carries its Steam id and drops what is sent to it) or connected over loopback TCP, which here
 * stands in for the Steam connection: each package goes with its length before it, a client's
 * first package tells its player id and Steam id, and packages are handled on the frame.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Steamworks;
using UnityEngine;

public enum OnlineBackendType { Steamworks }

public sealed class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public void Write(byte value) => writer.Write(value);
    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);

    /// <summary>
    /// Writes the length as an int, then the bytes.
    /// </summary>
    public void Write(byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }

    public byte ReadByte() => reader.ReadByte();
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray(int count) => reader.ReadBytes(count);
    public int GetPos() => (int)stream.Position;
    public void SetPos(int position) { stream.Position = position; }
    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
}

public interface ISocket
{
    int GetSendQueueSize();
    bool IsConnected();
    void Send(ZPackage package);
    void Close();
}

public sealed class ZSteamSocket : ISocket
{
    private const int MaxPackageBytes = 1024 * 1024;
    private readonly Socket socket;
    private readonly Queue<byte[]> outgoing = new Queue<byte[]>();
    private readonly List<byte> incoming = new List<byte>();
    private readonly byte[] buffer = new byte[65536];
    private int sentOfFirst;
    private int queued;
    private bool connected = true;
    private CSteamID peerID;

    /// <summary>
    /// An in-process peer's connection: it knows the peer's Steam id and sends nowhere.
    /// </summary>
    public ZSteamSocket(CSteamID peerID) { this.peerID = peerID; }

    internal ZSteamSocket(Socket socket)
    {
        this.socket = socket;
        socket.NoDelay = true;
        socket.Blocking = false;
    }

    public CSteamID GetPeerID() => peerID;
    internal void SetPeerID(CSteamID id) { peerID = id; }
    public bool IsConnected() => connected;
    public int GetSendQueueSize() => queued;

    public void Send(ZPackage package)
    {
        if (socket == null || !connected) return;
        var data = package.GetArray();
        var frame = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
        data.CopyTo(frame, 4);
        outgoing.Enqueue(frame);
        queued += frame.Length;
        Flush();
    }

    /// <summary>
    /// Takes the next whole package that has arrived, or null.
    /// </summary>
    internal ZPackage Receive()
    {
        if (socket == null || !connected) return null;
        Flush();
        while (socket.Available > 0)
        {
            int read = socket.Receive(buffer, 0, buffer.Length, SocketFlags.None, out var error);
            if (error != SocketError.Success || read == 0) break;
            incoming.AddRange(new ArraySegment<byte>(buffer, 0, read));
        }
        if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0) Close();
        if (incoming.Count < 4) return null;
        int length = incoming[0] | incoming[1] << 8 | incoming[2] << 16 | incoming[3] << 24;
        if (length < 0 || length > MaxPackageBytes) { Close(); return null; }
        if (incoming.Count < 4 + length) return null;
        var package = new ZPackage(incoming.GetRange(4, length).ToArray());
        incoming.RemoveRange(0, 4 + length);
        return package;
    }

    private void Flush()
    {
        while (connected && outgoing.Count > 0)
        {
            var frame = outgoing.Peek();
            int sent = socket.Send(frame, sentOfFirst, frame.Length - sentOfFirst, SocketFlags.None, out var error);
            if (error == SocketError.WouldBlock) return;
            if (error != SocketError.Success) { Close(); return; }
            sentOfFirst += sent;
            queued -= sent;
            if (sentOfFirst < frame.Length) return;
            outgoing.Dequeue();
            sentOfFirst = 0;
        }
    }

    public void Close()
    {
        connected = false;
        socket?.Close();
    }
}

public sealed class ZRpc
{
    private readonly ISocket socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) { this.socket = socket; }

    public void Register<T>(string name, Action<ZRpc, T> handler)
    {
        handlers[name] = (rpc, package) => handler(rpc, (T)(object)package);
    }

    public void Unregister(string name) { handlers.Remove(name); }

    public void Invoke(string method, ZPackage package)
    {
        var frame = new ZPackage();
        frame.Write(method);
        frame.Write(package.GetArray());
        socket.Send(frame);
    }

    internal void Handle(ZPackage frame)
    {
        var method = frame.ReadString();
        var payload = frame.ReadByteArray(frame.ReadInt());
        if (handlers.TryGetValue(method, out var handler)) handler(this, new ZPackage(payload));
    }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_playerID;
    public ZDOID m_characterID;
    internal bool ready;

    /// <summary>
    /// An in-process peer, connected and ready, for a player and the socket of their account.
    /// </summary>
    public ZNetPeer(ISocket socket, long playerID) : this(socket) { m_playerID = playerID; ready = true; }

    internal ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => ready && m_socket.IsConnected();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_loadError;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;
    private readonly bool server;
    private readonly bool dedicated;
    private readonly long worldUID;
    private readonly string worldName;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private ZNetPeer serverPeer;
    private TcpListener listener;

    /// <summary>
    /// A server (dedicated, or a host with its own player) or a client, with its ZDOMan.
    /// </summary>
    public ZNet(bool server, bool dedicated, long worldUID, string worldName)
    {
        this.server = server;
        this.dedicated = dedicated;
        this.worldUID = worldUID;
        this.worldName = worldName;
        instance = this;
        new ZDOMan(Random.Shared.NextInt64(1, long.MaxValue));
    }

    public bool IsServer() => server;
    public bool IsDedicated() => dedicated;
    public long GetWorldUID() => worldUID;
    public string GetWorldName() => worldName;
    public List<ZNetPeer> GetPeers() => peers;
    public ZNetPeer GetServerPeer() => serverPeer;
    public void AddPeer(ZNetPeer peer) { peers.Add(peer); }

    /// <summary>
    /// The server's world is loaded: the host has put its objects into ZDOMan before this.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll()
    {
        foreach (var peer in peers) peer.m_socket.Close();
        peers.Clear();
        listener?.Stop();
        listener = null;
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The server takes clients on 127.0.0.1 at the port.
    /// </summary>
    public void Listen(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
    }

    /// <summary>
    /// A client connects to the server on 127.0.0.1 and tells who it is.
    /// </summary>
    public void Connect(int port, long playerID, CSteamID steamID)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(IPAddress.Loopback, port);
        serverPeer = new ZNetPeer(new ZSteamSocket(socket)) { ready = true };
        peers.Add(serverPeer);
        var hello = new ZPackage();
        hello.Write(playerID);
        hello.Write((long)steamID.m_SteamID);
        serverPeer.m_socket.Send(hello);
    }

    private void Update()
    {
        while (listener != null && listener.Pending()) peers.Add(new ZNetPeer(new ZSteamSocket(listener.AcceptSocket())));
        foreach (var peer in peers.ToArray())
        {
            if (!(peer.m_socket is ZSteamSocket socket)) continue;
            for (var package = socket.Receive(); package != null; package = socket.Receive())
            {
                if (peer.ready) peer.m_rpc.Handle(package);
                else
                {
                    peer.m_playerID = package.ReadLong();
                    socket.SetPeerID(new CSteamID((ulong)package.ReadLong()));
                    peer.ready = true;
                }
            }
            if (!socket.IsConnected()) peers.Remove(peer);
        }
    }
}
