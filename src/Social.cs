using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Log = Jotunn.Logger;

namespace Pokeheim;

// Resistance meads the player drinks are shared with the party, on the player's clock.
internal static class Meads
{
    private static readonly AccessTools.FieldRef<StatusEffect, float> Elapsed = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

    // name hashes of every consumable effect that changes fire, frost or poison damage taken
    private static HashSet<int> _shared;
    private static HashSet<int> Shared()
    {
        // Until the object database exists an empty set is returned and nothing is cached, so the
        // scan runs again on a later tick once items are loaded.
        if (_shared != null || !ObjectDB.instance) return _shared ?? new HashSet<int>();
        _shared = new HashSet<int>();
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            var effect = item?.m_itemData.m_shared.m_consumeStatusEffect as SE_Stats;
            // Any single fire, frost or poison modifier is enough; effects that change other
            // damage types stay with the player.
            if (effect && effect.m_mods.Any(m => m.m_type is HitData.DamageType.Fire or HitData.DamageType.Frost
                                                          or HitData.DamageType.Poison))
                _shared.Add(effect.NameHash());
        }
        Log.LogInfo($"[Pokeheim] {_shared.Count} resistance meads are shared with the party");
        return _shared;
    }

    // a shared effect on the player is given to every member out and kept on the player's clock;
    // when it is gone from the player, it is taken off the members too
    public static void Tick(Player player)
    {
        var sh = Shared();
        // The list is taken before the members are visited, so every member is compared against
        // the same set of player effects.
        var sources = player.GetSEMan().GetStatusEffects().Where(se => sh.Contains(se.NameHash())).ToList();
        foreach (var pc in Party.OutNow())
        {
            var man = pc.Character.GetSEMan();
            foreach (var src in sources)
            {
                var se = man.GetStatusEffect(src.NameHash());
                if (!se)
                {
                    // AddStatusEffect starts a new one at m_time 0, regardless of what's left of it
                    se = man.AddStatusEffect(src.NameHash());
                    if (!se) continue;
                    Log.LogInfo($"[Pokeheim] shares {src.name} with {pc.Mon.Summary()} ({src.GetRemaningTime():0} s left)");
                }
                // Copying the elapsed time each tick keeps a member's copy ending with the
                // player's; a fresh copy would otherwise run its full length from zero.
                Elapsed(se) = Elapsed(src);
            }
            // Only hashes in the shared set are removed, so a member's own unrelated effects are
            // left alone.
            foreach (var hash in sh)
                if (man.HaveStatusEffect(hash) && !sources.Any(s => s.NameHash() == hash))
                {
                    man.RemoveStatusEffect(hash);
                    Log.LogInfo($"[Pokeheim] shared mead ended on {pc.Mon.Summary()}");
                }
        }
    }
}

// Sit down and the party gathers around you.
internal static class Cuddle
{
    // chairs and beds attach the player, so only sitting on the ground counts
    public static bool On(Player player) => player.IsSitting() && !player.IsAttached();

    private static bool _was;
    public static void Tick(Player player)
    {
        // Only changes are logged, so sitting still for a while writes one line, not one per tick.
        var on = On(player);
        if (on == _was) return;
        _was = on;
        Log.LogInfo(on
            ? "[Pokeheim] party cuddles up: " + string.Join(", ", Party.OutNow().Select(pc => pc.Mon.Def.name))
            : "[Pokeheim] party stops cuddling");
    }
    private static readonly float[] Angles = { -90, 0, 90 };

    // in party order, each member takes a side of the player (left, front, right), half a metre past its
    // own reach, and steps outward until it clears the members placed before it
    public static Vector3 Spot(PokeCreature me, Player player)
    {
        var party = Box.Data.party;
        var trainer = player.transform;
        var taken = new List<(Vector3 at, float r)>();
        // Members are placed in party order, so each one only checks against those earlier in the
        // box list, and every member computes the same layout.
        foreach (var pc in Party.OutNow().OrderBy(p => party.IndexOf(p.Mon.uid)))
        {
            var r = Radius(pc);
            var dist = 0.5f + r;
            // The party index is clamped, so the fourth member and later all share the right side
            // and rely on the outward step to avoid overlap.
            var dir = Quaternion.Euler(0, Angles[Mathf.Clamp(party.IndexOf(pc.Mon.uid), 0, 2)], 0) * trainer.forward;
            var at = trainer.position + dir * dist;
            // The step stops once dist reaches 8 m, so a crowded side may leave a spot overlapping
            // a neighbour rather than looping forever.
            while (dist < 8f && taken.Any(o => Vector3.ProjectOnPlane(at - o.at, Vector3.up).magnitude < r + o.r + 0.2f))
                at = trainer.position + dir * (dist += 0.25f);
            if (pc == me) return at;
            taken.Add((at, r));
        }
        // A member not found among those out falls back to the player's own position.
        return trainer.position;
    }

