using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Jotunn;
using UnityEngine;
using UnityEngine.Playables;
using HarmonyLib;
using Logger = Jotunn.Logger;

namespace Pokeheim
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class BossDormantDamagePatch
    {
        /// <summary>
        /// false skips RPC_Damage altogether, so a dormant boss takes no hit at all, not a zeroed
        /// one.
        /// </summary>
        static bool Prefix(Character __instance) => !BossMechanic.IsDormant(__instance);
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    static class BossDormantAIPatch
    {
        // dormant stops the WHOLE body: not moving is one bit, the animator keeps clocking
        static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            // dormant stops the body. A mechanic that drives its own AI handles the frame.
            // Otherwise true hands the frame to the game's AI.
            if (BossMechanic.IsDormant(__instance)) __instance.StopMoving();
            // else a mechanic's own movement, if it drives one
            else if (!BossMechanic.Drive(__instance, dt)) return true;
            // the original is skipped but reports the update as done.
            __result = true;
            return false;
        }
    }

    // stop the body and the animator keeps clocking a walk cycle as the boss stands there
    // dormant: both, keeping the component ENABLED so the per-frame root-motion readers still run
    [HarmonyPatch]
    static class BossFrozenPosePatch
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        static void AnimEvent(Animator ___m_animator)
        {
            // runs after the game's own animator update here, so whatever that set, a frozen
            // animator ends the call at speed 0.
            if (BossMechanic.IsFrozen(___m_animator)) ___m_animator.speed = 0f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZSyncAnimation), "CustomFixedUpdate")]
        static void Sync(Animator ___m_animator)
        {
            if (BossMechanic.IsFrozen(___m_animator)) ___m_animator.speed = 0f;
        }
    }

    // a dormant boss is nobody's target: drop her and the AI looks for another.
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    static class BossDormantTargetPatch
    {
        static void Postfix(MonsterAI __instance)
        {
            // runs for every creature on every target update, so no live fight means one check and
            // out.
            if (BossFight.Count == 0) return;   // per creature per tick — empty unless a fight is live
            Character t = PartyTargetPatch.Target(__instance);
            // cleared, so the AI picks a new target on its next update.
            if (t && BossMechanic.IsDormant(t)) PartyTargetPatch.Target(__instance) = null;
        }
    }

    // a stagger tells the boss's mechanic and opens her punish window.
    [HarmonyPatch(typeof(Character), "RPC_Stagger")]
    static class BossStaggerPatch
    {
        static void Postfix(Character __instance)
        {
            // only fight members have a mechanic or a punish window to open.
            if (BossFight.Count == 0 || !BossFight.IsMember(__instance)) return;
            BossMechanic.Staggered(__instance);
            BossMotion.Staggered(__instance);
        }
    }

    // a mechanic's speed factor rides the game's own speed modifier.
    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    static class BossSpeedPatch
    {
        static void Postfix(Character ___m_character, ref float speed)
        {
            if (BossFight.Count == 0 || !BossFight.IsMember(___m_character)) return;   // every status tick
            // multiplies, so it stacks with whatever the game's status effects already set.
            speed *= BossMechanic.SpeedBy(___m_character);
        }
    }

    // poses, holds and punish windows for bosses, and the scripted passes that move them.
    internal static class BossMotion
    {
        const string PoseRpc = "PH_BossPose";

        // the pose plays on every peer: a clip by that name if the rig has one, else the
        // rig's own stance (PokeRig.Pose).
        public static void RegisterRpcs()
        {
            // registered once, so the routed call finds its handler on every peer.
            ZRoutedRpc.instance.Register<ZDOID, string, string, float>(PoseRpc, OnPose);
        }

        public static void Play(PokeCreature pc, string motion, string clip, float seconds)
        {
            // no motion and no clip, no time, or "vanish" means nothing is sent. "vanish" is not a
            // pose.
            if (!pc || (string.IsNullOrEmpty(motion) && string.IsNullOrEmpty(clip)) || seconds <= 0f
                || motion == "vanish") return;
            var nv = pc.GetComponent<ZNetView>();
            if (nv && nv.IsValid())
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, PoseRpc, nv.GetZDO().m_uid, motion ?? "", clip ?? "", seconds);
        }

        static void OnPose(long sender, ZDOID id, string motion, string clip, float seconds)
        {
            GameObject go = ZNetScene.instance?.FindInstance(id);
            var pc = go ? go.GetComponent<PokeCreature>() : null;
            if (!pc) return;
            // a matching clip wins. The stance is only the fallback when the clip is blank or
            // missing.
            if (clip != "" && PlayClip(pc, clip, seconds)) return;   // a motion the bundle animates
            if (motion != "") pc.GetComponentInChildren<PokeRig>()?.Pose(motion, seconds);   // else the stance
        }

        // the first clip of the rig's override controller whose name contains the cue text. The
        // playable is OWNED: created straight on the Animator, given speed = clipLength/telegraph
        // so the clip fills the window, and destroyed after it. Returns true once the clip is found.
        static bool PlayClip(PokeCreature pc, string part, float seconds)
        {
            var anim = pc.GetComponentInChildren<Animator>();
            if (!anim || !anim.runtimeAnimatorController) return false;
            AnimationClip clip = null;
            if (anim.runtimeAnimatorController is AnimatorOverrideController oc)
            {
                var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
                oc.GetOverrides(overrides);
                // the override where there is one, else the original clip
                clip = overrides.Select(p => p.Value ? p.Value : p.Key)
                    .FirstOrDefault(c => c && c.name.ToLowerInvariant().Contains(part.ToLowerInvariant()));
            }
            if (!clip) return false;
            pc.StartCoroutine(RunClip(anim, clip, seconds));
            return true;
        }

        static IEnumerator RunClip(Animator animator, AnimationClip clip, float seconds)
        {
            // the graph is created and destroyed right here. Nothing else should hold it.
            UnityEngine.Playables.AnimationPlayableUtilities.PlayClip(animator, clip, out PlayableGraph graph);
            // stretch only over a real window and a real clip, never toward a near-zero divide
            if (graph.IsValid() && seconds > .1f && clip.length > .1f)
                graph.GetRootPlayable(0).SetSpeed(clip.length / seconds);
            // at least 0.1 s, even for a shorter window.
            yield return new WaitForSeconds(Mathf.Max(seconds, .1f));
            if (graph.IsValid()) graph.Destroy();
        }

        // a position-moving attack pins the caster: two attack drivers fighting for the transform
        // reads as a jitter rather than a blend
        static readonly Dictionary<Character, float> HeldUntil = new Dictionary<Character, float>();

        // Move() is carrying this boss until then
        static readonly Dictionary<Character, float> MovingUntil = new Dictionary<Character, float>();

        static readonly Dictionary<Character, (float until, float factor)> WeakUntil = new Dictionary<Character, (float, float)>();

        // something pins this boss, and until WHEN. holds only ever extend.
        public static void Hold(Character c, float seconds)
        {
            if (!c) return;
            // Max means a shorter hold never cuts a longer one short.
            HeldUntil[c] = Mathf.Max(HeldUntil.TryGetValue(c, out float t) ? t : 0f,
                Time.time + seconds);
        }

        // the one signal a body driver reads before it touches a held boss
        public static bool AnyHeld => HeldUntil.Count > 0;
        /// <summary>
        /// an expired entry is removed the first time it is read. Remove returning true makes the
        /// whole test false.
        /// </summary>
        public static bool IsHeld(Character c)
            => HeldUntil.Count != 0 && c && HeldUntil.TryGetValue(c, out float t)
                && (Time.time < t || !HeldUntil.Remove(c));

        /// <summary>
        /// unlike Hold, this overwrites: the latest window and factor replace any running one.
        /// </summary>
        public static void Weaken(Character c, float seconds, float factor)
        {
            if (c) WeakUntil[c] = (Time.time + seconds, factor);
        }
        /// <summary>
        /// expired windows are dropped on read and give 1.
        /// </summary>
        public static float TakenBy(Character c)
            => WeakUntil.Count != 0 && c && WeakUntil.TryGetValue(c, out var w)
                && (Time.time < w.until || !WeakUntil.Remove(c)) ? w.factor : 1f;

        // a stagger holds the boss, opens her punish window and plays the stagger stance
        public static void Staggered(Character c)
        {
            var pc = c ? c.GetComponent<PokeCreature>() : null;
            var loop = BossFight.Of(c)?.Group?.loop;
            // no fight loop means no stagger numbers, so the stagger is ignored.
            if (!pc || loop == null) return;
            Hold(c, loop.staggerSeconds);
            Weaken(c, loop.staggerSeconds, loop.punishTaken);
            Play(pc, "stagger", "", loop.staggerSeconds);
            Logger.LogInfo($"[Pokeheim] boss {pc.Mon?.Def?.id} staggered for {loop.staggerSeconds:0.#} s (takes x{loop.punishTaken:0.00})");
        }

        public static bool IsMoving(Character c)
        {
            if (MovingUntil.Count == 0 || !c || !MovingUntil.TryGetValue(c, out float t)) return false;
            if (Time.time < t) return true;
            MovingUntil.Remove(c);
            return false;
        }

        // one eased pass. each() runs every frame; returning true ends the pass early (contact)
        public static IEnumerator Move(PokeCreature pc, Vector3 to, float seconds, float arc, Func<Vector3, bool> each = null, Action<Vector3> done = null, bool land = false)
        {
            Character c = pc.Character;
            Vector3 from = pc.transform.position;
            // how high she sits over the ground, measured once at the start and kept along the pass
            float above = from.y - ZoneSystem.instance.GetSolidHeight(from);
            Vector3 flat = to - from; flat.y = 0f;
            // a target within 0.1 m flat distance keeps her current facing rather than looking
            // along a zero vector.
            Quaternion rot = flat.sqrMagnitude > .01f ? Quaternion.LookRotation(flat.normalized) : pc.transform.rotation;
            // her physics body moves with the transform, or the two disagree
            Rigidbody body = pc.GetComponent<Rigidbody>();
            Vector3 pos = from;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                if (!pc || c.IsDead()) yield break;
                // renewed every frame for 0.2 s, so the hold and the moving flag lapse 0.2 s after
                // the pass ends or the coroutine stops.
                Hold(c, .2f);
                MovingUntil[c] = Time.time + .2f;
                // k runs from 0 up to, but not including, 1, so the last frame sits just short of
                // the end point.
                float k = t / seconds;
                pos = Vector3.Lerp(from, to, k);
                // land = she comes down to the ground over the first 40% of the pass; arc rides on top
                pos.y = ZoneSystem.instance.GetSolidHeight(pos) + (land ? above * Mathf.Clamp01(1 - k / .4f) : above)
                    + arc * 4f * k * (1f - k);
                pc.transform.SetPositionAndRotation(pos, rot);
                // velocity is zeroed every frame, so physics doesn't carry her off the path
                // between frames.
                if (body) { body.position = pos; body.rotation = rot; body.linearVelocity = Vector3.zero; }
                if (each != null && each(pos)) break;
                yield return null;
            }
            // reached on a full pass or early contact, with the last position. Not reached if she
            // dies or is destroyed.
            done?.Invoke(pos);
        }

        // shadow force: she vanishes, marks the spot behind the target in plain view, and comes
        // back out of it with a hit.
        public static IEnumerator VanishLeap(AttackCtx x)
        {
            AttackDef a = x.Attack;
            Distortion ghost = x.Boss.GetComponent<Distortion>();
            if (!ghost)
            {
                Logger.LogWarning($"[Pokeheim] boss attack {a.id}: {x.Boss.Mon?.Def?.id} has no Distortion mechanic, nothing to vanish with");
                yield break;
            }
            // the ring shows for the last part of the windup, at most 1.5 s. E.g. windUp 4 gives a
            // 2.5 s wait and a 1.5 s ring, windUp 2 gives 1 s and 1 s.
            float ring = Mathf.Min(1.5f, a.windUp * .5f);
            // unseen for the windup plus 3 s, so Appear has time to land.
            ghost.Vanish(a.windUp + 3f);
            yield return new WaitForSeconds(a.windUp - ring);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            // a dead or missing target becomes null, and BehindSpot gets that null.
            Character player = x.Target && !x.Target.IsDead() ? x.Target : null;
            Vector3 spot = ghost.BehindSpot(player);
            Logger.LogInfo($"[Pokeheim] boss {x.Boss.Mon.Def.id} marks {spot:F0} behind {(player ? player.GetHoverName() : "nobody")} ({ring:0.0} s)");
            BossAttacks.ShowTelegraph("ring", a.radius, a.angle, ring, spot, spot, null);
            yield return new WaitForSeconds(ring);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            yield return ghost.Appear(spot, player);
            if (!x.Boss || x.Boss.Character.IsDead()) yield break;
            // Impact fills this list with whoever the hit caught, and Report reads it.
            var hit = new List<Character>();
            BossAttacks.ShowFx(a.launchFx, spot, 0f);
            BossAttacks.Impact(x, spot, 6f, hit);
            BossAttacks.Report(x, "shadow force", hit);
        }
    }

    // a held boss stands still: whatever holds her is the one moving her
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    static class BossHeldAIPatch
    {
        static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // AnyHeld first, so with nothing held the common case skips GetComponent.
            if (!BossMotion.AnyHeld || !BossMotion.IsHeld(__instance.GetComponent<Character>())) return true;
            __instance.StopMoving();
            __result = true;
            return false;
        }
    }
}
