using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// Once the camp's center is known, the square of ClearRadius around it counts as a clear area as well.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.InsideClearArea))]
    static class ClearAreaPatch
    {
        static void Postfix(Vector3 point, ref bool __result)
        {
            // Only widens the answer: an area that is already clear is never turned off, and
            // nothing changes until a camp has published its center.
            if (__result || FossilSites.CampCenter is not { } c) return;
            float r = FossilSites.ClearRadius;
            // A square footprint, matching the sweep's box rather than a circle.
            __result = Mathf.Abs(point.x - c.x) < r && Mathf.Abs(point.z - c.z) < r;
        }
    }
}
