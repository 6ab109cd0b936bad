/*
 * Runs a boss that teleports to a point on the arena ring every few seconds and fires its special
 * at the nearest player after a wind-up. Below a health fraction, it also raises a timed barrier
 * that a stagger ends early. Tick resets the timers whenever no living player is within 40 m of
 * the arena; otherwise it runs TickBarrier, then TickBlink. Each state change goes to every peer
 * through one RPC carrying a kind code and two positions, and OnRpc plays the sparks, telegraph
 * ring, bubble and messages. The stagger factor is saved while the barrier is up and put back by
 * RestoreStagger.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// Blink + barrier. Every blinkSeconds she blinks to a random spot on
    /// the edge of the arena and, after the wind-up, strikes the nearest
    /// player with her special; her gaps are scaled by gapFactor.
    ///
    /// Below barrierAt she raises a Barrier every barrierSeconds for
    /// barrierTime: the Barrier cuts incoming damage to barrierTaken of
    /// normal and lowers her stagger threshold to barrierStagger of her
    /// max health, so an ordinary hit soon staggers her: the Barrier
    /// breaks.
    /// </summary>
    internal class Psychic : BossMechanic
    {
        private const string Rpc = "PH_Psychic";
        /// <summary>
        /// Kind codes sent as the RPC's int. OnRpc treats every value other than Blink and
        /// BarrierUp as the barrier ending, and only BarrierBroken adds the shatter message.
        /// </summary>
        private const int Blink = 0, BarrierUp = 1, BarrierBroken = 2, BarrierDown = 3;

        /// <summary>
        /// Clamped to 0.2..1, so a configured 0.1 still gives gaps of x0.2.
        /// </summary>
        private float GapParam => Mathf.Clamp(Param("gapFactor", 0.6f), 0.2f, 1f);
        private float BlinkSeconds => Mathf.Max(5f, Param("blinkSeconds", 20f));
        private float EdgeRadius => Param("edgeRadius", 14f);
        private float BarrierAt => Param("barrierAt", 0.5f);
        private float BarrierSeconds => Mathf.Max(8f, Param("barrierSeconds", 25f));
        private float BarrierTime => Mathf.Max(1f, Param("barrierTime", 6f));
        private float BarrierTaken => Param("barrierTaken", 0.2f);
        /// <summary>
        /// Floored at 0.0005. With the default 0.003 and 2000 max health, a hit of about 6 damage
        /// staggers her, as the log at 275 prints.
        /// </summary>
        private float BarrierStagger => Mathf.Max(0.0005f, Param("barrierStagger", 0.003f));
        /// <summary>
        /// The blink strike's wind-up, from the fight's phases (1 s if unset):
        /// the telegraph ring holds from the landing spot for this long.
        /// </summary>
        private float WindUp => Fight?.Phases?.windUp ?? 1f;

        /// <summary>
        /// A value of -1 marks each timer as unset; _nextBlink and _nextBarrier are rescheduled on
        /// the next tick.
        /// </summary>
        private float _nextBlink = -1f;
        private float _nextBarrier = -1f;
        private float _barrierEnd = -1f;
        /// <summary>
        /// The stagger factor held before the barrier lowered it, or -1 when nothing is saved.
        /// </summary>
        private float _staggerFactor = -1f;

        /// <summary>
        /// True from the blink until the wind-up ends, which is what OwnSpecials reports.
        /// </summary>
        private bool _blinking;
        private ParticleSystem _swirl;
        private Light _light;
        /// <summary>
        /// Local time at which LateUpdate removes the bubble; it is set to BarrierTime + 1 s after
        /// BarrierUp is seen.
        /// </summary>
        private float _bubbleUntil = -1f;

        private bool Shielded => _barrierEnd > 0f;

        public override float GapFactor => GapParam;
        public override float DamageTaken => Shielded ? BarrierTaken : 1f;
        public override bool OwnSpecials => _blinking;

        /// <summary>
        /// The barrier countdown appears only below BarrierAt with no barrier up. Mathf.Max keeps
        /// an unset (-1) timer from showing a negative count.
        /// </summary>
        public override string Status =>
            (Shielded ? "Barrier up" : $"blinks in {Mathf.Max(0f, _nextBlink - Time.time):0} s") +
            ((Character && Character.GetHealthPercentage() < BarrierAt && !Shielded)
                ? $", Barrier in {Mathf.Max(0f, _nextBarrier - Time.time):0} s" : "");

        protected override void OnSpawn()
        {
            // The handler is registered only when the network view is valid.
            if (NView && NView.IsValid()) NView.Register<int, Vector3, Vector3>(Rpc, OnRpc);
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} blinks every {BlinkSeconds:0} s ({EdgeRadius:0} m edge), " +
                $"gaps x{GapParam:0.00}; below {BarrierAt * 100f:0}% a Barrier every {BarrierSeconds:0} s for {BarrierTime:0.#} s " +
                $"(x{BarrierTaken:0.0} damage, a stagger breaks it)");
        }

        protected override void Tick(float dt)
        {
            // Puts a saved stagger factor back whenever no barrier is up, so the lowered threshold
            // never outlasts the barrier.
            if (!Shielded && _staggerFactor >= 0f) RestoreStagger();
            var fight = Fight;
            if (fight == null || !PlayerNear(fight.Spot, 40f))
            {
                // Nobody around: timers reset (meeting her again starts
                // fresh). A raised Barrier still comes down on time.
                _nextBlink = -1f;
                // Only an unshielded schedule is cleared; a raised barrier keeps its end time and
                // is ended here once that passes.
                if (!Shielded) _nextBarrier = -1f;
                else if (Time.time >= _barrierEnd) EndBarrier(BarrierDown);
                return;
            }
            TickBarrier();
            TickBlink(fight);
        }

        void TickBlink(BossFight fight)
        {
            // The first check after a reset schedules a full BlinkSeconds ahead, e.g. 20 s after a
            // player arrives.
            if (_nextBlink < 0f) _nextBlink = Time.time + BlinkSeconds;
            if (_blinking || Time.time < _nextBlink || Perf.IsOff("specials")) return;
            // Her attacks take turns with the rest of the group.
            if (!fight.TurnFree()) { _nextBlink = Time.time + 0.5f; return; }
            // A missing or non-special move retries in 5 s rather than every frame.
            string id = Pc.Mon.Def.special ?? "";
            if (!GameData.Moves.TryGetValue(id, out var move) || !move.IsSpecial)
            { _nextBlink = Time.time + 5f; return; }
            // The group turn is taken before the coroutine starts, and the next blink counts from
            // now, not from the strike.
            fight.TakeTurn();
            _nextBlink = Time.time + BlinkSeconds;
            StartCoroutine(BlinkThenStrike(fight, move));
        }

        IEnumerator BlinkThenStrike(BossFight fight, MoveDef move)
        {
            _blinking = true;
            Vector3 from = transform.position;
            Vector3 to = EdgeSpot(fight);
            // The target is picked from the landing spot, not the start, and a player farther than
            // 40 m from it is ignored.
            var target = NearestPlayer(to, 40f);
            Vector3 look = target ? target.transform.position - to : transform.forward;
            look.y = 0f;
            // If the look vector is near zero, she keeps her current rotation.
            Quaternion rot = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : transform.rotation;
            transform.SetPositionAndRotation(to, rot);
            // Put the physics body where the blink landed.
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = to;
                body.rotation = rot;
                // Clearing velocity keeps earlier motion from carrying on after the teleport.
                body.linearVelocity = Vector3.zero;
            }
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} blinks {from:F0} -> {to:F0}" +
                (target ? $", Psystrike at {target.GetHoverName()}" : "") + $" ({WindUp:0.0} s)");
            // Everyone sees the blink: sparks at both ends, ring where the
            // strike will land.
            NView.InvokeRPC(ZNetView.Everybody, Rpc, new object[] { Blink, from, to });
            yield return new WaitForSeconds(WindUp);
            // _blinking is cleared even when the strike is then skipped, so the next blink is not
            // blocked.
            _blinking = false;
            // She may have fallen mid-blink; a strike from the dead never lands.
            if (!target || target.IsDead() || !Character || Character.IsDead() || Dormant) yield break;
            Special.Fire(Pc, move, out _, target);
        }

        /// <summary>
        /// A random landing on the ring around the arena: away from where
        /// she stands, on solid ground near the arena's height, no straight
        /// line back through solid cover; if nothing qualifies, right where
        /// she is.
        /// </summary>
        Vector3 EdgeSpot(BossFight fight)
        {
            Vector3 center = fight.Spot;
            // Seven tries at random angles: five at the full radius, then two at half.
            float[] radii = { EdgeRadius, EdgeRadius, EdgeRadius, EdgeRadius, EdgeRadius, EdgeRadius * 0.5f, EdgeRadius * 0.5f };
            foreach (float r in radii)
            {
                float a = Random.value * Mathf.PI * 2f;
                Vector3 p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                p.y = ZoneSystem.instance.GetSolidHeight(p);
                // Rejects spots more than 3 m above or below the arena centre.
                if (Mathf.Abs(p.y - center.y) > 3f) continue;
                // 25 is 5 m squared, so she must land at least 5 m from where she stands.
                if ((p - transform.position).sqrMagnitude < 25f) continue;
                // The line runs 1.5 m above ground from the centre to the spot; anything on the
                // Solid layers rejects the spot.
                if (Physics.Linecast(center + Vector3.up * 1.5f, p + Vector3.up * 1.5f, Solid, QueryTriggerInteraction.Ignore)) continue;
                return p;
            }
            // When every try fails, the blink and strike still happen, in place.
            return transform.position;
        }

        void TickBarrier()
        {
            if (Shielded)
            {
                if (Time.time >= _barrierEnd) EndBarrier(BarrierDown);
                return;
            }
            // Back above the threshold, the schedule is cleared, so dropping below again raises a
            // barrier at once (270).
            if (Character.GetHealthPercentage() >= BarrierAt) { _nextBarrier = -1f; return; }
            if (_nextBarrier < 0f) _nextBarrier = Time.time; // first Barrier right away
            if (Time.time < _nextBarrier) return;
            _barrierEnd = Time.time + BarrierTime;
            // Saved before lowering, so RestoreStagger can put it back.
            _staggerFactor = Character.m_staggerDamageFactor;
            Character.m_staggerDamageFactor = BarrierStagger;
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} raises Barrier ({BarrierTime:0.#} s, x{BarrierTaken:0.0} damage, stagger threshold {Character.GetMaxHealth() * BarrierStagger:0} damage)");
            // Both positions are the same because the handler uses only the kind for barrier
            // events.
            NView.InvokeRPC(ZNetView.Everybody, Rpc, new object[] { BarrierUp, transform.position, transform.position });
        }

        void EndBarrier(int how)
        {
            _barrierEnd = -1f;
            // The next barrier counts from the end. With defaults, one raised at t=100 ends at 106
            // and the next comes at 131; breaking it early brings the next one sooner.
            _nextBarrier = Time.time + BarrierSeconds;
            RestoreStagger();
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species}'s Barrier {(how == BarrierBroken ? "broken by a stagger" : "fades")}");
            NView.InvokeRPC(ZNetView.Everybody, Rpc, new object[] { how, transform.position, transform.position });
        }

        void RestoreStagger()
        {
            if (_staggerFactor >= 0f) Character.m_staggerDamageFactor = _staggerFactor;
            _staggerFactor = -1f;
        }

        protected override void OnStaggered()
        {
            // A stagger with no barrier up does nothing here.
            if (Shielded) EndBarrier(BarrierBroken);
        }

        void OnRpc(long sender, int what, Vector3 from, Vector3 to)
        {
            VfxDef vfx = null;
            Color inner = new Color(0.96f, 0.82f, 0.88f);
            Color outer = new Color(0.94f, 0.25f, 0.47f);
            // Spark and ring colours come from the special's vfx when the move is known, otherwise
            // from the defaults above.
            if (GameData.Moves.TryGetValue(Pc?.Mon?.Def?.special ?? "", out var sm))
            {
                vfx = sm.vfx;
                inner = ItemIcons.Parse(vfx?.color, inner);
                outer = ItemIcons.Parse(vfx?.color2, inner);
            }
            string who = Pc?.Mon?.Def?.name ?? "It";
            switch (what)
            {
                case Blink:
                    // Sparks and the warning sit at half her height, at least 1 m up.
                    float my = Character ? Mathf.Max(1f, Character.GetHeight() * 0.5f) : 1f;
                    MoveVfx.Sparks(from + Vector3.up * my, outer, inner, 0.5f, 30, 1.2f);
                    MoveVfx.Sparks(to + Vector3.up * my, inner, outer, 0.5f, 30, 1.2f);
                    // A 2 m telegraph ring at the landing spot, lasting the wind-up.
                    MoveVfx.Warn(vfx, to + Vector3.up * my, to, 2f, WindUp, false, 0.8f);
                    break;
                case BarrierUp:
                    Bubble(true);
                    _bubbleUntil = Time.time + BarrierTime + 1f;
                    Message(who + " raises a Barrier! Stagger it!");
                    break;
                default:
                    Bubble(false);
                    if (what == BarrierBroken) Message(who + "'s Barrier shatters!");
                    break;
            }
        }

        void LateUpdate()
        {
            // Removes the bubble locally once its time has passed.
            if (_bubbleUntil > 0f && Time.time >= _bubbleUntil) Bubble(false);
            // The light pulses between intensity 1 and 3.
            if (_light) _light.intensity = 2f + 1f * Mathf.Sin(Time.time * 4f);
        }

        /// <summary>
        /// Disabling the creature removes the bubble and light.
        /// </summary>
        void OnDisable() => Bubble(false);

        void Bubble(bool on)
        {
            if (!on)
            {
                _bubbleUntil = -1f;
                if (_swirl) Destroy(_swirl.gameObject);
                if (_light) Destroy(_light.gameObject);
                _swirl = null;
                _light = null;
                return;
            }
            // An existing light means the bubble is already up, so none is added twice.
            if (_light || !Character) return;
            // The group colour is parsed as an HTML colour; the fallback is a pale violet.
            Color color = ColorUtility.TryParseHtmlString(Group.color ?? "", out var c) ? c : new Color(0.8f, 0.6f, 1f);
            float size = Mathf.Max(1f, Character.GetHeight());
            float dia = Mathf.Max(1f, Character.GetRadius() * 2f);
            _swirl = MoveVfx.Swirl(transform, dia, size * 1.2f, color, Color.white, 0.15f);
            var lo = new GameObject("PH_barrier_light");
            lo.transform.SetParent(transform, false);
            lo.transform.localPosition = Vector3.up * size * 0.6f;
            _light = lo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = color;
            _light.range = 6f + size * 2f;
            _light.intensity = 2f;
            _light.shadows = LightShadows.None;
        }

        void Message(string text)
        {
            var player = Player.m_localPlayer;
            // _messageAt is static, so all Psychic bosses share one 1 s throttle; players beyond
            // 100 m get nothing.
            if (!player || Time.time - _messageAt < 1f ||
                Vector3.Distance(player.transform.position, transform.position) > 100f) return;
            _messageAt = Time.time;
            player.Message(MessageHud.MessageType.Center, text);
        }

        static bool PlayerNear(Vector3 at, float radius) =>
            Player.GetAllPlayers().Any(p => p && !p.IsDead() && Vector3.Distance(p.transform.position, at) < radius);

        static Player NearestPlayer(Vector3 at, float within)
        {
            Player best = null;
            // Starting at the limit means only players closer than within count, and null is
            // returned when none qualify.
            float bestDist = within;
            foreach (var p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) continue;
                float d = Vector3.Distance(at, p.transform.position);
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }
        /// <summary>
        /// Layers that block the linecast in EdgeSpot.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        private static float _messageAt = -10f;
    }
}
