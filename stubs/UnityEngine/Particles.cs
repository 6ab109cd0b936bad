// Stand-in for Unity: particle systems holding their module settings (modules are shared handles, as in
// Unity, so setting a copied module changes the system); nothing is simulated or drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds particle system settings as plain fields. Play and Stop only flip a playing flag, and
    /// also on child systems when asked. Emit only raises a particle count, and nothing is
    /// simulated or drawn.
    /// </summary>
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private bool _playing = true;
        private int _count;
        [SerializeField] private MainModule _main = new(); public MainModule main => _main;
        [SerializeField] private EmissionModule _emission = new(); public EmissionModule emission => _emission;
        [SerializeField] private ShapeModule _shape = new(); public ShapeModule shape => _shape;
        [SerializeField] private NoiseModule _noise = new(); public NoiseModule noise => _noise;
        [SerializeField] private ColorOverLifetimeModule _colorOverLifetime = new(); public ColorOverLifetimeModule colorOverLifetime => _colorOverLifetime;
        [SerializeField] private SizeOverLifetimeModule _sizeOverLifetime = new(); public SizeOverLifetimeModule sizeOverLifetime => _sizeOverLifetime;
        [SerializeField] private RotationOverLifetimeModule _rotationOverLifetime = new(); public RotationOverLifetimeModule rotationOverLifetime => _rotationOverLifetime;
        [SerializeField] private VelocityOverLifetimeModule _velocityOverLifetime = new(); public VelocityOverLifetimeModule velocityOverLifetime => _velocityOverLifetime;
        public bool isPlaying => _playing;
        public void Play() => Play(true);
        public void Play(bool withChildren) { _playing = true; if (withChildren) Each(p => p._playing = true); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _count = 0;
            if (withChildren) Each(p => p.Stop(false, stopBehavior));
        }
        /// <summary>
        /// Only raises a count capped at main.maxParticles, whereas Unity spawns actual particles.
        /// </summary>
        public void Emit(int count) => _count = Math.Min(main.maxParticles, _count + Math.Max(0, count));
        /// <summary>
        /// emitParams is ignored, so its position and startColor overrides have no effect here,
        /// unlike in Unity.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);
        private void Each(Action<ParticleSystem> a) { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) a(p); }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { this.constant = constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constant = constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { this.color = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = color = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = gradient = max; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct Burst
        {
            public float time, repeatInterval;
            public MinMaxCurve count;
            public int cycleCount;
            public Burst(float time, short count) : this(time, count, count, 1, 0.01f) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval)
            {
                this.time = time; count = new MinMaxCurve(minCount, maxCount); this.cycleCount = cycleCount; this.repeatInterval = repeatInterval;
            }
        }

        public struct EmitParams
        {
            public Vector3 position;
            public Color32 startColor;
            public bool applyShapeToPosition;
        }

        [Serializable] public class MainModule
        {
            public float duration = 5f;
            public bool loop = true, prewarm;
            public int maxParticles = 1000;
            public MinMaxCurve startDelay, gravityModifier, startLifetime = 5f, startSize = 1f, startSpeed = 5f, startRotation;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemSimulationSpace simulationSpace;
        }
        [Serializable] public class EmissionModule
        {
            private Burst[] _bursts = new Burst[0];
            public MinMaxCurve rateOverTime = 10f;
            public void SetBursts(Burst[] bursts) => _bursts = (Burst[])bursts.Clone();
        }
        [Serializable] public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f;
            public Vector3 position, rotation, scale = Vector3.one;
        }
        [Serializable] public class NoiseModule { public bool enabled; public MinMaxCurve strength = 1f; public float frequency = 0.5f; }
        [Serializable] public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        [Serializable] public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z; }
        [Serializable] public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve x, y, z, orbitalZ, radial;
            public ParticleSystemSimulationSpace space;
        }
    }
}
