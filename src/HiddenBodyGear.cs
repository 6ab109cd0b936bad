using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// A Pokémon's VisEquipment is just a store for what it wields: nothing attached to it draws,
    /// neither items nor armor, so equipment never changes the body.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment))]
    internal static class HiddenBodyGearPatch
    {
        /// <summary>
        /// Runs after the item is attached, so the returned object exists to hide.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch("AttachItem")]
        private static void Item(VisEquipment __instance, GameObject __result)
        {
            if (!__result || !Ours(__instance)) return;
            Hide(__result);
        }

        [HarmonyPostfix, HarmonyPatch("AttachArmor")]
        private static void Armor(VisEquipment __instance, List<GameObject> __result)
        {
            if (__result == null || !Ours(__instance)) return;
            foreach (GameObject go in __result) if (go) Hide(go);
        }

        private static bool Ours(VisEquipment v) => v.GetComponent<PokeCreature>();

        private static void Hide(GameObject go)
        {
            // Disables renderers, inactive children included, but leaves the objects in place so
            // equipment still works.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }
    }

    /// <summary>
    /// Companions equip, switch, and unequip without equip effects.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class SilentEquipPatch
    {
        private static void Prefix(Humanoid __instance, ref bool triggerEquipEffects)
        {
            // Equipping still happens; only effects and sounds are skipped.
            if (PokeCreature.Of(__instance)) triggerEquipEffects = false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class SilentUnequipPatch
    {
        private static void Prefix(Humanoid __instance, ref bool triggerEquipEffects)
        {
            if (PokeCreature.Of(__instance)) triggerEquipEffects = false;
        }
    }
}
