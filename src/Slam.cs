using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// Boss slams. The host starts a member's slam: every peer is sent the
    /// wind-up (telegraph ring, charge and impact effects), and after the
    /// wind-up everyone in the ring takes the member's share of the move.
    /// One slam per group at a time.
    /// </summary>
    internal static class Slam
    {
        private const string Rpc = "PH_BossSlam";
        /// <summary>
        /// The last half-second of the wind-up, when the white ring flashes before impact.
        /// </summary>
        private const float Flash = 0.5f;

        /// <summary>
        /// The group entry of this creature that carries a slam (slamShare
        /// above 0), or null.
        /// </summary>
        public static AltarMemberDef Member(BossFight fight, PokeCreature pc) =>
            fight?.Group?.members.Find(m => m.species == pc.Mon?.Def?.id && m.slamShare > 0f);

        /// <summary>
        /// Whether the group's last slam is done with its wind-up and
        /// landing (BusyUntil, set in Run): the slams take turns.
        /// </summary>
        public static bool Free(BossFight fight) =>
            !BusyUntil.TryGetValue(fight.Group.id, out var busy) || Time.time >= busy;

        /// <summary>
        /// Registers the routed RPC that shows a slam's wind-up on every peer.
        /// </summary>
        public static void RegisterRpcs() =>
            ZRoutedRpc.instance.Register<ZDOID, Vector3, float, float, string, string>(Rpc, OnSlam);

        public static Character Target(PokeCreature pc, Character player)
        {
            var ai = pc.Character.GetBaseAI();
            var t = ai?.GetTargetCreature();
            // The AI's own target is used when it is alive and within 40 m; otherwise the given
            // player.
            return t && !t.IsDead() && Vector3.Distance(pc.transform.position, t.transform.position) < 40f ? t : player;
        }

        /// <summary>
        /// Sends the wind-up to every peer.
        /// </summary>
        public static void Start(PokeCreature pc, Vector3 spot, float radius, float windUp, string[] chargeFx, string[] impactFx)
        {
            var nview = pc.GetComponent<ZNetView>();
            // Sent by ZDO id, not by object, because each peer looks up its own instance; the
            // effect lists are joined with commas to fit the RPC's types.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, nview.GetZDO().m_uid, spot, radius, windUp,
                string.Join(",", chargeFx ?? new string[0]), string.Join(",", impactFx ?? new string[0]));
        }

        #region presentation

        /// <summary>
        /// Runs on every peer: finds the creature by id and runs the wind-up
        /// on it, so the presentation stops when the creature goes away.
        /// </summary>
        static void OnSlam(long sender, ZDOID id, Vector3 spot, float radius, float windUp, string chargeFx, string impactFx)
        {
            // A peer that has not loaded the creature finds nothing and shows nothing.
            var go = ZNetScene.instance?.FindInstance(id);
            var pc = go?.GetComponent<PokeCreature>();
            if (!pc || pc.Mon?.Def == null) return;
            MoveDef move = null;
            GameData.Moves.TryGetValue(pc.Mon.Def.special ?? "", out move);
            // Run on the creature, so the effects stop when it is destroyed; RemoveEmptyEntries
            // turns an empty list back into no effects.
            pc.StartCoroutine(Show(pc, move, spot, radius, windUp, chargeFx.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), impactFx.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)));
        }

        static IEnumerator Show(PokeCreature pc, MoveDef move, Vector3 spot, float radius, float windUp, string[] chargeFx, string[] impactFx)
        {
            MoveVfx.Warn(move?.vfx, pc.Character.GetCenterPoint(), spot, radius, windUp, false, 2.5f);
            Fx.Play(chargeFx, pc.Character.GetCenterPoint(), null, null);
            // Example: 2 s wind-up gives 1.5 s of telegraph then a 0.5 s flash; a 0.3 s wind-up
            // flashes at once for 0.3 s.
            yield return new WaitForSeconds(Mathf.Max(0f, windUp - Flash));
            MoveVfx.Ring(spot, radius, Flash, Color.white);
            yield return new WaitForSeconds(Mathf.Min(windUp, Flash));
            Fx.Play(impactFx, spot, null, null);
            if (GameCamera.instance) GameCamera.instance.AddShake(spot, 30f, 3f, false);
        }

        #endregion

        /// <summary>
        /// Damages every enemy in the ring with the member's share of the
        /// move (dry: only lists them).
        /// </summary>
        public static System.Collections.Generic.List<Character> Strike(PokeCreature pc, MoveDef move, Vector3 spot, float radius, float share, bool dry = false)
        {
            var hit = Special.Enemies(pc.Character, spot, radius).ToList();
            var runner = pc.GetComponent<MoveRunner>();
            if (!dry && runner)
                foreach (var e in hit) runner.Damage(move, e, spot, 40f, 3f, share);
            return hit;
        }

        /// <summary>
        /// Host only: wind up, and when the member still stands, the ring hits.
        /// </summary>
        public static IEnumerator Run(PokeCreature pc, MoveDef move, AltarMemberDef m, BossFight fight, Character target)
        {
            var c = pc.Character;
            // The ring is fixed where the target stands at the start; moving out during the
            // wind-up avoids the hit.
            Vector3 spot = target.transform.position;
            float windup = m.slamWindUp;
            // Half a second past the wind-up, so the next slam starts after this one lands.
            BusyUntil[fight.Group.id] = Time.time + windup + 0.5f;
            Start(pc, spot, m.slamRadius, windup, m.chargeFx, m.slamFx);
            Jotunn.Logger.LogInfo($"[Pokeheim] altar boss {pc.Mon.Def.id} winds up a slam ({move.name}, {m.slamRadius:0} m ring, {windup:0.0} s) on {target.GetHoverName()}");
            yield return new WaitForSeconds(windup);
            // The ring hits only if the member is still alive and awake when the wind-up ends.
            if (!c || c.IsDead() || BossMechanic.IsDormant(c)) yield break;
            var runner = pc.GetComponent<MoveRunner>();
            if (!runner) yield break;
            System.Collections.Generic.List<Character> hit = Strike(pc, move, spot, m.slamRadius, m.slamShare, false);
            Jotunn.Logger.LogInfo($"[Pokeheim] altar boss {pc.Mon.Def.id} slams: " +
                (hit.Count == 0 ? "nobody in the ring" : string.Join(", ", hit.Select(e => e.GetHoverName()))) +
                (hit.Contains(target) ? "" : $" ({target.GetHoverName()} got out)"));
        }
        static readonly Dictionary<string, float> BusyUntil = new Dictionary<string, float>();
    }
}
