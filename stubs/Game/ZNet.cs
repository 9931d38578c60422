/*
 * Stand-in for the game's ZNet, the dedicated server's network: its peers, the join handshake
 * (RPC_PeerInfo, refusing a join once GetNrOfPlayers() reaches the game's 10), the admin list
 * (read at the start from adminlist.txt in the save folder, one account a line),
 * disconnects, the world with its save folder, saving and shutting down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    public static ZNet instance;
    public static World World { get; set; }
    static long s_uid = 1;

    readonly List<ZNetPeer> m_peers = new();
    public readonly HashSet<string> m_adminList = new();
    ZRoutedRpc m_routedRpc;
    ZDOMan m_zdoMan;
    double m_netTime = 2040;

    public static long GetUID() => s_uid;

    void Awake()
    {
        instance = this;
        s_uid = ((long)new System.Random().Next(1, int.MaxValue) << 8) | 1;
        m_routedRpc = new ZRoutedRpc(true);
        m_zdoMan = new ZDOMan(10);
        var admins = Path.Combine(SaveSystem.s_saveRoot, "adminlist.txt");
        if (File.Exists(admins)) m_adminList.UnionWith(File.ReadAllLines(admins).Select(l => l.Trim()).Where(l => l.Length > 0));
        LoadWorld();
    }

    /// <summary>Loads the world's objects and placed locations from its save folder, when a save is there (a save from before locations were kept has none).</summary>
    public void LoadWorld()
    {
        var path = World.GetDBPath();
        if (!File.Exists(path)) return;
        using var reader = new BinaryReader(File.OpenRead(path));
        m_netTime = reader.ReadDouble();
        ZDOMan.instance.Load(reader, 0);
        if (reader.BaseStream.Position < reader.BaseStream.Length) ZoneSystem.instance.Load(reader);
    }

    public void SaveWorld(bool sync)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(World.GetDBPath()));
        using (var writer = new BinaryWriter(File.Create(World.GetDBPath())))
        {
            writer.Write(m_netTime);
            ZDOMan.instance.PrepareSave();
            ZDOMan.instance.SaveAsync(writer);
            ZoneSystem.instance.SaveAsync(writer);
        }
        ZLog.Log("World saved ( " + World.m_name + " )");
    }

    public void Shutdown(bool save = true)
    {
        ZLog.Log("ZNet Shutdown");
        if (save) SaveWorld(true);
        foreach (var peer in m_peers.ToList()) Disconnect(peer);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan.Update(Time.deltaTime);
    }

    public bool IsServer() => true;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    public List<ZNetPeer> GetPeers() => m_peers.ToList();
    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(p => p.IsReady()).ToList();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    /// <summary>The players in the game: the peers that finished the handshake.</summary>
    public int GetNrOfPlayers() => m_peers.Count(p => p.IsReady());

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>A new connection: the peer waits for its PeerInfo before it counts as a player.</summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        peer.m_rpc.Register<Vector3, bool>("RefPos", RPC_RefPos);
    }

    /// <summary>A player's game tells where it is and whether it shows its position on the map.</summary>
    void RPC_RefPos(ZRpc rpc, Vector3 pos, bool publicRefPos)
    {
        var peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = pos;
        peer.m_publicRefPos = publicRefPos;
    }

    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        var peer = GetPeer(rpc);
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        string playerName = pkg.ReadString();
        string password = pkg.ReadString();
        if (GetNrOfPlayers() >= 10)
        {
            rpc.Invoke("Error", (int)ConnectionStatus.ErrorFull);
            ZLog.Log("Peer " + playerName + " refused: the server is full");
            m_peers.Remove(peer);
            return;
        }
        if (!string.IsNullOrEmpty(FejdStartup.s_password) && password != FejdStartup.s_password)
        {
            rpc.Invoke("Error", (int)ConnectionStatus.ErrorPassword);
            m_peers.Remove(peer);
            return;
        }
        peer.m_uid = uid;
        peer.m_playerName = playerName;
        peer.m_refPos = refPos;
        rpc.Invoke("PeerInfo", GetUID(), version, World.m_name, World.m_seed);
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
        ZLog.Log("Got handshake from client " + peer.m_socket.GetHostName() + " as " + playerName);
    }

    void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        var peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    void RPC_Disconnect(ZRpc rpc)
    {
        var peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_rpc.Invoke("Disconnect");
        if (peer.IsReady())
        {
            m_routedRpc.RemovePeer(peer);
            m_zdoMan.RemovePeer(peer);
        }
        peer.m_connected = false;
        ZLog.Log("Disconnected " + peer.m_playerName);
    }

    public void InternalKick(ZNetPeer peer)
    {
        if (peer == null) return;
        ZLog.Log("Kicking " + peer.m_playerName);
        peer.m_rpc.Invoke("Error", (int)ConnectionStatus.ErrorBanned);
        Disconnect(peer);
    }
}

/// <summary>Stand-in for a connection to one player's game.</summary>
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_publicRefPos = true;
    public bool m_server;
    public bool m_connected = true;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0;
    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>Stand-in for the game's world record: its name, uid, seed and save folder.</summary>
public class World
{
    public string m_name = "";
    public long m_uid;
    public int m_seed;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public string GetDBPath() => Path.Combine(SaveSystem.GetWorldsSaveRootPath(m_fileSource), m_name + ".db");
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy }
}

/// <summary>Stand-in for the game's save folders: -savedir's worlds_local folder.</summary>
public static class SaveSystem
{
    public static string s_saveRoot = Path.Combine(Directory.GetCurrentDirectory(), "saves");
    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source) => Path.Combine(s_saveRoot, "worlds_local");
}

/// <summary>Stand-in for the game's log: lines go to the console.</summary>
public static class ZLog
{
    public static void Log(object o) => Console.WriteLine(o);
    public static void LogWarning(object o) => Console.WriteLine(o);
    public static void LogError(object o) => Console.WriteLine(o);
}
