using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// The sleeping titan. A dormant member sleeps until every non-dormant
    /// member of its group has fallen, then wakes with Slow Start: its
    /// damage, speed and attack pace ramp from startFactor to full over
    /// rampSeconds, and its damage is scaled by power.
    /// </summary>
    internal class SlowStart : BossMechanic
    {
        private float RampSeconds => Mathf.Max(1f, Param("rampSeconds", 60f));
        private float StartFactor => Mathf.Clamp(Param("startFactor", 0.5f), 0.05f, 1f);
        private float Power => Mathf.Max(0.1f, Param("power", 1f));
        private float _awakeAt = -1f;
        private bool _sleeper;

        /// <summary>
        /// With no fight, it counts one golem left, so the sleeper stays dormant.
        /// </summary>
        private int GolemsLeft => Fight == null ? 1
            : Mathf.Max(0, Group.members.Count(m => m.role != "dormant") - Fight.Fallen);

        /// <summary>
        /// The current ramp fraction, counted from when this creature woke.
        /// 1 when it never woke or never sleeps.
        /// </summary>
        float Factor => !(_sleeper && _awakeAt >= 0f) ? 1f
            : Mathf.Lerp(StartFactor, 1f, (Time.time - _awakeAt) / RampSeconds);

        public override float DamageDealt => _sleeper ? Factor * Power : 1f;

        public override float SpeedFactor => Factor;
        /// <summary>
        /// Dividing by the ramp factor stretches the gaps while slow. Example: factor 0.5 doubles
        /// the gap.
        /// </summary>
        public override float GapFactor => Mathf.Max(0.1f, Param("moveGap", 1f)) / Factor;
        public override string Status => !_sleeper ? "golem" : Dormant ? "dormant (Slow Start)" : $"Slow Start {Factor * 100f:0}%";

        protected override void OnSpawn() => _sleeper = Group.members.Find(m => m.species == Species)?.role == "dormant";
        bool _checked;
        bool _fullLogged;

        protected override void Tick(float dt)
        {
            if (!_sleeper) return;
            if (!_checked)
            {
                _checked = true;
                // The frozen flag in the ZDO skips forcing sleep.
                if (!NView.GetZDO().GetBool(ZdoFrozen)) Dormant = true;
            }
            if (Dormant)
            {
                if (GolemsLeft > 0) return;
                Dormant = false;
                Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} wakes (every golem fallen), Slow Start {StartFactor * 100f:0}% -> 100% over {RampSeconds:0} s, then x{Power:0.00} damage");
            }
            // Set once, on the first awake tick, so the ramp counts from the wake.
            if (_awakeAt < 0f) _awakeAt = Time.time;
            if (!_fullLogged && Factor >= 1f)
            {
                _fullLogged = true;
                Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} Slow Start over ({RampSeconds:0} s passed), full speed, x{Power:0.00} damage");
            }
        }

        /// <summary>
        /// Shown wherever the wake is seen: the member's slam effect, a
        /// camera shake and a message for nearby players.
        /// </summary>
        protected override void OnWakeSeen()
        {
            var slam = Group.members.Find(m => m.species == Species)?.slamFx;
            Fx.Play(slam, transform.position, null, null);
            if (GameCamera.instance) GameCamera.instance.AddShake(transform.position, 60f, 5f, false);
            var player = Player.m_localPlayer;
            if (player && Time.time - _messageAt >= 3f &&
                Vector3.Distance(player.transform.position, transform.position) <= 100f)
            {
                _messageAt = Time.time;
                player.Message(MessageHud.MessageType.Center, "The golems have fallen... " +
                    (Pc.Mon?.Def?.name ?? "Regigigas") + " awakens!");
            }
        }

        private static float _messageAt = -10f;
    }
}
