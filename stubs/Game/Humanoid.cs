// Stand-in for the game's Humanoid: one field per worn kind, equipping and unequipping by item
// type, equipment effects and weight, hidden hand items, blocking and parrying, pickup and attack.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Humanoid : Character
{
    /// <summary>
    /// A block that started less than this many seconds before the blow is a parry.
    /// </summary>
    private const float ParryWindow = 0.25f;
    private const float BlockAdrenaline = 1f;
    private const float ParryAdrenaline = 2f;

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ZSyncAnimation m_zanim = new ZSyncAnimation();
    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    private readonly HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    private bool m_blocking;
    private float m_blockTimer;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public override void Update()
    {
        base.Update();
        m_blockTimer += Time.deltaTime;
    }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => m_visEquipment;

    protected IEnumerable<ItemDrop.ItemData> GetNativeEquipment()
    {
        return new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem }
            .Where(item => item != null);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item))
            return false;

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                m_rightItem = Replace(m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                m_leftItem = Replace(m_leftItem, null);
                m_rightItem = Replace(m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                    m_rightItem = Replace(m_rightItem, null);
                m_leftItem = Replace(m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                m_helmetItem = Replace(m_helmetItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                m_chestItem = Replace(m_chestItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                m_legItem = Replace(m_legItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                m_shoulderItem = Replace(m_shoulderItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                m_utilityItem = Replace(m_utilityItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                m_trinketItem = Replace(m_trinketItem, item);
                break;
            // Any item type not listed above is refused in this stub, while the game also equips
            // other kinds, such as bows, tools and torches.
            default:
                return false;
        }

        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects)
            TriggerEquipEffect(item);
        return true;
    }

    /// <summary>
    /// Takes off what is worn in a place and gives what goes there instead.
    /// </summary>
    private ItemDrop.ItemData Replace(ItemDrop.ItemData worn, ItemDrop.ItemData item)
    {
        if (worn != null)
            UnequipItem(worn, false);
        return item;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
            return;

        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
        if (triggerEquipEffects)
            TriggerEquipEffect(item);
    }

    /// <summary>
    /// Using a weapon or tool puts it on, or takes it off when it is already worn.
    /// </summary>
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item))
        {
            UnequipItem(item, true);
            return true;
        }

        return EquipItem(item, true);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && GetNativeEquipment().Contains(item);

    /// <summary>
    /// True when an item of the same kind (by name) is worn.
    /// </summary>
    public bool IsItemTypeEquiped(ItemDrop.ItemData item)
    {
        return item != null && GetNativeEquipment().Any(worn => worn.m_shared.m_name == item.m_shared.m_name);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in GetNativeEquipment().ToList())
            UnequipItem(item, false);
    }

    /// <summary>
    /// Brings the effects and, for a player, the modifiers and visuals in step with what is worn.
    /// </summary>
    public void SetupEquipment()
    {
        UpdateEquipmentStatusEffects();
        if (this is Player player)
        {
            player.UpdateModifiers();
            if (m_visEquipment != null)
                player.SetupVisEquipment(m_visEquipment, false);
        }
    }

    /// <summary>
    /// Starts the equip effect of each worn item and ends those of items no longer worn.
    /// </summary>
    private void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<StatusEffect>(GetNativeEquipment()
            .Select(item => item.m_shared.m_equipStatusEffect)
            .Where(effect => effect != null));
        foreach (StatusEffect effect in m_equipmentStatusEffects.Where(effect => !wanted.Contains(effect)).ToList())
        {
            m_seman.RemoveStatusEffect(effect, true);
            m_equipmentStatusEffects.Remove(effect);
        }

        foreach (StatusEffect effect in wanted)
        {
            if (!m_seman.HaveStatusEffect(effect))
                m_seman.AddStatusEffect(effect, true);
            m_equipmentStatusEffects.Add(effect);
        }
    }

    public float GetEquipmentWeight() => GetNativeEquipment().Sum(item => item.m_shared.m_weight);

    /// <summary>
    /// The equip animation and sound.
    /// </summary>
    private void TriggerEquipEffect(ItemDrop.ItemData item)
    {
        m_zanim.SetTrigger("equip");
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null))
            return;

        m_hiddenRightItem = m_rightItem;
        UnequipItem(m_rightItem, false);
        if (!onlyRightHand)
        {
            m_hiddenLeftItem = m_leftItem;
            UnequipItem(m_leftItem, false);
        }

        if (animation)
            m_zanim.SetTrigger("equip_hip");
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem;
        ItemDrop.ItemData left = onlyRightHand ? null : m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand)
            m_hiddenLeftItem = null;
        if (right == null && left == null)
            return;

        if (right != null)
            EquipItem(right, false);
        if (left != null)
            EquipItem(left, false);
        if (animation)
            m_zanim.SetTrigger("equip_hip");
    }

    public void SetBlocking(bool blocking)
    {
        m_blocking = blocking;
        m_blockTimer = 0f;
    }

    public bool IsBlocking() => m_blocking && GetCurrentBlocker() != null;

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    /// <summary>
    /// A blow on a blocking humanoid is stopped: a parry when the block just started, else a
    /// block. Each gives its adrenaline.
    /// </summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        // The attacker argument is ignored here and blocking costs no stamina, unlike the game,
        // which blocks only blows that come from in front and drains stamina on each block.
        if (!IsBlocking())
            return false;

        if (m_blockTimer < ParryWindow)
            AddAdrenaline(ParryAdrenaline);
        else
            AddAdrenaline(BlockAdrenaline);
        hit.m_damage = Mathf.Max(0f, hit.m_damage - GetCurrentBlocker().m_shared.m_blockPower);
        return true;
    }

    public bool Pickup(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(false) || !m_inventory.AddItem(drop.m_itemData))
            return false;

        Destroy(go);
        return true;
    }

    /// <summary>
    /// Attacks with the weapon in the right hand.
    /// </summary>
    public bool StartAttack()
    {
        ItemDrop.ItemData weapon = m_rightItem;
        return weapon?.m_shared.m_attack != null && weapon.m_shared.m_attack.Start(this, weapon);
    }
}
