/*
 * The stand-in for the game's own start of a dedicated server, shared by the stand-in server and
 * the tests: with the plugin loaded and the arguments parsed, it makes the world's save folder, its
 * generator and its objects (zone system, scene, game, network) as the game does, and Stop saves,
 * shuts down and takes them away.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class DedicatedServer
{
    static GameObject s_root;

    /// <summary>Starts (or loads) the world of that name, saved under saveDir.</summary>
    public static void Start(string worldName, string saveDir, long worldUid = 0, int seed = 0)
    {
        SaveSystem.s_saveRoot = saveDir;
        ZNet.World = new World { m_name = worldName, m_uid = worldUid != 0 ? worldUid : worldName.GetStableHashCode(), m_seed = seed != 0 ? seed : worldName.GetStableHashCode() };
        Directory.CreateDirectory(SaveSystem.GetWorldsSaveRootPath(ZNet.World.m_fileSource));
        WorldGenerator.Initialize(ZNet.World);
        s_root = new GameObject("_GameMain");
        s_root.AddComponent<ZoneSystem>();
        s_root.AddComponent<ZNetScene>();
        s_root.AddComponent<ObjectDB>();
        s_root.AddComponent<Game>();
        s_root.AddComponent<ZNet>();
        ZSteamMatchmaking.instance.RegisterServer(FejdStartup.s_serverName, !string.IsNullOrEmpty(FejdStartup.s_password), "1.0.0", FejdStartup.s_public, worldName);
        ZLog.Log("Dedicated server started: world " + worldName + " in " + Path.GetFullPath(saveDir));
    }

    /// <summary>Saves (when asked), shuts the network down and takes the world's objects away.</summary>
    public static void Stop(bool save = true)
    {
        if (ZNet.instance != null) ZNet.instance.Shutdown(save);
        if (s_root) Object.Destroy(s_root);
        s_root = null;
        ZNet.World = null;
    }
}

/// <summary>Stand-in for the game's session object, and its pairing of portals by name: each frame the server
/// connects every named, unconnected portal to a random unconnected one of the same name (taking both as its
/// own), and disconnects a portal whose partner is gone or named otherwise; with the world level that raises
/// pieces' health.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_enemyDamageRate = 1f, m_staminaRate = 1f, m_skillGainRate = 1f;
    public float m_worldLevelPieceHPMultiplier = 1f;
    public int m_worldLevelGearBaseDamage = 120, m_worldLevelGearBaseAC = 38;

    /// <summary>How much harder creatures hit a player at the point: the stand-in has no difficulty by players nearby.</summary>
    public float GetDifficultyDamageScalePlayer(Vector3 playerPos) => 1f;

    void Awake() => instance = this;

    void Update()
    {
        if (ZDOMan.instance == null) return;
        var portals = ZDOMan.instance.m_portalObjects.Values.SelectMany(l => l).ToList();
        foreach (var zdo in portals.ToList())
        {
            var target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            var tag = zdo.GetString(ZDOVars.s_tag);
            if (!target.IsNone())
            {
                var partner = ZDOMan.instance.GetZDO(target);
                if (partner != null && partner.GetString(ZDOVars.s_tag) == tag) continue;
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            }
            if (tag.Length == 0 || FindRandomUnconnectedPortal(portals, zdo, tag) is not { } other) continue;
            zdo.SetOwner(ZDOMan.GetSessionID());
            other.SetOwner(ZDOMan.GetSessionID());
            zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
            other.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
        }
    }

    /// <summary>A random portal of that name other than skip and not yet connected, or null.</summary>
    public ZDO FindRandomUnconnectedPortal(List<ZDO> portals, ZDO skip, string tag)
    {
        var found = portals.Where(p => p != skip && p.GetString(ZDOVars.s_tag) == tag && p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()).ToList();
        return found.Count == 0 ? null : found[Random.Range(0, found.Count)];
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
