/*
 * Builds and plays client-side sounds, visual effects and projectiles. Register hooks Build to the
 * vanilla-prefab event. Build then creates, once, a cry prefab per species, two synthesised ball
 * chirps, socket sounds from vanilla clips, and a cloned projectile for each projectile id named
 * by moves, looks, altar boss attacks and the demo list, with damage, area, spawns, status, force
 * and gravity cleared. At runtime, Play and Effect instantiate prefabs by name and remove network
 * and ability components, while Launch throws the cloned projectiles. Tint and the Recolor
 * overloads recolour the result while keeping its brightness. Later lookups depend on the prefabs
 * Build registers with PrefabManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;
using Object = UnityEngine.Object;

namespace Pokeheim
{
    /// <summary>Sounds and effects from the game's own prefabs, plus our cries.
    ///     Effects are instantiated under an inactive root so no Start() runs yet, and
    ///     stripped of anything risky to network (Aoe, SpawnAbility, ZSync, ZNetView) so Instantiate is client-only.</summary>
    internal static class Fx
    {
        /// <summary>
        /// Play matches this exact name and plays cryOf's cry there instead of looking up a prefab.
        /// </summary>
        public const string CryToken = "cry";      // in effect lists: play the owner's cry there
        /// <summary>
        /// Build names each projectile clone with this prefix and Launch looks it up the same way,
        /// so the two must agree.
        /// </summary>
        public const string ProjectilePrefix = "PH_proj_";

        /// <summary>
        /// Every sound prefab is a clone of this vanilla prefab with its ZSFX clips swapped;
        /// without it no sound prefab is made.
        /// </summary>
        private const string SoundDonor = "sfx_Potion_health_minor";
        /// <summary>
        /// An already registered PH_cry_ prefab is returned as is, so repeat calls add nothing. The
        /// clip comes from Models.Cry by dex first, then from the Cries folder along a chain of
        /// ids. It returns null when no clip is found or the donor is missing.
        /// </summary>
        public static UnityEngine.GameObject CryPrefab(SpeciesDef def)
        {
            string prefab = "PH_cry_" + def.id;
            var existing = PrefabManager.Instance.GetPrefab(prefab);
            if (existing) return existing;
            var clip = Models.Cry(def.dex);                  // own real cry: private
            string heard = clip ? "real (private)" : null;
            var seen = new HashSet<string>();
            string from = def.id;
            // For each id the cries.json borrow wins over megaOf. seen stops cycles: if A borrows
            // B and B borrows A, the loop visits A and B, then Add(A) fails and it ends.
            while (!clip && from != null && seen.Add(from))  // own file first, then its borrow (cries.json) or its mega base
            {
                clip = CobbleCry(from);
                if (clip) { heard = from == def.id ? "cobblemon" : "cobblemon, borrowed from " + from; break; }
                from = GameData.CryBorrows.TryGetValue(from, out var b) ? b
                    : GameData.Species.TryGetValue(from, out var d) ? d.megaOf : null;
            }
            if (!clip)
            {
                Jotunn.Logger.LogWarning($"[Pokeheim] cry {def.id}: none (no own cry, no borrow in cries.json): silent");
                return null;
            }
            if (!PrefabManager.Instance.GetPrefab(SoundDonor))
            { Jotunn.Logger.LogWarning($"[Pokeheim] no '{SoundDonor}' for {prefab}"); return null; }
            var go = PrefabManager.Instance.CreateClonedPrefab(prefab, SoundDonor);
            // Each ZSFX under the clone plays only this clip, with ±3% pitch variation, volume 0.8
            // and at most one concurrent source.
            foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
            {
                z.m_audioClips = new[] { clip };
                z.m_minPitch = 0.97f; z.m_maxPitch = 1.03f;
                z.m_minVol = z.m_maxVol = 0.8f;
                z.m_maxConcurrentSources = 1;
            }
            PrefabManager.Instance.AddPrefab(go);
            Jotunn.Logger.LogInfo($"[Pokeheim] cry {def.id}: {heard}");
            return go;
        }

        /// <summary>Cobblemon's cry from the plugin's Cries folder, loaded at runtime; null if none.</summary>
        private static AudioClip CobbleCry(string id)
        {
            // Cries are read from a Cries folder beside the plugin assembly, as <id>.ogg.
            var pluginDir = Path.GetDirectoryName(typeof(Fx).Assembly.Location);
            var path = Path.Combine(pluginDir, "Cries", id + ".ogg");
            if (!File.Exists(path)) return null;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                req.SendWebRequest();
                // Busy-waits until the request finishes, so the call blocks until the file is
                // loaded.
                while (!req.isDone) { }
                if (req.result != UnityWebRequest.Result.Success)
                { Jotunn.Logger.LogWarning($"[Pokeheim] cry {id}: {path} unreadable ({req.error})"); return null; }
                var clip = DownloadHandlerAudioClip.GetContent(req); clip.name = "ph_cry_" + id; return clip;
            }
        }

        /// <summary>
        /// Works like the clip setup in CryPrefab, but with no existing-prefab check, a fixed pitch
        /// of 1 and volume 0.6.
        /// </summary>
        private static void SoundPrefab(string name, AudioClip clip)
        {
            if (!PrefabManager.Instance.GetPrefab(SoundDonor))
            { Jotunn.Logger.LogWarning($"[Pokeheim] no '{SoundDonor}' for {name}"); return; }
            var go = PrefabManager.Instance.CreateClonedPrefab(name, SoundDonor);
            foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
            {
                z.m_audioClips = new[] { clip };
                z.m_minPitch = z.m_maxPitch = 1f;   // our clips already sound right
                z.m_minVol = z.m_maxVol = 0.6f;
            }
            PrefabManager.Instance.AddPrefab(go);
        }

        /// <summary>Synthesised clip: f(t) is frequency in Hz, t in 0..1 of the clip. Decays to silence.</summary>
        private static AudioClip Synth(float seconds, Func<float, float> freq)
        {
            // Mono at 44.1 kHz, for example 0.30 s gives 13230 samples.
            int n = (int)(seconds * 44100);
            var data = new float[n];
            float phase = 0f;
            var rng = new System.Random(7);
            for (int i = 0; i < n; i++)
            {
                // t is the fraction of the clip done and feeds freq and the decay; tt is seconds
                // elapsed and times the click and attack.
                float t = i / (float)n, tt = i / 44100f;
                // Phase is accumulated per sample rather than computed as sin(2πft), so a
                // frequency sweep stays continuous without jumps.
                phase += 2f * Mathf.PI * freq(t) / 44100f;
                // A 20 ms noise burst fades linearly to zero. The fixed seed 7 gives every
                // synthesised clip the same click.
                float click = tt < 0.02f ? (float)(rng.NextDouble() * 2 - 1) * (1 - tt / 0.02f) : 0f;
                // A 10 ms linear attack, then a (1−t)² decay that reaches zero at the end: at t =
                // 0.5 the tone is scaled by 0.25.
                data[i] = 0.5f * Mathf.Sin(phase) * Mathf.Min(1f, tt / 0.01f) * (1f - t) * (1f - t) + 0.6f * click;
            }
            // A streaming clip. The read callback copies from data at pos and pads with zeros past
            // the end, and the position callback moves pos when Unity seeks.
            int pos = 0;
            return AudioClip.Create("ph_synth", n, 1, 44100, false,
                buf => { for (int i = 0; i < buf.Length; i++) buf[i] = pos + i < n ? data[pos + i] : 0f; pos += buf.Length; },
                p => pos = p);
        }

        // Build the sound and projectile prefabs once the vanilla prefabs are available.
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        private static void Build()
        {
            // Unsubscribes first, so the build runs only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            // Every species' cry.
            foreach (var def in GameData.Species.Values) CryPrefab(def);
            // ball open/close: one up- and one down-pitch chirp
            SoundPrefab(BallOut[0], Synth(0.30f, t => Mathf.Lerp(500f, 1400f, t)));
            // Down-chirp from 1300 to 350 Hz, also used below when a socket clip is missing.
            SoundPrefab(BallIn[0], Synth(0.30f, t => Mathf.Lerp(1300f, 350f, t)));
            // Socket cues: vanilla clips by name, the ball sound if a clip is missing.
            var clipsByName = new Dictionary<string, AudioClip>();
            // Indexes the clips of every loaded ZSFX by name; for duplicate names the first clip
            // found is kept.
            foreach (var z in Resources.FindObjectsOfTypeAll<ZSFX>())
                foreach (var c in z.m_audioClips)
                    if (c && !clipsByName.ContainsKey(c.name)) clipsByName[c.name] = c;
            foreach (var (nm, clipName) in SocketClips)
            {
                if (!clipsByName.TryGetValue(clipName, out var clip))
                    Jotunn.Logger.LogWarning($"[Pokeheim] socket sound: no vanilla clip {clipName}, using the ball sound");
                // A missing vanilla clip falls back to a new down-chirp like BallIn's.
                SoundPrefab(nm, clip ? clip : Synth(0.3f, t => Mathf.Lerp(1300f, 350f, t)));
            }
            var fxSeen = new HashSet<string>();           // one clone per vanilla projectile
            // Each projectile's owner goes to the log, so a bad pick is easy to find.
            foreach (var (projId, owner) in
                GameData.Moves.Values.Select(m => (m.projectile, "move " + m.id))
                .Concat(GameData.Looks.Values.Select(l => (l.projectile, "look " + l.id)))
                .Concat(GameData.Items.altars.SelectMany(a => a.members.SelectMany(mb => mb.attacks
                    .Select(t => (t.projectile, "boss attack " + a.id + "/" + mb.species + "/" + t.id)))))
                .Concat(BossAttacks.DemoProjectiles.Select(n => (n, "ph_bossattack demo"))))
            {
                // Skips empty ids. An id shared by several owners is cloned once, so only the
                // first owner is named in a warning.
                if (string.IsNullOrEmpty(projId) || !fxSeen.Add(projId)) continue;
                if (!PrefabManager.Instance.GetPrefab(projId))
                {
                    Jotunn.Logger.LogWarning($"[Pokeheim] {owner}: no vanilla projectile '{projId}'");
                    continue;
                }
                var pgo = PrefabManager.Instance.CreateClonedPrefab(ProjectilePrefix + projId, projId);
                var pp = pgo.GetComponent<Projectile>();
                // Projectile's own damage is zeroed here, and the next lines clear area,
                // spawn-on-hit, status, force, gravity and item respawn.
                pp.m_damage = default(HitData.DamageTypes);        // our moves/hits decide damage
                pp.m_aoe = 0f; pp.m_spawnOnHit = null;
                pp.m_randomSpawnOnHit.Clear(); pp.m_statusEffect = "";
                pp.m_attackForce = 0f; pp.m_gravity = 0f; pp.m_respawnItemOnHit = false;
                PrefabManager.Instance.AddPrefab(pgo);
            }
        }

        // --- lists ---
        public static readonly string[] Caught = { "fx_creature_tamed" };
        /// <summary>
        /// Effect name lists passed to Play. Wiggle reuses the socket clunk.
        /// </summary>
        public static readonly string[] Fled = { "vfx_bush_leaf_puff" };
        public static readonly string[] LevelUp = { "vfx_HealthUpgrade", "sfx_Potion_health_Start" };
        public static readonly string[] Evolved = { "fx_GP_Activation" };
        public static readonly string[] BallOut = { "PH_sfx_ball_out" };
        public static readonly string[] BallIn = { "PH_sfx_ball_in" };
        // Socket cues: our sound prefabs over vanilla clips, wired in Build.
        public static readonly string[] Socket = { "PH_sfx_socket_clunk", "PH_sfx_socket_bells" };
        public static readonly string[] Wiggle = { "PH_sfx_socket_clunk" };

        /// <summary>
        /// Each pair names a sound prefab and the vanilla clip Build copies into it.
        /// </summary>
        private static readonly (string prefab, string clip)[] SocketClips = {
            ("PH_sfx_socket_clunk", "UI_Build_Stone_01"),
            ("PH_sfx_socket_bells", "Pickup_MagicBells03"),
        };

        /// <summary>
        /// Names already reported missing, so each missing effect is warned about only once.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();

        /// <summary>Spawn the named prefabs at pos. name "cry" plays the owning creature's cry.</summary>
        public static void Play(IEnumerable<string> names, Vector3 pos, SpeciesDef cryOf = null, Color? tint = null)
        {
            if (names == null) return;
            foreach (var name in names)
            {
                // A cry token with no cryOf is skipped silently.
                if (name == CryToken) { if (cryOf != null) Cry(cryOf, pos); continue; }
                // PH_ prefabs are never tinted, so only vanilla effects take the tint.
                Effect(name, pos, Quaternion.identity, name.StartsWith("PH_") ? null : tint);
            }
        }

        /// <summary>
        /// If CryPrefab made no prefab for this species, Effect logs the name as missing once and
        /// returns null.
        /// </summary>
        public static void Cry(SpeciesDef def, Vector3 pos) => Effect("PH_cry_" + def.id, pos, Quaternion.identity);

        /// <summary>Instantiate a vanilla effect, network-safe.</summary>
        public static GameObject Effect(string name, Vector3 pos, Quaternion rot, Color? tint = null, Transform follow = null)
        {
            var src = PrefabManager.Instance.GetPrefab(name);
            if (!src)
            {
                if (Missing.Add(name)) Jotunn.Logger.LogWarning($"[Pokeheim] no vanilla effect '{name}'");
                return null;
            }
            var holder = new GameObject("PokeheimFx");   // inactive root keeps the clone from waking up
            holder.SetActive(false);                     // so network strips happen before Start() runs
            // Instantiated under the inactive holder, the clone stays inactive, so the removals
            // below happen before its components start.
            var go = Object.Instantiate(src, pos, rot, holder.transform);
            // DestroyImmediate rather than Destroy, because the clone becomes active when it is
            // reparented below in the same frame.
            foreach (var c in go.GetComponentsInChildren<Aoe>(true)) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<SpawnAbility>(true)) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<ZSyncAnimation>(true)) Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(c);
            if (tint.HasValue) Tint(go, tint.Value);
            // Leaving the inactive holder activates the clone; a null follow puts it at the scene
            // root.
            go.transform.SetParent(follow, true);        // keep world position
            Object.Destroy(holder);
            // Effects without their own TimedDestruction are removed after 4 seconds.
            if (!go.GetComponent<TimedDestruction>()) Object.Destroy(go, 4f);
            return go;
        }

        /// <summary>Throw a cloned projectile (optionally tinted) from->to; returns travel seconds.</summary>
        public static float Launch(string projectile, Character owner, Vector3 from, Vector3 to, float speed, Color? tint = null)
        {
            // Depends on Build having registered the clone; an unknown id returns a travel time of
            // 0.
            var src = ZNetScene.instance.GetPrefab(ProjectilePrefix + projectile);
            if (!src) return 0f;
            var dir = (to - from).normalized;
            // Travel time is distance over speed, for example 20 m at 10 m/s gives 2 s, and the
            // lifetime below becomes 2.3 s.
            float travel = Vector3.Distance(from, to) / speed;
            var go = Object.Instantiate(src, from, Quaternion.LookRotation(dir));
            if (tint.HasValue) Tint(go, tint.Value);
            var proj = go.GetComponent<Projectile>();
            proj.Setup(owner, dir * speed, -1f, null, null, null);
            proj.m_ttl = travel + 0.3f;
            return travel;
        }

        /// <summary>Recolour particles, lights, line renderers and material colours.</summary>
        public static void Tint(GameObject go, Color tint)
        {
            // Recolours the start colour and, only if that module is enabled, the colour over
            // lifetime.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main; main.startColor = Recolor(main.startColor, tint);
                var col = ps.colorOverLifetime; if (col.enabled) col.color = Recolor(col.color, tint);
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = Recolor(l.color, tint);
            foreach (var lr in go.GetComponentsInChildren<LineRenderer>(true))
            { lr.startColor = Recolor(lr.startColor, tint); lr.endColor = Recolor(lr.endColor, tint); }
            // One block is reused. GetPropertyBlock loads each renderer's own overrides first, and
            // sharedMaterial is only read, so other objects using the material keep their colours.
            var block = new MaterialPropertyBlock();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mat = r.sharedMaterial; if (!mat) continue;
                r.GetPropertyBlock(block);
                foreach (var p in new[] { "_Color", "_TintColor", "_EmissionColor" })
                    if (mat.HasProperty(p)) block.SetColor(p, Recolor(mat.GetColor(p), tint));
                r.SetPropertyBlock(block);
            }
        }

        /// <summary>Hue from the tint, brightness from the effect's highest channel, alpha kept.</summary>
        private static Color Recolor(Color c, Color tint)
        {
            // For example c = (2, 1, 0.5, 0.8) with tint (0, 0.5, 1) gives m = 2 and the result
            // (0, 1, 2, 0.8).
            float m = Mathf.Max(c.r, c.g, c.b);    // can exceed 1: keep the bang
            return new Color(tint.r * m, tint.g * m, tint.b * m, c.a);
        }

        private static Gradient Recolor(Gradient g, Color tint)
        {
            if (g == null) return null;
            // Keeps the mode and alpha keys and recolours only the colour keys.
            var ng = new Gradient { mode = g.mode };
            ng.SetKeys(g.colorKeys.Select(k => new GradientColorKey(Recolor(k.color, tint), k.time)).ToArray(), g.alphaKeys);
            return ng;
        }

        private static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient g, Color tint)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Recolor(g.color, tint));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Recolor(g.colorMin, tint), Recolor(g.colorMax, tint));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Recolor(g.gradientMin, tint), Recolor(g.gradientMax, tint));
                // Handles the remaining modes (Gradient and RandomColor) through the gradient and
                // restores the original mode.
                default: return new ParticleSystem.MinMaxGradient(Recolor(g.gradient, tint)) { mode = g.mode };
            }
        }
    }
}
