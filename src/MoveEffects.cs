using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// A move that buffs or debuffs becomes a status effect on its target.
/// Applying the move again while the effect lasts moves it up a stack: full amount, then 1.5x, then 1.75x.
/// </summary>
internal static class MoveEffects
{
    /// <summary>stat-influence multiplier of each stack, first to last</summary>
    private static readonly float[] StackTotal = { 1f, 1.5f, 1.75f };

    /// <summary>
    /// Keyed by effect name, one entry per move and stack; Reload only refreshes effects found
    /// here, so a move whose stat was empty at Register never gets one later.
    /// </summary>
    private static readonly Dictionary<string, SE_Stats> Effects = new();

    /// <summary>
    /// Stack 1 keeps the bare name and later stacks add "_2", "_3"; Apply and Reload find effects
    /// by these exact names.
    /// </summary>
    public static string EffectName(MoveDef m, int stack = 1) => "PH_SE_" + m.id + (stack > 1 ? "_" + stack : "");

    /// <summary>build one status effect per move and stack</summary>
    public static void Register()
    {
        foreach (MoveDef def in GameData.Moves.Values)
        {
            // Moves with no stat get no status effect, so Apply returns false for them.
            if (string.IsNullOrEmpty(def.stat)) continue;
            for (int s = 1; s <= StackTotal.Length; s++)
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = EffectName(def, s);
                Effects[se.name] = se;
                Update(se, def, StackTotal[s - 1]);
                se.m_icon = Icon(def);
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
        }
    }

    /// <summary>status icon picked by the move's stat</summary>
    private static Sprite Icon(MoveDef m)
    {
        // Any stat not named here, damageTaken included, falls back to the shield icon.
        string id = m.stat == "damageDealt" ? "sword" : m.stat == "speed" ? "boot" : m.stat == "staminaRegen" ? "horn" : "shield";
        Sprite s = ItemIcons.Item("se_" + id + "_down");
        if (s == null) Jotunn.Logger.LogWarning($"[Pokeheim] move {m.id}: no status icon for {m.stat}");
        return s;
    }

    /// <summary>refill names/tooltips/numbers after all the csv files are read</summary>
    public static void Reload()
    {
        foreach (MoveDef def in GameData.Moves.Values)
            for (int s = 1; s <= StackTotal.Length; s++)
                if (Effects.TryGetValue(EffectName(def, s), out SE_Stats se)) Update(se, def, StackTotal[s - 1]);
    }

    private static void Update(SE_Stats se, MoveDef m, float k)
    {
        // Worked number: amount 0.2 on stack 2 gives 0.2 * 1.5 = 0.3.
        float a = m.amount * k;
        se.m_name = m.name;
        se.m_tooltip = $"{m.name}: {m.stat} {a:+0.##;-0.##}";
        se.m_ttl = m.duration;
        // reset to neutral, then set for the matching stat
        se.m_modifyAttackSkill = 0;
        se.m_damageModifier = 1f;
        se.m_speedModifier = 0f;
        se.m_staminaRegenMultiplier = 1f;
        se.m_mods = new List<HitData.DamageModPair>();
        // Drops any earlier damage-taken entry so a move whose stat changed on reload stops
        // scaling hits.
        Taken.Remove(se.name.GetStableHashCode());
        switch (m.stat)
        {
            case "damageDealt":                             // x(1+n) out
                se.m_modifyAttackSkill = Skills.SkillType.All;
                se.m_damageModifier = 1f + a;
                break;
            case "speed":                                   // +n
                se.m_speedModifier = a;
                break;
            case "staminaRegen":                            // x(1+n)
                se.m_staminaRegenMultiplier = 1f + a;
                break;
            case "damageTaken":
            case "elementalTaken":                          // x(1+n) on the targeted damage kinds, see ScaleTaken
                // Stored only in Taken; the SE_Stats fields stay neutral and ScaleTaken does the
                // scaling when a hit comes in.
                Taken[se.name.GetStableHashCode()] = (m.stat == "damageTaken", a);
                break;
            default: Jotunn.Logger.LogWarning($"[Pokeheim] move '{m.id}': unknown stat '{m.stat}'"); break;
        }
    }

    /// <summary>incoming-damage stats read by ScaleTaken, keyed by the effect name's hash: physical or elemental, and the amount</summary>
    private static readonly Dictionary<int, (bool physical, float a)> Taken = new();

    /// <summary>scales an incoming hit by the damage-taken effects active on this character</summary>
    public static void ScaleTaken(Character c, HitData hit)
    {
        if (!c || Taken.Count == 0) return;
        SEMan sem = c.GetSEMan();
        float physical = 0, elem = 0;
        // Active effects add up: two physical effects of -0.3 and 0.2 give a physical factor of 1
        // - 0.1 = 0.9.
        foreach (var kv in Taken) if (sem.HaveStatusEffect(kv.Key)) { if (kv.Value.physical) physical += kv.Value.a; else elem += kv.Value.a; }
        if (physical == 0 && elem == 0) return;
        // Worked number: a total of -1.4 would give -0.4, so it is clamped to 0 and the hit does
        // nothing rather than healing.
        float B = Mathf.Max(0, 1 + physical), E = Mathf.Max(0, 1 + elem);                  // never below zero
        ref HitData.DamageTypes d = ref hit.m_damage;
        d.m_blunt *= B; d.m_slash *= B; d.m_pierce *= B;
        d.m_fire *= E; d.m_frost *= E; d.m_lightning *= E; d.m_poison *= E; d.m_spirit *= E;
    }

    /// <summary>finds the stack already on the target, removes it and adds the next one</summary>
    public static bool Apply(Character target, MoveDef m)
    {
        if (!Effects.ContainsKey(EffectName(m, 1)) || !target) return false;
        SEMan sem = target.GetSEMan();
        int have = 0;
        // Searches from the top stack down and stops at the first one found.
        for (int s = StackTotal.Length; s >= 1 && have == 0; s--) if (sem.HaveStatusEffect(EffectName(m, s).GetStableHashCode())) have = s;
        // Removes every lower stack too, so only one stack of a move is ever left on the target.
        for (int s = 1; s <= have; s++) sem.RemoveStatusEffect(EffectName(m, s).GetStableHashCode(), false);
        // At the top stack it re-adds the same stack with its timer reset, so a fourth use only
        // refreshes the duration.
        sem.AddStatusEffect(EffectName(m, Mathf.Min(have + 1, StackTotal.Length)).GetStableHashCode(), resetTime: true);
        return true;
    }
}
