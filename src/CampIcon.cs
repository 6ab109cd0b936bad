using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// The camp's minimap entry: the server adds it to the location icons once the camp is placed, and every peer
    /// registers its sprite when the minimap starts.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetLocationIcons))]
    static class CampIconPatch
    {
        static void Postfix(System.Collections.Generic.Dictionary<Vector3, string> icons)
        {
            // Only the server adds the icon, and only once the camp is placed and has a position.
            if (ZNet.instance && ZNet.instance.IsServer() && FossilSites.CampPos is { } pos && FossilSites.CampPlaced)
                icons[pos] = "PH_MasterCamp";
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Start))]
    static class CampIconSpritePatch
    {
        static void Postfix(Minimap __instance)
        {
            // The sprite is registered on every peer, since any peer may draw the server's
            // location icons.
            var sprite = ItemIcons.Item("camp_map");
            if (!sprite) { Jotunn.Logger.LogWarning("[Pokeheim] Icons/camp_map.png missing: the camp has no map icon"); return; }
            // The name must match the one the server puts in the icon dictionary.
            __instance.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "PH_MasterCamp", m_icon = sprite });
        }
    }
}
