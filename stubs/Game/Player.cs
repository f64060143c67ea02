// Stand-in for the game's Player: the local and remote players, adrenaline and its full-bar
// effects, equipment modifiers, running, dodging, jumping, stamina regeneration, the hide-hands
// key, item use, dropping, death with a tombstone, and spawning.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class Player : Humanoid
{
    private const float RunStaminaDrain = 10f;
    private const float DodgeStaminaUsage = 10f;
    private const float DodgeTime = 0.5f;
    private const float StaminaRegen = 6f;
    private const float StaminaRegenDelay = 1f;
    private const float MaxCarryWeight = 300f;
    private const float BaseMaxAdrenaline = 0f;
    private const int NativeInventoryWidth = 8;
    private const int NativeInventoryHeight = 4;

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    /// <summary>
    /// The SharedData fields summed into the first ten equipment modifiers; the eleventh is the
    /// worn trinket's maximum adrenaline.
    /// </summary>
    private static readonly FieldInfo[] s_equipmentModifierSourceFields = new[]
    {
        "m_movementModifier", "m_runStaminaModifier", "m_jumpStaminaModifier", "m_attackStaminaModifier",
        "m_blockStaminaModifier", "m_dodgeStaminaModifier", "m_swimStaminaModifier", "m_sneakStaminaModifier",
        "m_homeItemsStaminaModifier", "m_heatResistanceModifier"
    }.Select(name => typeof(ItemDrop.ItemData.SharedData).GetField(name)).ToArray();

    private readonly float[] m_equipmentModifierValues = new float[11];
    private float m_adrenaline;
    public Vector3 m_moveDir;
    public bool m_run;
    private bool m_queuedDodge;
    private float m_dodgeTimer;
    private bool m_sensed;
    private bool m_alerted;
    public string m_guardianPower = "";

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, NativeInventoryWidth, NativeInventoryHeight);
        m_inventory.m_onChanged += OnInventoryChanged;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>
    /// One frame of the player: the hide-hands key, stats, dodge, running and modifiers.
    /// </summary>
    public override void Update()
    {
        base.Update();
        if (this == m_localPlayer && ZInput.GetButtonDown("Hide"))
        {
            if (m_hiddenRightItem != null || m_hiddenLeftItem != null)
                ShowHandItems(false, true);
            else
                HideHandItems(false, true);
        }

        float dt = Time.deltaTime;
        UpdateStats(dt);
        UpdateDodge(dt);
        CheckRun(m_moveDir, dt);
        UpdateModifiers();
    }

    public float GetAdrenaline() => m_adrenaline;
    public float GetEquipmentMaxAdrenaline() => m_equipmentModifierValues[10];
    public override float GetMaxAdrenaline() => BaseMaxAdrenaline + GetEquipmentMaxAdrenaline();
    public float GetMaxCarryWeight() => MaxCarryWeight;
    public Vector3 GetMoveDir() => m_moveDir;
    public bool InDodge() => m_dodgeTimer > 0f;
    public bool InAttack() => false;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    /// <summary>
    /// Fills the bar up to the maximum; a full bar starts the full-adrenaline effect of every
    /// worn trinket and empties.
    /// </summary>
    public override void AddAdrenaline(float amount)
    {
        float max = GetMaxAdrenaline();
        if (max <= 0f)
            return;

        m_adrenaline = Mathf.Clamp(m_adrenaline + amount, 0f, max);
        if (m_adrenaline < max)
            return;

        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(item => item.m_equipped &&
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket && item.m_shared.m_fullAdrenalineSE != null).ToList())
        {
            m_seman.AddStatusEffect(item.m_shared.m_fullAdrenalineSE, true);
        }

        m_adrenaline = 0f;
    }

    /// <summary>
    /// The first ten modifiers sum the worn items' fields; the eleventh is the worn trinket's
    /// maximum adrenaline.
    /// </summary>
    public void UpdateModifiers()
    {
        ItemDrop.ItemData[] worn = GetNativeEquipment().ToArray();
        for (int index = 0; index < s_equipmentModifierSourceFields.Length; index++)
            m_equipmentModifierValues[index] = worn.Sum(item => (float)s_equipmentModifierSourceFields[index].GetValue(item.m_shared));
        m_equipmentModifierValues[10] = m_trinketItem?.m_shared.m_maxAdrenaline ?? 0f;
    }

    /// <summary>
    /// Running spends stamina each second while there is some to spend.
    /// </summary>
    public bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_run || moveDir.magnitude < 0.1f)
            return false;

        float cost = RunStaminaDrain * dt;
        if (!HaveStamina(cost))
            return false;

        UseStamina(cost);
        return true;
    }

    public void Dodge()
    {
        m_queuedDodge = true;
    }

    public void UpdateDodge(float dt)
    {
        m_dodgeTimer = Mathf.Max(0f, m_dodgeTimer - dt);
        if (!m_queuedDodge)
            return;

        m_queuedDodge = false;
        if (!HaveStamina(DodgeStaminaUsage))
            return;

        UseStamina(DodgeStaminaUsage);
        m_dodgeTimer = DodgeTime;
    }

    public override void OnJump()
    {
        base.OnJump();
        UseStamina(JumpStaminaUsage);
    }

    /// <summary>
    /// Stamina comes back once a second has passed since it was last used, unless the player is
    /// attacking, dodging or carrying more than the maximum.
    /// </summary>
    public void UpdateStats(float dt)
    {
        bool encumbered = IsEncumbered();
        bool noRegen = (InAttack() || InDodge()) | encumbered;
        m_staminaRegenTimer += dt;
        if (!noRegen && m_staminaRegenTimer > StaminaRegenDelay)
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + StaminaRegen * dt);
    }

    public void RPC_OnTargeted(long sender, bool sensed, bool alerted)
    {
        m_sensed = sensed;
        m_alerted = alerted;
    }

    /// <summary>
    /// Weapons, shields and anything else worn are put on or taken off.
    /// </summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || !inventory.ContainsItem(item) || !item.IsEquipable())
            return;

        ToggleEquipped(item);
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item))
            return false;

        if (IsItemEquiped(item))
            UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>
    /// Puts on the items that the inventory marks as worn, as when a saved player is loaded.
    /// </summary>
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(item => item.m_equipped).ToList())
        {
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    public void OnSpawned(bool spawnValkyrie)
    {
        m_health = m_maxHealth;
        m_stamina = m_maxStamina;
        EquipInventoryItems();
    }

    /// <summary>
    /// Passes the worn items' names to the visible equipment.
    /// </summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.m_rightItem = m_rightItem?.m_shared.m_name ?? "";
        visEq.m_leftItem = m_leftItem?.m_shared.m_name ?? "";
        visEq.m_helmetItem = m_helmetItem?.m_shared.m_name ?? "";
        visEq.m_chestItem = m_chestItem?.m_shared.m_name ?? "";
        visEq.m_legItem = m_legItem?.m_shared.m_name ?? "";
        visEq.m_shoulderItem = m_shoulderItem?.m_shared.m_name ?? "";
        visEq.m_utilityItem = m_utilityItem?.m_shared.m_name ?? "";
        visEq.m_trinketItem = m_trinketItem?.m_shared.m_name ?? "";
    }

    /// <summary>
    /// Worn items that left the inventory are taken off.
    /// </summary>
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in GetNativeEquipment().Where(item => !m_inventory.ContainsItem(item)).ToList())
            UnequipItem(item, false);
    }

    /// <summary>
    /// A hit cancels a dodge that has not started yet.
    /// </summary>
    protected override void OnDamaged(HitData hit)
    {
        base.OnDamaged(hit);
        m_queuedDodge = false;
    }

    /// <summary>
    /// The dead player leaves a tombstone and a new one spawns.
    /// </summary>
    protected override void OnDeath()
    {
        CreateTombStone();
        bool local = this == m_localPlayer;
        Vector3 position = transform.position;
        Destroy(gameObject);
        if (local)
            Game.SpawnPlayer(position, true).OnSpawned(false);
    }

    /// <summary>
    /// Takes everything off, then moves the whole inventory into a new tombstone.
    /// </summary>
    public void CreateTombStone()
    {
        UnequipAllItems();
        GameObject gameObject = new GameObject("Player_tombstone");
        gameObject.transform.position = transform.position;
        TombStone tombStone = gameObject.AddComponent<TombStone>();
        tombStone.Setup(m_inventory.GetWidth(), m_inventory.GetHeight());
        tombStone.GetInventory().MoveAll(m_inventory);
    }
}
