using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pokeheim
{
    // A display-only aura that turns the title-screen / pause-menu Xerneas from "a statue"
    // into something alive and iconic: the attached FX kit (sparkle burst + motes + pulse
    // rings + petal sweep), softly cycling hues in the signature rainbow. Pure particles —
    // no damage, nothing to guard.
    internal class MenuXerneasFx : MonoBehaviour
    {
        private static readonly Color[] Antler =
        {
            new Color(0.31f, 0.76f, 0.97f), // sky blue
            new Color(0.94f, 0.38f, 0.66f), // pink
            new Color(1.00f, 0.84f, 0.31f), // gold
            new Color(0.62f, 0.47f, 0.86f), // violet
            new Color(0.50f, 0.95f, 0.92f), // aqua
        };

        private Transform[] _tips = new Transform[0];
        private Transform _head;
        private Transform _root;
        private ParticleSystem _sparkles;
        private Light _light;
        private readonly List<Material> _hornMats = new List<Material>();
        private float _emitDebt;

        // Call once with the holder the mesh was spawned under: 'meshes' is that mesh's
        // skinned renderers (the antler ones get a glow), 'feet' the world position at ground level,
        // 'height' the statue's height. Builds the particle systems and the light.
        public void Setup(Transform holder, Vector3 feet, float height, IEnumerable<SkinnedMeshRenderer> meshes)
        {
            Transform[] joints = holder.GetComponentsInChildren<Transform>(true);
            _tips = joints.Where(b => b.name.Contains("feeler") &&
                (b.name.EndsWith("_03") || b.name.EndsWith("_i") || b.name.EndsWith("_j") || b.name.EndsWith("_k"))).ToArray();
            _head = joints.FirstOrDefault(b => b.name == "head");
            _root = new GameObject("PH_MenuXerneasFx").transform;

            Material mat = ParticleMaterial();
            // Worked example: a height of 3.5 gives s = 1, and a height of 1.75 halves every size,
            // radius and light range.
            float s = height / 3.5f; // scale the kit to the statue (tiny mini mode stays proportionate)

            // 1) Sparkle burst — bright 4-point stars that blink twice each.
            _sparkles = System("Sparkles", feet, mat, "star", 1.6f);
            ParticleSystem.MainModule sm = _sparkles.main;
            sm.startSize = new ParticleSystem.MinMaxCurve(0.12f * s, 0.26f * s);
            sm.startSpeed = 0f;
            sm.gravityModifier = -0.02f;
            sm.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // This overrides the prewarm = true that System sets.
            sm.prewarm = false; // emitted from the tips in Update, not pre-loaded
            ParticleSystem.EmissionModule sem = _sparkles.emission;
            sem.rateOverTime = 0f;
            Twinkle(_sparkles, 1f);

            // 2) Motes — sparse pale dust drifting out of a ring around the feet.
            ParticleSystem motes = System("Motes", feet, mat, "dot", 5f);
            Ring(motes, 2.2f * s, 18f);
            ParticleSystem.MainModule mm = motes.main;
            mm.startSize = new ParticleSystem.MinMaxCurve(0.08f * s, 0.18f * s);
            mm.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            mm.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.95f, 1f), new Color(1f, 0.8f, 0.95f));
            ParticleSystem.NoiseModule mn = motes.noise;
            mn.enabled = true;
            mn.strength = 0.35f;
            mn.frequency = 0.4f;
            Twinkle(motes, 0.8f);

            // 3) Pulse — a blue-to-pink ring expanding and fading from the feet.
            ParticleSystem pulse = System("Pulse", feet + Vector3.up * 0.05f, mat, "ring", 3.2f);
            ParticleSystem.MainModule pm = pulse.main;
            pm.startLifetime = 3.2f;
            pm.startSize = 1.2f * s;
            pm.startSpeed = 0f;
            pm.duration = 3.2f;
            ParticleSystem.EmissionModule pe = pulse.emission;
            pe.rateOverTime = 0f;
            // Together with duration = lifetime = 3.2 s, one burst per loop keeps exactly one ring
            // alive at any time.
            pe.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            ParticleSystem.SizeOverLifetimeModule ps = pulse.sizeOverLifetime;
            ps.enabled = true;
            // The ring grows to 5.5 times its start size. With s = 1 that is 1.2 to 6.6 units
            // across its life.
            ps.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 5.5f));
            ParticleSystem.ColorOverLifetimeModule pcol = pulse.colorOverLifetime;
            pcol.enabled = true;
            pcol.color = Fade(new Color(0.55f, 0.85f, 1f), new Color(0.95f, 0.55f, 0.85f), 0.30f);
            // A horizontal billboard lies flat on the ground instead of facing the camera.
            pulse.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;

            // 4) Petal sweep — slow petal confetti drifting down through the antlers.
            ParticleSystem petals = System("Petals", feet + Vector3.up * 4.5f * s, mat, "leaf", 7f);
            Ring(petals, 3f * s, 1.6f);
            ParticleSystem.MainModule pem = petals.main;
            pem.startSize = new ParticleSystem.MinMaxCurve(0.10f * s, 0.18f * s);
            pem.startSpeed = 0f;
            pem.gravityModifier = 0.012f;
            pem.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            pem.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.72f, 0.86f), Color.white);
            ParticleSystem.RotationOverLifetimeModule rot = petals.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            ParticleSystem.NoiseModule pn = petals.noise;
            pn.enabled = true;
            pn.strength = 0.5f;
            pn.frequency = 0.25f;
            ParticleSystem.ColorOverLifetimeModule pc = petals.colorOverLifetime;
            pc.enabled = true;
            pc.color = Fade(Color.white, Color.white, 0.9f);

            // 5) A soft light above its head (a single shared texture can't show a multi-colour
            // rainbow, so the light + emission carry it).
            GameObject glow = new GameObject("PH_MenuFx_Glow");
            glow.transform.SetParent(_root, false);
            glow.transform.position = feet + Vector3.up * height;
            _light = glow.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 7f * s;
            _light.intensity = 1.4f;
            _light.shadows = LightShadows.None;

            // Let the antler materials glow; Update tints the glow with the cycling hue.
            foreach (SkinnedMeshRenderer r in meshes.Where(r => r.name.Contains("horn")))
                foreach (Material m in r.materials) if (m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    // Using the main texture as the emission map makes the glow follow the
                    // antler's own pattern instead of lighting the surface evenly.
                    if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", m.mainTexture);
                    _hornMats.Add(m);
                }

            Jotunn.Logger.LogInfo($"[Pokeheim] menu Xerneas fx: {_tips.Length} antler tips, head {(_head ? "found" : "missing")}, " +
                $"particles on {mat.shader.name}, {_hornMats.Count} glowing antler material(s)");
            foreach (ParticleSystem fx in _root.GetComponentsInChildren<ParticleSystem>())
                fx.Play();
        }

        private void Update()
        {
            // Update does nothing until Setup has run.
            if (!_sparkles) return;
            float t = Time.time;

            // About 14 sparkles per second, spawned at randomly chosen antler TIPS.
            _emitDebt += Time.deltaTime * 14f;
            // At 60 fps each frame adds 14 / 60 ≈ 0.23, so one sparkle comes out about every 4–5
            // frames. The fractional remainder carries over, which keeps the average rate steady
            // at any frame rate.
            while (_emitDebt >= 1f && _tips.Length > 0)
            {
                _emitDebt -= 1f;
                Transform tip = _tips[Random.Range(0, _tips.Length)];
                // A tip destroyed along with the mesh still uses up its unit of debt, so that
                // sparkle is dropped rather than retried.
                if (!tip) continue;
                _sparkles.Emit(new ParticleSystem.EmitParams
                {
                    position = tip.position + Random.insideUnitSphere * 0.12f,
                    startColor = Antler[Random.Range(0, Antler.Length)],
                    applyShapeToPosition = false,
                }, 1);
            }

            // One shared cycling hue drives the light and the antlers' emission together.
            float phase = (t / 8f) * Antler.Length; // one full cycle every ~8s
            // Worked example: at t = 10 s, phase = 10 / 8 * 5 = 6.25, so i = 6 % 5 = 1 and the hue
            // is a quarter of the way from pink to gold. The fractional part of phase is the blend
            // weight.
            int i = (int)phase % Antler.Length;
            Color hue = Color.Lerp(Antler[i], Antler[(i + 1) % Antler.Length], phase - Mathf.Floor(phase));

            // If no "head" joint was found, the light stays where Setup placed it, one height
            // above the feet.
            if (_head) _light.transform.position = _head.position + Vector3.up * 0.9f;
            _light.color = hue;
            // This pulses between 0.9 and 1.5 and replaces the 1.4 set in Setup.
            _light.intensity = 1.2f + 0.3f * Mathf.Sin(t * 1.7f);

            // The emission strength swings between 0.35 and 0.6, on a period independent of the
            // light's pulse.
            float emis = 0.35f + 0.25f * (0.5f + 0.5f * Mathf.Sin(t * 1.3f));
            foreach (Material m in _hornMats)
                if (m) m.SetColor("_EmissionColor", Color.Lerp(Color.white, hue, 0.35f) * emis);
        }

        private void OnDestroy()
        {
            // _root is created without a parent, so it does not go away with this object and must
            // be destroyed here.
            if (_root) Destroy(_root.gameObject);
        }

        /// <summary>
        /// Each call builds one looping, world-space particle child under _root. The caller then
        /// overrides the defaults set here.
        /// </summary>
        private ParticleSystem System(string name, Vector3 pos, Material mat, string texture, float life)
        {
            GameObject go = new GameObject("PH_MenuFx_" + name);
            go.transform.SetParent(_root, false);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.identity;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured because Unity rejects
            // changes to settings such as duration while a system is playing. The final loop in
            // Setup starts every system again.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.duration = 5f;
            // Each particle lives between 70% and 100% of the given life. For example, a life of 5
            // gives 3.5–5 s.
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            // World space keeps emitted particles where they were spawned, even if _root or the
            // tips move afterwards.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // Shape scaling scales only the emitter shape with the transform, so particle sizes
            // come only from the explicit values multiplied by s.
            m.scalingMode = ParticleSystemScalingMode.Shape;
            m.maxParticles = 200;
            m.prewarm = true;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            // A fresh copy of the material is made per system, so setting one system's texture
            // leaves the others unchanged.
            Material particleMat = new Material(mat) { color = Color.white };
            if (particleMat.HasProperty("_MainTex")) particleMat.mainTexture = MoveVfx.Texture(texture);
            r.material = particleMat;
            return ps;
        }

        // Spawn from a circle laid flat at ground level, at the given rate.
        private static void Ring(ParticleSystem ps, float radius, float rate)
        {
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = 1f;
            // A Circle shape lies in the XY plane by default. Rotating it -90° about X lays it
            // flat on the ground.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = rate;
        }

        // A fade in/out plus a size curve that blinks twice — reads as twinkling specks.
        private static void Twinkle(ParticleSystem ps, float alpha)
        {
            ParticleSystem.ColorOverLifetimeModule c = ps.colorOverLifetime;
            c.enabled = true;
            c.color = Fade(Color.white, Color.white, alpha);
            ParticleSystem.SizeOverLifetimeModule s = ps.sizeOverLifetime;
            s.enabled = true;
            // The size peaks twice, at 15% and 55% of the particle's life, then shrinks to 0,
            // which makes each speck blink twice.
            s.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.2f), new Keyframe(0.15f, 1f),
                new Keyframe(0.35f, 0.55f), new Keyframe(0.55f, 1f),
                new Keyframe(0.8f, 0.6f), new Keyframe(1f, 0f)));
        }

        /// <summary>
        /// Alpha rises from 0 to the given value by 15% of life, eases to 80% of it by 70%, then
        /// fades to 0. Colour blends from c1 to c2 over the same span.
        /// </summary>
        private static Gradient Fade(Color c1, Color c2, float alpha)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(c1, 0f), new GradientColorKey(c2, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, 0.15f),
                        new GradientAlphaKey(alpha * 0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        private static Material ParticleMaterial() => new Material(Shader.Find("Sprites/Default"));
    }
}
