using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;


namespace Pokeheim;

internal class BirdFlight : MonoBehaviour
{
    public const string ZdoFlight = "ph_flight";
    public const int Ground = 0;
    public const int Air = 1;
    public const int Landing = 2;
    public const int Dive = 3;
    private const float Headroom = 0.6f;

    private static readonly int Solid = LayerMask.GetMask(new[]
        { "Default", "static_solid", "Default_small", "piece", "terrain" });

    public static readonly Dictionary<Character, BirdFlight>
        All = new(); // registry updated OnAwake/OnDestroy

    public static readonly Dictionary<MonsterAI, BirdFlight>
        ByAI = new(); // same component, for the AI hooks

    private Character _character = null!;
    private ZNetView _nview = null!;
    private MonsterAI _ai = null!;
    private Rigidbody _body = null!;

    private float _angle,
        _height = 2f; // circling angle, body height

    private PokeCreature _pc = null!; // this bird and its species (dives, landing phases)
    private PhasesDef _ph = null!;
    private float _until;
    private float _nextSpecial;
    private Vector3 _diveTo;
    private bool _diveSet;

    public float Altitude = 7f, Speed = 6f, Radius = 8f;
    public string Phase = "off";

    public Character GetCharacter()
    {
        return _character;
    }

    private void OnDestroy()
    {
        if (_character) All.Remove(_character);
        if (_ai) ByAI.Remove(_ai);
    }

    private void Awake()
    {
        _character = GetComponent<Character>();
        if (_character) All[_character] = this;
        _ai = GetComponent<MonsterAI>();
        if (_ai) ByAI[_ai] = this;
        _nview = GetComponent<ZNetView>();
        _body = GetComponent<Rigidbody>();
        _pc = GetComponent<PokeCreature>();
        _angle = Random.value * Mathf.PI * 2f;
    }

    private void Start()
    {
        if (_character && _character.GetComponent<CapsuleCollider>() is { } c)
            _height = c.height * transform.localScale.y;
    }

    // Owner-side phase machine, timed by Perf.
    private void Update()
    {
        if (Perf.IsOff("flight")) return;
        long t = Perf.Begin();
        UpdatePhases();
        Perf.End("flight.update", t);
    }

    // War birds: wing speed per flight state, mirrored to the ZDO for remote clients.
    private Animator _animator = null!;
    private float _lastPose = -1f;

    private void FlyPose()
    {
        if (!_character || !BossMechanic.IsWarFlyer(_character)) return;
        if (!_animator) _animator = GetComponentInChildren<Animator>();
        if (!_animator || !_animator.runtimeAnimatorController) return;
        float speed = IsAirborne(_character) ? _character.m_walkSpeed : 0f;
        if (speed <= 0f && _lastPose <= 0f) return;
        _animator.SetFloat(ZSyncAnimation.GetHash("forward_speed"), speed);
        _lastPose = speed;
        if (_nview && _nview.IsValid() && _nview.IsOwner())
        {
            int h = ZSyncAnimation.GetHash("forward_speed");
            _nview.GetZDO().AddSessionHash(438569 + h);
            _nview.GetZDO().Set(438569 + h, speed);
        }
    }

