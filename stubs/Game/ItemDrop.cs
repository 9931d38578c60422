/*
 * Stand-in for the game's item component: an item prefab's shared data (its name token, type, stack
 * size, top quality, durability, armour, damage by level, attacks, build table and status effects),
 * a stack of it in an inventory (ItemData: how many, quality, durability, and the item prefab it
 * drops as), and an item lying in the world, whose ItemData LoadFromZDO reads from the object's fields.
 */
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon, Tool, Shoulder, TwoHandedWeaponLeft }

        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        public bool m_cheated;

        /// <summary>Reads one item's data (stack, durability, quality, cheat mark), as written at that data version.</summary>
        public static void Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_quality = pkg.ReadInt();
            item.m_cheated = pkg.ReadBool();
        }

        /// <summary>Reads one item of a saved inventory: its prefab name, then its data; the prefab's hash and the item.</summary>
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            int hash = pkg.ReadString().GetStableHashCode();
            var item = new ItemData();
            Load(pkg, item, version);
            return (hash, item);
        }

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public float m_armor, m_armorPerLevel;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new(), m_secondaryAttack = new();
            public PieceTable m_buildPieces;
            public bool m_tamedOnly;
            public StatusEffect m_equipStatusEffect, m_setStatusEffect, m_consumeStatusEffect, m_attackStatusEffect;
        }
    }

    /// <summary>Reads the item's fields from the object (index -1: a dropped item's own fields).</summary>
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index)
    {
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
        itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, itemData.m_durability);
    }
}
