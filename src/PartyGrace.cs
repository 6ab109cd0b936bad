/*
 * Keeps boss encounters with a player's party in check through a distance test, a damage log, a
 * timed grace window and a target override. BossGuard tests whether a living boss is within a
 * radius and computes a factor that caps total damage at a share of max health. BossHitLog adds up
 * damage per boss and attacker name between Begin and End, with AfterScale and Resistance adding
 * figures for the hit in progress, and Tick logs one line per boss and then empties the window.
 * PartyGrace keeps per-character grace expiries that the RPC_Damage prefix reads to drop boss
 * hits. The UpdateAI postfix picks a boss target among nearby players and companions and holds it
 * for a while.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
namespace Pokeheim
{
    internal static class BossGuard
    {
        public static bool Near(Vector3 pos, float r)
        {
            // Squared distances are compared, so no square root is taken; destroyed or dead bosses
            // are not counted.
            foreach (var character in Character.GetAllCharacters())
                if (character && character.IsBoss() && !character.IsDead() && (character.transform.position - pos).sqrMagnitude <= r * r) return true;
            return false;
        }
        public static bool Near(Vector3 pos) => Near(pos, Pokeheim.BossNoSpawnRadius.Value);
        /// <summary>
        /// Example: total 500, maxHealth 1000, cap 0.3 gives a limit of 300, so the scale is 300 /
        /// 500 = 0.6; a total at or below the limit, or not above zero, returns 1.
        /// </summary>
        public static float CapScale(float total, float maxHealth, float cap) => total > 0 && total > cap * maxHealth ? cap * maxHealth / total : 1f;
    }

    internal static class BossHitLog
    {
        private class Acc { public float Total, TakenBefore, TakenAfter, ResBefore, ResAfter; public int Hits; public HashSet<string> Types = new HashSet<string>(); }
        /// <summary>
        /// Entries are keyed by boss and attacker hover name, so two attackers with the same
        /// displayed name share one entry.
        /// </summary>
        private static readonly Dictionary<(Character t, string a), Acc> Window = new Dictionary<(Character t, string a), Acc>();
        private static (Character t, string a) _key;
        private static Acc _cur;
        private static float _before;
        /// <summary>
        /// Only hits on a boss with a PokeCreature, from a non-boss player or companion, are
        /// recorded; otherwise _cur stays null and AfterScale and Resistance ignore the hit.
        /// </summary>
        public static void Begin(Character target, HitData hit)
        {
            _cur = null;
            if (!target || !target.IsBoss() || !target.GetComponent<PokeCreature>()) return;
            var attacker = hit.GetAttacker();
            if (!attacker || attacker.IsBoss()) return;
            var poke = attacker.GetComponent<PokeCreature>();
            if (!attacker.IsPlayer() && (!poke || !poke.IsCompanion)) return;
            _key = (target, attacker.GetHoverName());
            if (!Window.TryGetValue(_key, out _cur)) Window[_key] = _cur = new Acc();
            // The total as it stands here is kept so AfterScale can pair it with the total after
            // scaling.
            _before = hit.GetTotalDamage();
            _cur.Total += _before;
            _cur.Hits++;
            var d = hit.m_damage;
            if (d.m_blunt > 0) _cur.Types.Add("blunt");
            if (d.m_slash > 0) _cur.Types.Add("slash");
            if (d.m_pierce > 0) _cur.Types.Add("pierce");
            if (d.m_fire > 0) _cur.Types.Add("fire");
            if (d.m_frost > 0) _cur.Types.Add("frost");
            if (d.m_lightning > 0) _cur.Types.Add("lightning");
            if (d.m_poison > 0) _cur.Types.Add("poison");
            if (d.m_spirit > 0) _cur.Types.Add("spirit");
            if (d.m_damage > 0) _cur.Types.Add("plain");
        }
        public static void AfterScale(HitData hit) { if (_cur == null) return; _cur.TakenBefore += _before; _cur.TakenAfter += hit.GetTotalDamage(); }
        public static void Resistance(Character target, float before, float after)
        {
            // Resistance figures count only when the target matches the boss recorded by Begin for
            // this hit.
            if (_cur == null || !target || !_key.t || _key.t != target) return;
            _cur.ResBefore += before;
            _cur.ResAfter += after;
        }
        /// <summary>
        /// Clearing _cur stops later calls for another hit from being added to this entry.
        /// </summary>
        public static void End() => _cur = null;
        public static void Tick()
        {
            if (Window.Count == 0) return;
            foreach (var grp in Window.GroupBy(kv => kv.Key.t))
            {
                var parts = new List<string>();
                foreach (var kv in grp)
                {
                    var a = kv.Value;
                    // Ratios fall back to 1 when nothing was recorded; for example, ResBefore 200
                    // and ResAfter 100 log as resist x0.5.
                    float r = a.ResBefore > 0 ? a.ResAfter / a.ResBefore : 1f;
                    float t = a.TakenBefore > 0 ? a.TakenAfter / a.TakenBefore : 1f;
                    parts.Add($"{kv.Key.a} {a.Total:0} in {a.Hits} ({string.Join("/", a.Types)}, resist x{r:0.##}, taken x{t:0.##})");
                }
                // The boss may have been destroyed since it was hit, so "?" stands in for its
                // name.
                string nm = grp.Key ? grp.Key.GetHoverName() : "?";
                Jotunn.Logger.LogInfo("[Pokeheim] boss hits " + nm + " 1s: " + string.Join("; ", parts));
            }
            Window.Clear();
        }
    }

    internal static class PartyGrace
    {
        private static readonly Dictionary<Character, (float until, string name)> Until = new Dictionary<Character, (float, string)>();
        private static BossFightDef Def => GameData.Items.bossFight;
        public static void Start(Character c, string name)
        {
            // Grace starts only when graceSeconds is positive and a living boss is within
            // graceRadius; starting again replaces the expiry.
            if (!c || Def.graceSeconds <= 0 || !BossGuard.Near(c.transform.position, Def.graceRadius)) return;
            Until[c] = (Time.time + Def.graceSeconds, name);
            Jotunn.Logger.LogInfo($"[Pokeheim] boss fight: {name} grace starts ({Def.graceSeconds:0.#} s, no boss damage)");
        }
        public static bool Active(Character c) => c && Until.TryGetValue(c, out var until) && Time.time < until.until;
        public static void Tick()
        {
            if (Until.Count == 0) return;
            var ended = new List<Character>();
            // Expired or destroyed entries are collected first, because the dictionary cannot be
            // changed while it is enumerated.
            foreach (var kv in Until) if (!kv.Key || Time.time >= kv.Value.until) ended.Add(kv.Key);
            foreach (var c in ended) { Jotunn.Logger.LogInfo("[Pokeheim] boss fight: " + Until[c].name + " grace ends"); Until.Remove(c); }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class PartyGracePatch
    {
        /// <summary>
        /// Returning false skips the game's RPC_Damage; during grace, hits from a boss or from no
        /// attacker are dropped, while others go through.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (!PartyGrace.Active(__instance)) return true;
            var attacker = hit.GetAttacker();
            return attacker && !attacker.IsBoss();
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class BossTargetPatch
    {
        /// <summary>
        /// Each boss AI keeps its chosen target and the time the choice expires.
        /// </summary>
        private static readonly Dictionary<MonsterAI, (Character target, float until)> Held = new Dictionary<MonsterAI, (Character, float)>();
        private static Character Pick(Character boss, out string why)
        {
            var def = GameData.Items.bossFight;
            Vector3 pos = boss.transform.position;
            Character player = null, mon = null;
            // Both searches start at targetReach, so only characters strictly closer count and the
            // nearest of each kind wins.
            float playerReach = def.targetReach, monReach = def.targetReach;
            foreach (var p in Player.GetAllPlayers())
            {
                float d = Vector3.Distance(pos, p.transform.position);
                if (!p.IsDead() && d < playerReach) { playerReach = d; player = p; }
            }
            foreach (var character in Character.GetAllCharacters())
            {
                if (!character || character.IsDead() || character.IsPlayer() || PokeCreature.Of(character) is not { IsCompanion: true }) continue;
                float d = Vector3.Distance(pos, character.transform.position);
                if (d < monReach) { monReach = d; mon = character; }
            }
            if (!player) { why = mon ? "no player in reach" : "nobody in reach"; return mon; }
            if (!mon) { why = "no party Pokémon in reach"; return player; }
            // Random.value lies between 0 and 1, so a chance of 0.3 picks the player about three
            // times in ten.
            bool pickPlayer = Random.value < def.playerTargetChance;
            why = $"{(pickPlayer ? "player" : "party")} roll, {def.playerTargetChance * 100f:0}% player";
            return pickPlayer ? player : mon;
        }
        private static void Postfix(MonsterAI __instance)
        {
            var boss = CharacterOf(__instance);
            if (!boss || !boss.IsBoss() || boss.IsDead()) return;
            // Pull and confuse effects are left in control of the boss's targeting.
            if (Support.Get("pull", boss, out _) || Support.Get("confuse", boss, out _)) return;
            if (!Held.TryGetValue(__instance, out var hold)) hold = (null, 0);
            // A new pick is made when the hold expires or its target is gone or dead; with nobody
            // in reach the pick is null, so this repeats on every update.
            if (Time.time >= hold.until || !hold.target || hold.target.IsDead())
            {
                var pick = Pick(boss, out var why);
                hold = (pick, Time.time + GameData.Items.bossFight.targetHoldSeconds);
                Held[__instance] = hold;
                if (pick) Jotunn.Logger.LogInfo($"[Pokeheim] boss fight: {boss.GetHoverName()} targets {pick.GetHoverName()} ({why})");
            }
            // Runs after UpdateAI, so the held target replaces whatever target the AI chose this
            // update.
            if (hold.target) PartyTargetPatch.Target(__instance) = hold.target;
        }

        /// <summary>
        /// Gives read access to the private m_character field of BaseAI.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterOf = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
    }
}