    private void
        UpdatePhases() // per-loop flight for one bird; the shared state machine: ground -> air -> ground -> air -> ...
    {
        if (!(_nview && _nview.IsValid() && _nview.IsOwner() && _pc && _pc.Mon?.Def != null) || _character.IsDead())
            return;
        string id = _pc.Mon.Def.id;
        _ph = Legendary.TierOf(id)?.phases;
        if (_ph == null || !_ph.enabled)
        {
            Phase = "off";
            return;
        }

        Altitude = _ph.altitude;
        Radius = _ph.radius;
        Speed = _ph.speed;
        // Any living player within 40 m counts as the arena. With none, the bird lands, resets to
        // ground and clears _until, so the next encounter starts a fresh ground timer and stagger.
        bool inArena = Nearest(transform.position);
        if (!inArena)
        {
            Phase = "ground"; // no nearby player: resting, ready
            _until = 0f;
            Set(false);
            return;
        }

        // Below enrageAt group health, every phase duration and the air special cooldown are
        // multiplied by enrageFactor. For example, groundSeconds 10 with factor 0.5 gives 5 s on
        // the ground.
        float enrage = GroupHealth() <= _ph.enrageAt ? _ph.enrageFactor : 1f;
        int state = _nview.GetZDO().GetInt(ZdoFlight, Ground);
        // _until of 0 marks "no timer yet". It is set here on first contact and again after the
        // bird leaves the arena.
        if (_until == 0f)
        {
            // Each group member waits staggerOffset longer per index in the group list. With
            // groundSeconds 10, staggerOffset 3 and index 2, the first takeoff comes 16 s after
            // contact. An id missing from the list gives index -1, and Max turns that into 0.
            _until = Time.time + _ph.groundSeconds * enrage +
                     Mathf.Max(0,
                         System.Array.IndexOf(Legendary.Members(Legendary.GroupOf(id)), id)) *
                     _ph.staggerOffset; // stagger the first takeoffs
            Phase = "ground";
        }

        float held = BossMechanic
            .HeldAt(_character); // altar boss held aloft
        BossFight fight = BossFight.Of(_character);
        if (held > 0f)
        {
            // A held boss flies at least at the hold height, and the air timer is refreshed every
            // frame so it never runs out while held.
            Altitude = Mathf.Max(Altitude, held);
            if (state != Air)
            {
                Set(true);
                Logger.LogInfo($"[Pokeheim] altar boss {id} held aloft at {Altitude:0} m");
            }

            if (Phase != "air")
            {
                Phase = "air";
                _nextSpecial = Time.time + 2f;
            }

            _until = Time.time + _ph.airSeconds * enrage;
            // In a looped fight a held bird fires no air specials.
            if (state == Air && Time.time >= _nextSpecial && !Perf.IsOff("specials") &&
                (fight == null || !fight.Looped)) FireAirSpecial(enrage);
        }
        else if (fight != null && fight.Looped)
        {
            UpdateLooped(fight, state, id,
                enrage); // looped fight: the fight decides who holds the ground
        }
        else if (state == Landing)
        {
            Phase = "landing"; // settling
        }
        else if (state == Dive)
        {
            Phase = "dive"; // diving to the mark (see Move)
        }
        else
        {
            if (Phase == "dive" && state == Air)
                Phase = "air"; // back to circling after the dive
            // Came down (landing done, or put down): the touchdown roll.
            if (Phase == "landing" || ((Phase == "air" || Phase == "dive") && state == Ground))
            {
                Touchdown(id, enrage);
            }
            else if (Phase ==
                     "divewarn") // warning shown: dive once it runs out, if still airborne
            {
                if (Time.time >= _until)
                {
                    if (state == Air) StartDive();
                    else Phase = "air";
                }
            }
            else
            {
                // air special while circling
                if (Phase == "air" && state == Air && Time.time >= _nextSpecial && !Perf.IsOff("specials"))
                    FireAirSpecial(enrage);
                // Everything below this point is timed. Nothing changes phase until _until passes.
                if (Time.time < _until) return;
                if (Phase == "ground")
                {
                    Phase = "air";
                    _until = Time.time + _ph.airSeconds * enrage;
                    _nextSpecial = Time.time + 2f;
                    Set(true);
                }
                else if (Phase == "air")
                {
                    // When the air time runs out, the bird marks a dive if it has a target. With
                    // no target it lands instead.
                    if (!WarnDive()) Set(false);
                }
                else
                {
                    Phase = "ground";
                    _until = Time.time + _ph.groundSeconds * enrage;
                }
            }
        }
    }

    // Touchdown roll: stagger, or rest on the ground.
    private void Touchdown(string id, float k)
    {
        // diveStaggerChance is the chance to stagger. A value of 0 never staggers, and 1 always
        // does, because Random.value is below 1.
        if (Random.value >= _ph.diveStaggerChance)
        {
            Phase = "ground";
            _until = Time.time + _ph.groundSeconds * k;
            Logger.LogInfo($"[Pokeheim] altar boss {id} lands without staggering");
            return;
        }

        Phase = "stagger";
        _until = Time.time + _ph.staggerSeconds;
        // Vector3.zero gives a stagger with no push direction.
        _character.Stagger(Vector3.zero);
        Logger.LogInfo($"[Pokeheim] altar boss {id} staggers for {_ph.staggerSeconds:0} s");
    }

