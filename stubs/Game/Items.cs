// Stand-in for the game's item types (Vector2i, Skills, ItemDrop with its ItemData and
// SharedData): the fields the plug-in reads, a world drop that can be picked up, and item copies.
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object other) => other is Vector2i v && this == v;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => $"({x},{y})";
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Pickaxes
    }
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>
    /// Seconds after a drop appears before it may be picked up automatically.
    /// </summary>
    private const float AutoPickupDelay = 0.5f;

    public ItemData m_itemData = new ItemData();
    private float m_spawnTime;

    /// <summary>
    /// Puts a copy of the item with the given amount into the world.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position)
    {
        GameObject gameObject = Instantiate(item.m_dropPrefab);
        gameObject.name = item.m_dropPrefab.name;
        gameObject.SetActive(true);
        gameObject.transform.position = position;
        ItemDrop drop = gameObject.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_spawnTime = Time.time;
        return drop;
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        return m_itemData != null && (!autoPickupDelay || Time.time - m_spawnTime >= AutoPickupDelay);
    }

    public class ItemData
    {
        public SharedData m_shared;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality;
        /// <summary>
        /// Anything but Material counts as equipable here, None included. The game checks the
        /// equipable item types one by one.
        /// </summary>
        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material;
        public float GetWeight() => m_shared.m_weight * m_stack;

        public enum ItemType
        {
            None,
            Material,
            OneHandedWeapon,
            Shield,
            Helmet,
            Chest,
            Legs,
            TwoHandedWeapon,
            Shoulder,
            Utility,
            Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public Attack m_attack;
            public float m_blockPower;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public float m_movementModifier;
            public float m_runStaminaModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
        }
    }
}
