using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// Move looks from looks.json: the effects a move plays and how it travels.
/// castFx plays at the caster, hitFx at the target, playerFx on the player.
/// Kinds - projectile: the move's projectile launched at the target (from the sky when set);
/// area: effects on the ground at the target; beam: effects stepped from caster to target;
/// aura: effects on the target.
/// </summary>
internal static class MoveLooks
{
    /// <summary>
    /// "melee" is listed but Play and Flight have no case for it, so it returns 0 there.
    /// </summary>
    public static readonly string[] Kinds = { "projectile", "area", "melee", "beam", "aura" };

    /// <summary>height a sky fall starts from</summary>
    private const float SkyHeight = 15f;

    /// <summary>how long a beam takes to cross to the target</summary>
    private const float BeamTime = 0.15f;

    private static readonly string[] None = Array.Empty<string>();

    /// <summary>fold every move's look into it - once, after both files are read</summary>
    public static void Expand()
    {
        int n = 0;
        foreach (MoveDef m in GameData.Moves.Values)
        {
            // Cleared first so running this again does not keep a look the move no longer names.
            m.Look = null;
            if (string.IsNullOrEmpty(m.look)) continue;
            if (!GameData.Looks.TryGetValue(m.look, out LookDef l))
            {
                Jotunn.Logger.LogWarning($"[Pokeheim] move {m.id}: no look '{m.look}' in looks.json");
                continue;
            }
            m.Look = l;
            // Joining, then Distinct, keeps a repeated run from adding the look's castFx a second
            // time.
            m.castFx = (m.castFx ?? None).Concat(l.castFx ?? None).Distinct().ToArray();     // both play
            if (m.hitFx == null || m.hitFx.Length == 0) m.hitFx = l.hitFx;                      // a move's own effects win
            if (m.playerFx == null || m.playerFx.Length == 0) m.playerFx = l.playerFx;
            if (string.IsNullOrEmpty(m.projectile) && !string.IsNullOrEmpty(l.projectile))      // the look's projectile, unless the move has its own
            {
                m.projectile = l.projectile;
                // The look's speed is used only along with its own projectile.
                if (l.speed > 0) m.projectileSpeed = l.speed;
            }
            n++;
        }
        Jotunn.Logger.LogInfo($"[Pokeheim] {GameData.Looks.Count} move looks, {n} moves use one");
    }

    /// <summary>the look's tint colour, or no tint</summary>
    public static Color? TintOf(MoveDef move) => string.IsNullOrEmpty(move.Look?.tint) ? null : ItemIcons.Parse(move.Look.tint, Color.white);