    // Looped boss fight: the fight picks the bird that holds the ground; the others take off, and the
    // ground bird lands once no other living member is down.
    private void UpdateLooped(BossFight fight, int state, string id, float k)
    {
        if (state == Landing)
        {
            Phase = "landing";
            return;
        }

        if (state == Dive)
        {
            // A Dive state can reach here if the fight turned looped mid-dive. Writing Landing
            // turns it into a plain landing.
            _nview.GetZDO().Set(ZdoFlight,
                Landing); // no dives in a looped fight: land instead
            return;
        }

        if (state == Ground && Phase is "air" or "landing")
        {
            Touchdown(id, k);
            return;
        }

        // A bird stays put until its stagger ends.
        if (Phase == "stagger" && Time.time < _until) return;
        Phase = state == Ground ? "ground" : "air";
        bool active = fight.NextGroundBird(_ph.groundSeconds * k, _ph.airSeconds * k) ==
                      _pc; // this bird's turn on the ground
        // Held or scripted-moving bosses keep their current state. The phase label above is still
        // refreshed.
        if (BossMotion.IsHeld(_character) || BossMotion.IsMoving(_character)) return;
        if (state == Ground && !active)
            Set(true);
        else if (state == Air && active && !fight.Members.Any(o =>
                     o && o != _pc && !o.Character.IsDead() && All.ContainsKey(o.Character) &&
                     State(o.Character) == Ground)) Set(false);
    }

    // Landing or diving birds never attack, nor do staggering or landing ones; airborne birds attack only
    // at range; on the ground only the fight's current ground bird attacks.
    public static bool MayAttack(Character c, bool air) // air: a ranged attack
    {
        // Characters that are not registered birds are not gated at all.
        if (All.Count == 0 || !c || !All.TryGetValue(c, out BirdFlight b)) return true;
        switch (State(c))
        {
            case Landing or Dive:
                return false;
            // This is a guard on the local Phase label. It catches Ground and Air states while
            // staggering or settling.
            case int _ when b.Phase == "stagger" || b.Phase == "landing":
                return false;
            case Air:
                return air;
            default:
                BossFight fight = BossFight.Of(c);
                // On the ground without a fight, the bird always may attack.
                return fight == null || fight.GroundBird == b._pc;
        }
    }

    // Knocks an airborne boss down: it drops with gravity, and the touchdown roll takes it from there.
    public static void PutDown(Character c)
    {
        if (!c || !All.TryGetValue(c, out BirdFlight b) || !b._nview || !b._nview.IsValid() ||
            !b._nview.IsOwner()) return;
        b._nview.GetZDO().Set(ZdoFlight, Ground);
        // The ZDO state becomes Ground at once, and Move returns early for Ground, so gravity
        // alone brings the body down. UpdatePhases then runs the touchdown roll.
        if (b._body) b._body.useGravity = true;
        Logger.LogInfo($"[Pokeheim] altar boss {CreatureFactory.SpeciesOf(b.gameObject)} comes down from its dive");
    }

    // Ranged special from the air at a picked target, gated by the fight's shared turn and by line of sight.
    private void FireAirSpecial(float k)
    {
        Character target = Pick();
        // The cooldown is set before any early return, so a missing target or move still waits a
        // full cooldown. Only the turn and wall checks below retry sooner.
        _nextSpecial = Time.time + _ph.airSpecialSeconds * k;
        if (!target) return;
        SpeciesDef def = _pc.Mon.Def;
        // The air special is used first, with the ground special as a fallback. Only special moves
        // qualify.
        MoveDef move = GameData.Moves.TryGetValue(def.airSpecial ?? def.special ?? "", out MoveDef m) && m.IsSpecial
            ? m
            : null;
        if (move == null) return;
        BossFight fight = BossFight.Of(_character);
        if (fight != null && !fight.TurnFree())
        {
            _nextSpecial = Time.time + 0.5f; // not this group's turn yet, retry soon
            return;
        }

        // blocked line of sight: retry shortly
        if (Physics.Linecast(_character.GetCenterPoint(), target.GetCenterPoint(), Solid,
                QueryTriggerInteraction.Ignore))
        {
            _nextSpecial = Time.time + 1f;
            Logger.LogInfo($"[Pokeheim] altar boss {def.id} air special blocked by a wall, retrying");
            return;
        }

        // The shared turn is taken only once the shot is certain to fire.
        fight?.TakeTurn();
        Logger.LogInfo($"[Pokeheim] altar boss {def.id} fires {move.name} from the air at {target.GetHoverName()}");
        StartCoroutine(BossSpecial.WarnThenFire(_pc, move, target, true));
    }

