using System.Collections.Generic;
using UnityEngine;

namespace Pokeheim;

// Move animations as particle systems. Every shape is generated: a handful of soft-glow
// textures, and each vfx recipe builds emitters, launches them at the target and plays
// impact bursts on arrival. Materials are copies of a vanilla particle renderer with the
// texture swapped.
internal static class MoveVfx
{
    static Material _glow, _alpha, _line;
    static readonly Dictionary<string, Texture2D> Textures = new();

    // Launch a recipe. from/to: attack point and target; follow: caster (aura recipes
    // stay bound to it). Returns the flight time the caller should hold the hit for.
    public static float Play(VfxDef v, Vector3 from, Vector3 to, Transform follow = null, float minFlight = 0)
    {
        // Returns zero flight when there is nothing to show, so the caller applies the hit at
        // once.
        if (v == null || !Ready()) return 0;
        Color c1 = ItemIcons.Parse(v.color, Color.white), c2 = ItemIcons.Parse(v.color2, c1);
        float span = Vector3.Distance(from, to);
        switch (v.style)
        {
            case "stream":
            {
                float life = Mathf.Max(0.35f, minFlight);
                // One-shot stream that arrives as it expires: speed set per shot.
                var ps = Emitter("stream", from, Quaternion.LookRotation(to - from), v.texture, c1, c2,
                    0.25f * v.size, 0.9f * v.size, life, 0.6f);
                var m = ps.main;
                // Speed is span over lifetime so a particle reaches the target as it dies.
                // Example: 7 m at the 0.35 s floor gives 20 m/s.
                m.startSpeed = span / life;
                var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 6; sh.radius = 0.05f * v.size;
                var em = ps.emission; em.rateOverTime = 140 * v.size;
                ps.Play();
                // The impact burst is delayed by life minus 0.35, so with no minFlight it plays at
                // once and otherwise lands as the stream arrives.
                Burst(to, v.texture, c2, c1, 0.6f * v.size, 12, 0.4f, life - 0.35f);
                return Flight(v, span, minFlight);
            }
            case "beam":
            {
                Aura(from, follow, c2, c1, 0.6f * v.size, 0.7f, gather: true);
                var line = Line("beam", from, to, c1, c2, 0.35f * v.size);
                // The beam waits out the 0.7 s gather aura before it appears, and its impact burst
                // uses the same 0.7 s delay.
                line.Delay = 0.7f; line.Hold = 0.35f;
                Burst(to, v.texture, c2, c1, 1f * v.size, 20, 0.5f, 0.7f);
                return Flight(v, span);
            }
            case "lash":
            {
                var line = Line("lash", from, to, c1, c2, 0.07f * v.size);
                line.Whip = true; line.Hold = 0.35f;
                Burst(to, v.texture, c1, c2, 0.4f * v.size, 8, 0.3f, 0.15f);
                return Flight(v, span);
            }
            case "scatter":
            {
                float speed = Mathf.Max(5f, v.speed);
                float life = span / speed;
                // A minimum flight slows the shot rather than shortening it. Example: 10 m at
                // speed 5 is 2 s; a minFlight of 3 s drops the speed to 3.33.
                if (life < minFlight) { life = minFlight; speed = span / life; }
                var ps = Emitter("scatter", from, Quaternion.LookRotation(to - from), v.texture, c1, c2,
                    0.3f * v.size, 0.3f * v.size, life, 0.2f);
                var m = ps.main;
                m.startSpeed = speed;
                m.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
                var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 4; sh.radius = 0.1f;
                var em = ps.emission;
                em.rateOverTime = 0;
                // Two cycles 0.08 s apart, each of count particles; the cast to short wraps above
                // 32767.
                em.SetBursts(new[] { new ParticleSystem.Burst(0, (short)v.count, (short)v.count, 2, 0.08f) });
                var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(6f, 12f);
                ps.Play();
                // Delayed by the flight time so the impact matches the shards' arrival.
                Burst(to, v.texture, c2, c1, 0.5f * v.size, 10, 0.4f, life);
                return Flight(v, span, minFlight);
            }
            case "cloud":
            {
                // Spawned at the target, not the caster, so span only feeds the return value.
                var ps = Emitter("cloud", to, Quaternion.identity, v.texture ?? "puff", c1, c2,
                    1.2f * v.size, 2.4f * v.size, 2.5f, 0.3f, alpha: true);
                var m = ps.main;
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1f);
                m.gravityModifier = -0.03f;
                var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.6f * v.size;
                var em = ps.emission;
                em.rateOverTime = 0;
                // The burst count scales with size: 18 at size 1, 36 at size 2.
                em.SetBursts(new[] { new ParticleSystem.Burst(0, (short)(18 * v.size)) });
                ps.Play();
                return Flight(v, span);
            }
            case "aura":
                Aura(to, follow, c1, c2, v.size, 1.2f, gather: false, ring: v.texture == "ring");
                return Flight(v, span);
            case "zap":
            {
                var line = Line("zap", from, to, c1, c2, 0.12f * v.size);
                line.Hold = 0.25f;
                Burst(to, "dot", c2, c1, 0.6f * v.size, 10, 0.3f);
                return Flight(v, span);
            }
            case "bite":
                Burst(to, v.texture, c1, c2, 0.7f * v.size, 16, 0.45f);
                Burst(to, "ring", c2, c1, 1.4f * v.size, 1, 0.25f);
                return Flight(v, span);
            default:
                Jotunn.Logger.LogWarning($"[Pokeheim] unknown vfx style '{v.style}'");
                return Flight(v, span);
        }
    }

    // How long Play() wants the hit held for.
    public static float Flight(VfxDef v, float dist, float minFlight = 0) => v.style switch
    {
        "stream" => Mathf.Max(0.35f, minFlight),
        "beam" => 0.75f,
        "lash" => 0.15f,
        "scatter" => Mathf.Max(dist / Mathf.Max(5f, v.speed), minFlight),
        "cloud" or "bite" => 0.1f,
        "aura" => 0.2f,
        _ => 0f
    };

    // Telegraph: glow around the caster and a red marker where it hits.
    public static void Warn(VfxDef v, Vector3 mouth, Vector3 feet, float radius, float time, bool area, float glow = 0.8f)
    {
        if (!Ready()) return;
        Color c = ItemIcons.Parse(v?.color, Color.white), c2 = ItemIcons.Parse(v?.color2, c);
        Aura(mouth, null, c2, c, glow, time, gather: true);
        if (area) Ring(feet, radius, time, Danger);
    }

    // A flat marker on the ground showing where an attack hits.
    public static void Ring(Vector3 feet, float radius, float time, Color color)
    {
        if (!Ready()) return;
        var ps = Emitter("warn", feet + Vector3.up * 0.15f, Quaternion.identity, "ring", color, color,
            radius * 1.6f, radius * 2f, time, 0.05f);
        // Horizontal billboard lays the sprite flat on the ground instead of facing the camera.
        ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        var m = ps.main; m.startSpeed = 0;
        var em = ps.emission; em.rateOverTime = 0;
        em.SetBursts(new[] { new ParticleSystem.Burst(0, (short)1) });
        ps.Play();
    }

    // A flat streak of dots along the ground from `from` to `to`.
    public static void Line(Vector3 from, Vector3 to, float width, float time, Color color)
    {
        if (!Ready()) return;
        // Flattened so the streak lies along the ground whatever the height difference.
        Vector3 d = to - from; d.y = 0;
        float dist = d.magnitude;
        // Under 0.1 m the direction is undefined for LookRotation, so nothing is drawn.
        if (dist < 0.1f) return;
        var ps = Emitter("warnline", from + Vector3.up * 0.15f, Quaternion.LookRotation(d / dist), "dot", color, color,
            0.7f, 0.7f, time, 0.05f);
        ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        var m = ps.main; m.startSpeed = 0; m.maxParticles = 1500;
        var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Box;
        // Box emission is emitter-local: Z runs the full length, X is the line's thickness.
        sh.position = new Vector3(0, 0, dist * 0.5f); sh.scale = new Vector3(Mathf.Max(0.5f, width), 0.05f, dist);
        var em = ps.emission; em.rateOverTime = 0;
        // About 1.5 dots per square metre, clamped to 8..1400 to stay under the 1500 particle cap.
        // Example: 10 m by 0.8 wide gives 12 dots.
        em.SetBursts(new[] { new ParticleSystem.Burst(0, (short)Mathf.Clamp(dist * Mathf.Max(0.5f, width) * 1.5f, 8, 1400)) });
        ps.Play();
    }

    public static void Cone(Vector3 origin, Vector3 dir, float angle, float range, float time, Color color)
    {
        // Flattened first so a target above or below doesn't tilt the fan or shorten its rays.
        dir.y = 0;
        if (!Ready() || dir.sqrMagnitude < 0.01f) return;
        dir.Normalize();
        const int rays = 5;
        for (int i = 0; i < rays; i++)
        {
            // Five rays spread evenly across the full angle. Example: 60 degrees gives -30, -15,
            // 0, 15, 30.
            float a = Mathf.Lerp(-angle * 0.5f, angle * 0.5f, i / (float)(rays - 1));
            Line(origin, origin + Quaternion.Euler(0, a, 0) * dir * range, 0.8f, time, color);
        }
    }

    public static void Marks(IEnumerable<Vector3> points, float radius, float time, Color color)
    {
        foreach (var p in points) Ring(p, radius, time, color);
    }

    // The telegraph as the attack def wants it: a line, a cone, or marks.
    static readonly Color Danger = new(1f, 0.15f, 0.1f); // telegraph color: deliberately loud

    public static void Telegraph(AttackDef a, Vector3 from, Vector3 to, float time, IEnumerable<Vector3> marks = null)
    {
        switch (a.telegraph)
        {
            case "line": Line(from, to, a.radius, time, Danger); break;
            case "cone": Cone(from, to - from, a.angle, a.radius, time, Danger); break;
            // With no explicit marks, a single ring at the target.
            case "marks": Marks(marks ?? new[] { to }, a.radius, time, Danger); break;
            // Any other or missing telegraph value falls back to a ring at the target.
            default: Ring(to, a.radius, time, Danger); break;
        }
    }

    // Status feedback: stars over a puzzled target, a spark burst on stat changes.
    public static void Stars(Vector3 pos)
    {
        if (Ready()) Burst(pos, "star", new(1f, 0.85f, 0.2f), Color.white, 0.22f, 14, 1.1f);
    }

    public static void Sparks(Vector3 pos, Color c1, Color c2, float size, int count, float life = 0.8f)
    {
        if (Ready()) Burst(pos, "dot", c1, c2, size, count, life);
    }

    // Parent an emitter to `follow`, scaling with its own transform only.
    static void Pin(ParticleSystem ps, Transform follow, string what)
    {
        // Keeps world position on parenting, then resets scale so the emitter size isn't
        // multiplied by the caster's scale.
        ps.transform.SetParent(follow, true);
        ps.transform.localScale = Vector3.one;
        var m = ps.main; m.scalingMode = ParticleSystemScalingMode.Local;
    }

    // A looping swirl of dots around `follow`, rising from its feet.
    public static ParticleSystem Swirl(Transform follow, float radius, float height, Color c1, Color c2, float size)
    {
        if (!Ready()) return null;
        // The Euler(-90) tilt points the emitter's local Z upward, so velocity z below is the
        // climb.
        var ps = Emitter("swirl", follow.position, Quaternion.Euler(-90, 0, 0), "dot", c1, c2, size, size * 0.4f, 1.4f, 60, alpha: false);
        Pin(ps, follow, "swirl");
        var m = ps.main;
        m.loop = true; m.maxParticles = 2000;
        m.startSpeed = 0; // all motion comes from the velocity block below
        m.simulationSpace = ParticleSystemSimulationSpace.Local; // stays on the target and follows its turns
        // Radial + orbital + a slow climb.
        var vel = ps.velocityOverLifetime; vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        // Particles live 1.4 s, so this climbs about 1.1 times height over one lifetime.
        vel.x = 0; vel.y = 0; vel.z = height * 1.1f / 1.4f; // feet-level emitter rising to head height
        vel.orbitalZ = 5f;
        vel.radial = -radius * 0.25f; // inward
        var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = radius; sh.radiusThickness = 0.15f;
        // Emission rate is zero, so the swirl shows nothing until the caller sets a rate or
        // bursts.
        var em = ps.emission; em.rateOverTime = 0;
        ps.Play();
        return ps;
    }

    // --- emitters ---

    // A one-shot burst of soft glowing particles, self-destroying. `alpha` uses an actual
    // alpha-blended particle material for soft clouds; `delay` is a start delay its timer waits out.
    static ParticleSystem Emitter(string name, Vector3 pos, Quaternion rot, string texture,
        Color c1, Color c2, float startSize, float endSize, float life, float emitFor, bool alpha = false, float delay = 0)
    {
        var go = new GameObject("PH_vfx_" + name);
        go.transform.SetPositionAndRotation(pos, rot);
        var ps = go.AddComponent<ParticleSystem>();
        // A new ParticleSystem can start playing on creation; clearing it first lets the settings
        // below apply before Play.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = ps.main;
        // The 0.05 s floor stops a zero duration.
        m.duration = Mathf.Max(0.05f, emitFor);
        m.loop = false;
        m.startLifetime = life;
        m.startSize = startSize;
        m.startColor = Color.white; // the color comes from the gradient below
        m.simulationSpace = ParticleSystemSimulationSpace.World;
        m.maxParticles = 300;
        var col = ps.colorOverLifetime; col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(c1, 0), new GradientColorKey(c2, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.1f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0, 1) });
        col.color = g;
        var sz = ps.sizeOverLifetime; sz.enabled = true;
        // The curve is a ratio of startSize, so endSize is a multiplier target; the 0.01 floor
        // prevents a division by zero.
        sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1f, 1, endSize / Mathf.Max(0.01f, startSize)));
        var sh = ps.shape; sh.enabled = false;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.material = Mat(alpha ? _alpha : _glow, texture ?? "dot");
        // Destroyed after any start delay, emission and one particle lifetime, with 0.5 s slack,
        // so the last particles finish first; its own material goes with it.
        float ttl = delay + emitFor + life + 0.5f;
        Object.Destroy(go, ttl);
        Object.Destroy(r.sharedMaterial, ttl);
        return ps;
    }

    // A small spark burst at a point, self-destroying.
    static void Burst(Vector3 pos, string texture, Color c1, Color c2, float size, int count, float life, float delay = 0)
    {
        var ps = Emitter("burst", pos, Quaternion.identity, texture, c1, c2, size, size * 1.6f, life, 0.05f, delay: delay);
        // A single particle gets no speed so it stays on the point, as with the bite ring.
        var m = ps.main; m.startDelay = delay; m.startSpeed = count > 1 ? new ParticleSystem.MinMaxCurve(1f, 4f) : new ParticleSystem.MinMaxCurve(0f);
        var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.1f;
        var em = ps.emission; em.rateOverTime = 0;
        em.SetBursts(new[] { new ParticleSystem.Burst(0, (short)count) });
        // A second timer, after Emitter's: the earlier one removes it, and both count the start delay.
        Object.Destroy(ps.gameObject, delay + life + 1f);
        ps.Play();
    }

    // Aura gather/release around a caster: a swirl of dots converging (gather) or rising
    // (release), plus one glow over `time`. Parented to the caster when one is given.
    static void Aura(Vector3 pos, Transform follow, Color c1, Color c2, float size, float time, bool gather, bool ring = false)
    {
        var ps = Emitter("aura", pos, Quaternion.Euler(-90, 0, 0), "dot", c1, c2, 0.12f * size, 0.05f * size, 0.9f, time);
        if (follow)
        {
            Pin(ps, follow, "aura");
            // Local space keeps the gathering dots on a moving caster instead of trailing behind.
            var sm = ps.main; sm.simulationSpace = ParticleSystemSimulationSpace.Local;
        }
        // A negative start speed pulls particles from the circle toward the centre; release
        // instead drifts out slowly and rises.
        var m = ps.main; m.startSpeed = gather ? -1.2f : 0.2f;
        // Release climbs in world space so it rises straight up even when pinned to a tilted
        // caster.
        if (!gather) { var v = ps.velocityOverLifetime; v.enabled = true; v.space = ParticleSystemSimulationSpace.World; v.x = 0; v.y = 1.4f; v.z = 0; }
        var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = (gather ? 0.8f : 0.6f) * size;
        var em = ps.emission; em.rateOverTime = 40 * size;
        ps.Play();
        // the glow: a single ring or dot particle
        var glow = Emitter("glow", pos + (gather ? Vector3.zero : Vector3.up * 0.8f * size), Quaternion.identity,
            ring ? "ring" : "dot", c1, c2, (ring ? 2.4f : 1.2f) * size, (ring ? 2.6f : 1.6f) * size, time, 0.05f);
        if (follow) Pin(glow, follow, "glow");
        var gm = glow.main; gm.startSpeed = 0;
        var ge = glow.emission; ge.rateOverTime = 0;
        ge.SetBursts(new[] { new ParticleSystem.Burst(0, (short)1) });
        glow.Play();
    }

    static VfxLine Line(string name, Vector3 from, Vector3 to, Color c1, Color c2, float width)
    {
        var go = new GameObject("PH_vfx_" + name);
        var lr = go.AddComponent<LineRenderer>();
        lr.material = _line;
        lr.useWorldSpace = true; lr.numCapVertices = 4;
        lr.startWidth = width; lr.endWidth = width * 0.6f;
        lr.startColor = c1; lr.endColor = c2;
        // Empty until VfxLine starts drawing, so nothing shows during the Delay.
        lr.positionCount = 0;
        var vfx = go.AddComponent<VfxLine>();
        vfx.From = from; vfx.To = to; vfx.Width = width;
        return vfx;
    }

    // --- materials: vanilla particle materials stand in for soft sprites ---
    static bool Ready()
    {
        // Materials are built on first use and retried on every call until all three exist.
        if (_glow && _alpha && _line) return true;
        _glow = Copy("vfx_HealthUpgrade") ?? Copy("vfx_FireballHit");
        _alpha = Copy("vfx_bush_leaf_puff") ?? _glow;
        // Lines use a plain sprite material; it also stands in when no vanilla glow is found.
        var solid = Shader.Find("Sprites/Default");
        // Without a vanilla glow, glow and alpha share one sprite material.
        if (!_glow && solid) _glow = _alpha = new Material(solid);
        if (solid) _line = new Material(solid);
        // Lines fall back to the glow material when the sprite shader is absent.
        _line ??= _glow;
        Jotunn.Logger.LogInfo($"[Pokeheim] move vfx materials: glow {_glow?.shader.name}, alpha {_alpha?.shader.name}, line {_line?.shader.name}");
        return _glow && _alpha && _line;
    }

    static Material Copy(string prefab)
    {
        var r = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab)
            ?.GetComponentInChildren<ParticleSystemRenderer>(true);
        // Copied so swapping textures never changes the vanilla prefab's shared material.
        return r && r.sharedMaterial ? new Material(r.sharedMaterial) : null;
    }

    static Material Mat(Material baseMat, string texture)
    {
        // Each emitter gets its own material instance, so textures on one never leak into another.
        var m = new Material(baseMat) { color = Color.white };
        if (m.HasProperty("_MainTex")) m.mainTexture = Texture(texture);
        return m;
    }

    // 64px soft-glow textures, generated once. Shapes: leaf, star, ring, shard, puff, dot.
    internal static Texture2D Texture(string kind)
    {
        if (Textures.TryGetValue(kind, out var t)) return t;
        const int n = 64;
        var px = new Color[n * n];
        // Seeded from the name so a shape's random phases stay fixed for that kind within a run.
        var r = new System.Random(kind.GetHashCode());
        float a0 = (float)r.NextDouble(), a1 = (float)r.NextDouble(), a2 = (float)r.NextDouble();
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Pixel centres mapped to -1..1, so d is 1 at the edge midpoints and the shapes
                // fit inside the texture.
                float u = (x + 0.5f) / n * 2 - 1, v = (y + 0.5f) / n * 2 - 1;
                float d = Mathf.Sqrt(u * u + v * v);
                float a = kind switch
                {
                    "leaf" => Mathf.Clamp01((1 - Mathf.Abs(u) / (0.45f * (1 - v * v))) * 4) * (Mathf.Abs(v) < 0.95f ? 1 : 0)
                              * (Mathf.Abs(u) < 0.03f ? 0.6f : 1),
                    "star" => Mathf.Clamp01((0.35f + 0.6f * Mathf.Pow(Mathf.Abs(Mathf.Cos((Mathf.Atan2(v, u) + Mathf.PI * 0.5f) * 2.5f)), 3) - d) * 6),
                    "ring" => Mathf.Clamp01(1 - Mathf.Abs(d - 0.8f) / 0.12f) + 0.15f * Mathf.Clamp01(1 - d),
                    "shard" => Mathf.Clamp01((1 - Mathf.Abs(u) / 0.25f - Mathf.Abs(v)) * 3),
                    "puff" => Mathf.Clamp01(((0.75f + 0.12f * Mathf.Sin(Mathf.Atan2(v, u) * 3 + a0 * 6) + 0.08f * Mathf.Sin(Mathf.Atan2(v, u) * 5 + a1 * 6)) - d) * 3) * 0.8f,
                    // dot and default: a glow lamp
                    _ => Mathf.Pow(Mathf.Clamp01(1 - d), 1.8f),
                };
                px[y * n + x] = new Color(1, 1, 1, a);
            }
        t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
        t.SetPixels(px); t.Apply();
        // Cached by kind, so each texture is generated once and shared by every material.
        return Textures[kind] = t;
    }
}

