using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pokeheim;

/// <summary>
/// One altar group's fight: its members' bodies, who has fallen, the shared turn and which bird
/// holds the ground. The registry holds the live fights; lookups go by body, so a creature outside
/// any fight costs one dictionary check.
/// </summary>
internal class BossFight
{
    /// <summary>
    /// A member that starts within this distance of a fight of its group joins it.
    /// </summary>
    private const float JoinRadius = 60f;
    private static readonly List<BossFight> Fights = new();
    private static readonly Dictionary<Character, BossFight> ByCharacter = new();

    public static int Count => Fights.Count;
    public static IEnumerable<BossFight> All => Fights;
    public static IEnumerable<Character> Characters => ByCharacter.Keys.Where(c => c);

    public static BossFight Of(Character c) =>
        ByCharacter.Count > 0 && c && ByCharacter.TryGetValue(c, out BossFight f) ? f : null;

    public static bool IsMember(Character c) => Of(c) != null;

    public readonly AltarDef Group;
    public readonly PhasesDef Phases;
    /// <summary>The member the reward is for ("" when all are claimed) and who woke the group.</summary>
    public readonly string Pick, Who;
    /// <summary>The arena centre: the mean of where the first members started.</summary>
    public Vector3 Spot { get; private set; }
    public PokeCreature GroundBird { get; private set; }
    public bool Looped => Group.loop != null;
    public int Fallen => _dead.Count;
    public IEnumerable<PokeCreature> Members => _members;

    private readonly List<PokeCreature> _members = new();
    private readonly Dictionary<PokeCreature, string> _dead = new();
    /// <summary>Species spawned into this fight, so an after-member comes once.</summary>
    private readonly HashSet<string> _called = new();
    private float _fallenMax, _turnAt, _heldUntil, _groundUntil;
    private Vector3 _spotSum;
    private int _spotN, _birdIndex = -1;
    private bool _groundTurn;

    private BossFight(AltarDef group, string pick, string who)
    {
        Group = group;
        Phases = Legendary.Tier(group.tier)?.phases;
        Pick = pick;
        Who = who;
    }

    /// <summary>
    /// Adds a starting body to the fight of its group around it, or to a new one.
    /// </summary>
    internal static BossFight Join(PokeCreature pc, AltarDef group, AltarMemberDef m, string pick, string who)
    {
        Vector3 at = pc.transform.position;
        BossFight f = Fights.Find(x => x.Group == group && Vector3.Distance(x.Spot, at) < JoinRadius);
        if (f == null) Fights.Add(f = new BossFight(group, pick, who));
        f._members.Add(pc);
        f._called.Add(m.species);
        ByCharacter[pc.Character] = f;
        // after-members come in later, wherever the fight is; they do not move the arena
        if (m.after.Length == 0 || f._spotN == 0)
        {
            f._spotSum += at;
            f._spotN++;
            f.Spot = f._spotSum / f._spotN;
        }
        return f;
    }

    /// <summary>
    /// A body goes. A fight whose bodies all went without dying (unloaded, cleared) is over;
    /// fallen bodies keep it, for the members still to come.
    /// </summary>
    internal static void Leave(PokeCreature pc)
    {
        if (ReferenceEquals(pc, null)) return;
        if (!ReferenceEquals(pc.Character, null)) ByCharacter.Remove(pc.Character);
        BossFight f = Fights.Find(x => x._members.Contains(pc));
        if (f == null) return;
        f._members.Remove(pc);
        if (!f._dead.ContainsKey(pc) && !f._members.Any(m => m)) f.End();
    }

    internal void End()
    {
        Fights.Remove(this);
        foreach (PokeCreature m in _members)
            if (!ReferenceEquals(m?.Character, null)) ByCharacter.Remove(m.Character);
    }

    /// <summary>Counts a member's fall once; false when it was counted already.</summary>
    internal bool Fall(PokeCreature pc)
    {
        if (_dead.ContainsKey(pc)) return false;
        _dead[pc] = pc.Mon?.Def?.id ?? "";
        _fallenMax += pc.Character.GetMaxHealth();
        return true;
    }

    internal bool HasFallen(string species) => _dead.ContainsValue(species);

    /// <summary>Marks a species as spawned; false when it already was.</summary>
    internal bool Call(string species) => _called.Add(species);

    /// <summary>A body whose fall is not counted yet (it may be dying this frame).</summary>
    internal bool Left(PokeCreature m) => m && !_dead.ContainsKey(m);

    internal bool Standing(PokeCreature m) => Left(m) && !m.Character.IsDead();

