/*
 * Runs on a boss and, only on the client that owns its network view, fires the boss's special move
 * on a randomized timer. Update waits until _next, and Fire then picks the closest living player
 * within 40 m. In the wild it fires at once. In an altar fight it waits for a free turn, then
 * either starts an altar member's slam or telegraphs the move through WarnThenFire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// A boss's special move: fired on a timer at the nearest living player within 40 m, or on the boss's turn while an
/// altar fight is running.
/// </summary>
internal class BossSpecial : MonoBehaviour
{
    private PokeCreature _pc;
    private ZNetView _nview;
    private float _next;

    private void Awake()
    {
        _pc = GetComponent<PokeCreature>();
        _nview = GetComponent<ZNetView>();
        _next = Time.time + Stats.BossSpecialDelay(UnityEngine.Random.value);
    }

    private void Update()
    {
        // Every guard here returns without moving _next, so the check simply repeats on later
        // frames.
        if (Time.time < _next || !_nview || !_nview.IsValid() || !_nview.IsOwner() || _pc.Mon?.Def == null || _pc.Character.IsDead() || Perf.IsOff("specials"))
            return;
        long token = Perf.Begin();
        Fire();
        Perf.End("special", token);
    }

    private void Fire()
    {
        // _next is left unchanged, so an airborne boss is rechecked every frame until it lands.
        if (BirdFlight.IsAirborne(_pc.Character)) return;
        if (BossMechanic.IsDormant(_pc.Character) || BossMechanic.FiresOwnSpecials(_pc.Character))
        {
            _next = Time.time + 1f;
            return;
        }
        Character target = null;
        // Starting at 40 means only players closer than 40 m qualify. On a tie, the first player
        // found is kept.
        float best = 40f;
        foreach (var player in Player.GetAllPlayers())
        {
            float dist = Vector3.Distance(transform.position, player.transform.position);
            if (!player.IsDead() && dist < best)
            {
                best = dist;
                target = player;
            }
        }
        if (!target)
        {
            _next = Time.time + 2f;
            return;
        }

        // An altar fight gives the special a turn of its own instead of the wild timer.
        var fight = BossFight.Of(_pc.Character);
        if (fight != null)
        {
            // A looped fight re-polls every second, and a fight whose turn is busy re-polls every
            // half second.
            if (fight.Looped) _next = Time.time + 1f;
            else if (!fight.TurnFree(true)) _next = Time.time + 0.5f;
            else
            {
                // An altar member's slam instead of a shot from here.
                var member = Slam.Member(fight, _pc);
                if (member != null)
                {
                    // The fight's turn is taken only once a slam can actually start.
                    if (!Slam.Free(fight) || !GameData.Moves.TryGetValue(_pc.Mon.Def.special ?? "", out var slamMove)) _next = Time.time + 0.5f;
                    else
                    {
                        fight.TakeTurn();
                        // For example, a slamSeconds of 10 schedules the next try between 8.5 and
                        // 11.5 s.
                        _next = Time.time + member.slamSeconds * UnityEngine.Random.Range(0.85f, 1.15f);
                        StartCoroutine(Slam.Run(_pc, slamMove, member, fight, Slam.Target(_pc, target)));
                    }
                }
                else
                {
                    fight.TakeTurn();
                    // The turn and the delay are spent even when the move lookup fails or the move
                    // is not special, in which case nothing fires.
                    _next = Time.time + Stats.BossSpecialDelay(UnityEngine.Random.value) * BossMechanic.Gap(_pc.Character);
                    if (GameData.Moves.TryGetValue(_pc.Mon.Def.special ?? "", out var turnMove) && turnMove.IsSpecial)
                        StartCoroutine(WarnThenFire(_pc, turnMove, target, false));
                }
            }
            return;
        }

        _next = Time.time + Stats.BossSpecialDelay(UnityEngine.Random.value);
        Special.FireWild(_pc, target);
    }

    /// <summary>The telegraph: the move's warning mark first, then the move itself once the wind-up has passed.</summary>
    internal static System.Collections.IEnumerator WarnThenFire(PokeCreature pc, MoveDef move, Character target, bool fromAir)
    {
        var m = pc.Character;
        // Falls back to 1 s when there is no fight or it has no phases.
        float wait = BossFight.Of(m)?.Phases?.windUp ?? 1f;
        MoveVfx.Warn(move.vfx, m.GetCenterPoint(), target.transform.position, Mathf.Max(2f, move.radius), wait, false);
        Jotunn.Logger.LogInfo($"[Pokeheim] altar boss {pc.Mon.Def.id} winds up {move.name} ({wait:0.0} s)");
        yield return new WaitForSeconds(wait);
        // Either side may have died or been destroyed during the wind-up.
        if (!target || target.IsDead() || !m || m.IsDead()) yield break;
        if (fromAir && !BirdFlight.IsAirborne(m)) yield break;
        // Only the airborne path fires the given move. The ground path goes through FireWild.
        if (fromAir) Special.Fire(pc, move, out _, target);
        else Special.FireWild(pc, target);
    }
}
