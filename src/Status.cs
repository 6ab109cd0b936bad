/*
 * Defines a status effect that carries one or two named support effects, each with its own
 * strength, and applies them to attacks, stamina, stealth, speed, eitr regeneration and healing.
 * Harmony patches around it work for the local player and for monsters. For the local player they
 * report successful attack times to Support and read per-name values back for draw speed and parry
 * timing. For monsters, support effects looked up on the creature can disable its AI for that
 * update or change its target.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// The first effect is Effect with strength V and the optional second is Effect2 with strength
    /// V2. Done ends the effect early.
    /// </summary>
    internal class SE_Support : StatusEffect
    {
        public string Effect; public string Effect2;
        public float V; public float V2;
        public int Charges; public bool Done;
        private float _tick;

        /// <summary>
        /// Gives the strength of a named effect from either slot, or 0 if neither slot holds it, so
        /// every multiplier below is left at 1 for effects this instance lacks; with Effect "speed"
        /// and V 0.2, ModifySpeed multiplies by 1.2.
        /// </summary>
        private float Of(string e) => Effect == e ? V : Effect2 == e ? V2 : 0;

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hit)
        {
            // Only the first slot is checked here, so an attack effect placed in Effect2 never
            // changes hits.
            switch (Effect)
            {
                case "stagger": hit.m_staggerMultiplier *= 1 + V; break;
                case "damage":
                    hit.m_damage.Modify(1 + V);
                    // Charges counts boosted hits, and 0 means no limit: with Charges 2, the first
                    // hit leaves 1 and the second reaches 0 and sets Done.
                    if (Charges > 0 && --Charges == 0) Done = true;
                    break;
                case "magicDamage": if (skill == Skills.SkillType.BloodMagic || skill == Skills.SkillType.ElementalMagic) hit.m_damage.Modify(1 + V); break;
                case "bloodCost": if (skill == Skills.SkillType.BloodMagic) hit.m_damage.Modify(1 + V); break;
                case "lightningDamage": hit.m_damage.m_lightning *= 1 + V; break;
            }
        }
        public override void ModifyEitrRegen(ref float eitr) { eitr *= 1 + Of("eitrRegen"); }
        /// <summary>
        /// Subtracts a share of base stealth, so a value of 0.3 removes 30% of the base.
        /// </summary>
        public override void ModifyStealth(float baseStealth, ref float stealth) { stealth -= baseStealth * Of("stealth"); }
        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { drain *= 1 - Of("sprintStamina"); }
        public override void ModifyAttackStaminaUsage(float baseUse, ref float use) { use *= 1 - Of("attackStamina"); }
        public override void ModifyBlockStaminaUsage(float baseUse, ref float use) { use *= 1 - Of("blockStamina"); }
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            speed *= 1 + Of("speed");
            var s = Of("withdraw");
            // The withdraw slowdown is capped at 80%: s of 1.5 still leaves speed multiplied by
            // 0.2.
            if (s > 0) speed *= 1 - Mathf.Min(0.8f, s);
        }
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Pushes the elapsed time past the lifetime so the base timer treats the effect as
            // over.
            if (Done) m_time = m_ttl + 1;
            if (Effect != "regen" && Effect != "partyRegen") return;
            _tick += dt;
            if (_tick < 1) return;
            // Subtracting one second instead of zeroing keeps the leftover fraction, so heals come
            // once per accumulated second however frames fall.
            _tick--;
            // Players heal (0.5 plus the regen of each eaten food) times V each second, for
            // example foods of 2 and 3 give 5.5·V; other characters heal 10% of max health times
            // V.
            if (m_character.IsPlayer())
            {
                var plus = 0.5f;
                foreach (var f in ((Player)m_character).GetFoods()) plus += f.m_item.m_shared.m_foodRegen;
                m_character.Heal(plus * V);
            }
            else m_character.Heal(m_character.GetMaxHealth() * 0.1f * V);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class SupportTickPatch
    {
        private static void Postfix(Player __instance)
        {
            // Support state is advanced only from the local player's update, once per frame.
            if (__instance == Player.m_localPlayer) Support.Tick(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class SupportAttackPatch
    {
        private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only attacks that actually started for the local player stamp times; secondary
            // attacks also stamp PowerAt, and magic weapons stamp CastAt.
            if (!__result || __instance != Player.m_localPlayer) return;
            Support.AttackAt = Time.time;
            if (secondaryAttack) Support.PowerAt = Time.time;
            var st = __instance.GetCurrentWeapon()?.m_shared.m_skillType;
            if (st == Skills.SkillType.BloodMagic || st == Skills.SkillType.ElementalMagic) Support.CastAt = Time.time;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
    internal static class SupportDrawPatch
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            if (__result <= 0 || __instance != Player.m_localPlayer) return;
            var s = Support.Total(__instance, "drawSpeed");
            // Speeds up the draw and caps it at full: 0.5 drawn with drawSpeed 0.4 becomes 0.7.
            if (s > 0) __result = Mathf.Min(1, __result * (1 + s));
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class SupportParryPatch
    {
        private static void Prefix(Humanoid __instance, ref float ___m_blockTimer)
        {
            if (__instance != Player.m_localPlayer) return;
            var w = Support.Total(__instance, "parryWindow");
            // Before the block resolves, a timer that has just passed 0.25 but is still under
            // 0.25·(1+w) is pulled back to 0.1; with w of 1 this covers timers from 0.25 up to
            // 0.5.
            if (w > 0 && ___m_blockTimer >= 0.25f && ___m_blockTimer < 0.25f * (1 + w)) ___m_blockTimer = 0.1f;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class SupportAIPatch
    {
        /// <summary>
        /// Reads the private m_character field of BaseAI without reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterOf = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            var me = CharacterOf(__instance);
            // With no character, vanilla AI runs unchanged.
            if (!me) return true;
            var dis = Support.Get("sleep", me, out _) || Support.Get("blind", me, out _);
            // Paralysis disables the AI for the first second of each three-second cycle, counted
            // from the time stored in p.v.
            if (!dis && Support.Get("paralyze", me, out var p)) dis = (Time.time - p.v) % 3f < 1f;
            // A disabled monster stands still, and vanilla UpdateAI is skipped with a true result.
            if (dis) { me.SetMoveDir(Vector3.zero); __result = true; return false; }
            // Pull keeps forcing the target to the pulling character while it lives, and this
            // takes priority over confusion.
            if (Support.Get("pull", me, out var pl) && pl.from && !pl.from.IsDead()) PartyTargetPatch.Target(__instance) = pl.from;
            else if (Support.Get("confuse", me, out _))
            {
                var cur = PartyTargetPatch.Target(__instance);
                // Retargeting chance is 0.5·deltaTime per frame, so about once every two seconds;
                // at 0.02 s per frame that is 1%, or at once if there is no target.
                if (!cur || Random.value < 0.5f * Time.deltaTime)
                {
                    // Candidates are any living character other than itself within 20 m, players
                    // and allies included.
                    var pool = new List<Character>(Character.GetAllCharacters().Where(o => o && o != me && !o.IsDead() && Vector3.Distance(o.transform.position, me.transform.position) < 20));
                    if (pool.Count > 0) PartyTargetPatch.Target(__instance) = pool[Random.Range(0, pool.Count)];
                }
            }
            return true;
        }
    }
}
