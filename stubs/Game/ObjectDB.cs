// Stand-in for the game's ObjectDB, StatusEffect, SE_Demister and SEMan: a small catalogue of
// item prefabs and status effects, effects that run for a time, and the demister's light ball
// that drifts around its owner.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        StatusEffect wishbone = Effect(new StatusEffect(), "SE_Wishbone", 0f);
        StatusEffect belt = Effect(new StatusEffect(), "SE_BeltStrength", 0f);
        StatusEffect demister = Effect(new SE_Demister(), "SE_Demister", 0f);
        StatusEffect lesserRage = Effect(new StatusEffect(), "SE_TrinketLesser", 60f);
        StatusEffect greaterRage = Effect(new StatusEffect(), "SE_TrinketGreater", 90f);

        Weapon("Knife", "$item_knife", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives, 0.5f, 6f, 1f);
        Weapon("Sword", "$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, 1f, 10f, 1f);
        Weapon("Spear", "$item_spear", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears, 1f, 10f, 1f);
        Weapon("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 2f, 12f, 1f);
        Weapon("Axe", "$item_axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, 2f, 12f, 1f);
        Weapon("Atgeir", "$item_atgeir", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, 3f, 20f, 1.5f);
        Weapon("Battleaxe", "$item_battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, 4f, 25f, 2f);
        Weapon("Pickaxe", "$item_pickaxe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Pickaxes, 3f, 12f, 1f);
        Item("Shield", "$item_shield", ItemDrop.ItemData.ItemType.Shield, 4f).m_blockPower = 20f;
        Item("Helmet", "$item_helmet", ItemDrop.ItemData.ItemType.Helmet, 2f).m_heatResistanceModifier = 0.05f;
        Item("Chest", "$item_chest", ItemDrop.ItemData.ItemType.Chest, 8f).m_movementModifier = -0.05f;
        Item("Legs", "$item_legs", ItemDrop.ItemData.ItemType.Legs, 6f).m_movementModifier = -0.03f;
        Item("Cape", "$item_cape", ItemDrop.ItemData.ItemType.Shoulder, 1f).m_runStaminaModifier = -0.1f;
        ItemDrop.ItemData.SharedData wishboneItem = Item("Wishbone", "$item_wishbone", ItemDrop.ItemData.ItemType.Utility, 0.5f);
        wishboneItem.m_equipStatusEffect = wishbone;
        wishboneItem.m_sneakStaminaModifier = -0.1f;
        ItemDrop.ItemData.SharedData beltItem = Item("Belt", "$item_beltstrength", ItemDrop.ItemData.ItemType.Utility, 1f);
        beltItem.m_equipStatusEffect = belt;
        beltItem.m_jumpStaminaModifier = -0.1f;
        ItemDrop.ItemData.SharedData demisterItem = Item("Demister", "$item_demister", ItemDrop.ItemData.ItemType.Utility, 0.3f);
        demisterItem.m_equipStatusEffect = demister;
        demisterItem.m_swimStaminaModifier = -0.1f;
        ItemDrop.ItemData.SharedData lesser = Item("TrinketLesser", "$item_trinket_lesser", ItemDrop.ItemData.ItemType.Trinket, 0.5f);
        lesser.m_maxAdrenaline = 30f;
        lesser.m_fullAdrenalineSE = lesserRage;
        ItemDrop.ItemData.SharedData greater = Item("TrinketGreater", "$item_trinket_greater", ItemDrop.ItemData.ItemType.Trinket, 0.5f);
        greater.m_maxAdrenaline = 50f;
        greater.m_fullAdrenalineSE = greaterRage;
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 2f).m_maxStackSize = 50;
        Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 2f).m_maxStackSize = 50;
    }

    private void Start()
    {
        UpdateRegisters();
    }

    private StatusEffect Effect(StatusEffect effect, string name, float duration)
    {
        effect.name = name;
        effect.m_ttl = duration;
        m_StatusEffects.Add(effect);
        return effect;
    }

    private void Weapon(string prefabName, string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, float weight, float stamina, float adrenaline)
    {
        ItemDrop.ItemData.SharedData shared = Item(prefabName, name, type, weight);
        shared.m_skillType = skill;
        shared.m_blockPower = 5f;
        shared.m_attack = new Attack { m_attackStamina = stamina, m_attackAdrenaline = adrenaline };
    }

    /// <summary>
    /// An inactive prefab holding an ItemDrop whose item knows its prefab.
    /// </summary>
    private ItemDrop.ItemData.SharedData Item(string prefabName, string name, ItemDrop.ItemData.ItemType type, float weight)
    {
        GameObject prefab = new GameObject(prefabName);
        prefab.SetActive(false);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_weight = weight };
        drop.m_itemData.m_dropPrefab = prefab;
        m_items.Add(prefab);
        return drop.m_itemData.m_shared;
    }

    /// <summary>
    /// Indexes the prefabs by name.
    /// </summary>
    public void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (GameObject prefab in m_items)
            m_itemByName[prefab.name] = prefab;
    }

    public GameObject GetItemPrefab(string name) => m_itemByName.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public class StatusEffect : ScriptableObject
{
    /// <summary>
    /// Seconds the effect runs; 0 runs until it is removed.
    /// </summary>
    public float m_ttl;
    protected float m_time;
    protected Character m_character;
    private int m_nameHash;

    /// <summary>
    /// The hash of the name, worked out on first use (a cleared hash is worked out again).
    /// </summary>
    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            int hash = 5381;
            foreach (char c in name)
                hash = hash * 33 ^ c;
            m_nameHash = hash;
        }

        return m_nameHash;
    }

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public virtual void Stop()
    {
    }
}