// A straight line from 'From' to 'To': waits for Delay, holds, then fades out.
public class VfxLine : MonoBehaviour
{
    public Vector3 From, To;
    public float Width;
    public float Delay, Hold = 0.3f;
    public bool Whip; // bend out to the side and snap back (tentacles)

    float _t;
    LineRenderer _lr;

    void Start()
    {
        _lr = GetComponent<LineRenderer>();
    }
    void Update()
    {
        _t += Time.deltaTime;
        float et = _t - Delay;
        if (et < 0) return;
        // Removed 0.2 s after the hold, once the width fade has reached zero.
        if (et > Hold + 0.2f) { Destroy(gameObject); return; }
        const int pts = 16;
        // Full width through Hold, then a linear fade to zero over 0.2 s.
        float width = et > Hold ? 1f - (et - Hold) / 0.2f : 1f;
        _lr.positionCount = pts;
        // swing reads as flick-out-then-snap-back
        float whip = Whip ? Mathf.Clamp01(Mathf.Sin(Mathf.Clamp01(et / Hold) * Mathf.PI) * 1.4f) : 1;
        var side = Vector3.Cross((To - From).normalized, Vector3.up) * Vector3.Distance(From, To) * 0.25f;
        for (int i = 0; i < pts; i++)
        {
            // During a whip, t stops at whip, so the line only reaches part-way to the target.
            float t = i / (float)(pts - 1) * whip;
            var p = Vector3.Lerp(From, To, t);
            if (Whip) p += side * Mathf.Sin(t * Mathf.PI) * (1 - whip * 0.6f);
            _lr.SetPosition(i, p);
        }
        // A plain line flickers between 0.6 and 1 of its width; a whip stays steady.
        _lr.widthMultiplier = width * (Whip ? 1f : (0.8f + 0.2f * Mathf.Sin(et * 40)));
    }
}
