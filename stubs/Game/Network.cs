// Stand-in for the game's networking (global namespace): a server ZNet and client ZNets in one
// process, joined by pairs of ZRpc endpoints. Each Invoke is written into a ZPackage and queued at
// the other end; a ZNet's Update delivers its queue, in order, to the handlers registered there,
// with ZNet.instance and ZRoutedRpc.instance pointing at the receiving side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly Queue<(string Method, byte[] Data)> m_inbox = new Queue<(string, byte[])>();
    private ZRpc m_remote;

    /// <summary>Joins two endpoints: what one invokes arrives at the other.</summary>
    public static void Link(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public void Close()
    {
        if (m_remote != null) m_remote.m_remote = null;
        m_remote = null;
    }

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object p in parameters)
        {
            switch (p)
            {
                case ZPackage z: pkg.Write(z); break;
                case string s: pkg.Write(s); break;
                case long l: pkg.Write(l); break;
                // Every other argument is sent as an int, so a bool becomes 0 or 1 and a float is
                // rounded; the game's ZRpc writes bools, floats, vectors and other types in their
                // own form.
                default: pkg.Write(Convert.ToInt32(p)); break;
            }
        }
        m_remote?.m_inbox.Enqueue((method, pkg.GetArray()));
    }

    /// <summary>Delivers what has arrived; a method nobody registered here is dropped.</summary>
    public void Update()
    {
        while (m_inbox.Count > 0)
        {
            var (method, data) = m_inbox.Dequeue();
            if (m_functions.TryGetValue(method, out var f)) f(this, new ZPackage(data));
        }
    }

    private static object Read(ZPackage pkg, Type type) =>
        type == typeof(ZPackage) ? pkg.ReadPackage() :
        type == typeof(string) ? pkg.ReadString() :
        type == typeof(long) ? pkg.ReadLong() : (object)pkg.ReadInt();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    /// <summary>The peer's id, known once its peer info has been handled.</summary>
    public long m_uid;

    public ZNetPeer(ZRpc rpc) => m_rpc = rpc;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private static readonly List<ZRoutedRpc> All = new List<ZRoutedRpc>();
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    private readonly ZNet m_net;

    public ZRoutedRpc(ZNet net)
    {
        m_net = net;
        All.Add(this);
    }

    public void Register(string name, Action<long, ZPackage> f) => m_functions[name] = f;

    public long GetServerPeerID() => m_net.IsServer() ? m_net.GetUID() : m_net.m_serverUID;

    /// <summary>Calls the handler registered under the method's name on the target peer; none, nothing.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, ZPackage pkg)
    {
        // Delivery is immediate and goes straight to the target, and a target id of 0 reaches
        // nobody because ids start at 1; the game routes these calls through the server and takes
        // 0 to mean everybody.
        ZRoutedRpc target = All.FirstOrDefault(r => r.m_net != null && r.m_net.GetUID() == targetPeerID);
        if (target != null && target.m_functions.TryGetValue(methodName, out var f))
            f(m_net.GetUID(), new ZPackage(pkg.GetArray()));
    }
}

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

    private static long s_nextUID = 1;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    public static ZNet instance;
    public bool m_isServer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal long m_serverUID;
    private long m_uid;
    private ZRoutedRpc m_routedRpc;

    private void Awake()
    {
        instance = this;
        m_uid = s_nextUID++;
        m_routedRpc = new ZRoutedRpc(this);
        ZRoutedRpc.instance = m_routedRpc;
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public ZRoutedRpc GetRoutedRpc() => m_routedRpc;
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public static void ResetConnectionStatus() => m_connectionStatus = ConnectionStatus.None;

    /// <summary>The client's side of joining a server: both sides get the new connection.</summary>
    public ZNetPeer Connect(ZNet server)
    {
        ZRpc mine = new ZRpc(), theirs = new ZRpc();
        ZRpc.Link(mine, theirs);
        m_serverUID = server.GetUID();
        server.OnNewConnection(new ZNetPeer(theirs));
        var peer = new ZNetPeer(mine) { m_uid = server.GetUID() };
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        if (IsServer()) return;
        var info = new ZPackage();
        info.Write(GetUID());
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        // Only the id is read here; the game's handler also checks the sender's version and can
        // answer a mismatch with the Error call.
        if (peer != null) peer.m_uid = pkg.ReadLong();
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Disconnect(m_peers.FirstOrDefault(p => p.m_rpc == rpc));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null) return;
        m_peers.Remove(peer);
        peer.m_rpc.Close();
    }

    private void Update()
    {
        ZNet previous = instance;
        ZRoutedRpc previousRouted = ZRoutedRpc.instance;
        // The game has one ZNet per process; here the receiving ZNet and its routed RPC are made
        // the instances only while its peers' messages run, and the previous ones are put back
        // even if a handler throws.
        instance = this;
        ZRoutedRpc.instance = m_routedRpc;
        try
        {
            foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc.Update();
        }
        finally
        {
            instance = previous;
            ZRoutedRpc.instance = previousRouted;
        }
    }
}
