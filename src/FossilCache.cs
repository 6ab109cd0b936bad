using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    // Fossil chests: each default drop becomes one fixed stack, sized by the world's resource rate.
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    internal static class FossilCacheStackPatch
    {
        private static void Prefix(Container __instance)
        {
            // Only chests carrying a FossilMark are changed; every other container keeps its
            // vanilla drops.
            if (!__instance.GetComponent<FossilMark>()) return;
            // The resource rate is rounded and floored at 1, so a rate of 0.3 still gives one
            // fossil and 2.6 gives three.
            int n = Mathf.Max(1, Mathf.RoundToInt(Game.m_resourceRate));
            var drops = __instance.m_defaultItems.m_drops;
            for (int i = 0; i < drops.Count; i++)
            {
                var d = drops[i];
                d.m_stackMin = d.m_stackMax = n;
                d.m_dontScale = true; // the stack size is already scaled above
                // The drops are structs in a list, so the edited copy has to be written back.
                drops[i] = d;
            }
            Jotunn.Logger.LogInfo($"[Pokeheim] fossil chest filled: {n} fossil(s) (resource rate {Game.m_resourceRate})");
        }
    }

    // Register the fossil RPCs when the game starts.
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class FossilRpcPatch
    {
        /// <summary>
        /// Runs after the game has started, once per Game.Start.
        /// </summary>
        private static void Postfix() => FossilSites.RegisterRpcs();
    }
}
