/*
 * Plays a timed glow on a party mon that is out, then runs a callback the caller supplies. Begin
 * stores the state, turns the AI off, and adds two particle swirls, a point light and the list of
 * emissive materials. Update moves time forward each frame and ramps the effects up. It removes
 * the component if the mon is recalled, replaced or dead. OnDestroy deletes the effects and,
 * unless the end was reached, shows the cancel text. The evolution overload fixes 8 seconds and
 * uses Evolution.Finish.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pokeheim;

// Mon glowing ever brighter and bursting into white, then the finish callback runs
// (evolution or learn-back). Any disruption - recalled, fainted, dead - cancels.
public class EvolveSequence : MonoBehaviour
{
    private PokeCreature _pc;
    private Mon _mon;
    private System.Func<bool> _finish;
    private string _cancel;
    /// <summary>
    /// _t is elapsed seconds; _flashAt is when the white burst begins.
    /// </summary>
    private float _t, _seconds, _flashAt;
    /// <summary>
    /// Set before the callback runs, so OnDestroy does not report a cancel after the end was
    /// reached.
    /// </summary>
    private bool _done;
    private readonly List<Material> _mats = new();
    private ParticleSystem _swirl, _inner;
    private Light _light;

    private static readonly Color Blue = new(0.25f, 0.6f, 1f);
    private static readonly Color Pale = new(0.75f, 0.9f, 1f);

    public void Begin(PokeCreature pc, Mon mon, EvolutionDef e)
        => Begin(pc, mon, 8f, $"What? {mon.Def.name} is evolving!",
            $"is evolving into {e.to} ({Evolution.Describe(e)})", () => Evolution.Finish(mon, e), "stopped evolving");

    public void Begin(PokeCreature pc, Mon mon, float seconds, string text, string log, System.Func<bool> finish, string cancel)
    {
        _pc = pc; _mon = mon;
        _finish = finish; _cancel = cancel;
        _seconds = seconds;
        // With 8 seconds the burst starts at 7.4 s.
        _flashAt = seconds - 0.6f; // burst white over the last 0.6 s
        BaseAI ai = pc.GetComponent<BaseAI>();
        // With the AI off and SetMoveDir zeroed every frame, the mon stands still.
        if (ai != null) ai.enabled = false;

        // Floors keep the effects visible on very small models.
        float height = Mathf.Max(0.6f, pc.Character.GetHeight());
        float radius = Mathf.Max(0.5f, pc.Character.GetRadius() * 1.6f);
        _swirl = MoveVfx.Swirl(transform, radius, height, Blue, Pale, 0.09f);
        _inner = MoveVfx.Swirl(transform, radius * 0.55f, height, Pale, Blue, 0.06f);
        var lightGo = new GameObject("PH_evolve_light");
        lightGo.transform.SetParent(transform, false);
        lightGo.transform.localPosition = Vector3.up * height * 0.6f;
        _light = lightGo.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = Blue;
        _light.range = 4f + height * 2f;
        _light.intensity = 0f;

        foreach (Renderer r in GetComponentsInChildren<Renderer>())
        {
            // The swirls were just parented here, so their particle renderers would otherwise be
            // picked up too.
            if (r is ParticleSystemRenderer) continue;
            // Only materials with an _EmissionColor property can glow; the keyword must be on for
            // emission to render.
            foreach (Material m in r.materials) if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                _mats.Add(m);
            }
        }
        Evolution.Message(text);
        Fx.Cry(mon.Def, transform.position);
        Jotunn.Logger.LogInfo($"[Pokeheim] {mon.Summary()} {log}; {_mats.Count} glowing material(s)");
    }

    private void Update()
    {
        // Cancels if the mon is gone or no longer out, if its out instance is a different object,
        // or if the creature is dead.
        if (!(_mon != null && Party.IsOut(_mon) && Party.Instance(_mon) == _pc)
            || _pc.Character.IsDead())
        {
            Destroy(this);
            return;
        }
        _t += Time.deltaTime;
        // f runs 0 to 1 over the whole duration. b stays 0 until _flashAt, then reaches 1 over the
        // last 0.6 s, so at 7.7 s b is 0.5.
        float f = Mathf.Clamp01(_t / _seconds);
        float b = Mathf.Clamp01((_t - _flashAt) / (_seconds - _flashAt));
        _pc.Character.SetMoveDir(Vector3.zero);

        SetRate(_swirl, Mathf.Lerp(120f, 700f, f));
        SetRate(_inner, Mathf.Lerp(30f, 260f, f));
        // Pulse swings between 0.5 and 1, and its speed rises from 3 to 14 as f grows.
        float pulse = 0.75f + 0.25f * Mathf.Sin(_t * Mathf.Lerp(3f, 14f, f));
        Color c = Color.Lerp(Blue * Mathf.Lerp(0.4f, 2.5f, f) * pulse, Color.white * 4f, b);
        foreach (Material m in _mats) if (m) m.SetColor("_EmissionColor", c);
        _light.color = Color.Lerp(Blue, Color.white, b);
        _light.intensity = Mathf.Lerp(0.5f, 3f, f) * pulse + b * 5f;

        if (_t < _seconds) return;
        _done = true;
        MoveVfx.Sparks(_pc.Character.GetCenterPoint(), Color.white, Blue, 0.25f, 60, 1.2f);
        // A failed callback removes the component; _done is already set, so no cancel message
        // appears.
        if (!_finish()) Destroy(this);
    }

    private static void SetRate(ParticleSystem ps, float rate)
    {
        // The particle system may already have been destroyed.
        if (!ps) return;
        var em = ps.emission;
        em.rateOverTime = rate;
    }

    private void OnDestroy()
    {
        if (_swirl) Destroy(_swirl.gameObject);
        if (_inner) Destroy(_inner.gameObject);
        if (_light) Destroy(_light.gameObject);
        // Cancel text appears only if the end was never reached.
        if (_done || _mon?.Def == null) return;
        Evolution.Message($"{_mon.Def.name} {_cancel}.");
        Jotunn.Logger.LogInfo($"[Pokeheim] {_mon.Summary()} {_cancel} (recalled or fainted) after {_t:F1} s");
    }
}