    private static readonly Dictionary<Character, float> Reach = new();
    // horizontal reach of the collider and the visible meshes around the pivot, cached per character
    private static float Radius(PokeCreature pc)
    {
        var ch = pc.Character;
        if (Reach.TryGetValue(ch, out var r)) return r;
        var col = pc.GetComponent<Collider>();
        r = col ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.z) : 0.5f;
        // A radius taken while the summon tween runs is returned without being cached, so the full
        // measurement happens once the tween is gone.
        if (pc.GetComponent<SummonTween>()) return r;           // tweening: visual bounds aren't comparable
        foreach (var rend in pc.GetComponentsInChildren<Renderer>())
        {
            // only enabled meshes count
            if (rend is not (SkinnedMeshRenderer or MeshRenderer) || !rend.enabled) continue;
            var b = rend.bounds;
            var off = Vector3.ProjectOnPlane(b.center - pc.transform.position, Vector3.up).magnitude;
            // The mesh centre's horizontal offset from the pivot is added, so a model drawn off
            // its pivot still reaches as far as it looks; for example an offset of 0.4 m with an
            // extent of 0.6 m gives 1.0 m.
            r = Mathf.Max(r, off + Mathf.Max(b.extents.x, b.extents.z));
        }
        // Above 16 entries, keys whose characters were destroyed are pruned; live ones are kept
        // however many there are.
        if (Reach.Count > 16)
            foreach (var k in Reach.Keys.Where(k => !k).ToList()) Reach.Remove(k);
        Reach[ch] = r;
        Log.LogInfo($"[Pokeheim] cuddle reach {pc.Mon.Def.name}: {r:0.00} m");
        return r;
    }
}

// Keeps the party near the trainer: a wall at Hard, and a catch-up run speed that grows toward Soft.
internal static class Leash
{
    public const float Soft = 8f;
    public const float Hard = 10f;
    private const float CatchNear = 3f;
    /// <summary>
    /// Catch-up multiplier at Soft distance; at CatchNear or closer the factor is 1, for example
    /// 5.5 m behind gives 1.5.
    /// </summary>
    private const float CatchMax = 2f;
    public const float StuckSeconds = 3f;

    private static readonly Dictionary<Character, float> BaseRun = new();
    private static readonly Dictionary<Character, float> AtWall = new();

    // the longest range of its damage moves, at least 2 m
    public static float Reach(PokeCreature pc)
    {
        var reach = 2f;
        foreach (var m in pc.Mon.Def.moves)
            if (GameData.Moves.TryGetValue(m, out var mv) && mv.kind == "damage") reach = Mathf.Max(reach, mv.range);
        return reach;
    }

    public static void Update()
    {
        var player = Player.m_localPlayer;
        var live = player && !player.IsDead() && !player.IsTeleporting();
        if (live)
            foreach (var pc in Party.OutNow())
            {
                Hold(pc, player.transform.position);
                var nview = pc.GetComponent<ZNetView>();
                // Only the owner changes run speed and pushes out, so other clients don't fight
                // the owning client over the same creature.
                if (nview is not null && nview.IsOwner())
                {
                    // The push-out runs first so the speed is then computed from the position it
                    // leaves.
                    FireSafety.PushOut(pc);   // before the catch-up
                    CatchUp(pc, player);
                }
            }
    }

    // held at the wall outside a fight for StuckSeconds or longer
    public static bool Stuck(PokeCreature pc) => AtWall.TryGetValue(pc.Character, out var t) && t >= StuckSeconds;

