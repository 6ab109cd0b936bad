// Stand-in for the game: characters (health, damage with modifiers, death and drops, stagger, movement, standing on a
// ship's deck, status effects), humanoids (inventory, equipment, attacks, a bow's draw) and players (stamina, eitr, foods,
// hover, messages, sleep, crouch, emotes, a ship's helm).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_aiSkipTarget, m_hideHud, m_canSwim = true, m_flying;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f, m_walkSpeed = 2f, m_runSpeed = 5f, m_swimDepth = 1f, m_staggerDamageFactor;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new(), m_critHitEffects = new(), m_backstabHitEffects = new(), m_deathEffects = new(), m_jumpEffects = new();
    [NonSerialized] public Action m_onDeath;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected GameObject m_visual;
    protected Animator m_animator;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected Vector3 m_moveDir, m_lookDir = Vector3.forward, m_velocity;
    protected bool m_run, m_dead;
    protected float m_maxHealth = -1f, m_curHealth, m_staggerDamage, m_staggerTimer, m_fallSpeed;
    protected Collider m_lastGroundCollider;
    private static readonly int s_vehicleMask = LayerMask.GetMask("vehicle");

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        var visual = transform.Find("Visual");
        m_visual = visual ? visual.gameObject : gameObject;
        m_animator = m_visual.GetComponentInChildren<Animator>(true);
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        if (m_maxHealth < 0f) { m_maxHealth = m_health; m_curHealth = m_health; }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public static float GroundHeight(Vector3 p) =>
        ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(p, out float h) ? h : 0f;

    private void FixedUpdate() => CustomFixedUpdate(Time.deltaTime);

    // The lowest a character stands here: the ground, or the swim depth under the water surface.
    protected float FloorHeight(Vector3 p)
    {
        float ground = GroundHeight(p);
        float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel - m_swimDepth : float.MinValue;
        return m_canSwim && water > ground ? water : ground;
    }

    // One physics step: status effects, stagger, walking along the move direction, falling, and the death check.
    public void CustomFixedUpdate(float dt)
    {
        if (m_nview && !m_nview.IsValid()) return;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        var before = transform.position;
        var pos = before;
        var dir = m_moveDir;
        dir.y = 0f;
        if (!IsDead() && !IsStaggering() && dir.sqrMagnitude > 0.0001f)
        {
            float speed = m_run ? m_runSpeed : m_walkSpeed;
            m_seman.ApplyStatusEffectSpeedMods(ref speed, dir);
            pos += dir.normalized * (Mathf.Min(1f, dir.magnitude) * speed * dt);
            transform.rotation = Quaternion.LookRotation(dir.normalized);
            m_lookDir = dir.normalized;
        }
        float floor = Mathf.Max(FloorHeight(pos), DeckHeight(pos));
        if (!m_flying && (!m_body || m_body.useGravity) && pos.y > floor + 0.01f) { m_fallSpeed += 9.81f * dt; pos.y = Mathf.Max(floor, pos.y - m_fallSpeed * dt); }
        else if (!m_flying && pos.y < floor) { m_fallSpeed = 0f; pos.y = floor; }
        else m_fallSpeed = 0f;
        if (pos != before) transform.position = pos;
        m_velocity = dt > 0f ? (transform.position - before) / dt : Vector3.zero;
        if (!m_dead && GetHealth() <= 0f) OnDeath();
    }

    // A ship's deck up to a step (2 m) above the feet carries the character: it climbs aboard and stands on it.
    private float DeckHeight(Vector3 p)
    {
        m_lastGroundCollider = null;
        if (Ship.s_currentShips.Count == 0 || !Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out var hit, 2.5f, s_vehicleMask, QueryTriggerInteraction.Ignore))
            return float.MinValue;
        m_lastGroundCollider = hit.collider;
        return hit.point.y;
    }

    public Ship GetStandingOnShip() => m_lastGroundCollider ? m_lastGroundCollider.GetComponentInParent<Ship>() : null;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : default;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");
    public void SetTamed(bool tamed) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed); }
    public bool IsDead() => m_dead || GetHealth() <= 0f;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsOnGround() => !m_flying && transform.position.y <= GroundHeight(transform.position) + 0.2f;
    public bool IsSwimming() => m_canSwim && FloorHeight(transform.position) > GroundHeight(transform.position) && transform.position.y <= FloorHeight(transform.position) + 0.2f;
    /// <summary>
    /// Always false here. In the game, a character counts as indoors when it stands in the high
    /// dungeon layer.
    /// </summary>
    public bool InInterior() => false;
    public virtual bool IsAttached() => false;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsTeleporting() => false;
    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance.GetBiome(transform.position);

    public float GetHealth() => m_curHealth;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_curHealth / m_maxHealth : 0f;
    public void SetHealth(float health) => m_curHealth = Mathf.Min(health, m_maxHealth);
    public void SetMaxHealth(float health) { m_maxHealth = health; if (m_curHealth > health) m_curHealth = health; }
    public void Heal(float hp, bool showText = true) { if (hp > 0f && !IsDead()) SetHealth(Mathf.Min(m_maxHealth, m_curHealth + hp)); }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetComponent<Skills>()?.RaiseSkill(skill, value);

    public Vector3 GetVelocity() => m_velocity;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public Vector3 GetLookDir() => m_lookDir;

    // The look direction keeps its pitch (aiming); the body only turns around the vertical.
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 0.0001f) return;
        m_lookDir = dir.normalized;
        var flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat.normalized);
    }

    public float GetRadius() => m_collider ? m_collider.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z) : 0.5f;
    public float GetHeight() => m_collider ? m_collider.height * transform.lossyScale.y : 2f;
    public Vector3 GetCenterPoint() => m_collider ? transform.TransformPoint(m_collider.center) : transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetTopPoint() => GetCenterPoint() + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetEyePoint() => transform.position + Vector3.up * (GetHeight() * 0.9f);
    public Vector3 GetHeadPoint() => GetTopPoint();

    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_name;

    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    public void Damage(HitData hit)
    {
        if (m_nview && !m_nview.IsValid()) return;
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || IsTeleporting()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_blockable && this is Humanoid h)
        {
            h.RefreshBlockTimer();
            if (h.BlockAttack(hit, attacker)) return;
        }
        var mods = GetDamageModifiers();
        m_seman.ApplyDamageMods(ref mods);
        hit.ApplyResistance(mods, out var significant);
        m_seman.OnDamaged(hit, attacker);
        float damage = hit.GetTotalDamage();
        if (hit.m_hitType == HitData.HitType.Backstab || hit.m_backstabBonus > 1f && m_baseAI && !m_baseAI.IsAlerted())
        {
            hit.m_damage.Modify(Mathf.Max(1f, hit.m_backstabBonus));
            m_backstabHitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        ApplyDamage(hit, true, true, significant);
        AddStaggerDamage(damage * hit.m_staggerMultiplier, hit.m_dir);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        if (attacker && m_baseAI) m_baseAI.SetAlerted(true);
    }

    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
    }

    private void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
    }

    public void Stagger(Vector3 forceDirection) { if (!m_nview || m_nview.IsValid()) RPC_Stagger(0L, forceDirection); }

    private void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsDead()) return;
        m_staggerTimer = 1f;
        m_staggerDamage = 0f;
    }

    // Death: effects, the boss key, drops (CharacterDrop listens), then the body goes.
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        m_onDeath?.Invoke();
        if (m_nview && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new(), m_equipEffects = new();

    protected Inventory m_inventory = new("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem;
    protected VisEquipment m_visEquipment;
    protected bool m_blocking, m_attackHold;
    protected float m_blockTimer = 9999f, m_blockStart, m_attackEnd, m_attackDrawTime;
    protected Attack m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, m_inventory.GetWidth(), m_inventory.GetHeight());
    }

    protected virtual void Start()
    {
        if (IsPlayer() || m_inventory.NrOfItems() > 0) return;
        foreach (var prefab in m_defaultItems.Concat(m_randomWeapon.Take(1)))
            if (prefab && prefab.GetComponent<ItemDrop>() is ItemDrop drop)
            {
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                if (m_inventory.AddItem(item)) EquipItem(item, false);
            }
    }

    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => Time.time < m_attackEnd;
    public bool IsBlocking() => m_blocking;
    public void SetBlocking(bool block) { if (block && !m_blocking) m_blockStart = Time.time; m_blocking = block; }
    internal void RefreshBlockTimer() => m_blockTimer = m_blocking ? Time.time - m_blockStart : 9999f;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    // A bow held drawn: the time held over its attack's draw time, up to a full draw.
    public float GetAttackDrawPercentage()
    {
        var weapon = GetCurrentWeapon();
        if (m_attackDrawTime <= 0f || !IsBow(weapon)) return 0f;
        float duration = weapon.m_shared.m_attack.m_drawDurationMin;
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    private static bool IsBow(ItemDrop.ItemData weapon) => weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

    // The attack button held down or let go: a bow draws while it is held and fires when it is let go.
    public void SetAttackHold(bool hold)
    {
        if (!hold && m_attackHold && m_attackDrawTime > 0f && IsBow(GetCurrentWeapon())) StartAttack(null, false);
        m_attackHold = hold;
        if (!hold) m_attackDrawTime = 0f;
    }

    // Per frame: the draw goes on while the attack is held with a bow.
    protected void UpdateAttackDraw(float dt) => m_attackDrawTime = m_attackHold && IsBow(GetCurrentWeapon()) ? m_attackDrawTime + dt : 0f;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    // The weapon's attack (or its secondary) runs at once; a thrown item leaves the hand when its stack runs out.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering()) return false;
        var weapon = GetCurrentWeapon();
        var attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || attack.m_attackType == Attack.AttackType.None && !attack.m_attackProjectile) return false;
        float stamina = attack.m_attackStamina;
        m_seman.ModifyAttackStaminaUsage(stamina, ref stamina);
        if (!HaveStamina(stamina)) return false;
        if (target) SetLookDir(target.GetCenterPoint() - GetEyePoint());
        m_currentAttack = attack.Clone();
        if (!m_currentAttack.Start(this, weapon)) { m_currentAttack = null; return false; }
        UseStamina(stamina);
        // Every attack lasts a fixed 0.5 s. In the game, its length follows the attack animation.
        m_attackEnd = Time.time + 0.5f;
        if (!m_inventory.ContainsItem(weapon)) UnequipItem(weapon, false);
        return true;
    }

    internal bool BlockAttack(HitData hit, Character attacker)
    {
        // Any hit from the front is stopped whole while blocking, with no stamina cost, block
        // power or parry. In the game, blocking spends stamina and reduces the damage by the
        // shield's block power.
        if (!IsBlocking() || Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        m_equipEffects.Create(hit.m_point, Quaternion.identity);
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem
        || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool:
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        if (m_visEquipment) m_visEquipment.SetItem(item.m_shared.m_itemType, item.m_dropPrefab ? item.m_dropPrefab.name : "");
        if (triggerEquipEffects) m_equipEffects.Create(transform.position, Quaternion.identity);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_shoulderItem == item) m_shoulderItem = null;
        else if (m_utilityItem == item) m_utilityItem = null;
        else if (m_ammoItem == item) m_ammoItem = null;
        else return;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash(), true);
        if (m_visEquipment) m_visEquipment.SetItem(item.m_shared.m_itemType, "");
        if (triggerEquipEffects) m_equipEffects.Create(transform.position, Quaternion.identity);
    }

    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem })
            UnequipItem(item, false);
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        int stack = drop ? drop.m_itemData.m_stack : 0;
        if (!drop || !m_inventory.AddItem(drop.m_itemData)) return false;
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        if (this is Player p) p.ShowPickupMessage(drop.m_itemData, stack);
        var nview = go.GetComponent<ZNetView>();
        if (nview && nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    private static long s_nextPlayerID = 1;

    public float m_baseHP = 25f, m_baseStamina = 50f, m_staminaRegen = 6f, m_eitrRegen = 2f, m_autoPickupRange = 2f, m_interactRange = 5f;
    public Dictionary<string, string> m_customData = new();

    private long m_playerID;
    private string m_playerName = "Player";
    private float m_stamina = 50f, m_maxStamina = 50f, m_eitr, m_maxEitr, m_dodgeTimer;
    private bool m_sleeping, m_godMode, m_crouching;
    private string m_emoteState = "";
    private Vector3 m_emotePoint;
    private readonly List<Food> m_foods = new();
    private GameObject m_hovering;
    private ShipControlls m_shipControl;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        if (m_playerID == 0) m_playerID = s_nextPlayerID++;
        SetMaxHealth(m_baseHP);
        SetHealth(m_baseHP);
        m_maxStamina = m_stamina = m_baseStamina;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(p => p && p.m_playerID == playerID);
    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        s_players.Where(p => p && Vector3.Distance(p.transform.position, point) < maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Any(p => p && Vector3.Distance(p.transform.position, point) < range);
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) =>
        players.AddRange(s_players.Where(p => p && Vector3.Distance(p.transform.position, point) < range));

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }

    /// <summary>
    /// Empty here. In the game, spawning plays the spawn effects and can bring in the valkyrie.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie = false) { }

    // Per frame: a pending respawn, dodge, the bow's draw, an emote ended by moving, foods, stamina and eitr regen,
    // auto pickup and what the player faces.
    public void Update()
    {
        float dt = Time.deltaTime;
        // A dead player revives in place on the next frame with full health and stamina. In the
        // game, the body is removed and the player respawns through the game's respawn flow.
        if (m_dead)
        {
            m_dead = false;
            SetHealth(GetMaxHealth());
            m_stamina = m_maxStamina;
            return;
        }
        TakeInput();
        UpdateDodge(dt);
        UpdateAttackDraw(dt);
        if (InEmote() && (Utils.DistanceXZ(transform.position, m_emotePoint) > 0.1f || InAttack())) StopEmote();
        UpdateFood(dt);
        // Stamina regenerates every frame with no pause. In the game, regeneration waits for a
        // short delay after stamina is spent.
        float regen = m_staminaRegen;
        m_seman.ModifyStaminaRegen(ref regen);
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + regen * dt);
        float eitr = m_eitrRegen;
        m_seman.ModifyEitrRegen(ref eitr);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + eitr * dt);
        AutoPickup();
        m_hovering = FindHoverObject();
    }

    /// <summary>
    /// Always true here. In the game, input is refused while chat, the console, menus or the
    /// inventory have focus.
    /// </summary>
    private bool TakeInput() => true;

    private void UpdateDodge(float dt)
    {
        if (m_dodgeTimer <= 0f) return;
        m_dodgeTimer -= dt;
        if (m_dodgeTimer <= 0f) OnDodgeMortal();
    }

    private void OnDodgeMortal() => m_dodgeTimer = 0f;

    public void Dodge(Vector3 dir)
    {
        if (InDodge()) return;
        m_dodgeTimer = 0.5f;
        // Moves the body 2 m at once and costs no stamina. In the game, a dodge is an animated
        // roll that costs stamina.
        transform.position += new Vector3(dir.x, 0f, dir.z).normalized * 2f;
    }

    public override bool InDodge() => m_dodgeTimer > 0f;
    public override bool IsDodgeInvincible() => m_dodgeTimer > 0f;
    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InCutscene() => false;
    public bool IsCrouching() => m_crouching;
    public void SetCrouch(bool crouch) => m_crouching = crouch;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0f;
    public bool IsSitting() => m_emoteState == "sit";
    public bool InEmote() => m_emoteState != "";
    public void StartEmote(string emote) { m_emoteState = emote; m_emotePoint = transform.position; }
    public void StopEmote() => m_emoteState = "";
    // At a ship's helm while within its reach; taking the helm puts the player at its attach point.
    public bool IsAttachedToShip() => m_shipControl && m_shipControl.InUseDistance(this);
    public Ship GetControlledShip() => IsAttachedToShip() ? m_shipControl.GetShip() : null;
    public void StartShipControl(ShipControlls shipControl)
    {
        m_shipControl = shipControl;
        TeleportTo(shipControl.m_attachPoint.position, shipControl.m_attachPoint.rotation, false);
    }
    public void StopShipControl() => m_shipControl = null;
    public bool IsSleeping() => m_sleeping;
    public void SetSleeping(bool sleep) => m_sleeping = sleep;

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public override bool HaveStamina(float amount = 0f) => m_godMode || m_stamina >= amount;
    public override void UseStamina(float stamina) { if (!m_godMode) m_stamina = Mathf.Max(0f, m_stamina - stamina); }
    public override bool HaveEitr(float amount = 0f) => m_godMode || m_eitr >= amount;
    public override void UseEitr(float eitr) { if (!m_godMode) m_eitr = Mathf.Max(0f, m_eitr - eitr); }

    public List<Food> GetFoods() => m_foods;

    private bool EatFood(ItemDrop.ItemData item)
    {
        // A food already eaten is always refused. In the game, the same food can be eaten again
        // once it is running low.
        if (m_foods.Count >= 3 || m_foods.Any(f => f.m_name == item.m_shared.m_name)) return false;
        var s = item.m_shared;
        m_foods.Add(new Food { m_name = s.m_name, m_item = item.Clone(), m_time = s.m_foodBurnTime, m_health = s.m_food, m_stamina = s.m_foodStamina, m_eitr = s.m_foodEitr });
        UpdateFoodMax();
        Heal(s.m_food);
        AddStamina(s.m_foodStamina);
        AddEitr(s.m_foodEitr);
        return true;
    }

    private void UpdateFood(float dt)
    {
        if (m_foods.Count == 0) return;
        foreach (var f in m_foods) f.m_time -= dt;
        if (m_foods.RemoveAll(f => f.m_time <= 0f) > 0) UpdateFoodMax();
    }

    private void UpdateFoodMax()
    {
        SetMaxHealth(m_baseHP + m_foods.Sum(f => f.m_health));
        m_maxStamina = m_baseStamina + m_foods.Sum(f => f.m_stamina);
        m_maxEitr = m_foods.Sum(f => f.m_eitr);
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null) return false;
        var s = item.m_shared;
        if ((s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f) && !EatFood(item)) return false;
        if (s.m_consumeStatusEffect) m_seman.AddStatusEffect(s.m_consumeStatusEffect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }

    // Right-click: consumables are eaten, equipables toggle.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
        else if (IsItemEquiped(item)) UnequipItem(item);
        else if (item.IsEquipable()) EquipItem(item);
    }

    /// <summary>
    /// Moves at once, whatever distantTeleport says. In the game, a distant teleport waits for the
    /// target area to load.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        m_lookDir = rot * Vector3.forward;
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Messages are printed to standard output for the local player only. In the game, they
        // appear on screen through MessageHud.
        if (this == m_localPlayer && !string.IsNullOrEmpty(msg)) System.Console.WriteLine($"[message] {msg}" + (amount > 1 ? $" x{amount}" : ""));
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "Picked up " + item.m_shared.m_name, amount);
    public void ShowRemovedMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "Removed " + item.m_shared.m_name, amount);

    public GameObject GetHoverObject() => m_hovering;

    // The nearest hoverable or interactable thing within reach in front of the player.
    private GameObject FindHoverObject()
    {
        var eye = transform.position;
        var look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        GameObject best = null;
        float bestDist = m_interactRange;
        // Searches every enabled MonoBehaviour within reach of the player's feet. In the game, the
        // hover object is found by raycasts from the camera.
        foreach (var mb in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (mb is not (Hoverable or Interactable) || !mb.enabled || !mb.gameObject.activeInHierarchy || mb.transform.IsChildOf(transform)) continue;
            var to = mb.transform.position - eye;
            float d = to.magnitude;   // nearest in 3D: what hangs overhead is farther than what stands in front
            to.y = 0f;
            if (d > bestDist || to.magnitude > 0.5f && look.sqrMagnitude > 0f && Vector3.Angle(look, to) > 60f) continue;
            best = mb.gameObject; bestDist = d;
        }
        return best;
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go && TakeInput()) go.GetComponentInParent<Interactable>()?.Interact(this, hold, alt);
    }

    private void AutoPickup()
    {
        foreach (var drop in ItemDrop.s_instances.ToArray())
            if (drop && drop.m_autoPickup && drop.CanPickup() && Vector3.Distance(drop.transform.position, transform.position) < m_autoPickupRange
                && m_inventory.CanAddItem(drop.m_itemData))
                Pickup(drop.gameObject);
    }

    /// <summary>
    /// Always false here. In the game, this starts the selected guardian power when one is ready.
    /// </summary>
    public bool StartGuardianPower() => false;

    protected override void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        CreateTombStone();
        Message(MessageHud.MessageType.Center, "You died");
    }

    /// <summary>
    /// Empty here, so death leaves no tombstone and the inventory stays with the player. In the
    /// game, the tombstone takes the player's items.
    /// </summary>
    public void CreateTombStone() { }

    /// <summary>
    /// Writes only the name, custom data and inventory, in that order. This is not the game's save
    /// format, which starts with a version number and holds much more.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_playerName);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_playerName = pkg.ReadString();
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
        // What was worn is put on again.
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) { item.m_equipped = false; EquipItem(item, false); }
    }
}
