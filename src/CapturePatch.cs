using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// What a thrown rune does when it hits: it tries to catch the wild Pokémon it hit, or the
/// nearest one within reach of where it landed.
/// </summary>
[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class CapturePatch
{
    /// <summary>How close a miss can pass and still count, metres centre to centre.</summary>
    private const float NearMiss = 1.5f;

    // A rune acts once.
    private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
    {
        var proj = __instance.GetComponent<RuneProjectile>();
        // Only rune projectiles are handled; runes with neither a collider nor water fall to the
        // normal hit.
        if (!proj || !collider && !water)
        {
            return true;
        }
        // Used is set before any later path, so a repeat hit is swallowed.
        if (proj.Used)
        {
            return false;
        }

        // Landing in water close to where it was thrown from does nothing.
        if (!collider && Vector3.Distance(hitPoint, proj.Origin) < 3f)
        {
            return false;
        }

        var player = Player.m_localPlayer;
        var hit = collider ? collider.GetComponentInParent<Character>() : null;
        if (hit && hit == player)
        {
            // Hitting the player itself: the normal hit runs.
            return true;
        }

        // A second rune at a Pokémon already being caught comes back.
        var creature = PokeCreature.Of(hit);
        if (creature is not null && creature.Catching)
        {
            Jotunn.Logger.LogInfo($"[Pokeheim] second rune ignored: {creature.Mon?.Summary()} already being caught");
            return DropBack();
        }

        // A direct hit on a valid wild Pokémon wins; otherwise the nearest one within NearMiss.
        var target = Wild(hit) ?? Nearest(hitPoint);
        Jotunn.Logger.LogInfo($"[Pokeheim] rune hit '{(collider ? collider.name : "water")}' at {hitPoint:F1}: {(target ? target.Mon.Summary() + (target.Character == hit ? "" : " (near miss)") : "no wild Pokémon in reach")}");
        var rune = proj.Rune;
        if (!target)
        {
            // A Pokémon that cannot be caught: the rune comes back. Anything else: it falls
            // where it hit.
            return PokeCreature.Of(hit) ? DropBack() : true;
        }

        if (rune is null || !player)
        {
            return true; // nothing to catch with (an old projectile): the rune falls where it hit
        }

        hit = target.Character;
        // Marked before the catch plays, so a second rune is returned while this one resolves.
        proj.Used = true;
        var species = target.Mon!.Def!.name;
        var chance = target.CatchChance(rune);
        if (chance <= 0f)
        {
            // Too weak a rune: a message, and the rune comes back.
            var band = GameData.BandFor(target.Mon.Def)!;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                $"A {rune.name} is too weak for {species}: it needs a {band.biome} rune or better.", 0, null, false);
            Jotunn.Logger.LogInfo($"[Pokeheim] {rune.name} hit {target.Mon.Summary()}: tier too low ({band.biome}), rune returned");

            return DropBack();
        }
        target.Catching = true;

        // Three wiggles or more counts as caught; fewer means it broke free on the next.
        var wiggles = Stats.CatchWiggles(chance, () => Random.value);
        Jotunn.Logger.LogInfo($"[Pokeheim] {rune.name} hit {target.Mon.Summary()} at {hit.GetHealthPercentage():P0} health, chance {chance:P0}: {(wiggles >= 3 ? "CAUGHT" : $"breaks free on wiggle {wiggles + 1}")}");

        // The caught Pokémon keeps its health and the rune it was caught with.
        target.Mon.hp = Mathf.Clamp(hit.GetHealth() / target.HealthScale, 1f, target.Mon.MaxHp);
        target.Mon.rune = rune.biome;

        // The rune model on the projectile plays the catch.
        var art = (__instance.transform.Find("PokeheimRune") ?? __instance.transform.Find("attach/PokeheimRune"));
        if (art)
        {
            CatchSequence.Begin(art, hit.GetCenterPoint(), hit.transform, target.Mon, rune, wiggles);
        }
        else
        {
            Jotunn.Logger.LogError("[Pokeheim] rune projectile has no PokeheimRune model: no catch shown");
        }

        // The wild Pokémon's body goes now.
        var view = hit.GetComponent<ZNetView>();
        if (view && view.IsValid())
        {
            // Ownership taken first, so the networked destroy is allowed on this client.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(hit.gameObject);
        }

        // The projectile goes too.
        Remove(__instance);
        return false;

        // The rune comes back as its item and the projectile goes.
        bool DropBack()
        {

            proj.Used = true;
            // spawnItem is the item this rune returns as, which is how the other thrown
            // weapons already get their item back.
            if (__instance.m_spawnItem != null)
            {
                ItemDrop.DropItem(__instance.m_spawnItem, 1, hitPoint + (Vector3.up * 0.3f), Quaternion.identity);
            }

            Remove(__instance);
            return false;
        }

        static void Remove(Projectile p)
        {
            // Networked projectiles go through ZNetScene; a projectile with no valid view is just
            // destroyed locally.
            var view = p.GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(p.gameObject);
            }
            else
            {
                Object.Destroy(p.gameObject);
            }
        }
    }

    private static PokeCreature? Wild(Character? c)
    {
        var creature = PokeCreature.Of(c);
        // Shrine bosses, dead ones and those already being caught are never valid targets.
        return creature?.Mon is not null && creature.IsWild && !creature.IsShrineBoss && !c!.IsDead() && !creature.Catching ? creature : null;
    }

    /// <summary>The wild Pokémon nearest the impact point, within the miss allowance.</summary>
    private static PokeCreature? Nearest(Vector3 at)
    {
        PokeCreature? best = null;
        // Starting at NearMiss means only targets strictly closer than 1.5 m count.
        var bestDist = NearMiss;
        foreach (var c in Character.GetAllCharacters())
        {
            var creature = Wild(c);
            if (!creature)
            {
                continue;
            }

            var dist = Vector3.Distance(at, c.GetCenterPoint());
            if (dist < bestDist)
            {
                best = creature;
                bestDist = dist;
            }
        }

        return best;
    }
}
