/*
 * Gives an altar boss one of two roles, taken from its species' entry in the altar group. A puller
 * that starts spacial_rend sends an RPC to every client. Each client then checks its own living
 * player against the range and stores a shared static pull target. A Harmony postfix on
 * Character.CustomFixedUpdate applies that pull each physics step. A phaser is hidden and made
 * intangible in LateUpdate while Dormant: Vanish sets Dormant and a failsafe deadline, and Appear
 * clears both after moving the boss. Tick shows the boss in place if the deadline passes, or if it
 * is Dormant with no deadline.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// Altar lead mechanics by role: "pull" drags nearby players toward it when Spacial Rend
    /// starts; "phase" vanishes with Shadow Force (hidden and intangible) and reappears behind
    /// the player it targets, or in place when the attack is lost.
    internal class Distortion : BossMechanic
    {
        /// <summary>
        /// The int payload picks VanishFx or PullFx, and the Vector3 is where the effect happens.
        /// </summary>
        const string Rpc = "PH_Distortion";
        const int VanishFx = 0, PullFx = 1;
        /// <summary>
        /// These layers count as obstacles for the Linecast in BehindSpot; trigger colliders are
        /// ignored.
        /// </summary>
        static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        /// <summary>
        /// The pull state is static, so it is shared by every Distortion on this client, and a
        /// newer pull replaces an older one. A negative _pullUntil means no pull is active.
        /// </summary>
        static Transform _pullTo;
        static float _pullSpeed;
        static float _pullUntil = -1f;
        float _vanishEnd = -1f;   // failsafe: past this it reappears in place
        bool _puller, _phaser;

        float Behind => Param("behind", 2f);
        float PullSpeed => Param("pull", 4f);
        float PullSeconds => Param("pullSeconds", 3f);
        float PullRadius => Param("pullRadius", 20f);

        protected override void OnSpawn()
        {
            // This uses the first member of the same species. With no match the role is null, so
            // neither flag is set and Status falls through to the last text.
            string role = Group.members.Find(m => m.species == Species)?.role;
            _puller = role == "pull"; _phaser = role == "phase";
            // The RPC is only registered when the view is valid; OnAttackStart and Vanish send it
            // through the same view.
            if (NView != null && NView.IsValid()) NView.Register(Rpc, new System.Action<long, int, Vector3>(OnRpc));
            if (_puller) Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species}'s Spacial Rend pulls players within {PullRadius:0} m at {PullSpeed:0.#} m/s for {PullSeconds:0.#} s");
            if (_phaser) Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species}'s Shadow Force vanishes it and strikes from behind");
        }

        public override string Status => _puller ? "Spacial Rend pulls"
            : _phaser ? (Dormant ? "vanished" : "Shadow Force")
            : "Roar of Time slows";

        bool _hidden;
        readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        readonly List<Collider> _hiddenColliders = new List<Collider>();
        RigidbodyConstraints _constraints;

        protected override void Tick(float dt)
        {
            if (!_phaser) return;                                   // the puller is never dormant
            // Appear and the failsafe clear Dormant and the deadline together. Dormant without a
            // deadline is shown again on the next tick.
            if (Dormant && !Vanished) { Dormant = false; Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} reappears in place (its vanish attack was lost)"); }
            else if (Vanished && Time.time > _vanishEnd)
            {
                // Example: Vanish(8) at time 100 sets _vanishEnd to 108; if Appear has not run by
                // then, the next tick after 108 shows it in place.
                _vanishEnd = -1f; Dormant = false;
                Jotunn.Logger.LogWarning($"[Pokeheim] altar: {Species} reappears in place (Shadow Force never finished)");
            }
        }

        /// <summary>
        /// The deadline doubles as the flag, and -1 means not vanished.
        /// </summary>
        bool Vanished => _vanishEnd > 0f;

        /// The pull: the moment its special starts, every nearby player steps toward it (each
        /// client pulls itself, for CustomFixedUpdate below).
        public override void OnAttackStart(AttackDef a)
        {
            if (!_puller || a.id != "spacial_rend" || NView == null || !NView.IsValid()) return;
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species}'s {a.id} pulls players toward it ({PullSpeed:0.#} m/s, {PullSeconds:0.#} s)");
            // Every client gets the boss's position at the start; each one measures its own
            // distance in OnRpc.
            NView.InvokeRPC(ZNetView.Everybody, Rpc, PullFx, transform.position);
        }

        /// Shadow Force: vanish until it reappears, or until the failsafe runs out.
        internal void Vanish(float failsafe)
        {
            // Dormant is set here, and LateUpdate does the actual hiding on the next frame.
            _vanishEnd = Time.time + failsafe;
            Dormant = true;
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} vanishes");
            NView.InvokeRPC(ZNetView.Everybody, Rpc, VanishFx, Character.GetCenterPoint());
        }

        /// Shadow Force: where it appears — behind the player; in front of an obstacle when
        /// there is no room behind; on the ground here when there is no player.
        internal Vector3 BehindSpot(Character player)
        {
            if (!player) return BossAttacks.Ground(transform.position);
            // This is the player's facing, reversed and flattened. A player looking straight up or
            // down leaves a near-zero vector, so the world's back direction is used instead.
            Vector3 back = -player.transform.forward; back.y = 0f;
            if (back.sqrMagnitude < 0.01f) back = Vector3.back;
            Vector3 from = player.GetCenterPoint();
            // Example: with Behind 2 and a boss radius of 1, the spot is 3 m behind the player's
            // feet.
            Vector3 at = player.transform.position + back.normalized * (Behind + Character.GetRadius());
            // The line runs from the player's centre to 1 m above the spot. On a hit, the boss is
            // placed its radius plus 0.5 m back from the hit point, toward the player.
            if (Physics.Linecast(from, at + Vector3.up, out var hit, Solid, QueryTriggerInteraction.Ignore)) at = hit.point - back.normalized * (Character.GetRadius() + 0.5f); // no room behind: at them
            // The height is snapped to the solid ground at that spot.
            at.y = ZoneSystem.instance.GetSolidHeight(at);
            return at;
        }

        internal IEnumerator Appear(Vector3 at, Character player)
        {
            Vector3 look = player ? player.transform.position - at : transform.forward; look.y = 0f;
            // The length check keeps LookRotation away from a zero vector when the boss would
            // stand on the player.
            Quaternion rot = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : transform.rotation;
            transform.SetPositionAndRotation(at, rot);
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                // The rigidbody is set as well, and its velocity zeroed, so physics does not carry
                // it away from the new spot.
                body.position = at; body.rotation = rot; body.linearVelocity = Vector3.zero;
            }
            // It stays Dormant, and so hidden, for 0.3 s after the move. The check stops the
            // coroutine if the component was destroyed during the wait.
            yield return new WaitForSeconds(0.3f);
            if (!this) yield break;
            Dormant = false;
            _vanishEnd = -1f;
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} reappears at {at:F0}");
        }

        void OnRpc(long sender, int what, Vector3 at)
        {
            Color from = Color.white, to = Color.white;
            VfxDef vfx = null;
            if (GameData.Moves.TryGetValue(Pc?.Mon?.Def?.special ?? "", out var sp))
            {
                vfx = sp.vfx;
                from = ItemIcons.Parse(vfx?.color, from);
                // The second colour falls back to the first, and the first falls back to white.
                to = ItemIcons.Parse(vfx?.color2, from);
            }
            string who = Pc?.Mon?.Def?.name ?? "It";
            switch (what)
            {
                case VanishFx:
                    MoveVfx.Sparks(at, to, from, 0.5f, 30, 1.2f);
                    Message($"{who} vanishes!");
                    break;
                case PullFx:
                    var local = Player.m_localPlayer;
                    // Only a living local player within PullRadius of the sent position is pulled;
                    // other clients ignore it.
                    if (!(local && !local.IsDead()) || Vector3.Distance(local.transform.position, at) > PullRadius) break;
                    _pullTo = transform;
                    _pullUntil = Time.time + PullSeconds;
                    _pullSpeed = PullSpeed;
                    Message($"{sp?.name ?? "Space"} drags you in!");
                    Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species}'s pull reaches you");
                    break;
            }
        }

        static Player NearestPlayer(Vector3 at, float within)
        {
            // Only a player strictly closer than 'within' can win; otherwise it returns null.
            Player best = null; float bestDist = within;
            foreach (var p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) continue;
                float dist = Vector3.Distance(at, p.transform.position);
                if (dist < bestDist) { best = p; bestDist = dist; }
            }
            return best;
        }

        /// The illusion: while a scripted vanish holds it (Dormant), it is invisible AND intangible:
        /// renderers and colliders off, the rigidbody frozen. All restored (with a sparkle) when it
        /// is no longer Dormant, and on disable.
        void LateUpdate()
        {
            // 'hide' is true while the phaser should be hidden; a dead character is always shown
            // again.
            bool hide = _phaser && Dormant && Character && !Character.IsDead();
            // It acts only when the state flips, so components are toggled once per transition.
            if (hide == _hidden) return;
            _hidden = hide;
            var body = GetComponent<Rigidbody>();
            if (hide)
            {
                _hiddenRenderers.Clear();
                foreach (var r in GetComponentsInChildren<Renderer>())
                    if (r.enabled) { r.enabled = false; _hiddenRenderers.Add(r); }
                _hiddenColliders.Clear();
                foreach (var c in GetComponentsInChildren<Collider>())
                    if (c.enabled) { c.enabled = false; _hiddenColliders.Add(c); }
                if (body)
                {
                    // The original constraints are saved so that Show can restore them.
                    _constraints = body.constraints;
                    body.constraints = RigidbodyConstraints.FreezeAll;
                    body.linearVelocity = Vector3.zero;
                }
            }
            else
            {
                Show(body);
                if (Character && !Character.IsDead()) MoveVfx.Sparks(Character.GetCenterPoint(), Color.white, new Color(0.45f, 0.25f, 0.45f), 0.5f, 30, 1.2f);
            }
            // The HUD follows the shown/hidden state too.
            if (Character) Character.m_hideHud = hide;
        }

        void Show(Rigidbody body)
        {
            foreach (var r in _hiddenRenderers) if (r) r.enabled = true;
            _hiddenRenderers.Clear();
            foreach (var c in _hiddenColliders) if (c) c.enabled = true;
            _hiddenColliders.Clear();
            // Constraints are put back only if they are still FreezeAll, so a change made
            // meanwhile is kept.
            if (body && body.constraints == RigidbodyConstraints.FreezeAll) body.constraints = _constraints;
        }

        void OnDisable()
        {
            // A disabled component gets no LateUpdate, so its hidden parts are restored here.
            if (_hidden) Show(GetComponent<Rigidbody>());
            _hidden = false;
            if (Character) Character.m_hideHud = false;
        }

        /// Each client pulls its OWN player (the RPC reached everyone nearby), at physics rate.
        internal static void PullStep(Character c, Rigidbody body)
        {
            if (_pullUntil < 0f) return;
            // The pull ends, and its state is cleared, when time runs out, the target is gone, or
            // the player dies or is attached.
            if (Time.time >= _pullUntil || !_pullTo || c.IsDead() || c.IsAttached()) { _pullUntil = -1f; _pullTo = null; return; }
            Vector3 dir = _pullTo.position - c.transform.position; dir.y = 0f;
            var to = _pullTo.GetComponent<Character>();
            // Example: with a target radius of 2, the pull stops once the player is within 5 m
            // horizontally. Without a Character component, the radius is taken as 1.
            float keep = 3f + (to ? to.GetRadius() : 1f);
            if (dir.magnitude <= keep) return;                      // close enough
            // Vertical distance is ignored, so the pull is horizontal only; the speed is added on
            // every physics step that is still out of range.
            body.linearVelocity += dir.normalized * _pullSpeed;
        }

        /// <summary>
        /// The timestamp is static, so all Distortion instances on a client share one message per
        /// second, and only within 100 m of this boss.
        /// </summary>
        static float _messageAt = -10f;
        void Message(string text)
        {
            var local = Player.m_localPlayer;
            if (!local || Time.time - _messageAt < 1f) return;
            if (Vector3.Distance(local.transform.position, transform.position) > 100f) return;
            _messageAt = Time.time;
            local.Message(MessageHud.MessageType.Center, text);
        }

    }

    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    internal static class DistortionPullPatch
    {
        static void Postfix(Character __instance, Rigidbody ___m_body)
        {
            // Only the local player's own body is pulled, matching the per-client check in OnRpc.
            if (___m_body && __instance == Player.m_localPlayer) Distortion.PullStep(__instance, ___m_body);
        }
    }
}