    // Marks a dive spot at the target (pulled back 1.5 m from any obstacle in the way) and shows the warning;
    // the dive starts once the warning runs out.
    private bool WarnDive()
    {
        Character target = Pick();
        if (!target) return false;
        Vector3 land = target.transform.position;
        Vector3 from = _character.GetCenterPoint();
        // The line is aimed 1 m above the target's feet so the ground itself does not count as a
        // hit. The mark is pulled back toward the bird so the dive stops short of the wall.
        if (Physics.Linecast(from, land + Vector3.up, out RaycastHit ray, Solid, QueryTriggerInteraction.Ignore))
            land = ray.point - (ray.point - from).normalized * 1.5f;
        // _diveSet stays false until StartDive. A Dive state seen by Move without it, for example
        // after an ownership change, turns into Landing.
        _diveTo = land;
        Phase = "divewarn";
        _until = Time.time + _ph.diveWarn;

        BossFight.Of(_character)?.TakeTurn(); // the mark is a turn move
        GameData.Moves.TryGetValue(_pc.Mon.Def.special ?? "", out MoveDef dive);
        MoveVfx.Warn(dive?.vfx, _character.GetCenterPoint(), land, _ph.diveRadius, _ph.diveWarn, true, 0.8f);
        Logger.LogInfo(
            $"[Pokeheim] altar boss {_pc.Mon.Def.id} marks a dive at {land:F0} on {target.GetHoverName()} ({_ph.diveWarn:0.0} s)");
        return true;
    }

    private void StartDive()
    {
        _diveSet = true;
        _nview.GetZDO().Set(ZdoFlight, Dive);
        Phase = "dive";
        Logger.LogInfo($"[Pokeheim] altar boss {_pc.Mon.Def.id} dives at {_diveTo:F0}");
    }
    // Damages players near the dive spot with the species' special.
    private void DiveHit()
    {
        SpeciesDef def = _pc.Mon.Def;
        MoveRunner run = GetComponent<MoveRunner>();
        if (!run || !GameData.Moves.TryGetValue(def.special ?? "", out MoveDef dive)) return;
        foreach (Character c in Special.Enemies(_character, transform.position, _ph.diveRadius))
            if (c.IsPlayer())
            {
                // Only players take the dive damage. Companions in the radius are skipped.
                run.Damage(dive, c, transform.position, 30f, 2f, 0f);
                Logger.LogInfo($"[Pokeheim] altar boss {def.id} dive hits {c.GetHoverName()}");
            }
    }

    // Group health, 0..1: the fight's, or full when there is no fight.
    internal float GroupHealth()
    {
        return BossFight.Of(_character)?.Health() ?? 1f;
    }

    public static int State(Character c) // ZDO flight state
    {
        ZNetView nv = c ? c.GetComponent<ZNetView>() : null;
        // An invalid or missing view reads as Ground.
        return nv && nv.IsValid() ? nv.GetZDO().GetInt(ZdoFlight, Ground) : Ground;
    }

    public static bool IsAirborne(Character c)
    {
        return State(c) != Ground;
    }

