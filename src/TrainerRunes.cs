/*
 * Gives each boss kill one Trainer Rune per distinct player who hit it. A damage prefix records
 * attacker ids on the boss's ZDO as a comma-separated list, and a drop-list postfix reads that
 * list back when the loot is generated. Shrine bosses are left out of both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Utils;
using UnityEngine;

namespace Pokeheim
{
    [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class TrainerRuneDropPatch
    {
        private static void Postfix(CharacterDrop __instance,
            List<KeyValuePair<GameObject, int>> __result)
        {
            Character boss = __instance.GetComponent<Character>();
            if (!boss || !boss.IsBoss() || __result == null) return;
            if (PokeCreature.Of(boss) is { IsShrineBoss: true }) return;
            string bossName = Utils.GetPrefabName(boss.gameObject);
            var rune = GameData.Items.trainerRunes.runes.Find(r => r.boss == bossName);
            // Max keeps at least one rune when nobody was recorded: three recorded hitters give a
            // stack of 3, none gives 1.
            int hitters = Mathf.Max(1, BossHitPatch.Hitters(boss).Count);
            Jotunn.Logger.LogInfo($"[Pokeheim] boss died: {bossName}" + (rune != null ? $", drops {hitters} x {rune.name} with its loot" : ", no Trainer Rune"));
            // The prefab comes from the rune's tier; if the scene has no such prefab, nothing is
            // added.
            var item = rune != null ? ZNetScene.instance.GetPrefab(GameData.TrainerRuneId(rune.tier)) : null;
            if (item)
                __result.Add(new KeyValuePair<GameObject, int>(item, hitters));
        }
    }

    // Remember everybody that hit the boss.
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BossHitPatch
    {
        private const string Key = "ph_hitby";
        public static List<long> Hitters(Character boss)
        {
            string raw = boss.GetComponent<ZNetView>()?.GetZDO()?.GetString(Key) ?? "";
            // A missing ZDO or key yields an empty string, and so an empty list.
            return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
        }
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only the owner accumulates; we only need one list.
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (!__instance.IsBoss() || nview == null || !nview.IsOwner() || PokeCreature.Of(__instance) is { IsShrineBoss: true })
                return;
            Character attacker = hit.GetAttacker();
            // A creature attacker is credited to the id in its "ph_owner" value; anything else
            // gives 0, which is never recorded.
            long player = attacker is Player p ? p.GetPlayerID() : attacker ? attacker.GetComponent<ZNetView>()?.GetZDO()?.GetLong("ph_owner") ?? 0 : 0;
            List<long> hitters = Hitters(__instance);
            if (player == 0 || hitters.Contains(player)) return;
            hitters.Add(player);
            // The whole list is rewritten each time, and a player already in it returns early, so
            // each id appears once.
            nview.GetZDO().Set(Key, string.Join<long>(",", hitters));
            Jotunn.Logger.LogInfo($"[Pokeheim] boss {Utils.GetPrefabName(__instance.gameObject)} hit by player {player} ({hitters.Count} so far)");
        }
    }
}
