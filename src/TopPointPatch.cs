using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// Character.GetTopPoint assumes the body points along the transform's up. A Pokémon's top
    /// point follows its visual's up instead: collider center plus half the collider's scaled
    /// height along 'm_visual.transform.up'. Everything else resolves exactly as vanilla.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetTopPoint))]
    internal static class TopPointPatch
    {
        private static bool Prefix(Character __instance, CapsuleCollider ___m_collider,
            GameObject ___m_visual, ref Vector3 __result)
        {
            // Missing collider or visual falls back to vanilla.
            if (!___m_collider || !___m_visual || !PokeCreature.Of(__instance)) return true;
            Transform t = __instance.transform;
            __result = t.TransformPoint(___m_collider.center)
                       + ___m_visual.transform.up * (___m_collider.height * 0.5f * t.lossyScale.y);
            return false;
        }
    }
}