    public void
        Set(bool fly) // owner-only (all writes from the owner's Update); the landing sink is decided in Move
    {
        if (!_nview.IsOwner()) return;
        int state = _nview.GetZDO().GetInt(ZdoFlight, Ground);
        // Landing is used only when the bird is off the ground. Asking a grounded bird to land
        // changes nothing.
        int next = fly ? Air : state == Ground ? Ground : Landing;
        if (next == state) return;
        _nview.GetZDO().Set(ZdoFlight, next);
        Logger.LogInfo(
            $"[Pokeheim] altar boss {CreatureFactory.SpeciesOf(gameObject)} {(fly ? "takes off" : "lands")}");
    }

    // Called after the character's fixed update: moves the airborne bird.
    public void Step(float dt)
    {
        if (Perf.IsOff("flight")) return;
        long t = Perf.Begin();
        Move(dt);
        Perf.End("flight.step", t);
    }

    // war birds
    public void AfterCharacterStep()
    {
        FlyPose();
    }

    private void Move(float dt)
    {
        if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || !_body) return;
        ZDO zdo = _nview.GetZDO();
        int state = zdo.GetInt(ZdoFlight, Ground);
        if (state == Ground)
        {
            // on the ground: physics owns the Rigidbody
            return;
        }

        if (_character.IsDead())
        {
            zdo.Set(ZdoFlight, Ground);
            _body.useGravity = true;
            return;
        }

        if (BossMotion.IsMoving(_character))
            return; // scripted boss motion owns the body

        // ground under the body -> sink target height
        Vector3 p = transform.position;
        // The ray starts 0.5 m above the pivot so ground just under the feet is still found. With
        // no ground within 60 m, the current height minus Altitude is used, which keeps the bird
        // level.
        float groundY = Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit info, 60f, Solid,
            QueryTriggerInteraction.Ignore)
            ? info.point.y
            : p.y - Altitude;

        Vector3 target;
        switch (state)
        {
            case Dive:
            {
                if (!_diveSet)
                {
                    zdo.Set(ZdoFlight, Landing);
                    return;
                }

                // The dive never aims below the ground under the bird.
                target = new Vector3(_diveTo.x, Mathf.Max(groundY, _diveTo.y), _diveTo.z);
                // The 0.5 m arrival radius must stay above the per-step move at diveSpeed, or the
                // bird will overshoot the mark.
                if (Vector3.Distance(p, target) < 0.5f)
                {
                    _diveSet = false;
                    DiveHit(); // reached the mark: hit, then land
                    zdo.Set(ZdoFlight, Landing);
                }

                break;
            }
            case Landing:
            {
                target = new Vector3(p.x, groundY, p.z);
                // Within 0.15 m of the ground, control goes back to physics. Velocity is zeroed so
                // the body does not bounce.
                if (p.y - groundY < 0.15f) // settled on the ground: release
                {
                    zdo.Set(ZdoFlight, Ground);
                    _body.useGravity = true;
                    _body.linearVelocity = Vector3.zero;
                    Logger.LogInfo(
                        $"[Pokeheim] altar boss {CreatureFactory.SpeciesOf(gameObject)} landed");
                    return;
                }

                break;
            }
            default:
            {
                // air: circle the nearest player at Altitude
                target = p;
                Player player = Nearest(p);
                if (player && !BossMotion.IsHeld(_character))
                {
                    // The angular step is arc length over radius. At Speed 6 and Radius 8 that is
                    // 0.75 rad/s, one lap in about 8.4 s.
                    _angle += dt * Speed / Radius;
                    Vector3 c = player.transform.position;
                    target = new Vector3(c.x + Mathf.Cos(_angle) * Radius, p.y,
                        c.z + Mathf.Sin(_angle) * Radius);
                }

                // A bob of ±0.3 m is added at 1.7 rad/s.
                target.y = groundY + Altitude + 0.3f * Mathf.Sin(Time.time * 1.7f);
                break;
            }
        }

        // ceiling above: never fly through a dome or a cave roof
        if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.up, out RaycastHit ceiling, 60f, Solid,
                QueryTriggerInteraction.Ignore))
            target.y = Mathf.Min(target.y, ceiling.point.y - _height - Headroom);
        // The ground wins over the ceiling clamp, so a low roof cannot push the bird underground.
        target.y = Mathf.Max(target.y, groundY);
        Vector3 next = Vector3.MoveTowards(p, target, (state == Dive ? _ph.diveSpeed : Speed) * dt);
        Vector3 horiz = next - p;
        horiz.y = 0f;
        // When the bird has almost no horizontal motion, it keeps its heading, which avoids the
        // LookRotation zero-vector warning.
        Quaternion rotation = horiz.sqrMagnitude > 0.000001f
            ? Quaternion.LookRotation(horiz)
            : transform.rotation;
        transform.SetPositionAndRotation(next, rotation);
        // The transform and the Rigidbody are both set, and all velocity is cleared, so physics
        // does not drift the bird between steps.
        _body.position = next;
        _body.rotation = rotation;
        _body.useGravity = false;
        _body.linearVelocity = Vector3.zero;
        _body.angularVelocity = Vector3.zero;
    }

    private Character Pick()
    {
        Player attacker = Nearest(transform.position);
        if (!attacker ||
            Random.value >=
            _ph.partyTargetChance) return attacker; // usually the nearest player, else the nearest companion
        Character party = null;
        float best = 30f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || c.IsPlayer() || PokeCreature.Of(c) is not { IsCompanion: true }) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            // The negated test also rejects NaN distances.
            if (!(d < best)) continue;
            best = d;
            party = c;
        }

        return party ? party : attacker;
    }

    private static Player Nearest(Vector3 pos)
    {
        Player best = null;
        // 40 m is both the arena radius and the search limit.
        float bd = 40f;
        foreach (Player p in Player.GetAllPlayers())
        {
            float d = Vector3.Distance(pos, p.transform.position);
            if (p.IsDead() || !(d < bd)) continue;
            bd = d;
            best = p;
        }

        return best;
    }

    // Dev command body: every altar boss BirdFlight near `center` takes off or lands.
    public static string Command(bool fly, Vector3 center)
    {
        var n = 0;
        foreach (BirdFlight b in Object.FindObjectsByType<BirdFlight>(FindObjectsSortMode.None))
        {
            if (!b._nview.IsValid() || Vector3.Distance(b.transform.position, center) > 40f)
                continue;
            // Taking ownership lets Set write from this client. Set only checks IsOwner, which may
            // not be true yet on the same frame.
            if (!b._nview.IsOwner()) b._nview.ClaimOwnership();
            b.Set(fly);
            n++;
        }

        return n == 0
            ? "No altar boss within 40 m (ph_shrinefight spawns some)."
            : $"{n} altar boss(es) {(fly ? "taking off" : "landing")}.";
    }
}