    /// <summary>starts a look: returns the seconds to wait before the move lands (0 = side effects only)</summary>
    public static float Play(MoveDef move, Vector3 from, Vector3 to, Transform follow = null, float minFlight = 0, Character owner = null)
    {
        LookDef look = move.Look;
        if (look == null) return 0;
        Color? tint = TintOf(move);
        switch (look.kind)
        {
            case "projectile":
                // A sky fall drops straight down from above the target; Flight uses SkyHeight as
                // the distance to match.
                if (look.sky) from = to + Vector3.up * SkyHeight;
                if (string.IsNullOrEmpty(move.projectile)) return 0;
                // Speed is slowed when needed so the flight lasts at least minFlight.
                return Fx.Launch(move.projectile, owner, from, to, Speed(move, Vector3.Distance(from, to), minFlight), tint);
            case "area":
                foreach (string id in look.travelFx ?? None) Fx.Effect(id, Ground(to), Quaternion.identity, tint, follow);
                return Mathf.Max(look.delay, minFlight);
            case "beam":
                Vector3 d = to - from;
                // LookRotation of a near-zero vector is undefined, so a very short beam uses no
                // rotation.
                Quaternion rot = d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d) : Quaternion.identity;
                // Worked number: one effect every 2 m, limited to 1..12 steps, so a 30 m beam
                // takes 12 steps and a 0.5 m beam takes 1.
                int steps = Mathf.Clamp(Mathf.CeilToInt(d.magnitude / 2f), 1, 12);
                for (int i = 1; i <= steps; i++)
                    foreach (string id in look.travelFx ?? None) Fx.Effect(id, Vector3.Lerp(from, to, (float)i / steps), rot, tint);
                // The projectile is sped up to cross in BeamTime, and never goes below 1 m/s.
                if (!string.IsNullOrEmpty(move.projectile)) Fx.Launch(move.projectile, owner, from, to, Mathf.Max(1f, d.magnitude / BeamTime), tint);
                return BeamTime;
            case "aura":
                foreach (string id in look.travelFx ?? None) Fx.Effect(id, to, Quaternion.identity, tint, follow);
                return 0;
        }
        return 0;
    }

    /// <summary>the move's flight time in seconds</summary>
    public static float Flight(MoveDef move, float dist, float minFlight = 0)
    {
        LookDef look = move.Look;
        if (look == null) return 0;
        switch (look.kind)
        {
            case "projectile":
                if (look.sky) dist = SkyHeight;
                return string.IsNullOrEmpty(move.projectile) ? 0 : dist / Speed(move, dist, minFlight);
            case "area": return Mathf.Max(look.delay, minFlight);
            case "beam": return BeamTime;
        }
        return 0;
    }

    /// <summary>speed in m/s, slowed so the flight lasts at least minFlight</summary>
    private static float Speed(MoveDef move, float dist, float minFlight) =>
        Mathf.Max(1f, minFlight > 0 ? Mathf.Min(move.projectileSpeed, dist / minFlight) : move.projectileSpeed);

    /// <summary>
    /// Without a ZoneSystem, as on a menu or before the world loads, the point's own height is
    /// used.
    /// </summary>
    private static Vector3 Ground(Vector3 p) => new Vector3(p.x, ZoneSystem.instance ? ZoneSystem.instance.GetSolidHeight(p) : p.y, p.z);

    /// <summary>plays a look in front of the local player, from the first creature out or the player's head; returns what it did</summary>
    public static string Show(LookDef look)
    {
        Player p = Player.m_localPlayer;
        if (!p) return "no player";
        PokeCreature pc = Party.OutNow().FirstOrDefault();
        Vector3 from = pc ? pc.GetComponentInChildren<PokeRig>()?.Mouth ?? pc.Character.GetCenterPoint()
                          : p.GetHeadPoint();
        Vector3 to = p.transform.position + p.transform.forward * 8f + Vector3.up;
        if (look.kind == "aura") to = pc ? pc.Character.GetCenterPoint() : p.GetCenterPoint();
        // A throwaway move built from the look alone, so it previews without any move that uses
        // it.
        MoveDef move = new MoveDef { id = "look_" + look.id, look = look.id, Look = look, castFx = look.castFx,
            hitFx = look.hitFx, playerFx = look.playerFx, projectile = look.projectile };
        if (look.speed > 0) move.projectileSpeed = look.speed;
        Color? tint = TintOf(move);
        Fx.Play(move.castFx, from, null, tint);
        pc?.GetComponentInChildren<PokeRig>()?.Lunge();
        float wait = Play(move, from, to, look.kind == "aura" ? (pc ? pc.transform : p.transform) : null, owner: pc ? pc.Character : p);
        // hitFx is delayed until the effect lands, matching the wait that Play returned.
        if (move.hitFx != null) p.StartCoroutine(After(wait, () => Fx.Play(move.hitFx, to, null, tint)));
        Fx.Play(move.playerFx, p.GetCenterPoint(), null, tint);
        Jotunn.Logger.LogInfo($"[Pokeheim] look {look.id} ({look.kind}) shown, lands after {wait:0.00}s");
        return $"look {look.id} ({look.kind}){(look.tint != null ? " tint " + look.tint : "")}: lands after {wait:0.00}s";
    }

    /// <summary>
    /// With no wait the action runs on the coroutine's first step.
    /// </summary>
    private static IEnumerator After(float seconds, Action act) { if (seconds > 0) yield return new WaitForSeconds(seconds); act(); }

    private static Coroutine _gallery;
    private static Player _galleryOwner;

    /// <summary>plays every look defined, one at a time; run again to stop early</summary>
    public static string Gallery(float gap = 2.5f)
    {
        Player p = Player.m_localPlayer;
        if (!p) return "no player";
        // The stored coroutine ran on a player that has since gone, so it is forgotten and not
        // stopped on the new one.
        if (_gallery != null && _galleryOwner != p) _gallery = null; // started on an earlier session's player
        if (_gallery != null)
        {
            p.StopCoroutine(_gallery);
            _gallery = null;
            return "look gallery stopped";
        }
        var looks = GameData.Looks.Values.ToList();
        _gallery = p.StartCoroutine(RunGallery(looks, gap));
        _galleryOwner = p;
        return $"look gallery: {GameData.Looks.Count} looks, one every {gap:0.#}s (ph_lookgallery again to stop)";
    }

    private static IEnumerator RunGallery(List<LookDef> looks, float gap)
    {
        // Stops when the local player is gone, since the coroutine runs on that player.
        for (int i = 0; i < looks.Count && Player.m_localPlayer; i++)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, $"look {i + 1}/{looks.Count}: {looks[i].id} ({looks[i].kind})");
            Show(looks[i]);
            yield return new WaitForSeconds(gap);
        }
        // Cleared so the next Gallery call starts a new run instead of trying to stop this one.
        _gallery = null;
        Jotunn.Logger.LogInfo("[Pokeheim] look gallery done");
    }
}
