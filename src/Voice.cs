/*
 * Rebuilds a species' creature prefab so that it sounds only with its species cry. Apply first
 * swaps the main hit, death, idle, alert and pet effect lists. It then reflects over every
 * EffectList on the body to drop sound-only entries and mute the rest, destroys remaining sound
 * components, and clears footsteps. Muted copies are registered as PH_Muted_ prefabs and reused,
 * and any name starting with PH_ is left alone throughout. At runtime, three ZSFX patches handle
 * the rest. One shuts down vanilla sounds of these bodies that wake within 3 m of a Pokeheim
 * creature. One skips body clips when no real creature of that body is within 40 m, and one scales
 * cries by the wild or party volume setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Pokeheim
{
    internal static class Voice
    {
        // Strips the body's own sound emitters and replaces its hit/death cries with the species cry
        public static void Apply(GameObject prefab, SpeciesDef def)
        {
            var cry = Fx.CryPrefab(def);
            var ch = prefab.GetComponent<Character>();
            var bai = prefab.GetComponent<BaseAI>();
            var ai = bai as MonsterAI;

            if (ch)
            {
                Swap(ch.m_hitEffects, cry);
                // Passing null keeps these lists' visual entries but adds no cry, so crits,
                // backstabs and jumps stay silent.
                Swap(ch.m_critHitEffects, null);
                Swap(ch.m_backstabHitEffects, null);
                Swap(ch.m_deathEffects, cry);
                Swap(ch.m_jumpEffects, null);
            }
            if (bai)
            {
                Swap(bai.m_idleSound, cry);
                // Idle cries get a 15% chance with a 10 second interval.
                bai.m_idleSoundChance = 0.15f;
                bai.m_idleSoundInterval = 10f;
                Swap(bai.m_alertedEffects, cry);
            }
            if (ai)
            {
                Swap(ai.m_wakeupEffects, null);
                Swap(ai.m_sleepEffects, null);
            }
            var tame = prefab.GetComponent<Tameable>();
            if (tame != null) Swap(tame.m_petEffect, cry);

            // StripAll never removes or clones entries whose prefab name starts with PH_, so
            // entries added above with such names stay as they are.
            StripAll(prefab, def);
            int removed = 0;
            // Runs after the effect lists are cleaned and catches sound players on the body
            // itself, inactive children included; DestroyImmediate removes them at once so the
            // count and later steps see them gone.
            foreach (var sfx in prefab.GetComponentsInChildren<ZSFX>(true)) { UnityEngine.Object.DestroyImmediate(sfx); removed++; }
            foreach (var src in prefab.GetComponentsInChildren<AudioSource>(true)) { UnityEngine.Object.DestroyImmediate(src); removed++; }
            if (removed > 0) Jotunn.Logger.LogInfo($"[Pokeheim] {def.id}: {removed} sound players removed from the body");
            Steps(prefab, def);
        }

        // Keeps the entries of an effect list that are not sound only, muted, and adds the cry
        private static void Swap(EffectList list, GameObject cry)
        {
            if (list == null) return;
            // A null array is treated as empty; entries with no prefab or with sound only are
            // dropped, and the rest go through Silent.
            var data = (list.m_effectPrefabs ?? new EffectList.EffectData[0]).Where(e => e.m_prefab && !SoundOnly(e.m_prefab)).ToList();
            foreach (var d in data) d.m_prefab = Silent(d.m_prefab);
            if (cry) data.Add(new EffectList.EffectData { m_prefab = cry });
            list.m_effectPrefabs = data.ToArray();
        }

        // Removes effect entries that only make sound anywhere on the body and mutes the others that carry sound
        private static void StripAll(GameObject prefab, SpeciesDef def)
        {
            EffectList list;
            var removed = new List<string>();
            foreach (var comp in prefab.GetComponentsInChildren<Component>(true))
            {
                if (!comp) continue;
                foreach (var f in comp.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // Every instance field of type EffectList on every component, public or not,
                    // is checked, so lists this code does not name are cleaned too.
                    if (f.FieldType != typeof(EffectList) || (list = f.GetValue(comp) as EffectList) == null || list.m_effectPrefabs == null) continue;
                    var dead = list.m_effectPrefabs.Where(e => e.m_prefab && SoundOnly(e.m_prefab) && !e.m_prefab.name.StartsWith("PH_")).ToList();
                    // Entries that survive and that Silent would replace are the ones that still
                    // carry sound alongside visuals.
                    var muted = list.m_effectPrefabs.Except(dead).Where(e => e.m_prefab && Silent(e.m_prefab) != e.m_prefab).ToList();
                    // Lists with nothing to change are left untouched and kept out of the log.
                    if (dead.Count == 0 && muted.Count == 0) continue;
                    foreach (var e in muted) e.m_prefab = Silent(e.m_prefab);
                    list.m_effectPrefabs = list.m_effectPrefabs.Except(dead).ToArray();
                    removed.Add($"{comp.GetType().Name}.{f.Name} ({string.Join(", ", dead.Select(e => e.m_prefab.name).Concat(muted.Select(e => e.m_prefab.name)))})");
                }
            }
            if (removed.Count > 0) Jotunn.Logger.LogInfo($"[Pokeheim] {def.id}: body sounds removed: " + string.Join("; ", removed));
        }

        /// <summary>
        /// Counts sound components anywhere below, including inactive children.
        /// </summary>
        private static bool HasSound(GameObject go) => go.GetComponentInChildren<ZSFX>(true) || go.GetComponentInChildren<AudioSource>(true);

        // Replaces a body effect with a prefab that carries all of its visuals and none of its sounds
        private static GameObject Silent(GameObject go)
        {
            // Null, PH_ and soundless prefabs come back unchanged, which is how callers tell
            // whether muting changed anything.
            if (!go || go.name.StartsWith("PH_") || !HasSound(go)) return go;
            var id = "PH_Muted_" + go.name;
            // The clone is looked up by name first, so a prefab shared by many species is muted
            // only once; a prefab named X becomes PH_Muted_X.
            var existing = PrefabManager.Instance.GetPrefab(id);
            if (existing) return existing;
            var clone = PrefabManager.Instance.CreateClonedPrefab(id, go);
            foreach (var s in clone.GetComponentsInChildren<ZSFX>(true)) UnityEngine.Object.DestroyImmediate(s);
            foreach (var s in clone.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(s);
            PrefabManager.Instance.AddPrefab(clone);
            return clone;
        }

        // Sound with no particle system and no ragdoll
        internal static bool SoundOnly(GameObject go) => HasSound(go) && !go.GetComponentInChildren<ParticleSystem>(true) && !go.GetComponent<Ragdoll>();

        // Silent steps: no strides, no step sounds
        private static void Steps(GameObject prefab, SpeciesDef def)
        {
            var fs = prefab.GetComponent<FootStep>();
            if (!fs) return;
            // Empty effects, no feet and no footless steps leave FootStep with nothing to play.
            fs.m_effects = new List<FootStep.StepEffect>();
            fs.m_feet = new Transform[0];
            fs.m_footlessFootsteps = false;
        }
    }

    // Blocks vanilla sounds of the species bodies that start next to a Pokeheim creature
    [HarmonyPatch(typeof(ZSFX), "Awake")]
    internal static class ForeignSoundBlock
    {
        /// <summary>
        /// Stays null until ZNetScene exists; once built it is never rebuilt.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _voices;

        // Names of vanilla sound prefabs that belong to the species bodies, collected once
        private static System.Collections.Generic.HashSet<string> Voices()
        {
            // Returns null while ZNetScene is not ready, which makes Postfix do nothing, and later
            // calls build the set once.
            if (_voices != null || !ZNetScene.instance) return _voices;
            var bodies = GameData.Species.Values.Select(d => d.body).Where(b => !string.IsNullOrEmpty(b)).Distinct().ToList();
            var found = new System.Collections.Generic.HashSet<string>();
            // Collects any scene prefab with a ZSFX whose name contains a body name, compared
            // case-insensitively, skipping step sounds and PH_ prefabs; for body "Wolf", a prefab
            // named "sfx_wolf_attack" would match.
            foreach (var go in ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs))
                if (go && go.GetComponentInChildren<ZSFX>(true) && !go.name.StartsWith("PH_") && !go.name.Contains("step") && bodies.Any(b => go.name.ToLowerInvariant().Contains(b.ToLowerInvariant()))) found.Add(go.name);
            // Also adds every sound-bearing prefab referenced from an effect list on each body
            // prefab, except lists on FootStep.
            foreach (var b in bodies)
            {
                var pref = ZNetScene.instance.GetPrefab(b);
                if (!pref) continue;
                foreach (var comp in pref.GetComponentsInChildren<Component>(true))
                {
                    if (!comp || comp is FootStep) continue;
                    foreach (var f in comp.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                        if (f.FieldType == typeof(EffectList) && f.GetValue(comp) is EffectList el && el.m_effectPrefabs != null)
                            foreach (var e in el.m_effectPrefabs)
                                if (e.m_prefab && e.m_prefab.GetComponentInChildren<ZSFX>(true) && !e.m_prefab.name.StartsWith("PH_")) found.Add(e.m_prefab.name);
                }
            }
            Jotunn.Logger.LogInfo($"[Pokeheim] blocking {found.Count} vanilla creature sounds at Runemon: {string.Join(", ", found)}");
            return _voices = found;
        }

        // A listed sound near a Pokeheim creature is disabled on networked roots and destroyed with its root otherwise; unlisted ones are only logged
        private static void Postfix(ZSFX __instance)
        {
            var names = Voices();
            if (names == null) return;
            // Instantiated roots carry a "(Clone)" suffix, which is removed so the name can match
            // prefab names.
            var root = __instance.transform.root.name.Replace("(Clone)", "");
            if (root.StartsWith("PH_")) return;
            var pos = __instance.transform.position;
            Character nearest = null;
            // Nearest non-player character within 3 m, using squared distances (9).
            var best = 3f * 3f;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c.IsPlayer()) continue;
                var d = (c.transform.position - pos).sqrMagnitude;
                if (d < best) { best = d; nearest = c; }
            }
            // Only a character for which PokeCreature.Of gives a creature with a species
            // definition triggers blocking.
            var def = PokeCreature.Of(nearest)?.Mon?.Def;
            if (def == null) return;
            if (!names.Contains(root))
            {
                // Logged keeps each root and species pair to one log line.
                if (Logged.Add("near " + root + def.id)) Jotunn.Logger.LogInfo($"[Pokeheim] vanilla sound {root} (clip {__instance.m_audioClips?.FirstOrDefault()?.name}) started at {def.id}");
                return;
            }
            if (Logged.Add(root + def.id)) Jotunn.Logger.LogInfo($"[Pokeheim] blocked vanilla sound {root} at {def.id}");
            var go = __instance.transform.root.gameObject;
            // A networked root is kept and only this sound is disabled; any other root is
            // deactivated at once, because Destroy only takes effect at the end of the frame.
            if (go.GetComponent<ZNetView>())
            {
                __instance.enabled = false;
            }
            else
            {
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
        }

        private static readonly System.Collections.Generic.HashSet<string> Logged = new System.Collections.Generic.HashSet<string>();
    }

    // Mutes clips of a species body played from other roots when no real creature of that body is within 40 m
    [HarmonyPatch(typeof(ZSFX), "Play")]
    internal static class BodyClipBlock
    {
        /// <summary>
        /// Lowercased, distinct body names, built on first use.
        /// </summary>
        private static string[] _bodies;
        private static readonly System.Collections.Generic.HashSet<string> Logged = new System.Collections.Generic.HashSet<string>();

        private static bool Prefix(ZSFX __instance)
        {
            var clips = __instance.m_audioClips;
            // Sounds with no clips or on PH_ roots always play.
            if (clips == null || clips.Length == 0 || __instance.transform.root.name.StartsWith("PH_")) return true;
            if (_bodies == null)
            {
                // Before species data is loaded every sound plays, and _bodies stays null so the
                // list is built on a later call.
                if (GameData.Species == null || GameData.Species.Count == 0) return true;
                _bodies = GameData.Species.Values.Select(d => d.body).Where(b => !string.IsNullOrEmpty(b)).Select(b => b.ToLowerInvariant()).Distinct().ToArray();
            }
            string clip = null, body = null;
            // Uses the first clip that is not a step sound and whose name contains a body name.
            foreach (var c in clips)
            {
                if (!c) continue;
                var n = c.name.ToLowerInvariant();
                if (n.Contains("step")) continue;
                body = _bodies.FirstOrDefault(b => n.Contains(b));
                if (body != null) { clip = c.name; break; }
            }
            if (body == null)
            {
                // Prefab name fallback: a root named sfx_<body>
                var prefab = __instance.transform.root.name.ToLowerInvariant();
                // A root named sfx_ plus a body name also counts, and the first clip present is
                // reported.
                body = _bodies.FirstOrDefault(b => prefab.StartsWith("sfx_" + b));
                if (body != null) clip = clips.FirstOrDefault(c => c)?.name;
            }
            if (body == null) return true;
            // A real creature of that body nearby keeps the clip
            var pos = __instance.transform.position;
            // A non-Pokeheim character whose name starts with the body name within 40 m (1600
            // squared) lets the clip play.
            foreach (var c in Character.GetAllCharacters())
                if (!PokeCreature.Of(c) && c.name.ToLowerInvariant().StartsWith(body) && (c.transform.position - pos).sqrMagnitude < 40f * 40f) return true;
            if (Logged.Add(clip + __instance.transform.root.name)) Jotunn.Logger.LogInfo($"[Pokeheim] muted {body} clip {clip} from {__instance.transform.root.name} (no real {body} within 40 m)");
            // Returning false skips Play for this sound.
            return false;
        }
    }

    // Scales Pokeheim cries by the wild or party volume of the nearest creature
    [HarmonyPatch(typeof(ZSFX), "Play")]
    internal static class CryVolume
    {
        /// <summary>
        /// Handle to the private audio source that Play uses.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Source = AccessTools.Field(typeof(ZSFX), "m_audioSource");

        // Volume for a cry root from the nearest Pokeheim creature within 3 m; other sounds keep full volume
        private static float Factor(ZSFX sfx)
        {
            // Only roots named PH_cry_ are scaled; any other sound gets 1.
            if (!sfx.transform.root.name.StartsWith("PH_cry_")) return 1;
            PokeCreature nearest = null;
            var best = 3f * 3f;
            foreach (var c in Character.GetAllCharacters())
            {
                var d = (c.transform.position - sfx.transform.position).sqrMagnitude;
                // Players and anything no closer than the current best, which starts at 3 m, are
                // skipped.
                if (c.IsPlayer() || !(d < best)) continue;
                var pc = PokeCreature.Of(c);
                if (pc?.Mon?.Def == null) continue;
                best = d;
                nearest = pc;
            }
            // A wild creature uses the wild setting, while a tame one or none found uses the party
            // setting, clamped to 0..1.
            return Mathf.Clamp01((nearest != null && nearest.IsWild ? Pokeheim.WildVolume : Pokeheim.PartyVolume).Value);
        }

        /// <summary>
        /// A factor of 0 blocks Play entirely.
        /// </summary>
        private static bool Prefix(ZSFX __instance) => Factor(__instance) > 0;

        private static void Postfix(ZSFX __instance)
        {
            var f = Factor(__instance);
            // Full-volume cries and a missing audio source are left as they are.
            if (!(f < 1) || !(Source.GetValue(__instance) is AudioSource src)) return;
            src.volume *= f;
            // The factor is applied to the source playing now and also passed to
            // SetVolumeModifier.
            __instance.SetVolumeModifier(f);
        }
    }
}