// Moves flying birds after each character's fixed update.
[HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
internal static class BirdFlightStepPatch
{
    private static void Postfix(Character __instance, float dt)
    {
        if (BirdFlight.All.Count > 0 && BirdFlight.All.TryGetValue(__instance, out BirdFlight bf))
        {
            bf.Step(dt);
            bf.AfterCharacterStep(); // war birds: wing speed for remote clients
        }
    }
}

// Airborne birds skip the monster AI: it only stops moving.
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class BirdFlightAIPatch
{
    private static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        // Both lookups are skipped while no bird is registered, which keeps the per-AI cost low.
        if (BirdFlight.ByAI.Count == 0 || !BirdFlight.ByAI.TryGetValue(__instance, out BirdFlight bf) ||
            !BirdFlight.IsAirborne(bf.GetCharacter()))
            return true;
        long t = Perf.Begin();
        __instance.StopMoving();
        Perf.End("flight.ai", t);
        // Reporting true as the result and skipping the original leaves the airborne bird's
        // movement to Move.
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class BirdFlightMeleePatch
{
    // non-ranged hits from an attacker miss airborne birds
    private static bool Prefix(Character __instance, HitData hit)
    {
        // Ranged hits, move hits and hits with no attacker, such as environmental damage, still
        // land. Only attacker-driven melee hits are dropped.
        if (hit.m_ranged || hit.m_hitType == MoveRunner.MoveHit || !hit.GetAttacker() ||
            !BirdFlight.IsAirborne(__instance)) return true;
        Logger.LogInfo(
            $"[Pokeheim] melee hit on airborne {CreatureFactory.SpeciesOf(__instance.gameObject)} missed");
        return false;
    }
}
