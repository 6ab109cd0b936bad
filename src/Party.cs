using UnityEngine;

namespace Pokeheim
{
    [HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathPatch
    {
        /// <summary>
        /// Only the local player's own death faints the party; other players' deaths on this client
        /// do nothing.
        /// </summary>
        private static void Prefix(Player __instance)
        { if (__instance == Player.m_localPlayer) Party.FaintAll(); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "SetSleeping")]
    internal static class SleepPatch
    {
        /// <summary>
        /// The field holds the state before the call, so this fires only on the change from
        /// sleeping to awake, not on every SetSleeping(false).
        /// </summary>
        private static void Prefix(Player __instance, bool sleep, bool ___m_sleeping)
        {
            if (__instance == Player.m_localPlayer && ___m_sleeping && !sleep) Party.ReviveAfterSleep();
        }
    }
}
