/*
 * The stand-in's catalogue of prefabs: each prefab that the project's code names, and the few
 * ordinary ones the runs need, with the components and fields the code reads.
 */
using System.Collections.Generic;
using UnityEngine;

public static class Prefabs
{
    public static List<GameObject> Make() => new()
    {
        Make("Player", go => go.AddComponent<Player>().m_health = 25f),
        Make("Greydwarf", go => { var c = go.AddComponent<Character>(); c.m_name = "$enemy_greydwarf"; c.m_health = 40f; }),
        Make("Beech1", go => go.AddComponent<TreeBase>()),
        Make("Beech_log", go => go.AddComponent<TreeLog>()),
        Make("MineRock_Tin", go => go.AddComponent<MineRock>()),
        Make("rock4_copper", go => go.AddComponent<MineRock5>()),
        Make("guard_stone", go => { go.AddComponent<Piece>(); go.AddComponent<PrivateArea>().m_ownerFaction = Character.Faction.Players; }),
        Make("portal_wood", go => { go.AddComponent<Piece>(); go.AddComponent<TeleportWorld>(); }),
        Make("BossStone_Eikthyr", go => go.AddComponent<BossStone>()),
        Make("wood_wall", go => { go.AddComponent<Piece>(); go.AddComponent<WearNTear>(); }),
        Make("piece_chest_wood", go => { go.AddComponent<Piece>(); go.AddComponent<WearNTear>(); go.AddComponent<Container>(); }),
        Make("_TerrainCompiler", go => go.AddComponent<TerrainComp>()),
        Make("Player_tombstone", go => { go.AddComponent<TombStone>(); go.AddComponent<Container>().m_checkGuardStone = false; }),
        Make("Cart", go => { go.AddComponent<Piece>(); go.AddComponent<WearNTear>(); go.AddComponent<Vagon>(); go.AddComponent<Container>().m_checkGuardStone = false; }),
        Make("Boar", go => { go.AddComponent<Character>().m_health = 40f; go.AddComponent<Tameable>(); }),
        Make("piece_workbench", go => go.AddComponent<Piece>()),
    };

    static GameObject Make(string name, System.Action<GameObject> setUp = null)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        setUp?.Invoke(go);
        return go;
    }
}
