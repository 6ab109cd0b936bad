using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ScaleDamagePatch
    {
        /// <summary>Hits without an attacker that a boss can still cause: burning, freezing,
        /// poison and self damage.</summary>
        private static bool IsTick(HitData.HitType t) =>
            t == HitData.HitType.Burning || t == HitData.HitType.Freezing
            || t == HitData.HitType.Poisoned || t == HitData.HitType.Self;

        private static void Prefix(Character __instance, HitData hit)
        {
            // Stats are measured against this reference value.
            float reference = Pokeheim.StatReference.Value;
            Character attacker = hit.GetAttacker();
            // Attack side: the attacker's attack stat and type effectiveness; a wild mythical hits harder.
            PokeCreature pa = PokeCreature.Of(attacker);
            // Move hits already carry battle-computed damage, so stat and type scaling is skipped
            // for them.
            if (pa?.Mon?.Def != null && hit.m_hitType != MoveRunner.MoveHit)
            {
                // Stat(1) over the reference scales by attack, e.g. attack 150 against reference
                // 100 gives 1.5x.
                hit.m_damage.Modify(pa.Mon.Stat(1) / reference);
                // Only the attacker's first type counts for effectiveness.
                hit.m_damage.Modify(GameData.Effectiveness(pa.Mon.Def.types[0], PokeCreature.TypesOf(__instance)));
            }
            if (pa && pa.WildMythical) hit.m_damage.Modify(1.5f);

            // A hit from a player or a tame one provokes a wild Pokémon, and so does a wild one hitting them.
            PokeCreature victim = PokeCreature.Of(__instance);
            if (victim && victim.IsWild && attacker
                && (attacker.IsPlayer() || attacker.IsTamed()))
                victim.ProvokedUntil = Time.time + PokeCreature.ProvokedSeconds;
            if (pa && pa.IsWild && (__instance.IsPlayer() || __instance.IsTamed()))
                pa.ProvokedUntil = Time.time + PokeCreature.ProvokedSeconds;

            PokeCreature p = PokeCreature.Of(__instance);
            if (p?.Mon?.Def != null && hit.m_hitType != MoveRunner.MoveHit)
            {
                // Physical damage is divided by Stat(2) and elemental by Stat(4), e.g. reference
                // 100 with defense 200 halves it.
                float def = reference / p.Mon.Stat(2);
                float res = reference / p.Mon.Stat(4);
                // A mob's hit: the vanilla damage taken at the area's reference level.
                if (attacker && !attacker.IsPlayer() && !pa)
                {
                    int natural = MoveRunner.RefLevel(__instance.transform.position);
                    float k = Pokeheim.LevelEffect.Value;
                    float taken = Pokeheim.VanillaHitTaken.Value;
                    def = taken * Stats.VanillaTaken(p.Mon.MaxHp, p.Mon.Stat(2), natural, k);
                    res = taken * Stats.VanillaTaken(p.Mon.MaxHp, p.Mon.Stat(4), natural, k);
                }
                else if (p.IsWild && !pa)
                {
                    BiomeDef band = MoveRunner.Band(__instance.transform.position);
                    int lvl = MoveRunner.RefLevel(band);
                    float k = Pokeheim.LevelEffect.Value;
                    float hpScale = Pokeheim.HpScale.Value;
                    def = Stats.WeaponTaken(p.Mon.MaxHp, p.Mon.Stat(2), lvl, k, band.mobHealth, hpScale);
                    res = Stats.WeaponTaken(p.Mon.MaxHp, p.Mon.Stat(4), lvl, k, band.mobHealth, hpScale);
                }
                ref HitData.DamageTypes d = ref hit.m_damage;
                d.m_blunt *= def; d.m_slash *= def; d.m_pierce *= def;
                d.m_chop *= def; d.m_pickaxe *= def;
                d.m_fire *= res; d.m_frost *= res; d.m_lightning *= res;
                d.m_poison *= res; d.m_spirit *= res;
            }

            // Boss shield: a companion takes only a fraction of a boss's blow, or of a tick near
            // a boss, capped against its max health.
            if (p && p.IsCompanion
                && (attacker ? attacker.IsBoss() : IsTick(hit.m_hitType) && BossGuard.Near(__instance.transform.position)))
            {
                hit.m_damage.Modify(Pokeheim.BossHitTaken.Value);   // the shield: a fraction of every boss blow
                // The cap scale is taken after the fraction, so it limits the already-reduced
                // total.
                hit.m_damage.Modify(BossGuard.CapScale(
                    hit.m_damage.GetTotalDamage(), __instance.GetMaxHealth(), Pokeheim.BossHitCap.Value));
            }
        }
    }
}
