/*
 * The stand-in's catalogue of prefabs: each prefab that the project's code names, and the few
 * ordinary ones the runs need, with the components and fields the code reads.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Prefabs
{
    /// <summary>The catalogue, with the hammer's build table holding every piece of it but those the game's tools do not place.</summary>
    public static List<GameObject> Make()
    {
        var all = All();
        var table = all.Find(p => p.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        table.m_pieces = all.Where(p => p.GetComponent<Piece>() && !NotBuilt.Contains(p.name)).ToList();
        return all;
    }

    /// <summary>Pieces of the game that no tool places.</summary>
    static readonly string[] NotBuilt = ["piece_workbench_ext_cheat"];

    static List<GameObject> All() =>
    [
        Make("Player", go =>
        {
            go.AddComponent<Player>().m_health = 25f;
            go.AddComponent<Skills>().m_skills = [new() { m_skill = Skills.SkillType.Swords }, new() { m_skill = Skills.SkillType.Clubs }, new() { m_skill = Skills.SkillType.Axes }];
        }),
        Make("Greydwarf", go => { var c = go.AddComponent<Character>(); c.m_name = "$enemy_greydwarf"; c.m_health = 40f; }),
        Make("Beech1", go => go.AddComponent<TreeBase>()),
        Make("Beech_log", go => go.AddComponent<TreeLog>()),
        Make("MineRock_Tin", go => go.AddComponent<MineRock>()),
        Make("rock4_copper", go => go.AddComponent<MineRock5>()),
        Make("guard_stone", go => { go.AddComponent<Piece>(); go.AddComponent<PrivateArea>().m_ownerFaction = Character.Faction.Players; }),
        Make("portal_wood", go => { go.AddComponent<Piece>(); go.AddComponent<WearNTear>(); go.AddComponent<TeleportWorld>(); }),
        Make("BossStone_Eikthyr", go => go.AddComponent<BossStone>()),
        Make("wood_wall", go => { go.AddComponent<Piece>(); go.AddComponent<WearNTear>(); }),
        Make("piece_chest_wood", go => { go.AddComponent<Piece>(); go.AddComponent<WearNTear>(); go.AddComponent<Container>(); }),
        Make("_TerrainCompiler", go => go.AddComponent<TerrainComp>()),
        Make("Player_tombstone", go => { go.AddComponent<TombStone>(); go.AddComponent<Container>().m_checkGuardStone = false; }),
        Make("Cart", go => { go.AddComponent<Piece>(); go.AddComponent<WearNTear>(); go.AddComponent<Vagon>(); go.AddComponent<Container>().m_checkGuardStone = false; }),
        Make("Boar", go => { go.AddComponent<Character>().m_health = 40f; go.AddComponent<Tameable>(); }),
        Make("piece_workbench", go => go.AddComponent<Piece>()),
        Make("dverger_guardstone", go =>
        {
            go.AddComponent<PrivateArea>().m_ownerFaction = Character.Faction.Dverger;
            go.AddComponent<WearNTear>().m_health = 1000f;
        }),
        Make("TreasureChest_dvergrtown", go => { var c = go.AddComponent<Container>(); c.m_width = 4; c.m_height = 2; }),
        Make("sign", go => go.AddComponent<Sign>()),
        Make("Dverger", go =>
        {
            go.AddComponent<Character>().m_faction = Character.Faction.Dverger;
            go.AddComponent<BaseAI>();
        }),
        Make("Boar_ragdoll"),
        Make("bed", go => { go.AddComponent<Piece>(); go.AddComponent<Bed>(); go.AddComponent<WearNTear>(); }),
        Make("Karve", go => { go.AddComponent<Piece>(); go.AddComponent<Ship>(); go.AddComponent<WearNTear>(); }),
        Make("piece_workbench_ext_cheat", go => { go.AddComponent<Piece>(); go.AddComponent<WearNTear>(); }),
        .. Items(),
    ];

    /// <summary>The items of the item database: name token and stack size; the tools, weapons and armour with their type, top quality and damage or armour.</summary>
    public static List<GameObject> Items() => new()
    {
        Item("Stone", "$item_stone", 50),
        Item("Wood", "$item_wood", 50),
        Item("Coins", "$item_coins", 999),
        Item("Club", "$item_club", 1, s =>
        {
            s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            s.m_maxQuality = 4;
            s.m_useDurability = true;
            s.m_damages.m_blunt = 12f;
            s.m_damagesPerLevel.m_blunt = 6f;
        }),
        Item("ShieldWood", "$item_shield_wood", 1, s => { s.m_itemType = ItemDrop.ItemData.ItemType.Shield; s.m_maxQuality = 3; }),
        Item("ArmorRagsChest", "$item_chest_rags", 1, s => { s.m_itemType = ItemDrop.ItemData.ItemType.Chest; s.m_maxQuality = 4; s.m_armor = 1f; s.m_armorPerLevel = 1f; }),
        Item("Hammer", "$item_hammer", 1, s =>
        {
            s.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            s.m_buildPieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        }),
    };

    /// <summary>The recipes of the item database: each weapon, armour and tool of the catalogue, made at the workbench.</summary>
    public static List<Recipe> Recipes(List<GameObject> items) => items
        .Where(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType is not ItemDrop.ItemData.ItemType.Material)
        .Select(i => new Recipe { m_item = i.GetComponent<ItemDrop>() }).ToList();

    /// <summary>The status effects of the item database: a rested bonus to skills and a shield.</summary>
    public static List<StatusEffect> StatusEffects() =>
    [
        new SE_Stats { m_name = "Rested", m_skillLevel = Skills.SkillType.All, m_skillLevelModifier = 0f },
        new SE_Shield { m_name = "Shield", m_absorbDamage = 30f },
    ];

    /// <summary>The locations the world can hold: a dwarf camp in the Mistlands and in the Ashlands, each a ward and two dvergrs.</summary>
    public static List<ZoneSystem.ZoneLocation> Locations() => new()
    {
        Camp("Mistlands_DvergrCamp", Heightmap.Biome.Mistlands),
        Camp("Ashlands_DvergrCamp", Heightmap.Biome.AshLands),
    };

    static ZoneSystem.ZoneLocation Camp(string name, Heightmap.Biome biome) => new()
    {
        m_prefabName = name,
        m_biome = biome,
        m_objects = { ("dverger_guardstone", Vector3.zero), ("Dverger", new Vector3(6f, 0f, -4f)), ("Dverger", new Vector3(-5f, 0f, 8f)) },
    };

    static GameObject Item(string name, string token, int stack, System.Action<ItemDrop.ItemData.SharedData> setUp = null) => Make(name, go =>
    {
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        setUp?.Invoke(drop.m_itemData.m_shared);
    });

    static GameObject Make(string name, System.Action<GameObject> setUp = null)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        setUp?.Invoke(go);
        return go;
    }
}
