/*
 * Once, when a SpawnSystem first wakes, goes through each biome in GameData. It gathers that
 * biome's enabled spawners whose prefab has MonsterAI and a Character, is not a boss and has no
 * PokeCreature. It logs their health with the biome's mobHealth factor and median.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace Pokeheim;

// Logs, once, every plain monster's max health per biome with that biome's mobHealth
// factor and the median, as SpawnSystem comes up. Results go to the log only.
[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Awake))]
internal static class MobHealthLogPatch
{
    /// <summary>
    /// Static, so only the first SpawnSystem to wake in the process is examined.
    /// </summary>
    private static bool _done;

    private static void Postfix(SpawnSystem __instance)
    {
        if (_done) return;
        _done = true;

        foreach (var bd in GameData.Biomes)
        {
            // Biome names that do not parse as Heightmap.Biome are skipped.
            if (!Enum.TryParse(bd.biome, out Heightmap.Biome biome)) continue;

            // Keyed by prefab name in sorted order; a prefab spawned by several spawners is listed
            // once.
            var vanilla = new SortedDictionary<string, float>();
            foreach (var list in __instance.m_spawnLists)
            foreach (var sp in list.m_spawners)
            {
                if (!sp.m_enabled || !sp.m_prefab || (sp.m_biome & biome) == 0) continue;
                if (!sp.m_prefab.GetComponent<MonsterAI>()) continue; // skip animals
                var c = sp.m_prefab.GetComponent<Character>();
                if (c == null || c.IsBoss() || sp.m_prefab.GetComponent<PokeCreature>()) continue;
                vanilla[sp.m_prefab.name] = c.m_health;
            }

            if (vanilla.Count == 0) continue;
            var healths = new List<float>(vanilla.Values);
            healths.Sort();
            var mobs = string.Join(", ", vanilla.Select(m => $"{m.Key} {m.Value}"));
            // With an even count this takes the upper middle value: four healths give index 2, the
            // third smallest.
            Jotunn.Logger.LogInfo($"[Pokeheim] {bd.biome} vanilla mobs (mobHealth {bd.mobHealth}, median {healths[healths.Count / 2]}): {mobs}");
        }
    }
}
