using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Pokeheim;

/// <summary>
/// Mythical sightings.
///
/// While a mythical's conditions hold, a roll may drop it as a wild monster near
/// the player. It vanishes again once its moment is over or no player is near.
/// </summary>
internal static class Sightings
{
    /// <summary>World-global key prefix, set when the player catches this mythical.</summary>
    public const string CaughtPrefix = "ph_myth_";

    /// <summary>Seconds between sighting rolls.</summary>
    private const float RollEvery = 30f;
    private const float MinDist = 30f;
    private const float MaxDist = 50f;
    /// <summary>A sighting vanishes once no player is this close.</summary>
    private const float LeaveDist = 80f;

    /// <summary>A mythical's health and damage multipliers.</summary>
    public const float HealthMult = 3f;
    public const float DamageMult = 1.5f;

    /// <summary>
    /// Zero at load, so the first call rolls immediately.
    /// </summary>
    private static float _nextRoll;

    public static IEnumerable<SpeciesDef> Mythicals =>
        GameData.Species.Values.Where(s => s.sighting != null);

    public static bool Caught(SpeciesDef d) =>
        ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(CaughtPrefix + d.id);

    /// <summary>Caught at the cage: set the world key and log it.</summary>
    public static void OnCaught(SpeciesDef d)
    {
        if (d.sighting == null || !ZoneSystem.instance) return;
        ZoneSystem.instance.SetGlobalKey(CaughtPrefix + d.id);
        Logger.LogInfo($"[Pokeheim] mythical {d.id} caught: world key {CaughtPrefix}{d.id} set");
    }

    /// <summary>Ten above the highest max level among the first biome and the biomes
    /// of every mythical whose boss key is set.</summary>
    public static int Level()
    {
        // The first biome sets the floor: with a max level of 20 and no boss key set, Level()
        // returns 30.
        int top = GameData.Biomes[0].maxLevel;
        foreach (SpeciesDef d in Mythicals)
        {
            // A mythical with no boss never raises the level, and neither does one whose biome is
            // not listed, which falls back to 0.
            if (d.sighting.boss != null && ZoneSystem.instance.GetGlobalKey(d.sighting.boss))
                top = Mathf.Max(top, GameData.Biomes.Find(b => b.biome == d.sighting.biome)?.maxLevel ?? 0);
        }
        return top + 10;
    }

    // --- Roll ---

    /// <summary>Called every frame from the Player.Update patch; does nothing
    /// until RollEvery has passed.</summary>
    public static void Tick(Player p)
    {
        if (Time.time < _nextRoll) return;
        // The timer advances before the early returns, so a missing ZoneSystem or EnvMan still
        // waits a full RollEvery before trying again.
        _nextRoll = Time.time + RollEvery;
        if (!ZoneSystem.instance || !EnvMan.instance) return;
        // Vanish runs before AnyOut so a sighting leaving this tick frees the slot for the roll
        // below.
        Vanish();

        // One sighting at a time, and none near a boss.
        if (AnyOut() || BossGuard.Near(p.transform.position)) return;

        foreach (SpeciesDef d in Mythicals)
        {
            bool holds = Holds(d, p);
            // Only logs transitions, so a condition holding for hours writes one line, not one per
            // roll.
            if (holds != _ready.Contains(d.id))
            {
                if (holds) _ready.Add(d.id);
                else _ready.Remove(d.id);
                Logger.LogInfo($"[Pokeheim] sighting {d.id}: conditions {(holds ? "met" : "ended")}");
            }
            // Each holding species rolls in Mythicals order and the first pass wins, so earlier
            // species get the first chance.
            if (holds && Random.value < d.sighting.chance)
            {
                Logger.LogInfo($"[Pokeheim] sighting {d.id}: roll passed (chance {d.sighting.chance})");
                Spawn(d, p);
                return;
            }
        }
    }

    /// <summary>Conditions: not caught yet, the moment holds, the other mythicals
    /// caught if asked for, the player's current biome, not indoors, and one of the
    /// named places near them.</summary>
    public static bool Holds(SpeciesDef d, Player p)
    {
        SightingDef s = d.sighting;
        if (Caught(d) || !Moment(s)) return false;
        // With afterOthers, this species waits until every other mythical has been caught.
        if (s.afterOthers && Mythicals.Any(o => o != d && !Caught(o))) return false;
        if (s.biome != null && p.GetCurrentBiome().ToString() != s.biome) return false;
        if (p.InInterior()) return false;
        return s.near == null || s.near.Any(n => Near(n, p.transform.position, s.radius));
    }

