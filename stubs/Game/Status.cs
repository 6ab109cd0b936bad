// Stand-in for the game: status effects on a character (time, ttl, per-frame update, removal) and their stat changes.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character) => m_character = character;

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
        => Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect) return null;
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have) { if (resetTime) have.ResetTime(); return have; }
        return Start(statusEffect, itemLevel, skillLevel);
    }

    private StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        var have = GetStatusEffect(nameHash);
        if (have) { if (resetTime) have.ResetTime(); return have; }
        var template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? Start(template, itemLevel, skillLevel) : null;
    }

    private StatusEffect Start(StatusEffect template, int itemLevel, float skillLevel)
    {
        var se = template.Clone();
        m_statusEffects.Add(se);
        se.SetLevel(itemLevel, skillLevel);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (!se || !m_statusEffects.Remove(se)) return false;
        if (!quiet) se.Stop();
        return true;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se && se.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref mods); }
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifyStaminaRegen(ref float regen) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref regen); }
    public void ModifyEitrRegen(ref float regen) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref regen); }
    public void ModifyAttackStaminaUsage(float baseUse, ref float use) { foreach (var se in m_statusEffects) se.ModifyAttackStaminaUsage(baseUse, ref use); }
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker); }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new(), m_stopEffects = new();
    public Character m_character;
    protected float m_time;

    public StatusEffect Clone()
    {
        var se = Instantiate(this);
        se.name = name;
        return se;
    }

    public int NameHash() => name.GetStableHashCode();
    public virtual void SetLevel(int itemLevel, float skillLevel) { }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ResetTime() => m_time = 0f;
    public virtual void Stop() { if (m_character) m_stopEffects.Create(m_character.GetCenterPoint(), m_character.transform.rotation); }
    public float GetRemaningTime() => m_ttl - m_time;

    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int t = Mathf.CeilToInt(time), m = t / 60, s = t % 60;   // whole seconds first, so 179.9 s reads 3:00
        return m > 0 || alwaysShowMinutes ? $"{m}:{s:00}" : sufix ? $"{s}s" : s.ToString();
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hit) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyStealth(float baseStealth, ref float stealth) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public class SE_Stats : StatusEffect
{
    /// <summary>
    /// Nothing in this stub reads m_healthRegenMultiplier, since it has no health-regen hook, while
    /// the game's stats effect scales the wearer's health regeneration by it.
    /// </summary>
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f, m_speedModifier;
    public List<HitData.DamageModPair> m_mods = new();

    public override void Setup(Character character) => base.Setup(character);
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hit)
    {
        if (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill != Skills.SkillType.None && m_modifyAttackSkill == skill)
            hit.m_damage.Modify(m_damageModifier);
    }
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrRegen) => eitrRegen *= m_eitrRegenMultiplier;
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
}

/// <summary>
/// The game's rested effect works out its ttl from the comfort level in Setup and ResetTime; here
/// both only call the base, so the ttl stays at whatever m_ttl was given.
/// </summary>
public class SE_Rested : SE_Stats
{
    public override void Setup(Character character) => base.Setup(character);
    public override void ResetTime() => base.ResetTime();
}

// Soaks incoming damage until its absorb budget is spent, then breaks.
public class SE_Shield : StatusEffect
{
    /// <summary>
    /// SetLevel is not overridden, so the skill level that SEMan passes in never raises the absorb
    /// budget, whereas the game's shield grows with the caster's skill.
    /// </summary>
    public float m_absorbDamage = 100f, m_absorbDamageWorldLevel;
    public EffectList m_breakEffects = new(), m_hitEffects = new();
    private float m_absorbed;
    private bool m_broken;

    public override bool IsDone() => m_broken || base.IsDone();

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float budget = m_absorbDamage + m_absorbDamageWorldLevel * Game.m_worldLevel - m_absorbed;
        float total = hit.GetTotalDamage();
        if (budget <= 0f || total <= 0f) return;
        float taken = Mathf.Min(total, budget);
        m_absorbed += taken;
        hit.m_damage.Modify(1f - taken / total);
        m_hitEffects.Create(hit.m_point, Quaternion.identity);
        if (taken >= budget) { m_broken = true; m_breakEffects.Create(m_character.GetCenterPoint(), Quaternion.identity); }
    }
}