    /// <summary>The first standing member in group order, awake ones first; null once none stands.</summary>
    public PokeCreature Lead => _members.Where(Standing)
        .OrderBy(m => BossMechanic.IsDormant(m.Character) ? 1 : 0).ThenBy(Order).FirstOrDefault();

    private int Order(PokeCreature m) => Group.members.FindIndex(x => x.species == m.Mon?.Def?.id);

    /// <summary>
    /// The group's health as one bar: standing members' health over the whole group's, counting
    /// the fallen and the members still to come.
    /// </summary>
    public float Health()
    {
        float hp = 0f, max = _fallenMax;
        foreach (PokeCreature m in _members)
        {
            if (!Standing(m)) continue;
            hp += m.Character.GetHealth();
            max += m.Character.GetMaxHealth();
        }
        foreach (AltarMemberDef m in Group.members)
            if (m.after.Length > 0 && !_called.Contains(m.species))
            {
                float planned = Legendary.PlannedHp(Group, m);
                hp += planned;
                max += planned;
            }
        return max > 0f ? Mathf.Clamp01(hp / max) : 0f;
    }

    /// <summary>
    /// The pause after a turn: the loop's gap (shorter once health is down to enrageAt), else the
    /// phases' attackGap.
    /// </summary>
    private float Gap => Looped ? (Health() <= Group.loop.enrageAt ? Group.loop.enrageGap : Group.loop.gap)
        : Phases?.attackGap ?? 0f;

    /// <summary>
    /// A special asks every half second while the members' moves ask every frame and would take
    /// the turn the frame it frees, so a special kept waiting holds the next turn for a second.
    /// </summary>
    public bool TurnFree(bool special = false)
    {
        if (special && Time.time < _turnAt) _heldUntil = Time.time + 1f;
        return Time.time >= _turnAt && (special || Time.time >= _heldUntil);
    }

    public void TakeTurn(float factor = 1f) => _turnAt = Time.time + Gap * factor;

    /// <summary>
    /// The birds take the ground in turn: one holds it for groundSec, then all are aloft for
    /// airSec, then the next standing bird lands. Null while none holds it.
    /// </summary>
    public PokeCreature NextGroundBird(float groundSec, float airSec)
    {
        bool held = _groundTurn && Standing(GroundBird);
        if (Time.time < _groundUntil && (held || !_groundTurn)) return GroundBird;
        if (_groundTurn)
        {
            _groundTurn = false;
            GroundBird = null;
            _groundUntil = Time.time + airSec;
            return null;
        }
        List<PokeCreature> birds = _members.Where(m => Standing(m) && BirdFlight.All.ContainsKey(m.Character)).ToList();
        if (birds.Count == 0) return null;
        _birdIndex = (_birdIndex + 1) % birds.Count;
        GroundBird = birds[_birdIndex];
        _groundTurn = true;
        _groundUntil = Time.time + groundSec;
        return GroundBird;
    }

    /// <summary>
    /// ph_bosscheck without an id: each fight within 60 m, its members' flight phase, dormancy
    /// and mechanic state. Empty when none is near.
    /// </summary>
    public static string Report(Vector3 at)
    {
        var lines = new List<string>();
        foreach (BossFight f in Fights)
        {
            if (!f._members.Any(m => m && Vector3.Distance(m.transform.position, at) < 60f)) continue;
            lines.Add($"{f.Group.title} ({f.Group.id}, {(f.Looped ? "attack loop" : "turns")}): health {f.Health() * 100f:0}%, " +
                $"fallen {f.Fallen}/{f.Group.members.Count}, lead {f.Lead?.Mon?.Def?.id ?? "none"}, reward {(f.Pick == "" ? "none" : f.Pick)}");
            foreach (PokeCreature m in f._members.Where(m => m))
            {
                Character c = m.Character;
                BirdFlight bird = m.GetComponent<BirdFlight>();
                BossMechanic mech = m.GetComponent<BossMechanic>();
                lines.Add($"  {m.Mon?.Def?.id} Lv {m.Mon?.level} HP {c.GetHealth():0}/{c.GetMaxHealth():0}" +
                    (c.IsDead() ? " fallen" : "") + (bird ? ", flight " + bird.Phase : "") +
                    (BossMechanic.IsDormant(c) ? ", dormant" : "") +
                    (mech ? $", {mech.GetType().Name}: {(mech.Status == "" ? "-" : mech.Status)}" : ""));
            }
        }
        return string.Join("\n", lines);
    }
}
