// Stand-in for the game's RPCs (ZRpc, ZRoutedRpc and the socket under them; the game is not on these machines):
// only what Clans calls. A message is the method name and its arguments in a ZPackage; on the wire it is an int
// length and that many bytes. A background thread per connection reads messages and hands each to the main
// thread (StandInLoop.Post), where the registered handler runs.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

internal sealed class StandInSocket : ISocket
{
    private const int MaxMessage = 64 * 1024 * 1024;

    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly object m_writeLock = new object();
    private volatile bool m_closed;
    internal string m_hostName;

    internal StandInSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = hostName;
    }

    public string GetHostName() => m_hostName;

    // A failed write closes the socket; the reading thread then reports the closed connection.
    internal void Send(byte[] data)
    {
        if (m_closed)
        {
            return;
        }
        try
        {
            lock (m_writeLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception)
        {
            Close();
        }
    }

    internal void StartReading(Action<byte[]> onMessage, Action onClosed)
    {
        var thread = new Thread(() =>
        {
            try
            {
                var head = new byte[4];
                while (true)
                {
                    m_stream.ReadExactly(head, 0, 4);
                    int length = BitConverter.ToInt32(head, 0);
                    if (length < 0 || length > MaxMessage)
                    {
                        break;
                    }
                    var data = new byte[length];
                    m_stream.ReadExactly(data, 0, length);
                    StandInLoop.Post(() => onMessage(data));
                }
            }
            catch (Exception)
            {
                // Closed by either side.
            }
            Close();
            StandInLoop.Post(onClosed);
        })
        { IsBackground = true, Name = "ZNet reader " + m_hostName };
        thread.Start();
    }

    internal void Close()
    {
        m_closed = true;
        m_client.Close();
    }
}

public class ZRpc
{
    private readonly StandInSocket m_socket;
    private readonly Dictionary<string, (Type[] Types, Action<ZRpc, object[]> Call)> m_functions =
        new Dictionary<string, (Type[], Action<ZRpc, object[]>)>();

    internal ZRpc(StandInSocket socket)
    {
        m_socket = socket;
    }

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name] = (new[] { typeof(T) }, (rpc, args) => f(rpc, (T)args[0]));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        pkg.StandInWriteArgs(parameters);
        m_socket.Send(pkg.GetArray());
    }

    // Main thread. A method nobody registered is dropped, as the game does.
    internal void StandInReceive(byte[] data)
    {
        var pkg = new ZPackage(data);
        if (!m_functions.TryGetValue(pkg.ReadString(), out var f))
        {
            return;
        }
        f.Call(this, pkg.StandInReadArgs(f.Types));
    }
}

// Calls addressed to a session id (or everybody) that travel through the server: a player sends to the server,
// the server hands each message on to its target or to every other player. The sender id is the session id.
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly bool m_server;
    private readonly long m_id;
    private readonly Dictionary<string, (Type[] Types, Action<long, object[]> Call)> m_functions =
        new Dictionary<string, (Type[], Action<long, object[]>)>();

    internal ZRoutedRpc(bool server, long id)
    {
        m_server = server;
        m_id = id;
    }

    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> f) =>
        m_functions[name] = (new[] { typeof(T1), typeof(T2), typeof(T3), typeof(T4) },
            (sender, a) => f(sender, (T1)a[0], (T2)a[1], (T3)a[2], (T4)a[3]));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(m_id);
        pkg.Write(targetPeerID);
        pkg.Write(methodName);
        pkg.StandInWriteArgs(parameters);
        byte[] data = pkg.GetArray();
        if (targetPeerID == m_id || targetPeerID == Everybody)
        {
            Handle(data);
        }
        if (targetPeerID == m_id || ZNet.instance == null)
        {
            return;
        }
        if (m_server)
        {
            Route(data, m_id, targetPeerID);
        }
        else if (ZNet.instance.GetServerRPC() is ZRpc server)
        {
            server.Invoke("RoutedRPC", new ZPackage(data));
        }
    }

    // From a connection's "RoutedRPC". The server takes the sender to be that peer, whatever the message says.
    internal void StandInReceive(ZNetPeer from, ZPackage pkg)
    {
        if (!m_server)
        {
            Handle(pkg.GetArray());
            return;
        }
        if (!from.IsReady())
        {
            return;
        }
        byte[] data = pkg.GetArray();
        BinaryPrimitives.WriteInt64LittleEndian(data, from.m_uid);
        long target = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(8));
        if (target == m_id || target == Everybody)
        {
            Handle(data);
        }
        if (target != m_id)
        {
            Route(data, from.m_uid, target);
        }
    }

    private void Route(byte[] data, long sender, long target)
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.IsReady() && peer.m_uid != sender && (target == Everybody || peer.m_uid == target))
            {
                peer.m_rpc.Invoke("RoutedRPC", new ZPackage(data));
            }
        }
    }

    private void Handle(byte[] data)
    {
        var pkg = new ZPackage(data);
        long sender = pkg.ReadLong();
        pkg.ReadLong();
        if (!m_functions.TryGetValue(pkg.ReadString(), out var f))
        {
            return;
        }
        f.Call(sender, pkg.StandInReadArgs(f.Types));
    }
}
