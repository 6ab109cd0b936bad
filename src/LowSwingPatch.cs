using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    /// <summary>
    /// A mob attacking a companion aims at the companion's body: when the attack's origin sits
    /// above the target's center, melee and area attacks are lowered to it and flattened for
    /// that attack.
    /// </summary>
    [HarmonyPatch]
    internal static class LowSwingPatch
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, BaseAI> AI = AccessTools.FieldRefAccess<Attack, BaseAI>("m_baseAI");
        private static readonly Func<Attack, Transform> Origin = AccessTools.MethodDelegate<Func<Attack, Transform>>(
            AccessTools.Method(typeof(Attack), "GetAttackOrigin"));

        private static IEnumerable<MethodBase> TargetMethods() => new[]
        {
            AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
            AccessTools.Method(typeof(Attack), "DoAreaAttack"),
        };

        // Only a mob (no player, no Pokémon) aiming at a companion whose body sits below the origin.
        private static void Prefix(Attack __instance, out Vector2 __state)
        {
            // NaN marks that nothing was changed, so the finalizer leaves the attack alone.
            __state = new Vector2(float.NaN, 0f);
            Humanoid human = Attacker(__instance);
            BaseAI baseAI = AI(__instance);
            if (!human || !baseAI || human.IsPlayer() || PokeCreature.Of(human)) return;
            PokeCreature target = PokeCreature.Of(baseAI.GetTargetCreature());
            if (!target || !target.IsCompanion) return;
            Transform origin = Origin(__instance);
            if (!origin) return;
            // Drop is how far the aim point sits above the target's center, e.g. origin 2.0 +
            // height 1.0 against center 0.8 gives 2.2.
            float drop = origin.position.y + __instance.m_attackHeight - target.Character.GetCenterPoint().y;
            if (drop <= 0f) return;   // the body is at or above the origin

            __state = new Vector2(__instance.m_attackHeight, __instance.m_maxYAngle);
            __instance.m_attackHeight -= drop;
            // A zero max angle keeps the lowered attack flat so it doesn't tilt back up.
            __instance.m_maxYAngle = 0f;
        }

        // Restored in a finalizer so even a failed attack can't leak the change.
        private static void Finalizer(Attack __instance, Vector2 __state)
        {
            // Only a prefix that changed the attack is restored.
            if (float.IsNaN(__state.x)) return;
            __instance.m_attackHeight = __state.x;
            __instance.m_maxYAngle = __state.y;
        }
    }
}
