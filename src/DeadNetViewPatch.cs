using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Logger = Jotunn.Logger;

namespace Pokeheim;

/// <summary>
/// Before the vanilla pass of ZNetScene.RemoveObjects, unregister every network
/// object whose view is destroyed or whose ZDO is gone, and destroy such ZDOs this
/// client owns unless they are persistent.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
internal static class DeadNetViewPatch
{
    /// <summary>
    /// The field is private in ZNetScene, so a reflected ref reads the live dictionary; removing
    /// from it changes the scene's own bookkeeping.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

    /// <summary>
    /// Reused across calls to avoid a fresh list per frame; entries are collected first because the
    /// dictionary cannot be changed while it is enumerated.
    /// </summary>
    private static readonly List<ZDO> Dead = new();

    private static void Prefix(ZNetScene __instance)
    {
        Dictionary<ZDO, ZNetView> instances = Instances(__instance);
        Dead.Clear();

        foreach (KeyValuePair<ZDO, ZNetView> kv in instances)
        {
            // Unity's overloaded bool is false for a destroyed view, so this catches views
            // destroyed without unregistering as well as views whose ZDO was reset.
            if (!kv.Value || kv.Value.GetZDO() == null) Dead.Add(kv.Key);
        }

        if (Dead.Count == 0) return;

        foreach (ZDO zdo in Dead)
        {
            instances.Remove(zdo);
            // Only the owner may destroy a ZDO, and persistent ones must survive so the object
            // reloads with its zone.
            if (zdo != null && !zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }

        Logger.LogWarning($"[Pokeheim] ZNetScene: dropped {Dead.Count} destroyed network object(s) that vanilla would have thrown on");
    }
}
