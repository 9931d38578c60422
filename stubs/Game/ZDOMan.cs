/*
 * Stand-in for the game's ZDOMan, the server's store of objects: by id and by sector (objects
 * beyond the sector grid, and the portals, are kept apart), creating and destroying them (destroying raises
 * m_onZDODestroyed), the object data that peers send (RPC_ZDOData) and the destroy requests they
 * route (RPC_DestroyZDO), sending each peer what changed since it was last sent (SendZDOs; not
 * while its connection is backed up), loading and saving the world's objects, and their owners: a
 * leaving peer's character is taken away, and an object whose owner is not online is released and
 * taken by the nearest player's game or the server (ReleaseZDOS).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZDOMan
{
    public const int SectorWidth = 400;
    public static ZDOMan instance;

    public class ZDOPeer
    {
        public struct PeerZDOInfo(uint dataRevision, ushort ownerRevision)
        {
            public uint m_dataRevision = dataRevision;
            public ushort m_ownerRevision = ownerRevision;
        }

        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, PeerZDOInfo> m_zdos = new();
        public readonly HashSet<ZDOID> m_forceSend = new();
    }

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    public readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    /// <summary>Objects beyond the sector grid, by sector.</summary>
    public readonly Dictionary<Vector2s, List<ZDO>> m_objectsBeyondGrid = new();
    /// <summary>The world's portals (objects whose prefab has TeleportWorld) by prefab, for the game's pairing by tag.</summary>
    public readonly Dictionary<int, List<ZDO>> m_portalObjects = new();
    public readonly List<ZDOPeer> m_peers = new();
    public Action<ZDO> m_onZDODestroyed;
    readonly List<ZDO> m_loaded = new();
    uint m_nextUid = 1;

    public ZDOMan(int width)
    {
        instance = this;
        ZRoutedRpc.instance.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.GetValueOrDefault(id);

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(GetSessionID(), m_nextUid++), position, prefabHash);

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(uid, position) { Created = true };
        zdo.SetOwnerInternal(GetSessionID());
        zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        if (prefabHash != 0) AddIfPortal(zdo, prefabHash);
        return zdo;
    }

    /// <summary>Keeps the portals in their own lists, as the game's pairing reads them.</summary>
    void AddIfPortal(ZDO zdo, int prefabHash)
    {
        if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefabHash)?.GetComponent<TeleportWorld>() == null) return;
        if (!m_portalObjects.TryGetValue(prefabHash, out var portals)) m_portalObjects[prefabHash] = portals = new List<ZDO>();
        if (!portals.Contains(zdo)) portals.Add(zdo);
    }

    static int SectorIndex(Vector2s sector)
    {
        int x = sector.x + SectorWidth / 2, y = sector.y + SectorWidth / 2;
        return x < 0 || y < 0 || x >= SectorWidth || y >= SectorWidth ? -1 : y * SectorWidth + x;
    }

    List<ZDO> SectorList(Vector2s sector, bool create)
    {
        int index = SectorIndex(sector);
        if (index >= 0)
            return m_objectsBySector[index] ??= create ? new List<ZDO>() : null;
        if (!m_objectsBeyondGrid.TryGetValue(sector, out var list) && create) m_objectsBeyondGrid[sector] = list = new List<ZDO>();
        return list;
    }

    void AddToSector(ZDO zdo, Vector2s sector) => SectorList(sector, true).Add(zdo);
    void RemoveFromSector(ZDO zdo, Vector2s sector) => SectorList(sector, false)?.Remove(zdo);

    public void ZDOSectorInvalidated(ZDO zdo, Vector2s oldSector)
    {
        if (!m_objectsByID.TryGetValue(zdo.m_uid, out var stored) || stored != zdo || oldSector == zdo.GetSector()) return;
        RemoveFromSector(zdo, oldSector);
        AddToSector(zdo, zdo.GetSector());
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        for (int x = sector.x - distance.m_area; x <= sector.x + distance.m_area; x++)
            for (int y = sector.y - distance.m_area; y <= sector.y + distance.m_area; y++)
                if (SectorList(new Vector2s(x, y), false) is { } list) sectorObjects.AddRange(list);
    }

    /// <summary>Walks the sectors a slice at a time from index, adding the prefab's objects; true once the walk is done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        for (int end = Math.Min(index + 4000, m_objectsBySector.Length); index < end; index++)
            if (m_objectsBySector[index] is { } list) zdos.AddRange(list.Where(z => z.GetPrefab() == hash));
        if (index < m_objectsBySector.Length) return false;
        zdos.AddRange(m_objectsBeyondGrid.Values.SelectMany(l => l).Where(z => z.GetPrefab() == hash));
        return true;
    }

    public void SetDirtySector(ZDO zdo)
    {
        foreach (var peer in m_peers) peer.m_forceSend.Add(zdo.m_uid);
    }

    public void DestroyZDO(ZDO zdo)
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(zdo.m_uid);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", pkg);
    }

    public void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
            if (GetZDO(pkg.ReadZDOID()) is { } zdo) HandleDestroyedZDO(zdo);
    }

    void HandleDestroyedZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        m_onZDODestroyed?.Invoke(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        m_portalObjects.GetValueOrDefault(zdo.GetPrefab())?.Remove(zdo);
    }

    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    /// <summary>A peer that leaves: its character is taken away, and the other objects its game owned are released.</summary>
    public void RemovePeer(ZNetPeer netPeer)
    {
        m_peers.RemoveAll(p => p.m_peer == netPeer);
        if (GetZDO(netPeer.m_characterID) is { } character) DestroyZDO(character);
        ReleaseZDOS();
    }

    /// <summary>An object whose owner is not online is owned by nobody, and an unowned one is taken by the game of the nearest player within two zones of it, else by the server.</summary>
    void ReleaseZDOS()
    {
        foreach (var zdo in m_objectsByID.Values.ToList())
        {
            if (zdo.GetOwner() != GetSessionID() && !m_peers.Any(p => p.m_peer.m_uid == zdo.GetOwner())) zdo.SetOwner(0);
            if (zdo.HasOwner()) continue;
            var near = m_peers.Select(p => p.m_peer).Where(p => Vector3.Distance(p.m_refPos, zdo.GetPosition()) < 2 * ZoneSystem.c_ZoneSize)
                .OrderBy(p => Vector3.Distance(p.m_refPos, zdo.GetPosition())).FirstOrDefault();
            if (near != null) zdo.SetOwner(near.m_uid);
            if (!zdo.HasOwner()) zdo.SetOwner(GetSessionID());
        }
    }

    public ZDOPeer FindPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_peer.m_rpc == rpc);

    /// <summary>Object data from a peer: each entry is id, owner revision, data revision, owner, position and the fields.</summary>
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        var peer = FindPeer(rpc);
        if (peer == null) return;
        for (var id = pkg.ReadZDOID(); !id.IsNone(); id = pkg.ReadZDOID())
        {
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            ZPackage data = pkg.ReadPackage();
            var zdo = GetZDO(id);
            bool made = zdo == null;
            if (made) zdo = CreateNewZDO(id, position, 0);
            else if (dataRevision <= zdo.DataRevision && ownerRevision <= zdo.OwnerRevision) continue;
            peer.m_zdos[id] = new ZDOPeer.PeerZDOInfo(dataRevision, ownerRevision);
            zdo.OwnerRevision = ownerRevision;
            zdo.DataRevision = dataRevision;
            zdo.SetOwnerInternal(owner);
            zdo.InternalSetPosition(position);
            zdo.Deserialize(data);
            if (made) AddIfPortal(zdo, zdo.GetPrefab());
        }
    }

    public void Update(float dt)
    {
        ReleaseZDOS();
        foreach (var peer in m_peers.ToList()) SendZDOs(peer, false);
    }

    /// <summary>Sends the peer every object it has not been sent at its present revisions, unless its connection is backed up.</summary>
    bool SendZDOs(ZDOPeer peer, bool flush)
    {
        if (peer.m_peer.m_socket.GetSendQueueSize() > 10240) return false;
        var pkg = new ZPackage();
        int count = 0;
        foreach (var zdo in m_objectsByID.Values.ToList())
        {
            bool known = peer.m_zdos.TryGetValue(zdo.m_uid, out var info);
            if (!peer.m_forceSend.Remove(zdo.m_uid) && known && info.m_dataRevision == zdo.DataRevision && info.m_ownerRevision == zdo.OwnerRevision) continue;
            WriteEntry(pkg, zdo);
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision);
            count++;
        }
        if (count == 0) return false;
        pkg.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    /// <summary>One entry of object data as RPC_ZDOData reads it: id, owner revision, data revision, owner, position and the fields.</summary>
    internal static void WriteEntry(ZPackage pkg, ZDO zdo)
    {
        var data = new ZPackage();
        zdo.Serialize(data);
        pkg.Write(zdo.m_uid);
        pkg.Write(zdo.OwnerRevision);
        pkg.Write(zdo.DataRevision);
        pkg.Write(zdo.GetOwner());
        pkg.Write(zdo.GetPosition());
        pkg.Write(data);
    }

    public void PrepareSave() { }

    public void SaveAsync(BinaryWriter writer)
    {
        var zdos = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        writer.Write(m_nextUid);
        writer.Write(zdos.Count);
        foreach (var zdo in zdos)
        {
            var data = new ZPackage();
            zdo.Serialize(data);
            writer.Write(zdo.m_uid.UserID);
            writer.Write(zdo.m_uid.ID);
            writer.Write(zdo.GetOwner());
            var pos = zdo.GetPosition();
            writer.Write(pos.x); writer.Write(pos.y); writer.Write(pos.z);
            writer.Write(zdo.OwnerRevision);
            writer.Write(zdo.DataRevision);
            var bytes = data.GetArray();
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }

    public void Load(BinaryReader reader, int version)
    {
        m_nextUid = reader.ReadUInt32();
        for (int n = reader.ReadInt32(); n > 0; n--)
        {
            var zdo = new ZDO(new ZDOID(reader.ReadInt64(), reader.ReadUInt32()), Vector3.zero);
            zdo.SetOwnerInternal(reader.ReadInt64());
            var pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            zdo.OwnerRevision = reader.ReadUInt16();
            zdo.DataRevision = reader.ReadUInt32();
            zdo.Deserialize(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
            zdo.InternalSetPosition(pos);
            m_loaded.Add(zdo);
        }
        LoadChunks();
        ReleaseZDOS();
    }

    /// <summary>Puts the objects read from the save into the store.</summary>
    void LoadChunks()
    {
        foreach (var zdo in m_loaded)
        {
            m_objectsByID[zdo.m_uid] = zdo;
            AddToSector(zdo, zdo.GetSector());
            AddIfPortal(zdo, zdo.GetPrefab());
        }
        m_loaded.Clear();
    }
}

/// <summary>Stand-in for the game's reach around a sector: m_area sectors each way.</summary>
public struct SimulationDistance(int area, int distantArea, bool includeDistant)
{
    public int m_area = area;
}

/// <summary>Stand-in for the game's side store of object connections (a portal's partner), kept on the stored ZDO.</summary>
public static class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned }

    public static void SetConnection(ZDOID zid, ConnectionType type, ZDOID target)
    {
        if (ZDOMan.instance?.GetZDO(zid) is { } zdo) zdo.SetConnectionInternal(type, target);
    }

    public static ZDOID GetConnectionZDOID(ZDOID zid, ConnectionType type) =>
        ZDOMan.instance?.GetZDO(zid)?.GetConnectionZDOID(type) ?? ZDOID.None;
}