    // the player's speed, scaled with how far behind it is; never slower than its own run speed.
    // Without an AI or with a target, it keeps its own run speed.
    private static void CatchUp(PokeCreature pc, Player player)
    {
        var m = pc.Character;
        if (!BaseRun.TryGetValue(m, out var baseRun))
        {
            if (BaseRun.Count > 16)
                foreach (var k in BaseRun.Keys.Where(k => !k).ToList()) { BaseRun.Remove(k); AtWall.Remove(k); }
            BaseRun[m] = baseRun = m.m_runSpeed;   // the speed the AI asks for, never stored back below
        }
        var ai = m.GetComponent<MonsterAI>();
        var offset = m.transform.position - player.transform.position; offset.y = 0;
        // A missing AI counts as fighting, which keeps its own run speed and never builds up wall
        // time.
        var fighting = !ai || PartyTargetPatch.Target(ai);
        // Wall time starts 0.5 m inside Hard and resets to zero on any frame it is closer or
        // fighting.
        AtWall[m] = !fighting && offset.magnitude >= Hard - 0.5f
            ? (AtWall.TryGetValue(m, out var w) ? w : 0) + Time.deltaTime : 0;
        if (fighting) { m.m_runSpeed = baseRun; return; }
        var factor = Mathf.Lerp(1f, CatchMax, Mathf.InverseLerp(CatchNear, Soft, offset.magnitude));
        var playerSpeed = Vector3.ProjectOnPlane(player.GetVelocity(), Vector3.up).magnitude;
        // The game scales enemy movement by this factor, so the wanted speed is divided by it to
        // end up near the player's real speed; the floor of 0.1 avoids a divide by zero.
        var levelSpeed = (m.InInterior() ? 1f : Game.m_enemySpeedSize) * (1f + Game.m_worldLevel * Game.instance.m_worldLevelEnemyMoveSpeedMultiplier);
        m.m_runSpeed = Mathf.Max(baseRun, playerSpeed * factor / Mathf.Max(0.1f, levelSpeed));
    }

    // puts a member that got past the wall back on it
    private static void Hold(PokeCreature pc, Vector3 center)
    {
        // only the owning client moves it
        var nview = pc.GetComponent<ZNetView>();
        if (!nview || !nview.IsOwner()) return;
        // distance is measured horizontally; beyond 30 m it is left alone
        var off = pc.transform.position - center; off.y = 0;
        var d = off.magnitude;
        // A member more than 30 m away is not pulled in, so a teleport or a big gap isn't bridged
        // by snapping.
        if (d <= Hard || d > 30f) return;
        var dir = off / d;
        var target = center + dir * Hard;
        target.y = pc.transform.position.y;       // keep its own height; this only restores horizontal reach

        // with a rigidbody, move it and drop the velocity that points outward
        var body = pc.GetComponent<Rigidbody>();
        if (!body)
        {
            pc.transform.position = target;
            return;
        }
        body.position = target;
        var outward = Vector3.Dot(body.linearVelocity, dir);
        // Only the outward part of the velocity is removed, so sideways and inward motion survive
        // the snap.
        if (outward > 0) body.linearVelocity -= dir * outward;
    }
}

// A party member drops a target that is beyond the wall plus its reach, or that it would have to
// leave the Soft leash to reach.
[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class PartyTargetPatch
{
    private const float CheckEvery = 0.25f;    // recheck the target at least this often
    private static void Drop(MonsterAI ai, PokeCreature pc)
    {
        var player = Player.m_localPlayer;
        var target = Target(ai);
        if (!player || !target) return;
        var trainer = player.transform.position;
        var reach = Leash.Reach(pc);
        // The target is dropped if it is farther than Hard plus reach from the trainer, or if the
        // member is already past Soft and the target is still out of its reach.
        if (Vector3.Distance(target.transform.position, trainer) > Leash.Hard + reach ||
            Vector3.Distance(pc.transform.position, trainer) > Leash.Soft &&
            Vector3.Distance(pc.transform.position, target.transform.position) > reach)
            Target(ai) = null;
    }

    private static PokeCreature Ours(Character c)
        => c && c.IsTamed() ? PokeCreature.Of(c) is { Mon.Def: not null } pc ? pc : null : null;

    private static void Prefix(MonsterAI __instance, ref float ___m_updateTargetTimer, Character ___m_character)
    {
        var pc = Ours(___m_character);
        if (!pc) return;
        // The timer is capped so the next target update comes within CheckEvery seconds, even when
        // the game would wait longer.
        ___m_updateTargetTimer = Mathf.Min(___m_updateTargetTimer, CheckEvery);
        // Dropping both before and after the update catches a far target that was kept, and one
        // the update has just picked.
        Drop(__instance, pc);
    }

    private static void Postfix(MonsterAI __instance, Character ___m_character)
    {
        var pc = Ours(___m_character);
        if (pc is not null) Drop(__instance, pc);
    }

    internal static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
}
