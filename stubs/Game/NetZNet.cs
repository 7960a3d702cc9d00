// Stand-in for the game's network session (ZNet, ZNetPeer, ISocket, World, UserInfo; the game is not on these
// machines): only what Clans calls, plus the host's StandIn entry points. A server listens on 127.0.0.1; a player
// connects and says who it is ("StandInHello": character name, platform user id, session id); the server answers
// ("StandInWelcome": admin or not, its session id, the world) and from then on the peer is ready. Every second
// players report their character and position and the server sends everyone the player list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Jotunn.Managers;
using Splatform;
using UnityEngine;

public enum OnlineBackendType
{
    Steamworks,
    PlayFab,
}

public interface ISocket
{
    string GetHostName();
}

public struct UserInfo
{
    public string m_name;
    public PlatformUserID m_id;

    public static UserInfo GetLocalUser() => new UserInfo
    {
        m_name = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "",
        m_id = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID,
    };
}

public class World
{
    public string m_name;
    public long m_uid;
    public int m_seed;
    internal double m_netTime;

    private static string FileOf(string dataDir, string name) => Path.Combine(dataDir, "worlds", name + ".world");

    // <data>/worlds/NAME.world holds the world's uid, seed and clock, one a line; a new world gets random ones.
    internal static World StandInLoad(string dataDir, string name)
    {
        // The game keeps a world in its .fwl and .db files; this stub reads and writes only a text
        // .world file holding the uid, seed and clock, so a game's own world files are never read
        // here.
        string file = FileOf(dataDir, name);
        if (File.Exists(file))
        {
            string[] lines = File.ReadAllLines(file);
            return new World { m_name = name, m_uid = long.Parse(lines[0]), m_seed = int.Parse(lines[1]), m_netTime = double.Parse(lines[2], CultureInfo.InvariantCulture) };
        }
        // In the game a world's seed is the hash of its seed name; here a new world has no seed
        // name and its seed is a random number, as its uid is.
        var world = new World { m_name = name, m_uid = System.Random.Shared.NextInt64(1, long.MaxValue), m_seed = System.Random.Shared.Next(), m_netTime = 0 };
        world.StandInSave(dataDir);
        return world;
    }

