/*
 * The stand-in's client side: one simulated player's game, joined as an in-process peer. It joins
 * through ZNet.RPC_PeerInfo as a real join goes with a new connection id, owns a character ZDO
 * with its player id (the same for its name in every run), and sends what a player's
 * game sends through the methods that a real client's packets reach (ZRpc.HandlePackage, and so
 * ZDOMan.RPC_ZDOData and ZRoutedRpc.RPC_RoutedRPC). It records what the server sends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SimulatedPlayer : ISocket
{
    public readonly string m_hostName;
    public readonly string m_name;
    /// <summary>The connection's id, new each join: the user part of the ids its game makes.</summary>
    public readonly long m_uid;
    /// <summary>The character's player id, kept with the character: the same for its name in every run.</summary>
    public readonly long m_playerID;
    public ZNetPeer m_peer;
    public ZDO m_character;
    public ZNet.ConnectionStatus m_error = ZNet.ConnectionStatus.None;
    /// <summary>Every package the server sent, in order: its method hash and the rest.</summary>
    public readonly List<(int method, ZPackage pkg)> m_received = new();
    public readonly List<ZRoutedRpc.RoutedRPCData> m_routed = new();
    /// <summary>The objects as the server last sent them, by id.</summary>
    public readonly Dictionary<ZDOID, ZDO> m_zdos = new();
    uint m_nextZdo = 1;

    public SimulatedPlayer(string name, string hostName)
    {
        m_name = name;
        m_hostName = hostName;
        m_uid = System.Random.Shared.NextInt64(1, long.MaxValue);
        m_playerID = (uint)name.GetStableHashCode();
    }

    public string GetHostName() => m_hostName;
    public bool IsConnected() => m_peer != null && m_peer.m_connected;
    /// <summary>Bytes waiting to go out to this player; set it high to stand for a backed-up connection.</summary>
    public int m_sendQueueSize;
    public int GetSendQueueSize() => m_sendQueueSize;
    public bool Joined => m_peer != null && ZNet.instance.GetPeer(m_uid) == m_peer;

    /// <summary>Connects and sends the handshake; unless refused, makes the character and tells the server its id.</summary>
    public static SimulatedPlayer Join(string name, string hostName, Vector3 position, string password = "")
    {
        var player = new SimulatedPlayer(name, hostName);
        player.m_peer = new ZNetPeer(player, false);
        player.m_peer.m_rpc.m_send = player.Receive;
        ZNet.instance.OnNewConnection(player.m_peer);
        var info = new ZPackage();
        info.Write(player.m_uid);
        info.Write("1.0.0");
        info.Write(position);
        info.Write(name);
        info.Write(password);
        player.Send("PeerInfo", info);
        if (!player.Joined) return player;
        player.m_character = player.NewZDO("Player", position);
        player.m_character.Persistent = false;   // a character is the player's, never kept in the world save
        player.m_character.Set(ZDOVars.s_playerName, name);
        player.m_character.Set(ZDOVars.s_playerID, player.m_playerID);
        player.m_character.Set(ZDOVars.s_health, 25f);
        player.m_character.Set(ZDOVars.s_stamina, 50f);
        player.SendZDOs(player.m_character);
        player.Send("CharacterID", player.m_character.m_uid);
        return player;
    }

    /// <summary>An object made by this player's game (owned by it), not yet sent.</summary>
    public ZDO NewZDO(string prefab, Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(m_uid, m_nextZdo++), position);
        zdo.SetPrefab(prefab.GetStableHashCode());
        zdo.SetOwnerInternal(m_uid);
        zdo.DataRevision = 1;
        return zdo;
    }

    /// <summary>This game's copy of an object it holds (from the server's), its data revision raised, for the game to change and send.</summary>
    public ZDO Edit(ZDOID id)
    {
        var stored = ZDOMan.instance.GetZDO(id);
        var data = new ZPackage();
        stored.Serialize(data);
        var zdo = new ZDO(id, stored.GetPosition()) { OwnerRevision = stored.OwnerRevision, DataRevision = stored.DataRevision + 1 };
        zdo.SetOwnerInternal(stored.GetOwner());
        zdo.Deserialize(new ZPackage(data.GetArray()));
        return zdo;
    }

    /// <summary>A piece this player builds and sends, its builder set; a ward is named after the builder and switched on.</summary>
    public ZDO Build(string prefab, Vector3 position)
    {
        var zdo = NewZDO(prefab, position);
        zdo.Set(ZDOVars.s_creator, m_character.GetLong(ZDOVars.s_playerID));
        if (ZNetScene.instance.GetPrefab(prefab)?.GetComponent<PrivateArea>() != null)
        {
            zdo.Set(ZDOVars.s_creatorName, m_name);
            zdo.Set(ZDOVars.s_enabled, true);
        }
        SendZDOs(zdo);
        return zdo;
    }

    /// <summary>Calls a method on the server's end of this connection, as a packet from the player's game does.</summary>
    public void Send(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var p in parameters) ZRpc.WriteParameter(pkg, p);
        pkg.SetPos(0);
        m_peer.m_rpc.HandlePackage(pkg);
    }

    /// <summary>A routed call from this player to a peer (0 for everybody) and, when given, on an object.</summary>
    public void SendRouted(long target, ZDOID targetZDO, string method, params object[] parameters)
    {
        var data = new ZRoutedRpc.RoutedRPCData
        {
            m_msgID = m_uid + DateTime.UtcNow.Ticks,
            m_senderPeerID = m_uid,
            m_targetPeerID = target,
            m_targetZDO = targetZDO,
            m_methodHash = method.GetStableHashCode(),
        };
        foreach (var p in parameters) ZRpc.WriteParameter(data.m_parameters, p);
        var pkg = new ZPackage();
        data.Serialize(pkg);
        Send("RoutedRPC", pkg);
    }

    /// <summary>Sends this game's objects with their present revisions, owners, positions and fields.</summary>
    public void SendZDOs(params ZDO[] zdos)
    {
        var pkg = new ZPackage();
        foreach (var zdo in zdos) ZDOMan.WriteEntry(pkg, zdo);
        pkg.Write(ZDOID.None);
        Send("ZDOData", pkg);
    }

    /// <summary>Moves the character and tells the server, as the game does each frame.</summary>
    public void MoveTo(Vector3 position)
    {
        m_character.InternalSetPosition(position);
        m_character.IncreaseDataRevision();
        Send("RefPos", position, m_publicPosition);
        SendZDOs(m_character);
    }

    /// <summary>Whether this player shows its position on the map, sent with each move.</summary>
    public bool m_publicPosition = true;

    public void ShowPosition(bool show)
    {
        m_publicPosition = show;
        Send("RefPos", m_character.GetPosition(), show);
    }

    /// <summary>The character dies, as the game does it: health 0 and the dead flag sent, then the OnDeath call.</summary>
    public void Die()
    {
        m_character.Set(ZDOVars.s_health, 0f);
        m_character.Set(ZDOVars.s_dead, true);
        SendZDOs(m_character);
        SendRouted(ZRoutedRpc.Everybody, m_character.m_uid, "OnDeath");
    }

    public void Leave() => Send("Disconnect");

    /// <summary>The object of that prefab nearest the character among those the server sent.</summary>
    public ZDO Nearest(string prefab) => m_zdos.Values.Where(z => z.GetPrefab() == prefab.GetStableHashCode())
        .OrderBy(z => (z.GetPosition() - m_character.GetPosition()).sqrMagnitude).FirstOrDefault();

    /// <summary>Asks to open a container, as the game does on use; true when the server's answer was yes (the player then holds it).</summary>
    public bool OpenContainer(ZDOID container)
    {
        int before = m_routed.Count;
        SendRouted(ZNet.GetUID(), container, "RPC_RequestOpen", m_playerID);
        var answer = m_routed.Skip(before).LastOrDefault(r => r.m_methodHash == "RPC_OpenResponse".GetStableHashCode());
        answer?.m_parameters.SetPos(0);
        return answer != null && answer.m_parameters.ReadBool();
    }

    /// <summary>Puts items into a container this player holds (its copy as the server last sent it) and closes it: the items are saved into it and it is sent.</summary>
    public void CloseContainer(ZDOID container, params (string item, int count)[] items)
    {
        var zdo = m_zdos[container];
        var size = ZNetScene.instance.GetPrefab(zdo.GetPrefab()).GetComponent<Container>();
        var inventory = new Inventory("", null, size.m_width, size.m_height);
        if (zdo.GetByteArray(ZDOVars.s_items) is { } saved) inventory.Load(new ZPackage(saved));
        foreach (var (item, count) in items) inventory.AddItem(ObjectDB.instance.GetItemPrefab(item), count);
        var pkg = new ZPackage();
        inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        zdo.Set(ZDOVars.s_inUse, 0);
        SendZDOs(zdo);
    }

    /// <summary>The items of a container as the server last sent it, by item name.</summary>
    public Dictionary<string, int> ContainerItems(ZDOID container)
    {
        var inventory = new Inventory("", null, 8, 8);
        if (m_zdos[container].GetByteArray(ZDOVars.s_items) is { } saved) inventory.Load(new ZPackage(saved));
        return inventory.GetAllItems().GroupBy(i => i.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));
    }
    /// <summary>Asks for these objects to be destroyed, as the game does when a player removes a piece or picks an item up.</summary>
    public void Destroy(params ZDO[] zdos)
    {
        var pkg = new ZPackage();
        pkg.Write(zdos.Length);
        foreach (var zdo in zdos) pkg.Write(zdo.m_uid);
        SendRouted(ZRoutedRpc.Everybody, ZDOID.None, "DestroyZDO", pkg);
    }

    /// <summary>Hits the object with this player's character, as a swing that lands does.</summary>
    public void Hit(ZDOID target, float slash) => SendRouted(ZRoutedRpc.Everybody, target, "RPC_Damage",
        new HitData { m_attacker = m_character.m_uid, m_damage = new HitData.DamageTypes { m_slash = slash }, m_hitType = HitData.HitType.PlayerHit, m_skill = Skills.SkillType.Swords, m_point = m_character.GetPosition() });

    void Receive(ZPackage pkg)
    {
        pkg.SetPos(0);
        int method = pkg.ReadInt();
        int at = pkg.GetPos();
        m_received.Add((method, new ZPackage(pkg.GetArray())));
        if (method == "Error".GetStableHashCode()) m_error = (ZNet.ConnectionStatus)pkg.ReadInt();
        else if (method == "Disconnect".GetStableHashCode()) m_peer.m_connected = false;
        else if (method == "RoutedRPC".GetStableHashCode())
        {
            var data = new ZRoutedRpc.RoutedRPCData();
            data.Deserialize(pkg.ReadPackage());
            m_routed.Add(data);
        }
        else if (method == "ZDOData".GetStableHashCode())
        {
            var list = pkg.ReadPackage();
            for (var id = list.ReadZDOID(); !id.IsNone(); id = list.ReadZDOID())
            {
                var zdo = new ZDO(id, Vector3.zero) { OwnerRevision = list.ReadUShort(), DataRevision = list.ReadUInt() };
                zdo.SetOwnerInternal(list.ReadLong());
                zdo.InternalSetPosition(list.ReadVector3());
                zdo.Deserialize(list.ReadPackage());
                m_zdos[id] = zdo;
            }
        }
    }

    /// <summary>The routed calls of that method the server sent this player, each one's parameters at their start.</summary>
    public List<ZPackage> RoutedCalls(string method) =>
        m_routed.Where(r => r.m_methodHash == method.GetStableHashCode()).Select(r => { r.m_parameters.SetPos(0); return r.m_parameters; }).ToList();

    /// <summary>The centre and top-left messages this player was shown, in order.</summary>
    public List<(MessageHud.MessageType type, string text)> Messages() =>
        RoutedCalls("ShowMessage").Select(p => ((MessageHud.MessageType)p.ReadInt(), p.ReadString())).ToList();
}

/// <summary>Stand-in for the game's hashes of object fields.</summary>
public static class ZDOVars
{
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_eitr = "eitr".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_debugFly = "DebugFly".GetStableHashCode();
    public static readonly int s_dodgeinv = "dodgeinv".GetStableHashCode();
    public static readonly int s_isBlockingHash = "IsBlocking".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_leftItemQuality = "LeftItemQuality".GetStableHashCode();
    public static readonly int s_rightItemQuality = "RightItemQuality".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
}
