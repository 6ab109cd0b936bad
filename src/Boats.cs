/*
 * Pins party Runemon that are out to deck spots on the ship the local player is aboard, so they
 * ride along with the hull. Update notices boarding and leaving: on boarding it calls DeckSpots
 * once to build a list of ship-local spots, then calls Place for each unanchored creature. Release
 * undoes all of it. Hold, run after every Character fixed update by BoatHoldPatch, keeps each
 * anchored creature on its spot. BoatAIPatch freezes their AI, and BoatBumpPatch blocks ship
 * impacts on companions. The static fields are the state shared by all of them.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pokeheim
{
    /// <summary>
    /// Party Runemon that are out while you're aboard a ship are anchored to free
    /// deck spots and carried along with the hull. They don't collide with the
    /// ship or with each other while anchored. Leaving the boat, swimming, dying
    /// or teleporting lets them all go and restores their collisions.
    /// </summary>
    internal static class Boats
    {
        /// <summary>
        /// Uses Unity's null check as the "aboard" flag; only Update sets it and only Release
        /// clears it.
        /// </summary>
        private static Ship _ship;
        private static List<Vector3> _spots;                       // ship-local, per boarding
        private static readonly Dictionary<Character, Anchor> Anchored = new Dictionary<Character, Anchor>();
        /// <summary>
        /// A layer mask of 0 means "not looked up yet", so the lookup happens lazily on the first
        /// DeckSpots call.
        /// </summary>
        private static int _vehicle;

        private class Anchor
        {
            /// <summary>
            /// Position in ship space, so Hold can re-derive the world position as the hull moves.
            /// </summary>
            public Vector3 local;
            /// <summary>
            /// The yaw relative to the hull's rotation at anchoring time; Hold multiplies the
            /// current hull rotation by this.
            /// </summary>
            public Quaternion turn;
            /// <summary>
            /// The exact colliders whose collisions were switched off, kept so Release can switch
            /// the same ones back on.
            /// </summary>
            public List<Collider> cols;
        }

        public static bool On { get { return _ship; } }
        public static bool IsAnchored(Character c) { return c && Anchored.ContainsKey(c); }

        public static void Update()
        {
            Player p = Player.m_localPlayer;
            // mine is null when there is no player or the player is dead or teleporting, which
            // also triggers a release below.
            var mine = p && !p.IsDead() && !p.IsTeleporting() ? Ship.GetLocalShip() : null;
            // Release runs before the boarding check, so moving straight onto another ship
            // releases on this frame and re-boards in the same call.
            if (_ship && (mine != _ship || p.IsSwimming())) Release("you left the boat");
            if (!_ship && mine && !p.IsSwimming()
                && (p.IsAttachedToShip() || p.GetStandingOnShip() == mine))
            {
                _ship = mine;
                _spots = DeckSpots(mine);
                Jotunn.Logger.LogInfo(string.Format(
                    "[Pokeheim] boat: you're on {0}, {1} deck spots", mine.name, _spots.Count));
            }
            if (!_ship) return;
            // Creatures are ordered by party slot so earlier slots get first pick of spots.
            foreach (PokeCreature pc in Party.OutNow().OrderBy(
                        p2 => Box.Data.party.IndexOf(p2.Mon.uid)).ToList())
            {
                // Creatures that still carry a SummonTween are skipped now and placed on a later
                // Update once it is gone.
                if (!Anchored.ContainsKey(pc.Character) && !pc.GetComponent<SummonTween>())
                    Place(pc, p);
            }
            // whatever left the scene takes its anchor with it
            foreach (Character k in Anchored.Keys.Where(k => !k).ToList()) Anchored.Remove(k);
        }

        /// <summary>
        /// Deck spots in SHIP-LOCAL coordinates (they rotate with the hull). The
        /// hull's colliders are probed straight down; a spot counts only where the
        /// ray lands on an upward-facing collider of this boat and a capsule above
        /// it is clear.
        /// </summary>
        private static List<Vector3> DeckSpots(Ship ship)
        {
            if (_vehicle == 0) _vehicle = LayerMask.GetMask("vehicle");
            Transform t = ship.transform;
            List<Collider> hull = ship.GetComponentsInChildren<Collider>()
                .Where(c => !c.isTrigger && c.enabled).ToList();
            var spots = new List<Vector3>();
            if (hull.Count == 0) return spots;
            // Builds a ship-local bounding box from all eight corners of each collider's world
            // bounds. Bits of i pick min or max per axis: i=5 (binary 101) gives max.x, min.y,
            // max.z.
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            foreach (Collider c in hull)
            {
                Bounds b = c.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = t.InverseTransformPoint(new Vector3(
                        i % 2 == 0 ? b.min.x : b.max.x,
                        (i / 2) % 2 == 0 ? b.min.y : b.max.y,
                        i / 4 == 0 ? b.min.z : b.max.z));
                    min = Vector3.Min(min, corner);
                    max = Vector3.Max(max, corner);
                }
            }
            // Probes a grid of rows every 0.7 along local z, starting 0.6 inside each end. For z
            // from -5 to 5 that gives rows -4.4 through 4.0, which is 13 rows times 3 lanes, at
            // most 39 spots.
            for (float z = min.z + 0.6f; z <= max.z - 0.6f; z += 0.7f)
                foreach (float x in new[] { 0, -0.7f, 0.7f })
                {
                    // The ray starts 1 above the box top, and its length reaches 1 below the
                    // bottom.
                    Vector3 probe = t.TransformPoint(new Vector3(x, max.y + 1f, z));
                    if (!Physics.Raycast(probe, -t.up, out RaycastHit hit,
                            max.y - min.y + 2f, _vehicle)) continue;
                    // The vehicle layer can also hold other ships, so hits on them are rejected.
                    if (hit.collider.GetComponentInParent<Ship>() != ship) continue;
                    // A dot product of at least 0.8 keeps only surfaces within about 37 degrees of
                    // the hull's up.
                    if (Vector3.Dot(hit.normal, t.up) < 0.8f) continue;
                    Vector3 foot = hit.point;
                    // Any vehicle-layer collider between 0.6 and 1.2 above the foot, including
                    // parts of this ship, rejects the spot.
                    if (Physics.CheckCapsule(foot + t.up * 0.6f, foot + t.up * 1.2f, 0.25f, _vehicle))
                        continue;                                // something taller up here
                    spots.Add(t.InverseTransformPoint(foot) + Vector3.up * 0.05f);
                }
            return spots;
        }

        private static void Place(PokeCreature pc, Player player)
        {
            // Converts the player's position into ship space so distances compare directly with
            // the stored spots.
            Vector3 you = _ship.transform.InverseTransformPoint(player.transform.position);
            var taken = Anchored.Values.Select(a => a.local).ToList();
            List<Vector3> free = _spots.Where(s => !taken.Contains(s))
                .OrderBy(s => Vector3.Distance(s, you)).ToList();
            // Prefers the nearest free spot at least 1 from the player and at least 1.2 from every
            // anchored spot. Failing that it takes the nearest free spot, and failing that it
            // shares spots in rotation: with 3 spots and 3 already anchored, the next creature
            // gets index 0.
            Vector3? spot = free.Where(s => Vector3.Distance(s, you) >= 1f
                    && taken.All(q => Vector3.Distance(s, q) >= 1.2f))
                .Select(s => (Vector3?)s).FirstOrDefault();
            if (!spot.HasValue && free.Count > 0) spot = free[0];
            if (!spot.HasValue)
            {
                // With no deck spots nothing is anchored, and Update retries each frame.
                if (_spots.Count == 0) return;
                spot = _spots[Anchored.Count % _spots.Count];
            }
            Vector3 local = spot.Value;
            Character c = pc.Character;
            var anchor = new Anchor
            {
                local = local,
                turn = Quaternion.Inverse(_ship.transform.rotation)
                     * Quaternion.Euler(0, c.transform.eulerAngles.y, 0),
                cols = c.GetComponentsInChildren<Collider>(true)
                         .Where(x => !x.isTrigger).ToList()
            };
            Anchored[c] = anchor;
            Collide(anchor.cols, false);
            if (c.GetBaseAI() is MonsterAI ai)
            {
                // Clears the target at once, matching what BoatAIPatch does on every AI tick.
                PartyTargetPatch.Target(ai) = null;
                ai.StopMoving();
            }
            Jotunn.Logger.LogInfo(string.Format(
                "[Pokeheim] boat: {0} anchored at deck spot {1:F1}", pc.Mon.Summary(), local));
        }

        /// <summary>
        /// Turns collisions between mine and the ship's non-trigger colliders, plus every other
        /// anchor's colliders, off or back on. Destroyed colliders are skipped through Unity's null
        /// check.
        /// </summary>
        private static void Collide(List<Collider> mine, bool on)
        {
            var vs = _ship
                ? _ship.GetComponentsInChildren<Collider>(true).Where(x => !x.isTrigger).ToList()
                : new List<Collider>();
            foreach (Anchor a in Anchored.Values)
                if (a.cols != mine) vs.AddRange(a.cols.Where(x => x));
            foreach (Collider x in mine) if (x)
                    foreach (Collider v in vs) if (v) Physics.IgnoreCollision(x, v, !on);
        }

        private static void Release(string why)
        {
            // This must run before _ship is cleared, because Collide reads _ship to find the hull
            // colliders to restore.
            foreach (Anchor a in Anchored.Values.ToList()) Collide(a.cols, true);
            Jotunn.Logger.LogInfo(string.Format(
                "[Pokeheim] boat: {0} party Runemon let go ({1})", Anchored.Count, why));
            Anchored.Clear();
            _ship = null;
            _spots = null;
        }

        /// <summary>
        /// Every fixed step while anchored: the owner pins the Runemon to its deck
        /// spot, turned with the hull, without gravity and moving at the ship's
        /// own velocity at that point.
        /// </summary>
        public static void Hold(Character c)
        {
            if (!_ship || !Anchored.TryGetValue(c, out Anchor anchor)) return;
            var nv = c.GetComponent<ZNetView>();
            // Only the instance that owns the creature's network view moves it.
            if (!nv || !nv.IsOwner()) return;
            Vector3 world = _ship.transform.TransformPoint(anchor.local);
            Quaternion rot = _ship.transform.rotation * anchor.turn;
            c.transform.SetPositionAndRotation(world, rot);
            var rb = c.GetComponent<Rigidbody>();
            if (!rb) return;
            // Sets the rigidbody as well as the transform, so the physics body sits on the spot
            // too.
            rb.position = world;
            rb.rotation = rot;
            rb.useGravity = false;
            var shipRb = _ship.GetComponent<Rigidbody>();
            // Gives the body the hull's velocity at that exact point, so it moves with the ship
            // between fixed steps; with no ship rigidbody it is zero.
            rb.linearVelocity = shipRb ? shipRb.GetPointVelocity(world) : Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
    }

    // Character.CustomFixedUpdate -> Boats.Hold every fixed frame.
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    internal static class BoatHoldPatch
    {
        /// <summary>
        /// As a postfix this runs after the character's own fixed update, so the pin overrides any
        /// movement made in that step.
        /// </summary>
        private static void Postfix(Character __instance) => Boats.Hold(__instance);
    }

    // An anchored Runemon does not walk about the boat: no target, no movement.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class BoatAIPatch
    {
        /// <summary>
        /// Skips the original UpdateAI for anchored creatures and reports false as its result.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (!Boats.IsAnchored(__instance.GetComponent<Character>())) return true;
            PartyTargetPatch.Target(__instance) = null;
            __instance.StopMoving();
            __result = false;
            return false;
        }
    }

    // A ship's impact must not hit a companion.
    [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
    internal static class BoatBumpPatch
    {
        private static bool Prefix(ImpactEffect __instance, Collision info)
        {
            // Only impact effects on a Ship are filtered; everything else keeps the default
            // behaviour.
            if (!__instance.GetComponent<Ship>() || !info.collider) return true;
            GameObject h = Projectile.FindHitObject(info.collider);
            if (!h) return true;
            PokeCreature pc = PokeCreature.Of(h.GetComponent<Character>());
            // A plain reference check is used, and returning false skips the impact only for
            // companions.
            return ReferenceEquals(pc, null) || !pc.IsCompanion;
        }
    }
}
