using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim;

// Fire safety for party mons: a spot outside burning areas to run to, pushing a mon
// out of one it stands in, and finding a party mon near a point.
internal static class FireSafety
{
    private const EffectArea.Type Burning = EffectArea.Type.Burning;
    private const float FireMargin = 1f; // land outside the flames, not on the edge

    // a spot outside the fire for the mon to run to, or null if none nearby
    public static Vector3? Spot(Vector3 spot, Vector3 you)
    {
        // A spot that isn't on fire is returned unchanged.
        if (!EffectArea.IsPointInsideArea(spot, Burning, 0.5f)) return spot;
        Vector3 away = spot - you;
        for (int ring = 1; ring <= 4; ring++)
        foreach (int side in new[] { 1, -1 })
        {
            // Rotates the run vector around you by ±45°, ±90°, ±135°, ±180°, trying both sides at
            // each ring before widening; same distance each time.
            Vector3 p = you + Quaternion.Euler(0f, side * 45f * ring, 0f) * away;
            if (!EffectArea.IsPointInsideArea(p, Burning, 0.5f)) return p;
        }
        return null;
    }

    // A mon inside a fire area's bounds is moved past the edge of that area, away
    // from its centre.
    private static readonly AccessTools.FieldRef<EffectArea, Collider> AreaCollider =
        AccessTools.FieldRefAccess<EffectArea, Collider>("m_collider");

    public static void PushOut(PokeCreature pc)
    {
        Vector3 pos = pc.transform.position;
        foreach (EffectArea area in EffectArea.GetAllAreas())
        {
            if (!area || (area.m_type & Burning) == 0) continue;
            Collider col = AreaCollider(area);
            if (!col) continue;
            Bounds b = col.bounds;
            Vector3 off = pos - b.center;
            // Areas more than 2 m above or below their vertical extent are ignored, as they belong
            // to another level.
            if (Mathf.Abs(off.y) > b.extents.y + 2f) continue; // another floor
            off.y = 0f;
            // The bounds are treated as a circle of the larger horizontal extent, so corners of a
            // long box may still count as inside.
            float exit = Mathf.Max(b.extents.x, b.extents.z) + FireMargin;
            float dist = off.magnitude;
            if (dist >= exit) continue; // already outside
            // A mon exactly at the centre has no direction; it is pushed away from the local
            // player, or along world forward.
            Vector3 dir = dist > 0.01f
                ? off / dist : (Player.m_localPlayer ? pos - Player.m_localPlayer.transform.position : Vector3.forward).normalized;
            Vector3 spot = new Vector3(b.center.x, pos.y, b.center.z) + dir * exit;
            Rigidbody rb = pc.GetComponent<Rigidbody>();
            // Moving the Rigidbody keeps physics in step; the transform is used only without one.
            if (rb) rb.position = spot;
            else pc.transform.position = spot;
            // Later areas are measured from the new spot, so overlapping fires can move the mon
            // more than once.
            pos = spot; // measure the next fire area from here
        }
    }

    // a party mon within 6 m of the point
    public static bool NearParty(Vector3 pos, out PokeCreature pc)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            PokeCreature p = PokeCreature.Of(c);
            // Returns the first companion found within 6 m, not the nearest.
            if (p != null && p.IsCompanion && Vector3.Distance(c.transform.position, pos) < 6f)
            {
                pc = p;
                return true;
            }
        }
        pc = null;
        return false;
    }
}

// Fire and burning areas don't register party mons entering them.
[HarmonyPatch(typeof(EffectArea), "OnTriggerEnter")]
internal static class FireImmunityPatch
{
    /// <summary>
    /// Runs after the original has added the character, so removing it here undoes the
    /// registration.
    /// </summary>
    private static void Postfix(EffectArea __instance, Collider other, System.Collections.Generic.List<Character> ___m_collidedWithCharacter)
    {
        if ((__instance.m_type & (EffectArea.Type.Fire | EffectArea.Type.Burning)) == 0) return;
        Character c = other ? other.GetComponent<Character>() : null;
        if (c && PokeCreature.Of(c) is { IsCompanion: true })
            ___m_collidedWithCharacter.Remove(c);
    }
}

// Aoes belonging to a piece don't hit party mons; all other hits go through.
[HarmonyPatch(typeof(Aoe), "OnHit")]
internal static class PieceAoePatch
{
    /// <summary>
    /// Skipping the original with false means the piece's Aoe treats the companion as not hit.
    /// </summary>
    private static bool Prefix(Aoe __instance, Collider collider, ref bool __result)
    {
        Character c = collider ? collider.GetComponentInParent<Character>() : null;
        if (c && PokeCreature.Of(c) is { IsCompanion: true } &&
            __instance.GetComponentInParent<Piece>())
        {
            __result = false;
            return false;
        }
        return true;
    }
}

// Log damage to and destruction of pieces standing near a party mon, with the hit
// type; destruction adds a stack trace.
[HarmonyPatch(typeof(WearNTear))]
internal static class PieceBreakLogPatch
{
    [HarmonyPatch("RPC_Damage"), HarmonyPrefix]
    private static void Damaged(WearNTear __instance, HitData hit)
    {
        // Logging only; the damage still goes through.
        if (hit == null || !FireSafety.NearParty(__instance.transform.position, out PokeCreature pc)) return;
        Character attacker = hit.GetAttacker();
        Jotunn.Logger.LogInfo($"[Pokeheim] piece {Utils.GetPrefabName(__instance.gameObject)} hit near {pc.Mon?.Def?.name}: " +
            $"{hit.GetTotalDamage():0.#} damage by {(attacker ? attacker.m_name : "nobody")}, type {hit.m_hitType}");
    }

    [HarmonyPatch("Destroy"), HarmonyPrefix]
    private static void Destroyed(WearNTear __instance, HitData hitData)
    {
        if (!FireSafety.NearParty(__instance.transform.position, out PokeCreature pc)) return;
        Character attacker = hitData?.GetAttacker();
        Jotunn.Logger.LogInfo($"[Pokeheim] piece {Utils.GetPrefabName(__instance.gameObject)} destroyed near {pc.Mon?.Def?.name} " +
            $"(by {(attacker ? attacker.m_name : "nobody")}, hit type {(hitData != null ? hitData.m_hitType.ToString() : "none")})\n" +
            System.Environment.StackTrace);
    }
}
