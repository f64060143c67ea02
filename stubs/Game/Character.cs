// Stand-in for the game's Character, HitData, BaseAI, MonsterAI and Attack: health, stamina,
// jumping, status effects, damage between factions, a monster that targets and forgets, and
// weapon attacks that cost stamina, hurt enemies in reach and give adrenaline.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HitData
{
    public float m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters
    }

    protected const float JumpStaminaUsage = 10f;
    private const float JumpAirTime = 0.5f;

    private static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction = Faction.Players;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public bool m_swimming;
    protected float m_staminaRegenTimer;
    protected bool m_onGround = true;
    private float m_airTime;
    protected SEMan m_seman;
    protected ZNetView m_nview;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    /// <summary>
    /// Runs the status effects and lands a jump once its air time is over.
    /// </summary>
    public virtual void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (!m_onGround)
        {
            m_airTime += dt;
            if (m_airTime >= JumpAirTime)
                m_onGround = true;
        }
    }

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_health <= 0f;
    public float GetStamina() => m_stamina;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;

    public void Heal(float hp, bool showText = true)
    {
        if (!IsDead())
            m_health = Mathf.Min(m_maxHealth, m_health + hp);
    }

    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public void UseStamina(float amount)
    {
        m_stamina = Mathf.Max(0f, m_stamina - amount);
        m_staminaRegenTimer = 0f;
    }

    public virtual void AddAdrenaline(float amount)
    {
    }

    public virtual float GetMaxAdrenaline() => 0f;

    /// <summary>
    /// A blocking humanoid takes the blow on its blocker first; what is left hurts, and at no
    /// health the character dies.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (IsDead())
            return;
        if (this is Humanoid humanoid)
            humanoid.BlockAttack(hit, hit.GetAttacker());

        m_health = Mathf.Max(0f, m_health - hit.m_damage);
        OnDamaged(hit);
        if (IsDead())
            OnDeath();
    }

    /// <summary>
    /// Being hit holds back stamina regeneration.
    /// </summary>
    protected virtual void OnDamaged(HitData hit)
    {
        m_staminaRegenTimer = 0f;
    }

    protected virtual void OnDeath()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// The normal jump needs ground and its stamina; a hook jump (forced) checks the stamina on
    /// its own. Both leave the ground through OnJump.
    /// </summary>
    public void Jump(bool force = false)
    {
        if (!force)
        {
            if (!IsOnGround() || !HaveStamina(JumpStaminaUsage))
                return;
        }
        else if (!HaveStamina(JumpStaminaUsage))
        {
            return;
        }

        OnJump();
    }

    public virtual void OnJump()
    {
        m_onGround = false;
        m_airTime = 0f;
    }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// Characters of different factions are enemies; players are not each other's.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        return a != null && b != null && a.m_faction != b.m_faction;
    }
}

public class MonsterAI : BaseAI
{
    /// <summary>
    /// Seconds a monster keeps a target after it was last alerted to it.
    /// </summary>
    private const float TargetMemoryTime = 0.5f;

    private Character m_targetCreature;
    private float m_timeSinceAlerted;

    public Character GetTargetCreature() => m_targetCreature;

    /// <summary>
    /// The monster turns on the target and alerts it, as the game's targeting call does.
    /// </summary>
    public void SetTarget(Character target)
    {
        m_targetCreature = target;
        m_timeSinceAlerted = 0f;
        if (target is Player player)
            player.RPC_OnTargeted(0L, true, true);
    }

    private void Update()
    {
        UpdateTarget(Time.deltaTime);
    }

    private void UpdateTarget(float dt)
    {
        m_timeSinceAlerted += dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || m_timeSinceAlerted > TargetMemoryTime))
            m_targetCreature = null;
    }
}

public class Attack
{
    /// <summary>
    /// How far a hit reaches from the attacker.
    /// </summary>
    private const float AttackRange = 3f;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackStamina = 10f;
    public float m_attackAdrenaline = 1f;
    public float m_damage = 10f;

    /// <summary>
    /// Checks and spends the stamina, then hits: two-handed weapons hit all enemies in reach,
    /// others the nearest one.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (!character.HaveStamina(m_attackStamina))
            return false;

        character.UseStamina(m_attackStamina);
        if (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
            DoAreaAttack();
        else
            DoMeleeAttack();
        return true;
    }

    private List<Character> FindEnemiesInReach()
    {
        Vector3 origin = m_character.transform.position;
        return Character.GetAllCharacters()
            .Where(other => other != m_character && !other.IsDead() && BaseAI.IsEnemy(m_character, other) &&
                Vector3.Distance(origin, other.transform.position) <= AttackRange)
            .OrderBy(other => Vector3.Distance(origin, other.transform.position))
            .ToList();
    }

    public void DoMeleeAttack()
    {
        Character target = FindEnemiesInReach().FirstOrDefault();
        if (target == null)
            return;

        target.Damage(new HitData { m_damage = m_damage, m_attacker = m_character });
        m_character.AddAdrenaline(m_attackAdrenaline);
    }

    public void DoAreaAttack()
    {
        List<Character> targets = FindEnemiesInReach();
        foreach (Character target in targets)
            target.Damage(new HitData { m_damage = m_damage, m_attacker = m_character });
        if (targets.Count > 0)
            m_character.AddAdrenaline(m_attackAdrenaline);
    }
}