    internal void StandInSave(string dataDir)
    {
        string file = FileOf(dataDir, m_name);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllLines(file, new[] { m_uid.ToString(), m_seed.ToString(), m_netTime.ToString("R", CultureInfo.InvariantCulture) });
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    internal bool m_ready;

    internal ZNetPeer(StandInSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.PlayFab;
    private static World m_world;

    public Platform m_steamPlatform = new Platform("Steam");
    public ZDOID m_characterID = ZDOID.None;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private readonly HashSet<string> m_adminList = new HashSet<string>();
    private bool m_isServer;
    private bool m_dedicated;
    private string m_dataDir;
    private TcpListener m_listener;
    private double m_netTime;
    private float m_syncTimer;
    private long m_sessionID;
    private bool m_shuttingDown;

    public static World World => m_world;

    // Set on a player whose connection to the server closed; the host then leaves the world.
    public bool StandInServerLost { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            m_world = null;
        }
    }

    private static ZNet Create(bool server, bool dedicated)
    {
        var go = new GameObject("ZNet");
        ZNet net = go.AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_dedicated = dedicated;
        net.m_sessionID = System.Random.Shared.NextInt64(1, long.MaxValue);
        new ZDOMan(net.m_sessionID);
        ZRoutedRpc.instance = new ZRoutedRpc(server, net.m_sessionID);
        return net;
    }

    // A server on 127.0.0.1:port for the world NAME kept in dataDir; dedicated = no local player.
    public static ZNet StandInStartServer(int port, string dataDir, string worldName, bool dedicated)
    {
        ZNet net = Create(true, dedicated);
        net.m_dataDir = dataDir;
        m_world = World.StandInLoad(dataDir, worldName);
        net.m_netTime = m_world.m_netTime;
        new WorldGenerator(m_world.m_seed);
        string admins = Path.Combine(dataDir, "adminlist.txt");
        if (File.Exists(admins))
        {
            foreach (string line in File.ReadAllLines(admins))
            {
                if (line.Trim().Length > 0 && !line.StartsWith("//"))
                {
                    net.m_adminList.Add(line.Trim());
                }
            }
        }
        SynchronizationManager.Instance.StandInSetAdmin(true);
        // The game takes players over its platform's network backends; this stub listens for plain
        // TCP on the loopback address only, so only processes on the same machine can join.
        net.m_listener = new TcpListener(IPAddress.Loopback, port);
        net.m_listener.Start();
        var accept = new Thread(() => net.AcceptLoop(net.m_listener)) { IsBackground = true, Name = "ZNet accept" };
        accept.Start();
        Debug.Log($"Server started on 127.0.0.1:{port}, world {worldName} ({m_world.m_uid}), {net.m_adminList.Count} admin(s)");
        return net;
    }

    // A player joining the server on 127.0.0.1:port; the peer is ready once the server's welcome arrives.
    public static ZNet StandInConnect(int port)
    {
        ZNet net = Create(false, false);
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var socket = new StandInSocket(client, "127.0.0.1:" + port);
        net.AddPeer(socket);
        return net;
    }

    // Whether a player has been welcomed by its server (a server always counts as connected).
    public bool StandInConnected => m_isServer || (m_peers.Count > 0 && m_peers[0].IsReady());

    private void AcceptLoop(TcpListener listener)
    {
        try
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var socket = new StandInSocket(client, "");
                StandInLoop.Post(() =>
                {
                    if (this != null && !m_shuttingDown)
                    {
                        AddPeer(socket);
                    }
                    else
                    {
                        socket.Close();
                    }
                });
            }
        }
        catch (Exception)
        {
            // The listener was stopped.
        }
    }

    private void AddPeer(StandInSocket socket)
    {
        var peer = new ZNetPeer(socket);
        m_peers.Add(peer);
        OnNewConnection(peer);
        socket.StartReading(peer.m_rpc.StandInReceive, () =>
        {
            if (this != null && m_peers.Contains(peer))
            {
                Disconnect(peer);
            }
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => ZRoutedRpc.instance?.StandInReceive(peer, pkg));
        if (m_isServer)
        {
            peer.m_rpc.Register<ZPackage>("StandInHello", (rpc, pkg) => RPC_Hello(peer, pkg));
            peer.m_rpc.Register<ZPackage>("StandInPlayerState", (rpc, pkg) =>
            {
                peer.m_characterID = pkg.ReadZDOID();
                peer.m_refPos = pkg.ReadVector3();
                // The character's ZDO is on the server with its player id, as the game's ZDO sync has it there.
                long playerID = pkg.ReadLong();
                if (!peer.m_characterID.IsNone() && ZDOMan.instance != null)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID) ?? new ZDO { m_uid = peer.m_characterID };
                    zdo.Set(ZDOVars.s_playerID, playerID);
                    ZDOMan.instance.m_objectsByID[zdo.m_uid] = zdo;
                }
            });
            return;
        }
        peer.m_rpc.Register<ZPackage>("StandInWelcome", (rpc, pkg) => RPC_Welcome(peer, pkg));
        peer.m_rpc.Register<ZPackage>("StandInPlayerList", (rpc, pkg) => RPC_PlayerList(pkg));
        var hello = new ZPackage();
        hello.Write(Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "");
        hello.Write(PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
        hello.Write(m_sessionID);
        peer.m_rpc.Invoke("StandInHello", hello);
    }

    private void RPC_Hello(ZNetPeer peer, ZPackage pkg)
    {
        peer.m_playerName = pkg.ReadString();
        ((StandInSocket)peer.m_socket).m_hostName = pkg.ReadString();
        peer.m_uid = pkg.ReadLong();
        peer.m_ready = true;
        bool admin = IsAdmin(peer.m_socket.GetHostName());
        var welcome = new ZPackage();
        welcome.Write(admin);
        welcome.Write(m_sessionID);
        welcome.Write(m_world.m_name);
        welcome.Write(m_world.m_uid);
        welcome.Write(m_world.m_seed);
        welcome.Write(m_netTime);
        peer.m_rpc.Invoke("StandInWelcome", welcome);
        Debug.Log($"Player {peer.m_playerName} ({peer.m_socket.GetHostName()}) connected{(admin ? " as an admin" : "")}");
    }

    private void RPC_Welcome(ZNetPeer peer, ZPackage pkg)
    {
        bool admin = pkg.ReadBool();
        peer.m_uid = pkg.ReadLong();
        m_world = new World { m_name = pkg.ReadString(), m_uid = pkg.ReadLong(), m_seed = pkg.ReadInt() };
        m_netTime = pkg.ReadDouble();
        new WorldGenerator(m_world.m_seed);
        peer.m_ready = true;
        SynchronizationManager.Instance.StandInSetAdmin(admin);
        Debug.Log($"Connected to the server, world {m_world.m_name}{(admin ? ", as an admin" : "")}");
    }

    private void RPC_PlayerList(ZPackage pkg)
    {
        m_netTime = pkg.ReadDouble();
        int count = pkg.ReadInt();
        var players = new List<PlayerInfo>();
        for (int i = 0; i < count; i++)
        {
            var info = new PlayerInfo { m_name = pkg.ReadString(), m_characterID = pkg.ReadZDOID() };
            info.m_userInfo = new UserInfo { m_name = info.m_name, m_id = pkg.ReadPlatformUserID() };
            info.m_position = pkg.ReadVector3();
            players.Add(info);
        }
        m_players = players;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (Player.m_localPlayer != null)
        {
            m_characterID = Player.m_localPlayer.GetZDOID();
        }
        m_syncTimer -= Time.unscaledDeltaTime;
        if (m_syncTimer > 0f)
        {
            return;
        }
        m_syncTimer = 1f;
        if (!m_isServer)
        {
            if (StandInConnected)
            {
                var state = new ZPackage();
                state.Write(m_characterID);
                state.Write(GetReferencePosition());
                state.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
                m_peers[0].m_rpc.Invoke("StandInPlayerState", state);
            }
            return;
        }
        SendPlayerList();
    }

    private void SendPlayerList()
    {
        var players = new List<PlayerInfo>();
        if (!m_dedicated)
        {
            UserInfo local = UserInfo.GetLocalUser();
            players.Add(new PlayerInfo { m_name = local.m_name, m_characterID = m_characterID, m_userInfo = local, m_position = GetReferencePosition() });
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady())
            {
                PlatformUserID.TryParse(peer.m_socket.GetHostName(), out PlatformUserID id);
                players.Add(new PlayerInfo
                {
                    m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_position = peer.m_refPos,
                    m_userInfo = new UserInfo { m_name = peer.m_playerName, m_id = id },
                });
            }
        }
        m_players = players;
        var pkg = new ZPackage();
        pkg.Write(m_netTime);
        pkg.Write(players.Count);
        foreach (PlayerInfo info in players)
        {
            pkg.Write(info.m_name);
            pkg.Write(info.m_characterID);
            pkg.Write(info.m_userInfo.m_id);
            pkg.Write(info.m_position);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.IsReady())
            {
                peer.m_rpc.Invoke("StandInPlayerList", pkg);
            }
        }
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(m_netTime).Ticks);
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public SimulationDistance GetSyncedSimulationDistance() => SimulationDistance.OriginalDistance;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

    public ZRpc GetServerRPC() => !m_isServer && StandInConnected ? m_peers[0].m_rpc : null;

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    // adminlist.txt holds platform user ids; a Steam id may also be written bare.
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName)
        || (PlatformUserID.TryParse(hostName, out PlatformUserID id) && id.m_platform == m_steamPlatform && m_adminList.Contains(id.m_userID));

    public static bool TryGetPlayerByPlatformUserID(PlatformUserID platformUserID, out PlayerInfo playerInfo)
    {
        playerInfo = default;
        if (instance == null)
        {
            return false;
        }
        foreach (PlayerInfo info in instance.m_players)
        {
            if (info.m_userInfo.m_id == platformUserID)
            {
                playerInfo = info;
                return true;
            }
        }
        return false;
    }

    // The players whose position is shared on the map, without oneself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        foreach (PlayerInfo info in m_players)
        {
            // Neither SendPlayerList nor RPC_PlayerList ever sets m_publicPosition, so in this
            // stub the list given back stays empty, unlike the game, where a player who chooses to
            // show their position on the map is listed.
            if (info.m_publicPosition && info.m_characterID != m_characterID)
            {
                playerList.Add(info);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
        {
            return;
        }
        ((StandInSocket)peer.m_socket).Close();
        if (m_isServer)
        {
            ZDOMan.instance?.m_objectsByID.Remove(peer.m_characterID);
            Debug.Log($"Player {peer.m_playerName} ({peer.m_socket.GetHostName()}) disconnected");
        }
        else if (!m_shuttingDown)
        {
            StandInServerLost = true;
            Debug.Log("Lost the connection to the server");
        }
    }

    // The world save: the world's clock and identity (the server only).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        if (!m_isServer || m_world == null)
        {
            return;
        }
        m_world.m_netTime = m_netTime;
        m_world.StandInSave(m_dataDir);
        Debug.Log($"World {m_world.m_name} saved");
    }

    // Leaving the world: every peer is disconnected and the world's managers go; the host then destroys ZNet's object.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        Debug.Log("ZNet shutdown");
        m_shuttingDown = true;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            Disconnect(peer);
        }
        m_listener?.Stop();
        ZDOMan.instance?.StandInShutdown();
        WorldGenerator.instance?.StandInShutdown();
        ZRoutedRpc.instance = null;
    }
}
