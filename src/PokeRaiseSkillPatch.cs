using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// Character.RaiseSkill does nothing for a Pokeheim monster; every other character
/// runs the game's own method.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RaiseSkill))]
internal static class PokeRaiseSkillPatch
{
    /// <summary>
    /// Returning false skips the original method, so a PokeCreature never gains skill levels; a
    /// missing component converts to false and lets the game run as usual.
    /// </summary>
    private static bool Prefix(Character __instance) => !__instance.GetComponent<PokeCreature>();
}