public class SE_Demister : StatusEffect
{
    /// <summary>
    /// Radius that the ball's force field clears.
    /// </summary>
    private const float CoveredRange = 10f;

    public float m_noiseSpeed = 1f;
    public Vector3 m_offset = new Vector3(0f, 2f, 0f);
    public Vector3 m_offsetInterior = new Vector3(0f, 1.8f, 0f);
    public float m_ballMaxSpeed = 2f;
    public float m_ballAcceleration = 4f;
    private GameObject m_ballInstance;
    private Vector3 m_ballVel;

    public GameObject GetBall() => m_ballInstance;
    public Vector3 GetBallVelocity() => m_ballVel;

    /// <summary>
    /// The ball is made on the first update, then pulled towards the owner's position plus the
    /// offset and a noise, at no more than the maximum speed.
    /// </summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        Vector3 home = m_character.transform.position + m_offset;
        if (m_ballInstance == null)
        {
            m_ballInstance = new GameObject("demister_ball");
            m_ballInstance.transform.position = home;
            GameObject field = new GameObject("effects");
            field.transform.SetParent(m_ballInstance.transform, false);
            field.AddComponent<ParticleSystemForceField>().endRange = CoveredRange;
        }

        float phase = Time.time * m_noiseSpeed;
        Vector3 noise = new Vector3(Mathf.Sin(phase), Mathf.Sin(phase * 1.3f) * 0.5f, Mathf.Cos(phase));
        Vector3 toTarget = home + noise - m_ballInstance.transform.position;
        m_ballVel = Vector3.ClampMagnitude(m_ballVel + toTarget * (m_ballAcceleration * dt), m_ballMaxSpeed);
        m_ballInstance.transform.position += m_ballVel * dt;
    }

    public override void Stop()
    {
        if (m_ballInstance != null)
            Destroy(m_ballInstance);
        m_ballInstance = null;
    }
}

/// <summary>
/// The status effects of one character. Each added effect is a copy, so that characters never
/// share running state.
/// </summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public bool HaveStatusEffect(StatusEffect effect) => m_statusEffects.Any(running => running.NameHash() == effect.NameHash());

    public StatusEffect AddStatusEffect(StatusEffect effect, bool resetTime = false)
    {
        StatusEffect running = m_statusEffects.FirstOrDefault(candidate => candidate.NameHash() == effect.NameHash());
        if (running != null)
        {
            if (resetTime)
                running.Setup(m_character);
            return running;
        }

        StatusEffect copy = effect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public void RemoveStatusEffect(StatusEffect effect, bool quiet = false)
    {
        StatusEffect running = m_statusEffects.FirstOrDefault(candidate => candidate.NameHash() == effect.NameHash());
        if (running == null)
            return;

        running.Stop();
        m_statusEffects.Remove(running);
    }

    /// <summary>
    /// Runs each effect and ends the timed ones whose time is up.
    /// </summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
                RemoveStatusEffect(effect);
        }
    }
}
