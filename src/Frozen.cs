using System.Linq;
using UnityEngine;

namespace Pokeheim
{
    /// A frozen pair: the sleeper (role "dormant") stays frozen in ice until the rest of the pair
    /// has fainted, then thaws. While a partner has fallen, the others deal boosted damage.
    internal class Frozen : BossMechanic
    {
        bool _sleeper, _checked, _boostSeen;
        float _sparkAt;    // last ice sparkle

        float PartnerBoost => Param("partnerBoost", 1.25f);

        /// True for a non-sleeper while fewer non-dormant members stand than the altar lists.
        bool PartnerFallen
        {
            get
            {
                var fight = Fight;
                // A sleeper never gets the boost, and nothing counts as fallen until the fight
                // reports at least one faint.
                if (_sleeper || fight == null || fight.Fallen == 0) return false;
                // With two non-dormant members listed and one still standing, left is 1 and
                // listed is 2, so the boost applies.
                int listed = Group.members.Count(m => m.role != "dormant");
                int left = fight.Members.Count(m => m && !m.Character.IsDead() && RoleOf(m) != "dormant");
                return left < listed;
            }
        }

        /// <summary>
        /// Counts the non-dormant members still alive; the sleeper thaws only when this is zero.
        /// </summary>
        int PairStanding(BossFight f) => f.Members.Count(m => m && !m.Character.IsDead() && RoleOf(m) != "dormant");
        /// <summary>
        /// Members with no matching altar entry get the empty role, so they count as non-dormant.
        /// </summary>
        string RoleOf(PokeCreature m) => Group.members.Find(x => x.species == m.Mon?.Def?.id)?.role ?? "";
        public override float DamageDealt => PartnerFallen ? PartnerBoost : 1f;

        public override string Status => _sleeper
            ? (Dormant ? "frozen until the pair has fainted" : "thawed")
            : PartnerFallen ? $"partner fallen, x{PartnerBoost:0.00} damage" : "";

        protected override void OnSpawn()
        {
            _sleeper = Group.members.Find(m => m.species == Species)?.role == "dormant";
            if (_sleeper) Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species} is frozen in ice until the pair has fainted");
        }

        /// The stage change: once the pair has fainted, the sleeper thaws.
        protected override void Tick(float dt)
        {
            if (!_sleeper) return;
            var fight = Fight;
            bool stored = default;
            // This runs only once; it freezes the sleeper only if the ZDO frozen flag is unset and
            // no one has fallen yet.
            if (!_checked) { _checked = true; if (!NView.GetZDO().GetBool(ZdoFrozen, ref stored) && (fight?.Fallen ?? 0) == 0) Dormant = true; }
            // It thaws only when at least one member has fallen and none of the non-dormant
            // members are left standing.
            if (!Dormant || fight == null || fight.Fallen == 0 || PairStanding(fight) > 0) return;
            Dormant = false;
            Jotunn.Logger.LogInfo($"[Pokeheim] altar: stage change, the pair has fainted, {Species} thaws");
        }

        /// The thaw as every client sees it: the special's effect and a message.
        protected override void OnWakeSeen()
        {
            if (GameData.Moves.TryGetValue(Pc?.Mon?.Def?.special ?? "", out var sp)) MoveVfx.Play(sp?.vfx, transform.position, transform.position, null, 0f);
            // The special's effect and the message play on every client that sees the thaw.
            Message((Pc.Mon?.Def?.name ?? "Kyurem") + " breaks out of the ice!");
        }

        void LateUpdate()
        {
            if (!Character || Character.IsDead()) return;
            if (_sleeper && Dormant && Time.time - _sparkAt > 1.5f)    // the ice keeps lighting up until the pair wakes
            {
                _sparkAt = Time.time;
                MoveVfx.Sparks(Character.GetCenterPoint(), new Color(0.88f, 1f, 1f), new Color(0.24f, 0.81f, 0.95f), 0.6f, 20, 1.2f);
            }
            // This runs once per instance, so the surge message and log appear only the first
            // time.
            if (!_sleeper && !_boostSeen && PartnerFallen)
            {
                _boostSeen = true;
                Jotunn.Logger.LogInfo($"[Pokeheim] altar: {Species}'s partner has fallen, x{PartnerBoost:0.00} damage");
                Message((Pc.Mon?.Def?.name ?? "It") + " surges with power!");
            }
        }

        /// <summary>
        /// This 3 s limit is shared by all Frozen instances, and it is longer than the 1 s used by
        /// the other mechanics.
        /// </summary>
        static float _messageAt = -10f;
        void Message(string text)
        {
            var local = Player.m_localPlayer;
            if (!local || Time.time - _messageAt < 3f) return;
            if (Vector3.Distance(local.transform.position, transform.position) > 100f) return;
            _messageAt = Time.time;
            local.Message(MessageHud.MessageType.Center, text);
        }
    }
}
