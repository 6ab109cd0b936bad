// Stand-in for the game: hits and damage modifiers, skills, weapon attacks, projectiles and area hits.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Combat data and logic. HitData carries a hit's damage for each kind, the attacker and push and
/// stagger values, and ApplyResistance scales that damage by a target's modifiers. Attack.Start
/// first spends eitr and checks for ammo, then creates the start and trigger effects and runs a
/// melee, area or projectile attack according to m_attackType. Melee and area attacks build a
/// HitData for each target from the weapon and call Character.Damage at once. A projectile attack
/// spawns Projectile objects that copy that hit and deal it when their stepped raycasts meet a
/// collider, or when they reach water or the ground. Aoe damages each character within its radius
/// at most once, in a single pulse when it starts.
/// </summary>
public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, Backstab }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // A later pair only replaces a weaker claim: immunity beats resistance beats weakness.
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (var p in modifiers)
                switch (p.m_type)
                {
                    case DamageType.Blunt: Merge(ref m_blunt, p.m_modifier); break;
                    case DamageType.Slash: Merge(ref m_slash, p.m_modifier); break;
                    case DamageType.Pierce: Merge(ref m_pierce, p.m_modifier); break;
                    case DamageType.Chop: Merge(ref m_chop, p.m_modifier); break;
                    case DamageType.Pickaxe: Merge(ref m_pickaxe, p.m_modifier); break;
                    case DamageType.Fire: Merge(ref m_fire, p.m_modifier); break;
                    case DamageType.Frost: Merge(ref m_frost, p.m_modifier); break;
                    case DamageType.Lightning: Merge(ref m_lightning, p.m_modifier); break;
                    case DamageType.Poison: Merge(ref m_poison, p.m_modifier); break;
                    case DamageType.Spirit: Merge(ref m_spirit, p.m_modifier); break;
                }
        }

        static void Merge(ref DamageModifier have, DamageModifier add)
        {
            if (add == DamageModifier.Normal || have == DamageModifier.Immune || have == DamageModifier.Ignore) return;
            have = add;
        }

        public static float Multiplier(DamageModifier m) => m switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.Weak => 1.5f, DamageModifier.Immune => 0f,
            DamageModifier.VeryResistant => 0.25f, DamageModifier.VeryWeak => 2f,
            DamageModifier.SlightlyResistant => 0.75f, DamageModifier.SlightlyWeak => 1.25f, _ => 1f
        };
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true, m_blockable = true, m_ranged;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public Collider m_hitCollider;
    public ZDOID m_attacker;
    [NonSerialized] private Character m_attackerCharacter;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker ? attacker.GetZDOID() : default;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter && m_attackerCharacter.GetZDOID().Equals(m_attacker)) return m_attackerCharacter;
        if (m_attacker.Equals(default(ZDOID))) return null;
        foreach (var c in Character.GetAllCharacters())
            if (c && c.GetZDOID().Equals(m_attacker)) return m_attackerCharacter = c;
        return null;
    }

    // Scales each kind by its modifier and reports the one that changed the most damage.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        var significant = DamageModifier.Normal;
        float most = 0f;
        void One(ref float v, DamageModifier m)
        {
            if (v <= 0f) return;
            float before = v;
            v *= DamageModifiers.Multiplier(m);
            if (Mathf.Abs(before - v) > most) { most = Mathf.Abs(before - v); significant = m; }
        }
        One(ref m_damage.m_blunt, modifiers.m_blunt); One(ref m_damage.m_slash, modifiers.m_slash);
        One(ref m_damage.m_pierce, modifiers.m_pierce); One(ref m_damage.m_chop, modifiers.m_chop);
        One(ref m_damage.m_pickaxe, modifiers.m_pickaxe); One(ref m_damage.m_fire, modifiers.m_fire);
        One(ref m_damage.m_frost, modifiers.m_frost); One(ref m_damage.m_lightning, modifiers.m_lightning);
        One(ref m_damage.m_poison, modifiers.m_poison); One(ref m_damage.m_spirit, modifiers.m_spirit);
        significantModifier = significant;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Dodge = 108, All = 999 }
    readonly Dictionary<SkillType, float> m_levels = new();

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        m_levels.TryGetValue(skill, out var l);
        // Each call adds a tenth of the factor straight to the level, capped at 100. At factor 1,
        // for example, a level goes from 20 to 20.1. The public class instead gathers experience
        // and raises the level only when a threshold is reached.
        m_levels[skill] = Mathf.Min(100f, l + 0.1f * factor);
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f, m_attackEitr, m_attackRange = 1.5f, m_attackHeight = 1f, m_attackAngle = 90f, m_maxYAngle;
    public float m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f, m_projectileVel = 10f;
    public float m_drawDurationMin = 1f;   // a bow's: how long it is held to a full draw
    public int m_projectiles = 1;
    public bool m_consumeItem;
    public GameObject m_attackProjectile, m_spawnOnTrigger;
    public EffectList m_hitEffect = new(), m_startEffect = new(), m_triggerEffect = new(), m_burstEffect = new();

    [NonSerialized] private Humanoid m_character;
    [NonSerialized] private BaseAI m_baseAI;
    [NonSerialized] private ItemDrop.ItemData m_weapon, m_ammoItem;
    [NonSerialized] internal float m_time;

    public Attack Clone() => (Attack)MemberwiseClone();

    // The stand-in has no animation: an attack triggers as soon as it starts.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_baseAI = character.GetComponent<BaseAI>();
        m_weapon = weapon;
        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f && !character.HaveEitr(eitr)) return false;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && !UseAmmo(out _)) return false;
        character.UseEitr(eitr);
        var origin = GetAttackOrigin();
        m_startEffect.Create(origin.position, character.transform.rotation, origin);
        m_triggerEffect.Create(origin.position, character.transform.rotation);
        if (m_spawnOnTrigger) UnityEngine.Object.Instantiate(m_spawnOnTrigger, origin.position, character.transform.rotation);
        if (m_attackType is AttackType.Projectile or AttackType.TriggerProjectile) ProjectileAttack();
        else if (m_attackType == AttackType.Area) DoAreaAttack();
        else if (m_attackType != AttackType.None) DoMeleeAttack();
        if (m_consumeItem) character.GetInventory().RemoveItem(weapon, 1);
        return true;
    }

    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;

    private bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = m_character.GetAmmoItem();
        if (ammoItem == null || ammoItem.m_shared.m_ammoType != m_weapon.m_shared.m_ammoType) ammoItem = m_character.GetInventory().GetAmmoItem(m_weapon.m_shared.m_ammoType);
        m_ammoItem = ammoItem;
        if (ammoItem == null) return false;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        return true;
    }

    private Transform GetAttackOrigin() => m_character.transform;

    private HitData MakeHit(Character target)
    {
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType,
            m_point = target ? target.GetCenterPoint() : GetAttackOrigin().position,
            m_dir = m_character.GetLookDir(), m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier,
            m_staggerMultiplier = m_staggerMultiplier, m_toolTier = (short)m_weapon.m_shared.m_toolTier,
        };
        hit.m_damage.Modify(m_damageMultiplier);
        if (m_weapon.m_shared.m_attackStatusEffect) hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect.NameHash();
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }

    private void Hit(Character target)
    {
        var hit = MakeHit(target);
        target.Damage(hit);
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        m_character.RaiseSkill(hit.m_skill);
    }

    // Melee reaches the nearest enemy in front within range.
    private void DoMeleeAttack()
    {
        var origin = GetAttackOrigin().position;
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
        {
            if (!c || c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
            var to = c.transform.position - origin;
            float d = to.magnitude - c.GetRadius();
            to.y = 0f;
            if (d > m_attackRange || d >= bestDist || to.sqrMagnitude > 0.01f && Vector3.Angle(m_character.GetLookDir(), to) > m_attackAngle) continue;
            best = c; bestDist = d;
        }
        if (best) Hit(best);
    }

    private void DoAreaAttack()
    {
        var origin = GetAttackOrigin().position;
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (c && c != m_character && !c.IsDead() && BaseAI.IsEnemy(m_character, c)
                && Vector3.Distance(c.transform.position, origin) - c.GetRadius() <= m_attackRange) Hit(c);
    }

    private void ProjectileAttack()
    {
        if (!m_attackProjectile) return;
        var dir = m_character.GetLookDir();
        var from = m_character.GetEyePoint() + dir * (m_character.GetRadius() + 0.3f);
        for (int i = 0; i < m_projectiles; i++)
        {
            var go = UnityEngine.Object.Instantiate(m_attackProjectile, from, Quaternion.LookRotation(dir));
            var item = m_weapon.Clone();
            item.m_stack = 1;
            go.GetComponent<Projectile>()?.Setup(m_character, dir * m_projectileVel, -1f, MakeHit(null), item, m_ammoItem);
        }
    }
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe, m_attackForce, m_backstabBonus = 1f, m_gravity, m_rayRadius, m_ttl = 4f;
    public bool m_dodgeable, m_blockable, m_canHitWater, m_respawnItemOnHit;
    public string m_statusEffect = "";
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new(), m_hitWaterEffects = new();
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new();
    public ItemDrop.ItemData m_spawnItem;
    private Character m_owner;
    private Vector3 m_vel;
    private bool m_didHit;
    private short m_toolTier;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_skill = hitData.m_skill;
            m_toolTier = hitData.m_toolTier;
        }
        if (item != null && m_respawnItemOnHit) m_spawnItem = item;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        if (!collider) return null;
        var c = collider.GetComponentInParent<Character>();
        return c ? c.gameObject : collider.gameObject;
    }

    private static int s_rayMask;

    // Straight flight (with optional gravity): the first collider on the path (not its own or its owner's), or water.
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Remove(); return; }
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "vehicle", "hitbox");
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position, to = from + m_vel * dt, seg = to - from;
        if (seg.sqrMagnitude > 0f)
            foreach (var h in Physics.RaycastAll(from, seg, seg.magnitude, s_rayMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (!Own(h.collider)) { transform.position = h.point; OnHit(h.collider, h.point, false, h.normal); return; }
        // The ray's radius: anything else within it at the step's end counts too.
        if (m_rayRadius > 0f)
            foreach (var c in Physics.OverlapSphere(to, m_rayRadius, s_rayMask, QueryTriggerInteraction.Ignore))
                if (!Own(c)) { transform.position = to; OnHit(c, to, false, -seg.normalized); return; }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
        float water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : float.MinValue;
        if (m_canHitWater && to.y <= water) OnHit(null, new Vector3(to.x, water, to.z), true, Vector3.up);
        else if (to.y < Character.GroundHeight(to) - 0.5f) OnHit(null, to, false, Vector3.up);
    }

    private bool Own(Collider c) => c.transform.IsChildOf(transform) || m_owner && c.transform.IsChildOf(m_owner.transform);

    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        var target = FindHitObject(collider)?.GetComponent<Character>();
        if (target && m_damage.GetTotalDamage() > 0f) target.Damage(MakeHit(collider, hitPoint));
        if (m_aoe > 0f)
            foreach (var c in Character.GetAllCharacters().ToArray())
                if (c && c != target && c != m_owner && Vector3.Distance(c.GetCenterPoint(), hitPoint) <= m_aoe && BaseAI.IsEnemy(m_owner, c))
                    c.Damage(MakeHit(c.GetComponent<Collider>(), hitPoint));
        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.LookRotation(normal));
        if (m_spawnOnHit) Instantiate(m_spawnOnHit, hitPoint, Quaternion.LookRotation(normal));
        if (m_randomSpawnOnHit.Count > 0) Instantiate(m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)], hitPoint, Quaternion.identity);
        if (m_respawnItemOnHit && m_spawnItem != null)
            ItemDrop.DropItem(m_spawnItem, 0, new Vector3(hitPoint.x, Mathf.Max(Character.GroundHeight(hitPoint), water ? hitPoint.y : float.MinValue) + 0.1f, hitPoint.z), transform.rotation);
        Remove();
    }

    private HitData MakeHit(Collider collider, Vector3 point)
    {
        var hit = new HitData
        {
            m_damage = m_damage, m_point = point, m_dir = m_vel.normalized, m_pushForce = m_attackForce, m_ranged = true,
            m_backstabBonus = m_backstabBonus, m_skill = m_skill, m_dodgeable = m_dodgeable, m_blockable = m_blockable,
            m_hitCollider = collider, m_toolTier = m_toolTier,
            m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode(),
        };
        hit.SetAttacker(m_owner);
        return hit;
    }

    private void Remove()
    {
        var nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f, m_ttl = 4f;
    public string m_statusEffect = "";
    public EffectList m_hitEffects = new(), m_initiateEffect = new();
    private Character m_owner;
    private readonly List<Character> m_hitList = new();

    public void Setup(Character owner) => m_owner = owner;

    // One pulse on start over every character in the radius, then it expires.
    private void Start()
    {
        m_initiateEffect.Create(transform.position, transform.rotation);
        foreach (var c in Character.GetAllCharacters().ToArray())
            if (c && c != m_owner && Vector3.Distance(c.GetCenterPoint(), transform.position) <= m_radius + c.GetRadius())
                OnHit(c.GetComponent<Collider>(), c.GetCenterPoint());
        if (m_ttl > 0f) Destroy(gameObject, m_ttl);
    }

    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        var c = Projectile.FindHitObject(collider)?.GetComponent<Character>();
        if (!c || m_hitList.Contains(c)) return false;
        m_hitList.Add(c);
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized, m_hitCollider = collider };
        if (!string.IsNullOrEmpty(m_statusEffect)) hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
        hit.SetAttacker(m_owner);
        c.Damage(hit);
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        return true;
    }
}
