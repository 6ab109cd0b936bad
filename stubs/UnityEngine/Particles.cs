// Stand-in for Unity: particle systems holding their module settings (modules are shared handles, as in
// Unity, so setting a copied module changes the system); nothing is simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float sortingFudge { get; set; }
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
        [SerializeField] private ForceOverLifetimeModule _forceOverLifetime = new(); public ForceOverLifetimeModule forceOverLifetime => _forceOverLifetime;
        [SerializeField] private LimitVelocityOverLifetimeModule _limitVelocityOverLifetime = new(); public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => _limitVelocityOverLifetime;
        [SerializeField] private TextureSheetAnimationModule _textureSheetAnimation = new(); public TextureSheetAnimationModule textureSheetAnimation => _textureSheetAnimation;
        [SerializeField] private TrailModule _trails = new(); public TrailModule trails => _trails;
        [SerializeField] private CollisionModule _collision = new(); public CollisionModule collision => _collision;
        public bool isPlaying => _playing;
        public bool isEmitting => _playing;
        public bool isStopped => !_playing;
        public bool isPaused => false;
        public int particleCount => _count;
        public float time { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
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
        public void Pause(bool withChildren = true) { }
        public void Clear(bool withChildren = true) { _count = 0; }
        public void Simulate(float t, bool withChildren = true, bool restart = true) { }
        public bool IsAlive(bool withChildren = true) => _playing || _count > 0;
        public void Emit(int count) => _count = Math.Min(main.maxParticles, _count + Math.Max(0, count));
        public void Emit(EmitParams emitParams, int count) => Emit(count);
        private void Each(Action<ParticleSystem> a) { foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) a(p); }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curve = curveMax = max; }
            public float Evaluate(float time) => mode switch
            {
                ParticleSystemCurveMode.Curve => curve?.Evaluate(time) * curveMultiplier ?? 0f,
                ParticleSystemCurveMode.TwoConstants => (constantMin + constantMax) / 2f,
                ParticleSystemCurveMode.TwoCurves => curveMax?.Evaluate(time) * curveMultiplier ?? 0f,
                _ => constant,
            };
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = color = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = gradient = max; }
            public Color Evaluate(float time) => mode switch
            {
                ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.TwoGradients or ParticleSystemGradientMode.RandomColor => gradient?.Evaluate(time) ?? Color.white,
                _ => color,
            };
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct Burst
        {
            public float time, repeatInterval, probability;
            public MinMaxCurve count;
            public int cycleCount;
            public short minCount { get => (short)count.constantMin; set => count.constantMin = value; }
            public short maxCount { get => (short)count.constantMax; set => count.constantMax = value; }
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, MinMaxCurve count) : this(time, count, 1, 0.01f) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval) : this(time, new MinMaxCurve(minCount, maxCount), cycleCount, repeatInterval) { }
            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval) { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f; }
        }

        public struct EmitParams
        {
            public Vector3 position, velocity, rotation3D, angularVelocity3D;
            public Color32 startColor;
            public float startSize, startLifetime, rotation, angularVelocity;
            public Vector3 startSize3D;
            public bool applyShapeToPosition;
            public uint randomSeed;
        }

        [Serializable] public class MainModule
        {
            public float duration = 5f, startDelayMultiplier, startLifetimeMultiplier = 1f, startSizeMultiplier = 1f, startSpeedMultiplier = 1f, simulationSpeed = 1f, gravityModifierMultiplier;
            public bool loop = true, prewarm, playOnAwake = true, startSize3D, startRotation3D;
            public int maxParticles = 1000;
            public MinMaxCurve startDelay, gravityModifier, startLifetime = 5f, startSize = 1f, startSpeed = 5f, startRotation, startRotationX, startRotationY, startRotationZ, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemStopAction stopAction;
            public Transform customSimulationSpace;
        }
        [Serializable] public class EmissionModule
        {
            private Burst[] _bursts = new Burst[0];
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance;
            public float rateOverTimeMultiplier = 1f, rateOverDistanceMultiplier = 1f;
            public int burstCount { get => _bursts.Length; set => Array.Resize(ref _bursts, value); }
            public void SetBursts(Burst[] bursts) => _bursts = (Burst[])bursts.Clone();
            public void SetBursts(Burst[] bursts, int size) { _bursts = new Burst[size]; Array.Copy(bursts, _bursts, Math.Min(size, bursts.Length)); }
            public int GetBursts(Burst[] bursts) { Array.Copy(_bursts, bursts, Math.Min(bursts.Length, _bursts.Length)); return _bursts.Length; }
            public void SetBurst(int index, Burst burst) => _bursts[index] = burst;
            public Burst GetBurst(int index) => _bursts[index];
        }
        [Serializable] public class ShapeModule
        {
            public bool enabled = true, alignToDirection;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f, arc = 360f, length = 5f, randomDirectionAmount, sphericalDirectionAmount, donutRadius = 0.2f;
            public Vector3 position, rotation, scale = Vector3.one;
            public Mesh mesh;
            public MeshRenderer meshRenderer;
            public SkinnedMeshRenderer skinnedMeshRenderer;
        }
        [Serializable] public class NoiseModule
        {
            public bool enabled, separateAxes, damping = true;
            public MinMaxCurve strength = 1f, strengthX = 1f, strengthY = 1f, strengthZ = 1f, scrollSpeed, positionAmount = 1f;
            public float frequency = 0.5f, strengthMultiplier = 1f;
            public int octaveCount = 1;
        }
        [Serializable] public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] public class SizeOverLifetimeModule { public bool enabled, separateAxes; public MinMaxCurve size = 1f, x = 1f, y = 1f, z = 1f; public float sizeMultiplier = 1f; }
        [Serializable] public class RotationOverLifetimeModule { public bool enabled, separateAxes; public MinMaxCurve x, y, z; public float zMultiplier = 1f; }
        [Serializable] public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, radial, speedModifier = 1f;
            public ParticleSystemSimulationSpace space;
        }
        [Serializable] public class ForceOverLifetimeModule { public bool enabled, randomized; public MinMaxCurve x, y, z; public ParticleSystemSimulationSpace space; }
        [Serializable] public class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit = 1f; public float dampen = 1f, drag; }
        [Serializable] public class TextureSheetAnimationModule { public bool enabled; public int numTilesX = 1, numTilesY = 1, cycleCount = 1; public MinMaxCurve frameOverTime, startFrame; }
        [Serializable] public class TrailModule { public bool enabled; public float ratio = 1f; public MinMaxCurve lifetime = 1f, widthOverTrail = 1f; public MinMaxGradient colorOverLifetime = Color.white, colorOverTrail = Color.white; }
        [Serializable] public class CollisionModule { public bool enabled; public MinMaxCurve dampen, bounce = 1f; public LayerMask collidesWith = -1; public bool sendCollisionMessages; }
    }
}
