using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// A wolf pack. One member leads with its normal AI and attacks; the
    /// rest circle the arena at radius and keep to ranged attacks. Who
    /// leads rotates every leadSeconds among the standing members. Once any
    /// member has fallen the pack is enraged and its gaps shrink by
    /// enrageFactor.
    /// </summary>
    internal class PackHunt : BossMechanic
    {
        /// <summary>
        /// Floored at 1 s: the turn index divides network time by this, so zero or a tiny value
        /// would make the lead spin every frame.
        /// </summary>
        private float LeadSeconds => Mathf.Max(1f, Param("leadSeconds", 20f));
        private float Radius => Param("radius", 14f);
        private float EnrageFactor => Param("enrageFactor", 0.6f);

        /// <summary>
        /// Counts falls across the whole fight, not just this member's, so every surviving packmate
        /// enrages together and stays enraged.
        /// </summary>
        private bool Enraged => (Fight?.Fallen ?? 0) > 0;

        public override float GapFactor => Enraged ? EnrageFactor : 1f;

        /// <summary>
        /// The leader may use any attack; a circling member is limited to the kinds in RangedKinds,
        /// and unlisted kinds count as melee.
        /// </summary>
        public override bool MayAttack(AttackDef a) => Leading || RangedKinds.Contains(a.kind); // circling members keep to ranged attacks

        public override string Status => (Leading ? "leads the hunt" : "circles") + (Enraged ? ", enraged" : "");

        private static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo"));

        private static readonly HashSet<string> RangedKinds = new HashSet<string> { "projectile", "lob", "strike", "zone", "beam" };

        /// <summary>
        /// Position in the group's member list by species; -1 when the species is not listed, which
        /// sorts such members first.
        /// </summary>
        int Order(PokeCreature m) => Group.members.FindIndex(x => x.species == m.Mon?.Def?.id);

        /// <summary>
        /// The fight always has a leader, but never the same one forever:
        /// every LeadSeconds the next standing member, in group order, takes
        /// over (network time, so every peer agrees without a message).
        /// </summary>
        private bool Leading
        {
            get
            {
                var fight = Fight;
                // With no fight or no network yet, every member leads, so each falls back to its
                // normal AI.
                if (fight == null || ZNet.instance == null) return true;
                var standing = fight.Members.Where(m => m && !m.Character.IsDead())
                    .OrderBy(Order).ThenBy(m => m.GetInstanceID()).ToList();
                if (standing.Count <= 1) return true;
                // Example: at 130 s with 20 s turns and 3 standing, turn 6 gives index 0; at 140
                // s, turn 7 gives index 1.
                long turn = (long)(ZNet.instance.GetTimeSeconds() / LeadSeconds);
                return standing[(int)(turn % standing.Count)] == Pc;
            }
        }

        /// <summary>
        /// A fallen packmate enrages the rest; nearby players are told.
        /// </summary>
        public override void OnMemberDeath(string species)
        {
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} hears {species} fall, the pack hunts enraged");
            var player = Player.m_localPlayer;
            // The static timestamp is shared by every pack member, so several deaths within 3 s
            // show one message.
            if (player && Time.time - _messageAt > 3f &&
                Vector3.Distance(player.transform.position, transform.position) < 100f)
            {
                _messageAt = Time.time;
                player.Message(MessageHud.MessageType.Center, "The pack is enraged!");
            }
        }

        /// <summary>
        /// Starts true to match the fallback, so the first tick logs only when a member really
        /// starts out circling.
        /// </summary>
        bool _wasLeading = true;
        bool _enrageLogged;

        protected override void Tick(float dt)
        {
            bool leading = Leading;
            if (leading != _wasLeading)
            {
                _wasLeading = leading;
                Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} {(leading ? "leads the hunt" : "falls back to circle the arena")}");
            }
            if (Enraged && !_enrageLogged)
            {
                _enrageLogged = true;
                Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} is enraged ({Fight.Fallen} of the pack fallen, gaps x{EnrageFactor:0.00})");
            }
        }

        protected override bool DriveAI(MonsterAI ai, float dt)
        {
            var fight = Fight;
            // Returning false leaves the leader, a held body, or a member outside a fight to the
            // normal AI.
            if (fight == null || Leading || BossMotion.IsHeld(Character)) return false;
            if (BossMotion.IsMoving(Character)) return false;
            // Ring spot around the arena, offset to one side or the other by
            // the member's order so the pack spreads out, walked via
            // BaseAI.MoveTo.
            Vector3 v = transform.position - fight.Spot;
            v.y = 0f;
            // A member standing on the centre has no bearing, so it takes angle 0 rather than an
            // Atan2 of near zero.
            float a = v.sqrMagnitude > 0.01f ? Mathf.Atan2(v.z, v.x) : 0f;
            // About 6 m of arc turned into radians at this radius; even-order members step one way
            // and odd ones the other. Example: radius 14 gives about 0.43 rad.
            float spread = (Order(Pc) % 2 == 0 ? 1f : -1f) * 6f / Mathf.Max(1f, Radius);
            Vector3 spot = fight.Spot + new Vector3(Mathf.Cos(a + spread), 0f, Mathf.Sin(a + spread)) * Radius;
            MoveTo(ai, dt, spot, 0f, true);
            return true;
        }

        private static float _messageAt = -10f;
    }
}
