using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim;

// Treasure chests may carry an evolution stone, rolled once each; the ZDO flag keeps
// the roll from being repeated.
[HarmonyPatch(typeof(Container), nameof(Container.CheckForChanges))]
internal static class EvoLootPatch
{
    private const string Key = "ph_evo";

    /// <summary>
    /// Runs after every change check, so the guards below must make the roll happen at most once
    /// per chest.
    /// </summary>
    private static void Postfix(Container __instance, ZNetView ___m_nview, uint ___m_lastRevision)
    {
        // Only the ZDO owner rolls, and never while someone has the chest open, so two clients
        // can't both add a stone.
        if (!___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner() || __instance.IsInUse()) return;
        ZDO zdo = ___m_nview.GetZDO();
        // A revision mismatch means the inventory hasn't been loaded from the ZDO yet; adding now
        // would be overwritten.
        if (zdo.GetBool(Key) || zdo.DataRevision != ___m_lastRevision) return;
        string chest = Utils.GetPrefabName(___m_nview.gameObject);
        if (!chest.StartsWith("TreasureChest") || GameData.Items.evoItems.Count == 0) return;
        // Set before the chance roll, so a failed roll or a full chest still uses up the chest's
        // one chance.
        zdo.Set(Key, true); // one chance per chest, found or not

        if (Random.value >= Pokeheim.EvoChestChance.Value) return;
        EvoItemDef pick = GameData.Items.evoItems[Random.Range(0, GameData.Items.evoItems.Count)];
        // No stone is placed when ObjectDB is missing or the id has no prefab; the log then
        // reports no room.
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(GameData.EvoItemId(pick.id));
        bool placed = prefab && __instance.GetInventory().AddItem(prefab, 1);
        Jotunn.Logger.LogInfo($"[Pokeheim] {chest} at {__instance.transform.position:F0}: " +
            (placed ? $"holds a {pick.name}" : $"no room for a {pick.name}"));
    }
}
