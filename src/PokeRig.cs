/*
 * Animates a creature body procedurally: at Awake it collects named bones from child objects whose
 * names start with the model prefix and caches each bone's rest pose. Every LateUpdate restores
 * that rest pose and then stacks turns for gait, lean, speed surge, breathing, resting curl, tail
 * wave, wing flap, head look, attack lunge, hit recoil and an optional timed pose, in that order.
 * Phases, timers and smoothed values carry from frame to frame, so each layer eases in and out.
 * Faint moves the model children under a new object whose FaintFx tips, sinks and destroys it, and
 * then disables the rig.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>A fully animated Pokéemon body built at runtime from the
    /// PH_model_* hierarchy, driven from the species body parameters.</summary>
    public class PokeRig : MonoBehaviour
    {
        /// <summary>
        /// Only direct children with this prefix are searched for bones, and only those children
        /// are detached by Faint.
        /// </summary>
        public const string ModelPrefix = "PH_model_";

        /// <summary>
        /// Holds the local pose captured at Awake so that Reset can restore it every frame; because
        /// Turn composes onto the current rotation, skipping the reset would make the turns pile up
        /// frame after frame.
        /// </summary>
        private class Bone
        {
            public Transform T;
            public Quaternion Rot;
            public Vector3 Pos;
            public Bone(Transform t) { T = t; Rot = t.localRotation; Pos = t.localPosition; }
            public void Reset() { T.localRotation = Rot; T.localPosition = Pos; }
        }

        /// <summary>
        /// Every Bone that is created lands here so that Animate can reset it; wing bones are also
        /// listed in a side list.
        /// </summary>
        private readonly List<Bone> _all = new List<Bone>();
        private readonly List<Bone> _neck = new List<Bone>();
        private readonly List<Bone> _tail = new List<Bone>();
        private readonly List<Bone> _wingsL = new List<Bone>();
        private readonly List<Bone> _wingsR = new List<Bone>();

        private Bone _waist, _spine1, _spine2, _head, _jaw;
        private Bone _armL, _armR, _foreL, _foreR, _legL, _legR, _shinL, _shinR;
        private bool _quadruped;
        private float _phase, _tailPhase, _wingPhase;
        private float _height = 1f;
        /// <summary>
        /// Timer convention: -1 means idle, 0 starts the timer, and Animate advances it by dt and
        /// returns it to -1 after 0.7 s (attack) or 0.35 s (hit).
        /// </summary>
        private float _attack = -1f;
        private float _hit = -1f;
        /// <summary>
        /// Recoil multiplier, kept between 1 and 2.5.
        /// </summary>
        private float _hitSize = 1f;
        private bool _wasAttacking;
        /// <summary>
        /// Any positive value makes Animate treat the body as airborne every frame.
        /// </summary>
        private float _hover;
        private Character _character;
        private Decor _decor;
        private BaseAI _ai;
        private FootStep _footStep;
        private ZNetView _nview;
        private float _lookYaw, _lookPitch;
        private float _lean;
        private float _lastYaw;
        private float _lastSpeed;
        private float _surge;
        /// <summary>
        /// Blend from 0 to 1 for the resting curl, driven by _still, which counts the seconds of
        /// contentment.
        /// </summary>
        private float _rest;
        private float _still;
        private float _nextStep;
        private float _lastStrideSign;
        /// <summary>
        /// At 1.2 per second, _rest reaches its full value about 0.83 s after this threshold is
        /// passed.
        /// </summary>
        public const float RestAfter = 20f;

        private string _pose;
        /// <summary>
        /// A value of -1 means no pose is playing.
        /// </summary>
        private float _poseT = -1f;
        private float _poseLen;

        /// <summary>Mechanic capability poses — actions like the Genesect
        /// charge-cannon raise or the Grimlock charm-crouch that need a
        /// whole-body stance. Procedural only, so these work even for
        /// rigged species (applied as an over-rig after Animate).</summary>
        public void Pose(string name, float seconds)
        { _pose = name; _poseT = 0f; _poseLen = Mathf.Max(0.3f, seconds); }

        /// <summary>
        /// Uses the jaw, falls back to the head, and returns null when neither bone was found.
        /// </summary>
        public Vector3? Mouth { get { var b = _jaw ?? _head; return b == null ? (Vector3?)null : b.T.position; } }
        /// <summary>
        /// Starts at -1 so the first Animate only records health and cannot register a hit.
        /// </summary>
        private float _lastHealth = -1f;
        /// <summary>
        /// Restarts the same 0.7 s lunge that an attack start triggers.
        /// </summary>
        public void Lunge() => _attack = 0f;

        private void Awake()
        {
            _character = GetComponentInParent<Character>();
            _decor = GetComponentInParent<Decor>();
            _ai = GetComponentInParent<BaseAI>();
            _footStep = GetComponentInParent<FootStep>();
            _nview = GetComponentInParent<ZNetView>();
            _lastYaw = transform.eulerAngles.y;
            // The species hover value is clamped to zero or above.
            if (_character && GameData.Species.TryGetValue(CreatureFactory.SpeciesOf(_character.gameObject), out var sp))
                _hover = Mathf.Max(0f, sp.hover);

            // When two bones share a name, the first one met in traversal order is kept.
            var bonesByName = new Dictionary<string, Transform>();
            foreach (Transform ch in transform)
                if (ch.name.StartsWith(ModelPrefix))
                    foreach (Transform t in ch.GetComponentsInChildren<Transform>(true))
                        if (!bonesByName.ContainsKey(t.name)) bonesByName[t.name] = t;

            // Each B call tries its names in order and takes the first one present, for example
            // "waist" before "hips".
            _waist = B("waist", "hips"); _spine1 = B("spine_01", "spine"); _spine2 = B("spine_02");
            foreach (var n in new[] { "neck", "neck_01", "neck_02", "neck_03" })
            { var b = B(n); if (b != null) _neck.Add(b); }
            _head = B("head"); _jaw = B("jaw");
            _armL = B("left_arm_01", "left_shoulder"); _armR = B("right_arm_01", "right_shoulder");
            _foreL = B("left_arm_02"); _foreR = B("right_arm_02");
            _legL = B("left_leg_01", "left_crotch"); _legR = B("right_leg_01", "right_crotch");
            _shinL = B("left_leg_02"); _shinR = B("right_leg_02");
            // Looks for tail_01 to tail_12; missing numbers are skipped, so the list holds only
            // the bones present, in order.
            for (int i = 1; i <= 12; i++) { var b = B($"tail_{i:00}"); if (b != null) _tail.Add(b); }
            foreach (var kv in bonesByName)
            {
                // Any name containing "wing" and not ending in "_end" is animated; a name that
                // doesn't start with "left" goes to the right-side list, even when it has no side.
                if (!kv.Key.Contains("wing") || kv.Key.EndsWith("_end")) continue;
                var b = new Bone(kv.Value); _all.Add(b);
                (kv.Key.StartsWith("left") ? _wingsL : _wingsR).Add(b);
            }

            if (_head != null)
            {
                // Height is the head's height above the root, at least 0.1; without a head it
                // stays 1 and the body is never quadruped.
                _height = Mathf.Max(0.1f, _head.T.position.y - transform.position.y);
                var hand = bonesByName.TryGetValue("left_hand", out var h) ? h : _foreL?.T;
                // Example: head 2.0 above the root and hand 0.4 gives 0.4 < 0.6, so the body is
                // quadruped; with no left_hand the left forearm is measured instead.
                _quadruped = hand && hand.position.y - transform.position.y < _height * 0.3f;
            }

            // Registers the new Bone in _all and returns null when none of the names exist.
            Bone B(params string[] names)
            {
                foreach (var n in names)
                    if (bonesByName.TryGetValue(n, out var t))
                    {
                        var b = new Bone(t); _all.Add(b); return b;
                    }
                return null;
            }
        }

        /// <summary>
        /// Converts the world axis into the parent's space so that pre-multiplying localRotation
        /// turns the bone about that world axis; null bones and near-zero angles are ignored, so
        /// callers can pass missing bones freely.
        /// </summary>
        private void Turn(Bone b, Vector3 worldAxis, float degrees)
        {
            if (b == null || Mathf.Approximately(degrees, 0f)) return;
            var p = b.T.parent;
            Vector3 a = p ? p.InverseTransformDirection(worldAxis) : worldAxis;
            b.T.localRotation = Quaternion.AngleAxis(degrees, a) * b.T.localRotation;
        }

        private void LateUpdate()
        {
            // While dormant the bones are not reset, so they keep their last pose.
            if (_character && BossMechanic.IsDormant(_character)) return;
            long p0 = Perf.Begin();
            Animate();
            Perf.End("rig", p0);
        }

        private void Animate()
        {
            if (!(_character || _decor) || _all.Count == 0) return;
            // Restores the rest pose before any layer is applied.
            for (int i = 0; i < _all.Count; i++) _all[i].Reset();

            float dt = Time.deltaTime, time = Time.time;
            Vector3 right = transform.right, up = transform.up, fwd = transform.forward;
            Vector3 v = _character ? _character.GetVelocity() : _decor.Velocity;
            float speed = new Vector2(v.x, v.z).magnitude;
            float run = Mathf.Max(0.1f, _character ? _character.m_runSpeed : 4f);
            float blend = Mathf.Clamp01(speed / run);
            // Example: walk 1.5 and run 4 at speed 2 give blend 0.5 and k = clamp01(2/1.5) × 0.8 =
            // 0.8; a Decor falls back to these default speeds.
            float k = Mathf.Clamp01(speed / Mathf.Max(0.1f, _character ? _character.m_walkSpeed : 1.5f)) * (0.6f + 0.4f * blend);

            bool airborne = _hover > 0f || (_character && BirdFlight.IsAirborne(_character));
            // Zeroing k stops the leg swing, the body bob and the footsteps while in the air.
            if (airborne) k = 0f;

            // The gait runs from 1.1 to 2.7 cycles per second as blend goes from 0 to 1.
            _phase += dt * Mathf.PI * 2f * (1.1f + 1.6f * blend);
            _tailPhase += dt * (1.8f + 2f * blend);
            _wingPhase += dt * (airborne ? 2.2f + 1.2f * blend : 1.2f);

            bool attacking = _character && _character.InAttack();
            // Only the rising edge of InAttack starts a lunge.
            if (attacking && !_wasAttacking) _attack = 0f;
            _wasAttacking = attacking;
            float health = _character ? _character.GetHealth() : 1f;
            if (_lastHealth >= 0f && health < _lastHealth - 0.01f)
            {
                _hit = 0f;
                // Example: losing 5 of 100 max health gives 1 + 0.05 × 30 = 2.5; losing 2 gives
                // 1.6.
                _hitSize = _character ? Mathf.Clamp(1f + (_lastHealth - health) / Mathf.Max(1f, _character.GetMaxHealth()) * 30f, 1f, 2.5f) : 1f;
            }
            _lastHealth = health;
            if (_attack >= 0f) { _attack += dt; if (_attack > 0.7f) _attack = -1f; }
            if (_hit >= 0f) { _hit += dt; if (_hit > 0.35f) _hit = -1f; }
            float w = 0f;
            if (_poseT >= 0f)
            {
                _poseT += dt;
                if (_poseT > _poseLen) _poseT = -1f;
                else w = Mathf.Clamp01(Mathf.Min(_poseT / 0.25f, (_poseLen - _poseT) / 0.2f));
            }

            // Footsteps follow the walk cycle, like vanilla — owner plays sound, everyone sees it.
            float stride = Mathf.Sin(_phase);
            // Only the owner plays footsteps, and only on the ground when walk intensity is above
            // 0.15.
            if (k > 0.15f && !airborne && _footStep && _nview && _nview.IsOwner() && _character.IsOnGround())
            {
                // A sign change of the stride sine fires twice per cycle, with at least 0.15 s
                // between steps.
                if (Mathf.Sign(stride) != _lastStrideSign && Time.time >= _nextStep)
                {
                    _footStep.OnFoot();
                    _nextStep = Time.time + 0.15f;
                }
                _lastStrideSign = Mathf.Sign(stride);
            }

            float sin = Mathf.Sin(_phase), cos = Mathf.Cos(_phase);

            float yaw = transform.eulerAngles.y;
            // Turn rate in degrees per second; DeltaAngle handles the wrap at 360.
            float turn = dt > 0f ? Mathf.DeltaAngle(_lastYaw, yaw) / dt : 0f;
            _lastYaw = yaw;
            // Example: turning 90°/s at blend 0.5 targets -90 × 0.05 × 0.8 = -3.6°, clamped to ±12
            // and eased in at rate 6.
            _lean = Mathf.Lerp(_lean, Mathf.Clamp(-turn * 0.05f * (0.3f + blend), -12f, 12f), dt * 6f);
            // Stride surge: speed spikes tip the torso forward (accelerating) or pull it back (braking).
            float accel = dt > 0f ? (speed - _lastSpeed) / dt : 0f;
            _lastSpeed = speed;
            // Acceleration times 1.5 is clamped to ±8° and then smoothed.
            _surge = Mathf.Lerp(_surge, Mathf.Clamp(accel * 1.5f, -8f, 8f), dt * 5f);

            // Rest: a tamed creature beside its master, not moving and intending nothing.
            var target = _ai ? _ai.GetTargetCreature() : null;
            Player lp = Player.m_localPlayer;
            // Requires a tamed Character, a local player, no target, and both bodies almost still.
            bool content = _character && _character.IsTamed() && lp
                && !target && speed < 0.1f && lp.GetVelocity().magnitude < 0.1f;
            _still = content ? _still + dt : 0f;
            // Rest rises toward 1 only after RestAfter seconds and falls back as soon as
            // contentment ends.
            _rest = Mathf.MoveTowards(_rest, _still > RestAfter ? 1f : 0f, dt * 1.2f);
            // Breathing slows from 1.6 to 1.0 radians per second as rest deepens.
            float breath = Mathf.Sin(time * (1.6f - 0.6f * _rest));
            if (_waist != null)
            {
                // Adds a gait bob and breath, then drops 30% of height when resting on the ground;
                // in the air it adds the hover height, cut by up to 70% at rest, plus a small bob
                // in time with the wings.
                var off = up * (_height * (0.025f * k * Mathf.Abs(cos) + 0.006f * breath - 0.3f * _rest * (airborne ? 0f : 1f))
                    + (airborne ? _hover * (1f - 0.7f * _rest) + 0.06f * Mathf.Sin(_wingPhase) : 0f));
                // The offset is a world vector, so it is moved into parent space before being
                // added to the rest position.
                _waist.T.localPosition = _waist.Pos + (_waist.T.parent ? _waist.T.parent.InverseTransformVector(off) : off);
                Turn(_waist, fwd, 3f * k * sin + _lean);
            }
            else Turn(_spine1, fwd, _lean);
            Turn(_spine1, right, 1.5f * breath + _surge);
            Turn(_spine2, right, 1.5f * breath);
            // The curl is applied before the gait, which adds almost nothing here because resting
            // needs speed below 0.1.
            if (_rest > 0f && !airborne)
            {
                // Curl up: legs fold under, knees bend — quadrupeds settle forelegs too.
                Turn(_legL, right, (_quadruped ? -40f : -75f) * _rest);
                Turn(_legR, right, (_quadruped ? -40f : -75f) * _rest);
                Turn(_shinL, right, (_quadruped ? 70f : 90f) * _rest);
                Turn(_shinR, right, (_quadruped ? 70f : 90f) * _rest);
                if (_quadruped) { Turn(_armL, right, 25f * _rest); Turn(_armR, right, 25f * _rest); Turn(_foreL, right, -60f * _rest); Turn(_foreR, right, -60f * _rest); }
            }

            float step = 28f * k;
            // The legs swing in opposite directions, and each shin bends only during its own half
            // of the cycle.
            Turn(_legL, right, -step * sin);
            Turn(_legR, right, step * sin);
            Turn(_shinL, right, 22f * k * Mathf.Max(0f, cos));
            Turn(_shinR, right, 22f * k * Mathf.Max(0f, -cos));
            if (_quadruped)
            {
                // Each foreleg swings opposite the hind leg on the same side.
                Turn(_armL, right, step * sin);
                Turn(_armR, right, -step * sin);
                Turn(_foreL, right, -18f * k * Mathf.Max(0f, -cos));
                Turn(_foreR, right, -18f * k * Mathf.Max(0f, cos));
            }
            else
            {
                Turn(_armL, right, 14f * k * sin + 2f * breath);
                Turn(_armR, right, -14f * k * sin + 2f * breath);
            }
            for (int t = 0; t < _tail.Count; t++)
                Turn(_tail[t], up, (6f + 10f * k) * Mathf.Sin(_tailPhase - t * 0.7f));
            float flap = (airborne ? 22f + 8f * blend : 4f) * Mathf.Sin(_wingPhase);
            foreach (var b in _wingsL) Turn(b, fwd, flap);
            foreach (var b in _wingsR) Turn(b, fwd, -flap);

            // Glance around: at the target in battle, at a nearby player when tamed and free, else drift.
            float yawTarget = 6f * Mathf.Sin(time * 0.45f), pitchTarget = 10f * _rest;
            // Watches the target if there is one; otherwise the local player's eyes when within 6
            // m and the body is tamed or has no Character; otherwise it drifts idly.
            Vector3? watch = target ? target.GetCenterPoint()
                : (lp && (!_character || _character.IsTamed()) && Vector3.Distance(lp.transform.position, transform.position) < 6f ? (Vector3?)lp.GetEyePoint() : null);
            if (watch.HasValue && _head != null)
            {
                Vector3 local = transform.InverseTransformDirection(watch.Value - _head.T.position);
                // Yaw and pitch come from the direction expressed in root space, clamped to ±60°
                // and ±25°.
                yawTarget = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -60f, 60f);
                pitchTarget = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -25f, 25f);
            }
            _lookYaw = Mathf.Lerp(_lookYaw, yawTarget, dt * 4f);
            _lookPitch = Mathf.Lerp(_lookPitch, pitchTarget, dt * 4f);
            // The neck bones split 60% of the yaw evenly and the head takes 40%, or all of it when
            // there is no neck.
            foreach (var n in _neck) Turn(n, up, _lookYaw * 0.6f / _neck.Count);
            Turn(_head, up, _neck.Count == 0 ? _lookYaw : _lookYaw * 0.4f);
            Turn(_head, right, 2f * breath + _lookPitch);

            if (_attack >= 0f)
            {
                float p = _attack / 0.7f;
                // For the first 30% the body pulls back to -0.5, then swings to +1 and back to 0;
                // at p = 0.65 the value is sin(π/2) = 1.
                float lunge = p < 0.3f ? -Mathf.Sin(p / 0.3f * Mathf.PI * 0.5f) * 0.5f : Mathf.Sin((p - 0.3f) / 0.7f * Mathf.PI);
                Turn(_spine1, right, 12f * lunge);
                Turn(_head, right, 18f * lunge);
                // The jaw opens only during the forward swing.
                Turn(_jaw, right, 28f * Mathf.Max(0f, lunge));
                if (!_quadruped) { Turn(_armL, right, -45f * lunge); Turn(_armR, right, -45f * lunge); }
            }
            if (_hit >= 0f)
            {
                // Scale with the damage taken — a hatchling flinches, Mewtwo recoils
                float recoil = Mathf.Sin(_hit / 0.35f * Mathf.PI) * _hitSize;
                // Recoil follows a half sine over 0.35 s, scaled by _hitSize.
                Turn(_spine1, right, -10f * recoil);
                Turn(_head, right, -14f * recoil);
            }

            // The pose is applied last so it sits over every other layer.
            if (w > 0f) ApplyPose(w, time, right, up, fwd);
        }

        /// <summary>Whole-body capability stances over the finished rig
        /// (quaternion turns + root nudge).</summary>
        private void ApplyPose(float w, float t, Vector3 right, Vector3 up, Vector3 fwd)
        {
            // Vertical root nudge, given as a fraction of height.
            float dy = 0f;
            // Unknown pose names turn nothing.
            switch (_pose)
            {
                case "rear": // tall: up on the hind legs with a roar
                    Turn(_waist, right, -28f * w); Turn(_spine1, right, -22f * w); Turn(_head, right, -18f * w);
                    Turn(_armL, right, -70f * w); Turn(_armR, right, -70f * w);
                    foreach (var b in _tail) Turn(b, right, 10f * w);
                    dy = _height * 0.1f * w;
                    break;
                case "crouch": // Grimlock charm: low, coiled, focused
                    Turn(_spine1, right, 18f * w); Turn(_head, right, 14f * w);
                    Turn(_legL, right, -40f * w); Turn(_legR, right, -40f * w);
                    Turn(_shinL, right, 60f * w); Turn(_shinR, right, 60f * w);
                    dy = -_height * 0.22f * w;
                    break;
                case "rise": // wings spread, body lifts (Genesect take-off / Light Storm)
                    Turn(_spine1, right, -10f * w); Turn(_head, right, -10f * w);
                    foreach (var b in _wingsL) Turn(b, fwd, 35f * w);
                    foreach (var b in _wingsR) Turn(b, fwd, -35f * w);
                    dy = _height * 0.35f * w;
                    break;
                case "spin": // crystalline dance: whole body turns
                    // Uses raw progress instead of w: two full turns over the pose's length.
                    Turn(_waist ?? _spine1, up, 720f * Mathf.Clamp01(_poseT / _poseLen));
                    break;
                case "slump": case "stagger": // Voidsong / K.O.: droop, wings limp
                    Turn(_spine1, right, 24f * w); Turn(_head, right, 28f * w);
                    Turn(_armL, right, 20f * w); Turn(_armR, right, 20f * w);
                    foreach (var b in _tail) Turn(b, right, 8f * w);
                    // Adds a fast head wobble at 38 radians per second.
                    if (_pose == "stagger") Turn(_head, fwd, 9f * w * Mathf.Sin(t * 38f));
                    dy = -_height * 0.06f * w;
                    break;
            }
            // Added in parent space on top of the waist position Animate already set.
            if (dy != 0f && _waist != null)
                _waist.T.localPosition += _waist.T.parent ? _waist.T.parent.InverseTransformVector(up * dy) : up * dy;
        }

        /// <summary>Detach the body, topple it, and fade it away — the Slaking
        /// passout. The detached fx object deletes itself.</summary>
        public void Faint()
        {
            // Nothing to detach when no bones were found.
            if (_all.Count == 0) return;
            var fx = new GameObject("PH_faint");
            fx.transform.SetPositionAndRotation(transform.position, transform.rotation);
            // Iterates over a copy because reparenting changes the hierarchy; passing true keeps
            // each child's world pose.
            foreach (Transform c in new List<Transform>(GetComponentsInChildren<Transform>()))
                if (c.parent == transform && c.name.StartsWith(ModelPrefix))
                    c.SetParent(fx.transform, true);
            // Passing the height makes the sink depth scale with body size.
            fx.AddComponent<FaintFx>().Height = _height;
            // Disabling stops LateUpdate, so the rig no longer animates.
            enabled = false;
        }
    }

    /// <summary>Faint runtime: tip over, slump, dissolve.</summary>
    public class FaintFx : MonoBehaviour
    {
        public float Height = 1f;
        private float _t;
        private Vector3 _start;
        private Quaternion _rot;

        /// <summary>
        /// Captures the pose of the new object before the fall is applied.
        /// </summary>
        private void Start() { _start = transform.position; _rot = transform.rotation; }

        private void Update()
        {
            _t += Time.deltaTime;
            float a = Mathf.SmoothStep(0f, 1f, _t / 0.6f); // collapse
            // Tips 80° about the object's own forward axis over 0.6 s with smoothing.
            transform.rotation = Quaternion.AngleAxis(80f * a, _rot * Vector3.forward) * _rot;
            // Sinking starts at 1.8 s and reaches 1.3 × Height at 3.3 s; the object is destroyed
            // 0.1 s later.
            float s = Mathf.Clamp01((_t - 1.8f) / 1.5f); // sink + vanish
            transform.position = _start - Vector3.up * (Height * 1.3f * s);
            if (_t > 3.4f) Destroy(gameObject);
        }
    }
}
