using HarmonyLib;

namespace Pokeheim
{
    /// <summary>Hover name = species, gender mark and level.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    internal static class HoverNamePatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            PokeCreature pc = PokeCreature.Of(__instance);
            // Without a decoded species name there is nothing to show.
            if (pc?.Mon?.Def == null) return;   // everything else keeps its vanilla name
            __result = $"{pc.Mon.Def.name} {pc.Mon.GenderMark} Lv {pc.Mon.level}";
        }
    }
}
