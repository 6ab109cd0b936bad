using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim
{
    internal static class Healing
    {
        /// <summary>
        /// The effects of these values are applied elsewhere; only the calm test and the countdown
        /// use them here.
        /// </summary>
        public const float RestedPerSecond = 0.005f;
        public const float CalmFactor = 4f;
        public const float CalmSeconds = 8f;
        public const float ReviveSeconds = 120f;
        public const float TimerRevive = 0.5f;

        /// <summary>"Reviving m:ss" for a fainted member still waiting; null otherwise.</summary>
        public static string Countdown(Mon m)
            => m != null && m.fainted && m.reviveIn > 0f
                ? string.Format("Reviving {0}:{1:00}", (int)m.reviveIn / 60, (int)m.reviveIn % 60)
                : null;

        /// <summary>True once CalmSeconds have passed since the last fight.</summary>
        public static bool Calm => Time.time - LastFight > CalmSeconds;

        /// <summary>
        /// Starts far in the past so the game begins calm.
        /// </summary>
        public static float LastFight = -999f;
    }

    /// <summary>Gaining or renewing the Rested effect on the local player revives the whole team.</summary>
    [HarmonyPatch(typeof(SE_Rested))]
    internal static class RestedRevivePatch
    {
        /// <summary>
        /// Both a first gain and a renewal trigger the revive, so resting again revives again.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("Setup")]
        private static void Gained(SE_Rested __instance) => Revive(__instance);
        [HarmonyPostfix, HarmonyPatch("ResetTime")]
        private static void Renewed(SE_Rested __instance) => Revive(__instance);
        private static void Revive(StatusEffect se)
        {
            // Rested effects on other characters are ignored.
            if (se.m_character && se.m_character == Player.m_localPlayer) Party.ReviveAll();
        }
    }

    /// <summary>Any damage taken or dealt by the local player or a companion marks a fight;
    ///     Healing.Calm starts again after CalmSeconds without one.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class FightTrackPatch
    {
        private static bool Ours(Character c)
            => c && (c == Player.m_localPlayer || (c.GetComponent<PokeCreature>() is PokeCreature pc && pc.IsCompanion));
        private static void Postfix(Character __instance, HitData hit)
        {
            // A missing hit or attacker counts only as damage to the victim.
            if (Ours(__instance) || Ours(hit?.GetAttacker())) Healing.LastFight = Time.time;
        }
    }

    /// <summary>Companions skip the vanilla AI regeneration.</summary>
    [HarmonyPatch(typeof(BaseAI), "UpdateRegeneration")]
    internal static class NoVanillaRegenPatch
    {
        /// <summary>
        /// Returning false skips the vanilla regeneration for companions only; other creatures run
        /// it as usual.
        /// </summary>
        private static bool Prefix(BaseAI __instance)
            => !(__instance.GetComponent<PokeCreature>() is PokeCreature pc && pc.IsCompanion);
    }
}