    private static bool Moment(SightingDef s)
    {
        if (s.boss != null && !ZoneSystem.instance.GetGlobalKey(s.boss)) return false;
        // A time other than "day" or "night" places no time limit.
        if (s.time == "day" && !EnvMan.IsDay() || s.time == "night" && !EnvMan.IsNight()) return false;
        return s.weather == null || s.weather.Contains(EnvMan.instance.GetCurrentEnvironment()?.m_name);
    }

    /// <summary>A wild mythical this client owns vanishes - no catch, no reward - once
    /// its moment is over or no player is within LeaveDist.</summary>
    private static void Vanish()
    {
        foreach (Character c in Character.GetAllCharacters().ToList())
        {
            PokeCreature pc = c.GetComponent<PokeCreature>();
            // A mythical being caught or already dead is left alone so the catch or death can
            // finish.
            if (!pc || !pc.WildMythical || pc.Catching || c.IsDead()) continue;
            ZNetView view = c.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) continue;
            // Both tests must pass to stay; either failing makes it vanish.
            if (Moment(pc.Mon.Def.sighting) && Player.IsPlayerInRange(c.transform.position, LeaveDist)) continue;
            Logger.LogInfo($"[Pokeheim] wild mythical {pc.Mon.Summary()} vanished ({(Moment(pc.Mon.Def.sighting) ? "no player near" : "its moment ended")})");
            Fx.Play(Fx.Fled, c.transform.position);
            view.Destroy();
        }
    }

    /// <summary>A warm point light just above a mythical.</summary>
    public static void AddGlow(PokeCreature pc)
    {
        GameObject glow = new GameObject("PH_MythGlow");
        glow.transform.SetParent(pc.transform, false);
        glow.transform.localPosition = Vector3.up;
        Light light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 6f;
        light.intensity = 1.2f;
        light.color = new Color(1f, 0.9f, 0.6f);
    }

    /// <summary>Place names that are ground tests rather than location prefab names.</summary>
    public static readonly string[] SpecialPlaces = { "shore", "lava" };

    private static bool Near(string place, Vector3 pos, float radius)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (place == "shore" || place == "lava")
        {
            // The player's own spot must be dry; standing in water does not count as being at the
            // shore.
            if (place == "shore" && zs.GetSolidHeight(pos) < zs.m_waterLevel) return false;
            // Sixteen probes, 22.5 degrees apart, alternating full and half radius: with radius
            // 20, even probes sit 20 m out and odd ones 10 m.
            for (int i = 0; i < 16; i++)
            {
                float ang = i * Mathf.PI / 8f;
                float dist = radius * (i % 2 == 0 ? 1f : 0.5f);
                Vector3 t = pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist;
                if (place == "shore" ? zs.GetSolidHeight(t) < zs.m_waterLevel : zs.IsLava(t))
                    return true;
            }
            return false;
        }
        foreach (var loc in AccessTools.StaticFieldRefAccess<List<Location>>(typeof(Location), "s_allLocations"))
        {
            // Prefix match, so one name covers numbered variants of a location prefab.
            if (!loc || !Utils.GetPrefabName(loc.gameObject).StartsWith(place)) continue;
            // The location's own extent is added, so a large location counts as near from farther
            // away.
            if (Utils.DistanceXZ(loc.transform.position, pos) < radius + loc.GetMaxRadius()) return true;
        }
        return false;
    }

    /// <summary>
    /// Counts any wild creature with a sighting on this client, not only ones this client owns.
    /// </summary>
    private static bool AnyOut() =>
        Character.GetAllCharacters().Any(c => c.GetComponent<PokeCreature>() is { } pc && pc.Mon?.Def?.sighting != null && pc.IsWild);

    // --- Spawn ---

    /// <summary>Drop the mythical as a wild monster at Level() on dry ground of its
    /// biome, 30-50 m from the player. Returns what spawned, or null.</summary>
    public static string Spawn(SpeciesDef d, Player p)
    {
        ZoneSystem zs = ZoneSystem.instance;
        // Up to twelve random points; a failed search returns null and the species waits for a
        // later roll.
        for (int i = 0; i < 12; i++)
        {
            float ang = Random.Range(0f, 2 * Mathf.PI);
            float dist = Random.Range(MinDist, MaxDist);
            Vector3 pos = p.transform.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist;
            pos.y = zs.GetSolidHeight(pos);
            // GetSolidHeight gives ground height, so points under water are rejected here.
            if (pos.y < zs.m_waterLevel || zs.IsLava(pos)) continue;
            if (d.sighting.biome != null && WorldGenerator.instance.GetBiome(pos).ToString() != d.sighting.biome) continue;

            // Level() is read per spawn, so beating a listed boss raises later sightings at once.
            string spawned = Commands.SpawnWild(d, Level(), pos);
            if (!string.IsNullOrEmpty(d.sighting.message))
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, d.sighting.message);
            Logger.LogInfo($"[Pokeheim] mythical sighting: {spawned} at {pos:F0}, {dist:F0} m from {p.GetPlayerName()}");
            return spawned;
        }
        Logger.LogInfo($"[Pokeheim] sighting {d.id}: no dry ground in its biome 30-50 m away, skipped");
        return null;
    }

    // --- Startup check ---

    /// <summary>Names and global keys in sightings are hand-written strings; one typo
    /// never fires a visible error, only a mythical that silently never appears.</summary>
    public static void CheckNames()
    {
        HashSet<string> envs = new(EnvMan.instance.m_environments.Select(e => e.m_name));
        // Only enabled locations count, matching what the world can actually place.
        HashSet<string> locs = new(ZoneSystem.instance.m_locations.Where(l => l.m_enable).Select(l => l.m_prefabName));
        // Every global key a defeated prefab sets.
        HashSet<string> bosses = new(ZNetScene.instance.m_prefabs.Select(p => p.GetComponent<Character>()?.m_defeatSetGlobalKey).Where(k => !string.IsNullOrEmpty(k)));
        int bad = 0;
        foreach (SpeciesDef d in Mythicals)
        {
            SightingDef s = d.sighting;
            if (s.biome != null && !System.Enum.TryParse(s.biome, out Heightmap.Biome _))
            {
                bad++; Logger.LogWarning($"[Pokeheim] sighting {d.id}: unknown biome '{s.biome}'");
            }
            if (s.boss != null && !bosses.Contains(s.boss))
            {
                bad++; Logger.LogWarning($"[Pokeheim] sighting {d.id}: no boss sets key '{s.boss}'");
            }
            foreach (string w in s.weather ?? new string[0])
            {
                if (!envs.Contains(w)) { bad++; Logger.LogWarning($"[Pokeheim] sighting {d.id}: unknown weather '{w}'"); }
            }
            foreach (string place in s.near ?? new string[0])
            {
                // Ground tests handled by Near have no location prefab to check.
                if (SpecialPlaces.Contains(place)) continue;
                if (!locs.Any(l => l.StartsWith(place)))
                {
                    bad++; Logger.LogWarning($"[Pokeheim] sighting {d.id}: no location starts with '{place}'");
                }
            }
        }
        Logger.LogInfo($"[Pokeheim] sighting names checked: {bad} problem(s)");
        // The listings below are only written when something failed, to help correct the names.
        if (bad == 0) return;
        // List what the world does have.
        Logger.LogInfo($"[Pokeheim] boss keys: {string.Join(", ", bosses.OrderBy(k => k))}");
        foreach (var biome in EnvMan.instance.m_biomes)
            Logger.LogInfo($"[Pokeheim] weathers in {biome.m_biome}: " + string.Join(", ", biome.m_environments.Select(e => e.m_environment)));
        foreach (var biome in ZoneSystem.instance.m_locations.Where(l => l.m_enable).GroupBy(l => l.m_biome))
            Logger.LogInfo($"[Pokeheim] locations in {biome.Key}: " + string.Join(", ", biome.Select(l => l.m_prefabName).Distinct().OrderBy(n => n)));
    }

    /// <summary>Species whose conditions held at the last roll.</summary>
    private static readonly HashSet<string> _ready = new();
}

/// <summary>Checks the sighting names once, when the local player first spawns.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class SightingNamesPatch
{
    private static bool _done;
    private static void Postfix(Player __instance)
    {
        // Player.OnSpawned also fires for respawns and other players; the check runs once per
        // session for the local player.
        if (_done || __instance != Player.m_localPlayer) return;
        _done = true;
        // A failing check is logged and never stops the player spawning.
        try { Sightings.CheckNames(); }
        catch (System.Exception e) { Logger.LogWarning($"[Pokeheim] sighting name check failed: {e.Message}"); }
    }
}

/// <summary>Sighting roll on the local player.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class SightingTickPatch
{
    private static void Postfix(Player __instance)
    {
        // Only the local player rolls, so each client rolls for itself and not for every nearby
        // player.
        if (__instance == Player.m_localPlayer) Sightings.Tick(__instance);
    }
}
