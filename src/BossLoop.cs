/*
 * Runs a looped fight's attacks from the owner of its lead member. Update checks that this body
 * leads, is owned here, that the shared turn is free and that fewer than maxConcurrent members are
 * attacking. Next then draws one ready attack by weight from all standing members. Fire claims the
 * turn and marks that member busy, and Run waits out the kind's coroutine before setting recovery
 * and restarting the gap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;
using Random = UnityEngine.Random;

namespace Pokeheim;

/// <summary>
/// On every fight member. In a looped fight the lead's drives the attacks: on each free turn,
/// while fewer than maxConcurrent run, it picks one attack among the standing members' ready ones
/// by weight and runs its kind (BossAttacks) on that member. The body leaving takes it out of
/// its fight.
/// </summary>
internal class BossLoop : MonoBehaviour
{
    /// <summary>
    /// A coroutine for each attack kind; Known drops attacks whose kind has no entry, so Run's
    /// lookup finds one.
    /// </summary>
    public static readonly Dictionary<string, Func<AttackCtx, IEnumerator>> Kinds = new();
    /// <summary>
    /// Kinds already warned about; Add returns false on a repeat, so each unknown kind logs once.
    /// </summary>
    private static readonly HashSet<string> Unknown = new();

    private PokeCreature _pc;
    private ZNetView _nview;
    /// <summary>
    /// When each attack may be picked again, keyed by id or, without one, by kind; a missing key
    /// reads as 0, ready at once.
    /// </summary>
    private readonly Dictionary<string, float> _readyAt = new();
    /// <summary>Its own attack runs, or it recovers from one, until then.</summary>
    private float _busyUntil;
    /// <summary>
    /// Set from Fire until the attack's coroutine ends; Update counts these across members against
    /// maxConcurrent.
    /// </summary>
    private bool _attacking;

    private void Awake()
    {
        _pc = GetComponent<PokeCreature>();
        _nview = GetComponent<ZNetView>();
    }

    private void OnDestroy() => BossFight.Leave(_pc);

    private bool Owned => _nview && _nview.IsValid() && _nview.IsOwner();

    private void Update()
    {
        BossFight fight = BossFight.Of(_pc.Character);
        if (fight == null || !fight.Looped || fight.Lead != _pc || !Owned || Perf.IsOff("specials") || !fight.TurnFree()) return;
        // A maxConcurrent of 0 or less still allows one attack at a time.
        if (fight.Members.Count(m => m && m.GetComponent<BossLoop>() is { _attacking: true }) >= Mathf.Max(1, fight.Group.loop.maxConcurrent)) return;
        long t = Perf.Begin();
        Next(fight);
        Perf.End("loop", t);
    }

    private static void Next(BossFight fight)
    {
        var options = new List<(BossLoop by, AttackDef a, Character target)>();
        foreach (PokeCreature m in fight.Members.Where(fight.Standing))
        {
            BossLoop loop = m.GetComponent<BossLoop>();
            Character c = m.Character;
            // A member running an attack has _busyUntil at float.MaxValue, so it offers nothing
            // until Run sets its recovery.
            if (!loop || !loop.Owned || Time.time < loop._busyUntil || BossMechanic.IsDormant(c)
                || !BossMechanic.MovesAllowed(c) || BossMotion.IsHeld(c)) continue;
            Character target = Target(m);
            AltarMemberDef def = fight.Group.members.Find(x => x.species == m.Mon?.Def?.id);
            if (!target || def == null) continue;
            float hp = c.GetHealthPercentage();
            foreach (AttackDef a in def.attacks)
                if (Known(a) && Time.time >= loop.ReadyAt(a) && hp >= a.minHp && hp <= a.maxHp
                    && Vector3.Distance(m.transform.position, target.transform.position) <= a.range
                    && BirdFlight.MayAttack(c, a.air) && BossMechanic.AttackAllowed(c, a))
                    options.Add((loop, a, target));
        }
        if (options.Count == 0) return;
        // Weighted draw with negative weights counted as 0: weights 2, 1, 1 sum to 4, and a roll
        // of 2.5 leaves 0.5 after the first and -0.5 after the second, which is picked. The last
        // option stands when no step goes below 0, as when every weight is 0.
        float roll = Random.value * options.Sum(o => Mathf.Max(0f, o.a.weight));
        var pick = options.Last();
        foreach (var o in options)
            if ((roll -= Mathf.Max(0f, o.a.weight)) < 0f) { pick = o; break; }
        pick.by.Fire(fight, pick.a, pick.target);
    }

    private float ReadyAt(AttackDef a) => _readyAt.TryGetValue(a.id ?? a.kind, out float t) ? t : 0f;

    private static bool Known(AttackDef a)
    {
        if (Kinds.ContainsKey(a.kind ?? "")) return true;
        if (Unknown.Add(a.kind ?? "")) Logger.LogWarning($"[Pokeheim] boss loop: attack {a.id} has unknown kind '{a.kind}', skipped");
        return false;
    }

    /// <summary>Its AI's living target within 40 m, else the nearest living player within 40 m.</summary>
    private static Character Target(PokeCreature m)
    {
        Character t = m.Character.GetBaseAI()?.GetTargetCreature();
        if (t && !t.IsDead() && Vector3.Distance(t.transform.position, m.transform.position) < 40f) return t;
        return Player.GetAllPlayers().Where(p => p && !p.IsDead() && Vector3.Distance(p.transform.position, m.transform.position) < 40f)
            .OrderBy(p => Vector3.Distance(p.transform.position, m.transform.position)).FirstOrDefault();
    }

    private void Fire(BossFight fight, AttackDef a, Character target)
    {
        // Claiming the turn here keeps the next frame's Update from starting another attack while
        // this one runs.
        fight.TakeTurn(BossMechanic.Gap(_pc.Character));
        _readyAt[a.id ?? a.kind] = Time.time + a.cooldown;
        _busyUntil = float.MaxValue;
        _attacking = true;
        BossMechanic.AttackStarted(_pc.Character, a);
        BossMotion.Play(_pc, a.motion, a.clip, a.windUp);
        Logger.LogInfo($"[Pokeheim] boss loop: {_pc.Mon.Def.id} uses {a.id} ({a.kind}) on {target.GetHoverName()}");
        StartCoroutine(Run(fight, new AttackCtx { Boss = _pc, Attack = a, Target = target, Fight = fight }));
    }

    private IEnumerator Run(BossFight fight, AttackCtx x)
    {
        yield return Kinds[x.Attack.kind](x);
        _attacking = false;
        // Recovery counts from when the kind's coroutine ends, which the nested yield waits for.
        _busyUntil = Time.time + x.Attack.recover;
        // the gap counts from the end of the attack
        fight.TakeTurn(BossMechanic.Gap(_pc.Character));
    }
}
