using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim;

// Decor pokemon standing next to specific traders, picked by the trader config.
// A display copy: no AI, no network, no save entry.
[HarmonyPatch(typeof(Trader), "Start")]
static class TraderPalsPatch
{
    static void Postfix(Trader __instance)
    {
        // Trader instances that Master.Is reports get no decor.
        if (Master.Is(__instance)) return;
        // Matching on both the display name and the object name lets a config entry use either
        // one.
        string n = (__instance.m_name + " " + __instance.gameObject.name).ToLowerInvariant();
        foreach (var pal in GameData.Items.traderPals.Where(p => n.Contains(p.trader)))
        try
        {
            // Placed relative to the merchant.
            float[] p = pal.pos ?? new float[3];
            var decor = MasterDecor.Make(pal.species, __instance.transform, new Vector3(p[0], p[1], p[2]),
                Quaternion.Euler(0, pal.yaw, 0), pal.size);
            // Make may return nothing, so that entry is skipped without a warning.
            if (!decor) continue;
            // Hovering pals keep their spawn point as home and are never dropped to the ground.
            if (pal.hover) decor.AddComponent<DecorHover>().Home = decor.transform.position;
            else StandOnFloor(decor.transform); // land it on real ground
            Jotunn.Logger.LogInfo($"[Pokeheim] {pal.species} placed by trader {__instance.gameObject.name} at {decor.transform.position:F0}");
        }
        catch (Exception e) { Jotunn.Logger.LogWarning($"[Pokeheim] {pal.species} at {pal.trader}: {e.Message}"); }
    }

    // Cast down to the first real landmass under the pokemon and land on it.
    static void StandOnFloor(Transform t)
    {
        // Starts 1.5 m above and reaches 2.5 m below, so a spawn slightly buried or floating still
        // lands.
        var hits = Physics.RaycastAll(t.position + Vector3.up * 1.5f, Vector3.down, 4f, Solid);
        foreach (var h in hits.OrderBy(h => h.distance))
        {
            // Characters, the trader included, are skipped so the pal never stands on someone's
            // head.
            if (h.collider.GetComponentInParent<Character>()) continue;
            t.position = new Vector3(t.position.x, h.point.y, t.position.z);
            // Hits are sorted nearest first, so the highest ground surface in range wins; with
            // none, the position is left alone.
            return;
        }
    }

    static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
}
