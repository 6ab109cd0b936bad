using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// A Pokemon's moves ARE its attacks: no vanilla swings, throws, or follower auto-attacks.
    /// Attack animations then come from battle code alone.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class NoVanillaAttackPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Other humanoids, players included, attack as vanilla.
            if (!PokeCreature.Of(__instance)) return true;
            // Reporting false tells callers no attack started.
            __result = false;
            return false;
        }
    }
}
