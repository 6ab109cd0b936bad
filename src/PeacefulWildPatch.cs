using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// Wild Pokemon never fight each other. A wild one turns on players and tame ones unless it is
    /// passive and not provoked; tame ones only turn on a provoked wild one, players on any.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    internal static class PeacefulWildPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // Either side may be null or a non-Pokémon; Of returns null for both.
            PokeCreature pa = PokeCreature.Of(a), pb = PokeCreature.Of(b);
            bool wildA = pa && pa.IsWild, wildB = pb && pb.IsWild;
            bool tameB = b && (b.IsPlayer() || b.IsTamed());
            bool tameA = a && (a.IsPlayer() || a.IsTamed());

            if (wildA && wildB) __result = false;                       // Wild at wild: never.
            else if (wildA) __result = tameB && (!pa.Passive || pa.Provoked);  // passive ones only once provoked
            else if (wildB) __result = a.IsPlayer() || (tameA && pb.Provoked);
            // Otherwise: whatever the rulebook said (companions and mobs fight by factions).
        }
    }
}
