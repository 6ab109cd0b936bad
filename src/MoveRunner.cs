using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace Pokeheim
{
    public class MoveRunner : MonoBehaviour
    {
        // Pokemon moves do their own hit data, so the few patches that read a creature's
        // attacks can tell them apart by this hit type
        public const HitData.HitType MoveHit = (HitData.HitType) 200;

        private const float Gap = 1f;     // pause between attacks
        private const float WildGap = 1.5f;   // wild ones pause longer between attacks
        private const float DodgeDistance = 2.5f; // move away by this much and a wild move misses
        private const float WildFlight = 0.6f;    // a shot takes at least this long to reach you

        private PokeCreature _pc;
        private ZNetView _nview;
        private float _nextAction;
        private int _next;   // moves cycle so a creature shows all of them
        private float _windUp; // a move with a cast time hits this much later
        private static int _blockMask;

        private const float CryGap = 3f;   // seconds before a creature cries again, mid-fight
        private float _cryAt;

        private bool Wild => _pc.IsWild;

        private void Start()
        {
            _pc = GetComponent<PokeCreature>();
            _nview = GetComponent<ZNetView>();

            // The first move is delayed by the wild gap for every creature, so a creature that has
            // just spawned does not attack at once.
            _nextAction = Time.time + WildGap;
        }

        private void Update()
        {
            long tok = Perf.Begin();
            Run();
            Perf.End("moverunner", tok);
        }

        private void Run()
        {
            // Only the owner of the network view runs moves, so one client decides each attack; a
            // dead creature or one with no definition does nothing.
            if (_pc.Mon?.Def == null || _pc.Character.IsDead() || !_nview || !_nview.IsOwner() || Time.time < _nextAction)
                return;
            if (_pc.IsShrineBoss && Perf.IsOff("specials"))
                return;

            // a passive wild one waits until it is provoked
            if (Wild && _pc.Passive && !_pc.Provoked)
                return;

            // a boss attacks only on a free turn, awake, and while moves are allowed
            BossFight boss = BossFight.Of(_pc.Character);
            if (boss != null && (!boss.TurnFree() || BossMechanic.IsDormant(_pc.Character) || !BossMechanic.MovesAllowed(_pc.Character)))
                return;
            // A looped boss stops here, even on a free turn.
            if (boss != null && boss.Looped)
                return;

            string[] moves = _pc.Mon.Def.moves;
            for (int i = 0; i < moves.Length; i++)
            {
                // The search starts after the last move used and wraps, so moves alternate when
                // both are ready; for two moves with _next at 1, it checks 1 then 0.
                int idx = (_next + i) % moves.Length;
                if (Time.time < _readyAt[idx]) continue;
                if (!GameData.Moves.TryGetValue(moves[idx], out MoveDef move)) continue;
                // only the move that actually lands counts as the creature's turn —
                // skipping one that cannot hit must not pass the boss's turn on for free
                if (move.kind != "damage" || !Use(move))
                    continue;
                // The turn passes only after a successful Use, so a move that could not be used
                // leaves the boss's turn free.
                boss?.TakeTurn();
                _readyAt[idx] = Time.time + Cooldown(move);
                // Each wait is the pause plus any wind-up, stretched by the boss gap factor; a
                // wild one with a 1 s wind-up and a boss factor of 1 waits (1.5 + 1) × 1 = 2.5 s
                // before its next move.
                _nextAction = Time.time + ((Wild ? WildGap : Gap) + _windUp) * (boss != null ? BossMechanic.Gap(_pc.Character) : 1f);
                // The wind-up counts toward only the one gap it was set for.
                _windUp = 0f;
                _next = (idx + 1) % moves.Length;
                return;
            }
        }

        // each move recharges for a while, like the games' PP
        private readonly float[] _readyAt = new float[2];

        // the creature's speed stat scales the recharge
        private float Cooldown(MoveDef move) =>
            move.cooldown * Stats.CooldownScale(_pc.Mon.Stat(5), _pc.Mon.level, Pokeheim.StatReference.Value);

        // true only when a move was really used: the boss's turn must not pass for one
        // that never came out — blocked line, a wrong kind, the player gone
        private bool Use(MoveDef move)
        {
            Character target = _pc.Character.GetBaseAI()?.GetTargetCreature();
            // A shot needs a live target within range and an open line; melee moves have no
            // separate path.
            bool shoot = target && !target.IsDead()
                && Vector3.Distance(transform.position, target.transform.position) <= move.range
                && ClearLine(target);

            switch (move.kind)
            {
                case "damage":
                    if (!shoot) return false;
                    Cast(move, target);
                    if (Wild)
                    {
                        // a wild one winds up, so dodging while the move is on the way still pays
                        _windUp = (move.area ? Pokeheim.AreaWindUp : Pokeheim.WindUp).Value;
                        BossFight wildBoss = BossFight.Of(_pc.Character);
                        // A boss's phase wind-up can only lengthen the wind-up, never shorten it.
                        if (wildBoss != null) _windUp = Mathf.Max(_windUp, wildBoss.Phases?.windUp ?? 0f);
                        MoveVfx.Warn(move.vfx, Mouth(), transform.position, Mathf.Min(move.range, 6f),
                            _windUp, false, 0.8f);
                        Jotunn.Logger.LogInfo($"[Pokeheim] Wild {_pc.Mon.Def.name} winds up {move.name}" +
                            (move.area ? " (area: block it)" : "") + " on " + Name(target));
                        StartCoroutine(Strike(move, target, _windUp, target.transform.position));
                    }
                    else
                        StartCoroutine(DamageAfter(move, target, Launch(move, target.GetCenterPoint())));
                    return true;
                default:
                    return false;
            }
        }

        // makes the creature wind up a wild attack on the target outside its turn, with the
        // same warning a wild one shows. Returns the wind-up plus a second.
        internal float ForceWildAttack(MoveDef move, Character target)
        {
            Cast(move, target);
            float windUp = (move.area ? Pokeheim.AreaWindUp : Pokeheim.WindUp).Value;
            MoveVfx.Warn(move.vfx, Mouth(), transform.position, Mathf.Min(move.range, 6f), windUp, false, 0.8f);
            Jotunn.Logger.LogInfo($"[Pokeheim] Forced {_pc.Mon.Def.name} to wind up {move.name} on " + Name(target));
            StartCoroutine(Strike(move, target, windUp, target.transform.position));
            // The extra second covers the hit landing after the wind-up; callers can wait this
            // long before the next step.
            return windUp + 1f;
        }

        // a status effect landed as a move hit of its own damage kind, so the
        // matching resistance and weakness apply
        internal void Inflict(Character target, string status, float amount)
        {
            // Zero or negative amounts are dropped, so a status never heals or sends an empty hit.
            if (amount <= 0f) return;
            var hit = new HitData { m_point = target.GetCenterPoint(), m_hitType = MoveHit };
            switch (status)
            {
                case "fire":      hit.m_damage.m_fire = amount; break;
                // only a player's wet factor is taken back out
                case "lightning": hit.m_damage.m_lightning = amount / (target.IsPlayer() ? WetLightning(target, "Electric") : 1f); break;
                case "poison":    hit.m_damage.m_poison = amount; break;
                case "frost":     hit.m_damage.m_frost = amount; break;
                // An unknown status sends nothing.
                default: return;
            }
            hit.SetAttacker(_pc.Character);
            target.Damage(hit);
            Jotunn.Logger.LogInfo($"[Pokeheim] {_pc.Mon.Def.name} inflicts {status} on {Name(target)} ({amount:0.0})");
        }

        // is the way to the target open? Walls, floors and other pieces block a shot, like the
        // games; a creature cannot throw a fireball through a wall.
        private bool ClearLine(Character target)
        {
            // The layer mask is built once, on first use, and shared by all runners; 0 marks it as
            // not yet built.
            if (_blockMask == 0)
                _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
            Vector3 from = Mouth();
            Vector3 to = target.GetCenterPoint();
            // A mouth inside solid geometry counts as blocked even if the linecast would find
            // nothing.
            return !Spawner.InsideSolid(from) && !Physics.Linecast(from, to, _blockMask);
        }

        // every move is cast through here: the creature turns to its target, lunges for a
        // damaging move and plays the cast effect
        private void Cast(MoveDef move, Character target)
        {
            if (target)
            {
                Vector3 face = target.transform.position - transform.position;
                face.y = 0f;
                // A target less than 0.1 m away horizontally has no usable direction, so the
                // creature keeps its current facing.
                if (face.sqrMagnitude > 0.01f) _pc.Character.SetLookDir(face.normalized, 0.15f);
            }
            if (move.kind == "damage")
                GetComponentInChildren<PokeRig>()?.Lunge();

            // the creature cries at most once every CryGap seconds
            bool cry = Time.time >= _cryAt;
            // The cry timer advances only when a cry is due, so several casts within 3 s play one
            // cry.
            if (cry) _cryAt = Time.time + CryGap;
            // a shrine boss casts without its cry
            Fx.Play(move.castFx, _pc.Character.GetCenterPoint(),
                cry && !_pc.IsShrineBoss ? _pc.Mon.Def : null, MoveLooks.TintOf(move));
        }

        // where moves come out: the rig's mouth, else just ahead of the body's centre
        internal Vector3 Mouth()
        {
            return GetComponentInChildren<PokeRig>()?.Mouth
                   ?? (_pc ? _pc.Character : GetComponent<Character>()).GetCenterPoint() + transform.forward * 0.5f;
        }

        // fire the move's look or projectile: visual only, the hit lands separately. Returns the
        // flight time; with minFlight set, the projectile slows so it takes at least that long.
        private float Launch(MoveDef move, Vector3 to, float minFlight = 0f)
        {
            if (move.Look != null) // a move with its own prefab plays that instead of the generic shape
                return MoveLooks.Play(move, Mouth(), to, null, minFlight, _pc.Character);
            // With neither a prefab nor a projectile there is nothing to fly, so the hit is not
            // delayed.
            if (string.IsNullOrEmpty(move.projectile)) return 0f;
            // the same slowdown as Flight, so the delayed hit lands with the move
            float speed = minFlight > 0f ? Mathf.Min(move.projectileSpeed, Vector3.Distance(Mouth(), to) / minFlight) : move.projectileSpeed;
            return Fx.Launch(move.projectile, _pc.Character, Mouth(), to, speed);
        }

        // how long the launched move takes to land, known before it is launched
        private float Flight(MoveDef move, float dist, float minFlight = 0f) =>
            move.Look != null ? MoveLooks.Flight(move, dist, minFlight)
            : string.IsNullOrEmpty(move.projectile) ? 0f : Mathf.Max(dist / move.projectileSpeed, minFlight);

        // a wild move: wind up, turn to the target, lunge, launch, and miss a player who
        // moved away from where it aimed
        private IEnumerator Strike(MoveDef move, Character target, float windUp, Vector3 aim)
        {
            bool aimed = !move.area && target.IsPlayer();
            // A player is aimed at where it stood when the wind-up began, raised to centre height,
            // so moving away afterwards lets the move miss; area moves and non-players follow the
            // target.
            Vector3 to = aimed ? aim + (target.GetCenterPoint() - target.transform.position)
                               : target.GetCenterPoint();

            // launch so the move lands when the wind-up ends
            float wait = windUp - Flight(move, Vector3.Distance(Mouth(), to), WildFlight);
            if (wait > 0f) yield return new WaitForSeconds(wait);
            // The target or the caster can die during the wait, so both are checked again before
            // launching.
            if (!target || target.IsDead() || _pc.Character.IsDead()) yield break;

            // An unaimed move is re-aimed at the target's current centre, so it cannot miss.
            if (!aimed) to = target.GetCenterPoint();
            Vector3 dir = to - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) _pc.Character.SetLookDir(dir.normalized, 0.15f);
            GetComponentInChildren<PokeRig>()?.Lunge();

            float flight = Launch(move, to, WildFlight);
            if (flight > 0f) yield return new WaitForSeconds(flight);
            // The caster can also be destroyed or lose its data during the flight.
            if (!target || target.IsDead() || !_pc || _pc.Mon == null) yield break;

            // Only horizontal distance counts: jumping does not dodge, and moving more than 2.5 m
            // along the ground does.
            Vector3 off = target.transform.position - aim;
            off.y = 0f;
            if (aimed && off.magnitude > DodgeDistance)
            {
                Jotunn.Logger.LogInfo($"[Pokeheim] Wild {_pc.Mon.Def.name}'s {move.name} missed you: " +
                                      $"you moved {off.magnitude:0.0} m from where it aimed");
                if (Pokeheim.ShowMoveMessages.Value)
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                        "Wild " + _pc.Mon.Def.name + "'s " + move.name + " missed!");
                yield break;
            }

            Damage(move, target);
        }

        private IEnumerator DamageAfter(MoveDef move, Character target, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (target && !target.IsDead() && _pc && _pc.Mon != null)
                Damage(move, target);
        }

        // the reference wild level for a spot: the middle of its biome band
        internal static int RefLevel(Vector3 pos) => RefLevel(Band(pos));
        /// <summary>
        /// Integer division rounds down: a band of 10 to 15 gives 12.
        /// </summary>
        internal static int RefLevel(BiomeDef band) => (band.minLevel + band.maxLevel) / 2;

        // the level band of the biome at a spot, falling back to the first band
        internal static BiomeDef Band(Vector3 pos) =>
            GameData.BandForBiome(WorldGenerator.instance.GetBiome(pos)) ?? GameData.Biomes[0];

        internal void Damage(MoveDef move, Character target,
            Vector3? from = null, float push = 0f, float stagger = 1f, float slamShare = 0f)
        {
            // type effectiveness against the target
            float typeMult = GameData.Effectiveness(move.type, PokeCreature.TypesOf(target));
            float amount = Amount(move, move.power, target, typeMult, slamShare);
            Vector3 dir = (target.transform.position - (from ?? transform.position)).normalized;

            var hit = new HitData
            {
                m_point = target.GetCenterPoint(),
                m_dir = push < 0f ? -dir : dir,
                m_hitType = MoveHit,
                m_pushForce = Mathf.Abs(push),
                m_staggerMultiplier = stagger,
                // the effectiveness tier in the last digit; the class is added below
                m_toolTier = MoveSpiritPatch.ChartTier(typeMult),
                m_dodgeable = !move.area || slamShare > 0f, // a splash cannot be rolled under
                m_blockable = true
            };
            if (target.IsPlayer())
            {
                // This uses the same wet factor as Inflict, so a wet player takes the intended
                // Electric damage.
                amount /= WetLightning(target, move.type); // take the player's wet factor back out
                hit.m_toolTier += MoveSpiritPatch.NoStatus; // class 2: a hit on a player
            }
            else
                hit.m_toolTier += MoveSpiritPatch.Plain; // class 1: a hit on a creature
            AddDamage(ref hit.m_damage, move.type, amount);
            hit.SetAttacker(_pc.Character);
            if (Wild && target == Player.m_localPlayer)
                Jotunn.Logger.LogInfo(
                    $"[Pokeheim] {move.name} reaches you: " +
                    (Player.m_localPlayer.IsDodgeInvincible()
                        ? (move.area ? "mid-roll, but an area move can't be dodged" : "dodged (mid-roll)")
                        : Player.m_localPlayer.IsBlocking()
                            ? "shield up"
                            : "not rolling or blocking") +
                    $" (HP {Player.m_localPlayer.GetHealth():0}/{Player.m_localPlayer.GetMaxHealth():0}" +
                    (Player.m_localPlayer.InGodMode() ? ", god mode" : "") + ")");
            target.Damage(hit);
            // Receives the amount before the game applies resistances.
            BossMechanic.Dealt(_pc.Character, move, amount); // boss bookkeeping on its landed damage

            Fx.Play(move.hitFx, target.GetCenterPoint(),
                _pc.IsShrineBoss ? null : _pc.Mon.Def, MoveLooks.TintOf(move));

            // Drain heals the wild caster itself; a tamed one's drain heals the local player.
            var healTo = Wild ? _pc.Character : Player.m_localPlayer;
            if (move.drain > 0f && healTo)
            {
                // The heal is based on the pre-resistance amount, so with drain 0.5, 40 damage
                // heals 20.
                healTo.Heal(amount * move.drain);
                Fx.Play(move.playerFx, healTo.GetCenterPoint(), null, MoveLooks.TintOf(move));
            }

            if (!string.IsNullOrEmpty(move.stat))
                MoveEffects.Apply(target, move);

            string dealt =
                $"{Name(target)} ({amount:0.0} {move.type})" +
                (typeMult >= 2f ? " It's super effective!" :
                    typeMult == 0f ? " It had no effect." :
                    typeMult < 1f ? " It's not very effective." : "");
            Log(move, dealt, target);
        }

        // the damage of one hit: against a Pokémon from both creatures' stats, against a player
        // from the band's monster hit, against a vanilla monster from its share of the band's
        // monster health; then the type chart, a random roll, the attacker's gain and the caps.
        // slamShare is the slam's divisible damage (0 for every other move).
        internal float Amount(MoveDef move, float power, Character target, float chart, float slamShare = 0f)
        {
            Mon att = _pc.Mon;
            int level = att.level;
            float atk = att.Stat(move.physical ? 1 : 3);
            float roll = UnityEngine.Random.Range(0.85f, 1f); // the game's own variance band

            float dmg;
            PokeCreature victimPc = target.GetComponent<PokeCreature>();
            Mon defender = victimPc?.Mon;
            if (defender?.Def != null)
            {
                float defStat = defender.Stat(move.physical ? 2 : 4);
                dmg = Stats.MoveDamage(level, power, atk, defStat)
                      * Pokeheim.DamageScale.Value * Pokeheim.HpScale.Value;
            }
            else if (target == Player.m_localPlayer || target.IsPlayer())
            {
                // scaled so a power-80 move at reference stats hits like the band's monsters,
                // judged at the band where the attacker stands
                BiomeDef band = GameData.BandForBiome(
                                    WorldGenerator.instance.GetBiome(transform.position))
                                ?? GameData.BandFor(att.Def);
                // Divides out the damage of a power-80 move at reference stats, so such a move
                // hits exactly the band's mobHit and stronger or weaker moves and stats scale from
                // there.
                float refPower = Stats.MoveDamage(level, 80f, Stats.RefStat(1, level),
                    Stats.RefStat(2, level));
                dmg = band.mobHit * Stats.MoveDamage(level, power, atk, Stats.RefStat(2, level)) / refPower;
            }
            else
            {
                // a vanilla monster: the move's share, against the monster health of the band
                // where that monster stands
                var victim = target.GetComponent<Character>();
                float share = Stats.VanillaShare(level, power, atk,
                    RefLevel(victim.transform.position), Pokeheim.LevelEffect.Value);
                dmg = share * Pokeheim.DamageScale.Value * Band(victim.transform.position).mobHealth * Pokeheim.MonsterDamage.Value;
            }

            // a wild one's hit, a special move or a hit on a boss is capped at half the target's max health
            bool boss = target.IsBoss(), companion = _pc.IsCompanion;
            // A companion deals half and ignores the wild damage setting; a wild one takes the
            // wild damage setting instead. Both are scaled by the boss factor.
            float hitGain = (companion ? 0.5f : 1f)
                            * (companion ? 1f : Pokeheim.WildDamage.Value) * BossMechanic.DealtBy(_pc.Character);
            float magnitude = dmg;
            // Tamed creatures using ordinary moves on non-boss targets are uncapped; everything
            // else is limited to half the target's maximum health, so a 200 HP target takes at
            // most 100 from one hit.
            float cap = !(move.IsSpecial | boss) && !Wild ? float.MaxValue : target.GetMaxHealth() * 0.5f;
            dmg = Mathf.Min(magnitude * chart * roll * hitGain, cap);
            // a shrine boss's hit on a player has its own caps
            if (_pc.IsShrineBoss && target.IsPlayer())
                dmg = Mathf.Min(dmg, move.IsSpecial
                    ? Stats.BossSpecialCap(target.GetMaxHealth()) : Stats.BossMoveCap(target.GetMaxHealth()));
            // A shrine boss's slam replaces the capped amount entirely with its own slam formula,
            // based on the player's maximum health.
            if (slamShare > 0f && _pc.IsShrineBoss && target.IsPlayer())
                dmg = Stats.BossSlamHit(target.GetMaxHealth(), slamShare * BossMechanic.DealtBy(_pc.Character));
            // A hit whose power differs from the move's base power is logged as a status hit.
            DmgLog.Add(att.Def.name, power == move.power ? move.name : $"{move.name} ({power:0} status)", Name(target), magnitude, chart, roll, hitGain, cap, dmg);
            return dmg;
        }

        // the factor the player's Wet effect puts on lightning damage, so an Electric hit can
        // divide it back out
        private static float WetLightning(Character target, string type)
        {
            // An Electric hit on a wet player is divided by this factor so the game's wet weakness
            // brings it back to the intended amount: 30 damage against Weak (1.5) is sent as 20
            // and lands as 30.
            if (DamageKind(type) != "lightning") return 1f;
            var mods = (target.GetSEMan().GetStatusEffect(SEMan.s_statusEffectWet) as SE_Stats)
                ?.m_mods.Find(m => m.m_type == HitData.DamageType.Lightning);
            if (mods == null) return 1f;
            float w;
            switch (mods.Value.m_modifier)
            {
                case HitData.DamageModifier.SlightlyWeak: w = 1.25f; break;
                case HitData.DamageModifier.Weak:         w = 1.5f; break;
                case HitData.DamageModifier.VeryWeak:     w = 2f; break;
                // Any other wet modifier on lightning is left as it is; only the three weakness
                // steps are undone.
                default: return 1f;
            }
            Jotunn.Logger.LogInfo($"[Pokeheim] Wet lightning factor {w} cancelled for an Electric hit on you");
            return w;
        }

        private static string Name(Character c) => c == Player.m_localPlayer ? "you" : c.GetHoverName();

        private void Log(MoveDef move, string on, Character target = null)
        {
            // the battle line: who used which move on whom
            string line = (Wild ? "Wild " : "") + _pc.Mon.Def.name + " used " + move.name + " on " +
                          Localization.instance.Localize(on);
            Jotunn.Logger.LogInfo($"[Pokeheim] {line}");
            // a wild one's move is shown only when it hits the player or a tamed creature
            if ((!Wild || (target && (target == Player.m_localPlayer || target.IsTamed()))) && Pokeheim.ShowMoveMessages.Value)
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, line);
        }

        // the damage kind a move type deals, blunt when the type names none
        public static string DamageKind(string type) =>
            GameData.Types.TryGetValue(type ?? "", out TypeDef def) && !string.IsNullOrEmpty(def.damage)
                ? def.damage : "blunt";

        private static void AddDamage(ref HitData.DamageTypes d, string type, float amount)
        {
            switch (DamageKind(type))
            {
                case "fire": d.m_fire += amount; break;
                case "frost": d.m_frost += amount; break;
                case "lightning": d.m_lightning += amount; break;
                case "poison": d.m_poison += amount; break;
                case "spirit": d.m_spirit += amount; break;
                case "slash": d.m_slash += amount; break;
                case "pierce": d.m_pierce += amount; break;
                // Kinds that are not listed also add to blunt, the same fallback DamageKind uses.
                default: d.m_blunt += amount; break;
            }
        }
    }

    // Resistances for move hits. The tens of a move hit's tool tier give its class (1: a hit on
    // a creature, 2: a hit on a player), the last digit the type chart's tier
    // (1 super effective, 2 not very effective, 3 no effect).
    [HarmonyPatch(typeof(HitData), "ApplyResistance")]
    internal static class MoveSpiritPatch
    {
        public const short Plain = 10;
        public const short NoStatus = 20;

        /// <summary>
        /// Maps a chart multiplier to the last digit of the tool tier: 0 gives 3, 2 or more gives
        /// 1, under 1 gives 2, and anything else (1 up to just below 2) gives 0, which leaves the
        /// shown modifier alone.
        /// </summary>
        public static short ChartTier(float chart) =>
            chart == 0f ? (short) 3 : chart >= 2f ? (short) 1 : chart < 1f ? (short) 2 : (short) 0;

        private static void Prefix(HitData __instance, ref HitData.DamageModifiers modifiers, out float __state)
        {
            // The total before resistances is kept for the postfix, which compares it with the
            // resolved total and passes it to the boss log, so it is taken before the move-hit
            // check and holds for every hit.
            __state = __instance.GetTotalDamage();
            if (__instance.m_hitType != MoveRunner.MoveHit)
                return;

            // The tens digit is the class Damage added, so a super effective hit on a creature
            // carries 11 and a not very effective hit on a player carries 22; integer division by
            // 10 reads back 1 or 2.
            if (__instance.m_toolTier / 10 == 1 && MoveTargetPatch.Current)
            {
                // a hit on a creature resolves against the target's status effects only
                var scratch = new HitData.DamageModifiers();
                MoveTargetPatch.Current.GetSEMan().ApplyDamageMods(ref scratch);
                // The target's own resistances are dropped here; only what its status effects add
                // on top of default modifiers is applied.
                modifiers = scratch;
            }

            // spirit counts only as a weakness; anything else on it is normal
            if (modifiers.m_spirit != HitData.DamageModifier.Weak && modifiers.m_spirit != HitData.DamageModifier.VeryWeak)
                modifiers.m_spirit = HitData.DamageModifier.Normal;
        }

        private static void Postfix(HitData __instance, ref HitData.DamageModifier significantModifier, float __state)
        {
            BossHitLog.Resistance(MoveTargetPatch.Current, __state, __instance.GetTotalDamage());
            if (__instance.m_hitType != MoveRunner.MoveHit)
                return;

            if (__instance.m_toolTier / 10 == 2)
            {
                // a hit on a player: fire, poison and frost are folded into blunt
                ref HitData.DamageTypes w = ref __instance.m_damage;
                // This runs after resistances, so the player's fire, poison and frost modifiers
                // have already been applied before these amounts move into blunt.
                w.m_blunt += w.m_fire + w.m_poison + w.m_frost;
                w.m_fire = w.m_poison = w.m_frost = 0f;
            }

            if (__instance.m_toolTier / 10 == 1)
            {
                float after = __instance.GetTotalDamage();
                // a hit on a creature keeps only its resolved total, as plain damage
                __instance.m_damage = new HitData.DamageTypes { m_damage = after };
                if (Mathf.Abs(after - __state) > 0.01f && MoveTargetPatch.Current)
                    Jotunn.Logger.LogInfo($"[Pokeheim] buffs/debuffs changed a move hit on {MoveTargetPatch.Current.GetHoverName()}: {__state:0.0} -> {after:0.0}");
            }

            // the shown modifier follows the type chart's tier
            switch (__instance.m_toolTier % 10)
            {
                case 1: significantModifier = HitData.DamageModifier.Weak; break;
                case 2: significantModifier = HitData.DamageModifier.Resistant; break;
                case 3: significantModifier = HitData.DamageModifier.Immune; break;
            }
        }
    }

    // Who the hit is resolved against, for MoveSpiritPatch, which does not see the target.
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class MoveTargetPatch
    {
        public static Character Current;

        private static void Prefix(Character __instance, HitData hit)
        {
            // Set before the calls below, so any hit resolved while they run sees this character
            // as the target.
            Current = __instance;
            BossHitLog.Begin(__instance, hit);
            MoveEffects.ScaleTaken(__instance, hit);
            BossMechanic.ScaleTaken(__instance, hit);
            Support.OnDamage(__instance, hit);
            Stance.OnDamage(__instance, hit);
            BossHitLog.AfterScale(hit);
        }

        // every return path of RPC_Damage — shield blocks included — comes through here
        private static Exception Finalizer(Exception __exception)
        {
            // A finalizer runs on every exit, including an exception, so Current never points at a
            // character once its damage call is over and the spirit patch cannot resolve a later
            // hit against it.
            Current = null;
            BossHitLog.End();
            return __exception;
        }
    }
}
