// Stand-in for UnityEngine.ParticleSystem (modules as write-through structs, MinMaxCurve/Gradient, bursts) with a small lazy particle simulation driven by Time.time, plus ParticleSystemRenderer and the ParticleSystem* enums.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Particle system types whose module structs keep their settings in a name-keyed PBag held by
    /// the owning ParticleSystem, so a module copy taken from a property still writes through to
    /// the system. MinMaxCurve and MinMaxGradient pick a constant, a lerp between two values, or a
    /// curve or gradient sample according to their mode. No per-frame update runs here: the
    /// playback queries and commands on ParticleSystem first call Sync. Sync advances the
    /// simulation by the Time elapsed since the previous call, ages and moves particles, and emits
    /// new ones from rate and bursts at points drawn by ShapePoint. ParticleSystemRenderer only
    /// holds its settings.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemShapeType { Sphere = 0, SphereShell = 1, Hemisphere = 2, HemisphereShell = 3, Cone = 4, Box = 5, Mesh = 6, ConeShell = 7, ConeVolume = 8, ConeVolumeShell = 9, Circle = 10, CircleEdge = 11, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Mesh }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemStopAction { None, Destroy }
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D }
    public enum ParticleSystemCollisionQuality { High }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemTrailMode { PerParticle }
    public enum ParticleSystemNoiseQuality { Low, High }
    public enum ParticleSystemInheritVelocityMode { Initial, Current }
    public enum ParticleSystemOverlapAction { Ignore }

    // Named values of one module, kept on the ParticleSystem so a copied module struct still writes through.
    internal sealed class PBag
    {
        internal Dictionary<string, object> d = new Dictionary<string, object>();
        public T G<T>(T def, [CallerMemberName] string n = null) => d.TryGetValue(n, out var o) ? (T)o : def;
        public void S<T>(T v, [CallerMemberName] string n = null) => d[n] = v;
        public PBag Copy() => new PBag { d = new Dictionary<string, object>(d) };
    }

    [RequireComponent(typeof(ParticleSystemRenderer)), DisallowMultipleComponent]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m; float cMin, cMax, mult; AnimationCurve kMin, kMax;
            public MinMaxCurve(float constant) { m = ParticleSystemCurveMode.Constant; cMin = cMax = constant; mult = 1f; kMin = kMax = null; }
            public MinMaxCurve(float min, float max) { m = ParticleSystemCurveMode.TwoConstants; cMin = min; cMax = max; mult = 1f; kMin = kMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { m = ParticleSystemCurveMode.Curve; cMin = cMax = 0f; mult = multiplier; kMin = null; kMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { m = ParticleSystemCurveMode.TwoCurves; cMin = cMax = 0f; mult = multiplier; kMin = min; kMax = max; }
            public ParticleSystemCurveMode mode { get => m; set => m = value; }
            public float constant { get => cMax; set => cMax = value; }
            public float constantMin { get => cMin; set => cMin = value; }
            public float constantMax { get => cMax; set => cMax = value; }
            public float curveMultiplier { get => mult; set => mult = value; }
            public AnimationCurve curve { get => kMax; set => kMax = value; }
            internal float M
            {
                get => m == ParticleSystemCurveMode.Constant || m == ParticleSystemCurveMode.TwoConstants ? cMax : mult;
                set { if (m == ParticleSystemCurveMode.Constant) cMin = cMax = value; else if (m == ParticleSystemCurveMode.TwoConstants) { if (cMax != 0f) cMin *= value / cMax; cMax = value; } else mult = value; }
            }
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m)
                {
                    case ParticleSystemCurveMode.Constant: return cMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(cMin, cMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (kMax != null ? kMax.Evaluate(time) : 0f) * mult;
                    default: return Mathf.Lerp(kMin != null ? kMin.Evaluate(time) : 0f, kMax != null ? kMax.Evaluate(time) : 0f, lerpFactor) * mult;
                }
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            ParticleSystemGradientMode m; Color c0, c1; Gradient g0, g1;
            public MinMaxGradient(Color color) { m = ParticleSystemGradientMode.Color; c0 = c1 = color; g0 = g1 = null; }
            public MinMaxGradient(Color min, Color max) { m = ParticleSystemGradientMode.TwoColors; c0 = min; c1 = max; g0 = g1 = null; }
            public MinMaxGradient(Gradient gradient) { m = ParticleSystemGradientMode.Gradient; c0 = c1 = Color.white; g0 = null; g1 = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) { m = ParticleSystemGradientMode.TwoGradients; c0 = c1 = Color.white; g0 = min; g1 = max; }
            public ParticleSystemGradientMode mode { get => m; set => m = value; }
            public Color color { get => c1; set => c1 = value; }
            public Color colorMin { get => c0; set => c0 = value; }
            public Color colorMax { get => c1; set => c1 = value; }
            public Gradient gradient { get => g1; set => g1 = value; }
            public Gradient gradientMin { get => g0; set => g0 = value; }
            public Gradient gradientMax { get => g1; set => g1 = value; }
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (m)
                {
                    case ParticleSystemGradientMode.Color: return c1;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(c0, c1, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return g1 != null ? g1.Evaluate(time) : Color.white;
                    case ParticleSystemGradientMode.RandomColor: return g1 != null ? g1.Evaluate(lerpFactor) : Color.white;
                    default: return Color.Lerp(g0 != null ? g0.Evaluate(time) : Color.white, g1 != null ? g1.Evaluate(time) : Color.white, lerpFactor);
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count), 1, 0.01f) { }
            public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount), 1, 0.01f) { }
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, new MinMaxCurve(_minCount, _maxCount), _cycleCount, _repeatInterval) { }
            public Burst(float _time, MinMaxCurve _count) : this(_time, _count, 1, 0.01f) { }
            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval) { time = _time; count = _count; cycleCount = _cycleCount; repeatInterval = _repeatInterval; probability = 1f; }
        }
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 animatedVelocity { get; internal set; }
            public Vector3 totalVelocity => velocity + animatedVelocity;
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0, 0, value); }
            public Vector3 rotation3D { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public uint randomSeed { get; set; }
            internal float Age01 => startLifetime > 0 ? 1f - remainingLifetime / startLifetime : 1f;
        }
        public struct EmitParams
        {
            internal Vector3? pos, vel, size3, rot3;
            public Vector3 position { get => pos ?? Vector3.zero; set => pos = value; }
            public Vector3 velocity { get => vel ?? Vector3.zero; set => vel = value; }
            public float startSize { get => size3?.x ?? 0f; set => size3 = new Vector3(value, value, value); }
            public float rotation { get => rot3?.z ?? 0f; set => rot3 = new Vector3(0, 0, value); }
            public bool applyShapeToPosition { get; set; }
        }

        public struct MainModule
        {
            internal PBag b; internal ParticleSystem ps;
            public float duration { get => b.G(5f); set => b.S(Mathf.Max(0.05f, value)); }
            public bool loop { get => b.G(true); set => b.S(value); }
            public bool prewarm { get => b.G(false); set => b.S(value); }
            public MinMaxCurve startDelay { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxCurve startLifetime { get => b.G(new MinMaxCurve(5f)); set => b.S(value); }
            public MinMaxCurve startSpeed { get => b.G(new MinMaxCurve(5f)); set => b.S(value); }
            public bool startSize3D { get => b.G(false); set => b.S(value); }
            public MinMaxCurve startSize { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public MinMaxCurve startSizeX { get => startSize; set => startSize = value; }
            public MinMaxCurve startSizeY { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public MinMaxCurve startSizeZ { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public bool startRotation3D { get => b.G(false); set => b.S(value); }
            public MinMaxCurve startRotation { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxCurve startRotationX { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxCurve startRotationY { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxGradient startColor { get => b.G(new MinMaxGradient(Color.white)); set => b.S(value); }
            public MinMaxCurve gravityModifier { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => b.G(ParticleSystemSimulationSpace.Local); set => b.S(value); }
            public float simulationSpeed { get => b.G(1f); set => b.S(value); }
            public bool useUnscaledTime { get => b.G(false); set => b.S(value); }
            public ParticleSystemScalingMode scalingMode { get => b.G(ParticleSystemScalingMode.Local); set => b.S(value); }
            public bool playOnAwake { get => b.G(true); set => b.S(value); }
            public int maxParticles { get => b.G(1000); set => b.S(Math.Max(0, value)); }
            public ParticleSystemStopAction stopAction { get => b.G(ParticleSystemStopAction.None); set => b.S(value); }
            public ParticleSystemCullingMode cullingMode { get => b.G(ParticleSystemCullingMode.Automatic); set => b.S(value); }
        }
        public struct EmissionModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(true); set => b.S(value); }
            public MinMaxCurve rateOverTime { get => b.G(new MinMaxCurve(10f)); set => b.S(value); }
            public float rateOverTimeMultiplier { get => rateOverTime.M; set { var c = rateOverTime; c.M = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            internal Burst[] bursts { get => b.G(new Burst[0]); set => b.S(value); }
            public int burstCount { get => bursts.Length; set { var a = bursts; Array.Resize(ref a, Math.Max(0, value)); bursts = a; } }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);
            public void SetBursts(Burst[] bursts, int size) => this.bursts = bursts.Take(size).ToArray();
            public int GetBursts(Burst[] bursts) { var a = this.bursts; int n = Math.Min(a.Length, bursts.Length); Array.Copy(a, bursts, n); return n; }
        }
        public struct ShapeModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(true); set => b.S(value); }
            public ParticleSystemShapeType shapeType { get => b.G(ParticleSystemShapeType.Cone); set => b.S(value); }
            public float radius { get => b.G(1f); set => b.S(value); }
            public float radiusThickness { get => b.G(1f); set => b.S(value); }
            public float angle { get => b.G(25f); set => b.S(value); }
            public float length { get => b.G(5f); set => b.S(value); }
            public float arc { get => b.G(360f); set => b.S(value); }
            public Vector3 position { get => b.G(Vector3.zero); set => b.S(value); }
            public Vector3 rotation { get => b.G(Vector3.zero); set => b.S(value); }
            public Vector3 scale { get => b.G(Vector3.one); set => b.S(value); }
            public float randomDirectionAmount { get => b.G(0f); set => b.S(value); }
            public float sphericalDirectionAmount { get => b.G(0f); set => b.S(value); }
            public Mesh mesh { get => b.G<Mesh>(null); set => b.S(value); }
            public MeshRenderer meshRenderer { get => b.G<MeshRenderer>(null); set => b.S(value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => b.G<SkinnedMeshRenderer>(null); set => b.S(value); }
            public Texture2D texture { get => b.G<Texture2D>(null); set => b.S(value); }
        }
        public struct VelocityOverLifetimeModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxCurve x { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxCurve y { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxCurve z { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public ParticleSystemSimulationSpace space { get => b.G(ParticleSystemSimulationSpace.Local); set => b.S(value); }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxCurve limit { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public MinMaxCurve drag { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public ParticleSystemSimulationSpace space { get => b.G(ParticleSystemSimulationSpace.Local); set => b.S(value); }
        }
        public struct InheritVelocityModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public ParticleSystemInheritVelocityMode mode { get => b.G(ParticleSystemInheritVelocityMode.Initial); set => b.S(value); }
            public MinMaxCurve curve { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
        }
        public struct ForceOverLifetimeModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxCurve x { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxCurve y { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxCurve z { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public ParticleSystemSimulationSpace space { get => b.G(ParticleSystemSimulationSpace.Local); set => b.S(value); }
        }
        public struct ColorOverLifetimeModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxGradient color { get => b.G(new MinMaxGradient(Color.white)); set => b.S(value); }
        }
        public struct ColorBySpeedModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxGradient color { get => b.G(new MinMaxGradient(Color.white)); set => b.S(value); }
            public Vector2 range { get => b.G(new Vector2(0f, 1f)); set => b.S(value); }
        }
        public struct SizeOverLifetimeModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxCurve size { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public MinMaxCurve x { get => size; set => size = value; }
            public MinMaxCurve y { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public MinMaxCurve z { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
        }
        public struct SizeBySpeedModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxCurve size { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public Vector2 range { get => b.G(new Vector2(0f, 1f)); set => b.S(value); }
        }
        public struct RotationOverLifetimeModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxCurve x { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxCurve y { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public MinMaxCurve z { get => b.G(new MinMaxCurve(0.7853982f)); set => b.S(value); }
        }
        public struct RotationBySpeedModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxCurve z { get => b.G(new MinMaxCurve(0.7853982f)); set => b.S(value); }
            public Vector2 range { get => b.G(new Vector2(0f, 1f)); set => b.S(value); }
        }
        public struct ExternalForcesModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public float multiplier { get => b.G(1f); set => b.S(value); }
        }
        public struct NoiseModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public MinMaxCurve strength { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public float frequency { get => b.G(0.5f); set => b.S(value); }
            public ParticleSystemNoiseQuality quality { get => b.G(ParticleSystemNoiseQuality.High); set => b.S(value); }
        }
        public struct CollisionModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public ParticleSystemCollisionType type { get => b.G(ParticleSystemCollisionType.Planes); set => b.S(value); }
            public ParticleSystemCollisionMode mode { get => b.G(ParticleSystemCollisionMode.Collision3D); set => b.S(value); }
            public ParticleSystemCollisionQuality quality { get => b.G(ParticleSystemCollisionQuality.High); set => b.S(value); }
            public LayerMask collidesWith { get => b.G((LayerMask)(-1)); set => b.S(value); }
            public MinMaxCurve lifetimeLoss { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
        }
        public struct TriggerModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public ParticleSystemOverlapAction inside { get => b.G(ParticleSystemOverlapAction.Ignore); set => b.S(value); }
            public ParticleSystemOverlapAction outside { get => b.G(ParticleSystemOverlapAction.Ignore); set => b.S(value); }
            public ParticleSystemOverlapAction enter { get => b.G(ParticleSystemOverlapAction.Ignore); set => b.S(value); }
            public ParticleSystemOverlapAction exit { get => b.G(ParticleSystemOverlapAction.Ignore); set => b.S(value); }
            internal Component[] colliders { get => b.G(new Component[0]); set => b.S(value); }
        }
        public struct SubEmittersModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            // No stand-in system carries sub-emitters.
            public int subEmittersCount => 0;
            public ParticleSystem GetSubEmitterSystem(int index) => throw new IndexOutOfRangeException();
        }
        public struct TextureSheetAnimationModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public ParticleSystemAnimationMode mode { get => b.G(ParticleSystemAnimationMode.Grid); set => b.S(value); }
            public int numTilesX { get => b.G(1); set => b.S(value); }
            public int numTilesY { get => b.G(1); set => b.S(value); }
            public ParticleSystemAnimationType animation { get => b.G(ParticleSystemAnimationType.WholeSheet); set => b.S(value); }
            public MinMaxCurve frameOverTime { get => b.G(new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f))); set => b.S(value); }
            public MinMaxCurve startFrame { get => b.G(new MinMaxCurve(0f)); set => b.S(value); }
            public int cycleCount { get => b.G(1); set => b.S(value); }
        }
        public struct LightsModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public Light light { get => b.G<Light>(null); set => b.S(value); }
            public MinMaxCurve range { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public MinMaxCurve intensity { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
        }
        public struct TrailModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
            public ParticleSystemTrailMode mode { get => b.G(ParticleSystemTrailMode.PerParticle); set => b.S(value); }
            public MinMaxCurve lifetime { get => b.G(new MinMaxCurve(1f)); set => b.S(value); }
            public bool worldSpace { get => b.G(false); set => b.S(value); }
            public MinMaxGradient colorOverLifetime { get => b.G(new MinMaxGradient(Color.white)); set => b.S(value); }
        }
        public struct CustomDataModule
        {
            internal PBag b; internal ParticleSystem ps;
            public bool enabled { get => b.G(false); set => b.S(value); }
        }

        // Settings and run-time state; a copy made by Instantiate notices it is a copy (owner != this) and takes its own.
        Dictionary<string, PBag> bags = new Dictionary<string, PBag>(); int owner;
        List<Particle> parts = new List<Particle>(); System.Random rng;
        bool started, playing, emitting, paused; float t, delayLeft, emitAcc, last = float.NaN;
        void Own()
        {
            if (owner == GetInstanceID()) return;
            bags = bags.ToDictionary(kv => kv.Key, kv => kv.Value.Copy()); parts = new List<Particle>(); rng = null;
            started = playing = emitting = paused = false; t = delayLeft = emitAcc = 0f; last = float.NaN; owner = GetInstanceID();
        }
        internal PBag B(string module) { Own(); if (!bags.TryGetValue(module, out var b)) bags[module] = b = new PBag(); return b; }
        public MainModule main => new MainModule { b = B("main"), ps = this };
        public EmissionModule emission => new EmissionModule { b = B("emission"), ps = this };
        public ShapeModule shape => new ShapeModule { b = B("shape"), ps = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { b = B("velocityOverLifetime"), ps = this };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { b = B("limitVelocityOverLifetime"), ps = this };
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule { b = B("inheritVelocity"), ps = this };
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule { b = B("forceOverLifetime"), ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { b = B("colorOverLifetime"), ps = this };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { b = B("colorBySpeed"), ps = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { b = B("sizeOverLifetime"), ps = this };
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule { b = B("sizeBySpeed"), ps = this };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { b = B("rotationOverLifetime"), ps = this };
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule { b = B("rotationBySpeed"), ps = this };
        public ExternalForcesModule externalForces => new ExternalForcesModule { b = B("externalForces"), ps = this };
        public NoiseModule noise => new NoiseModule { b = B("noise"), ps = this };
        public CollisionModule collision => new CollisionModule { b = B("collision"), ps = this };
        public TriggerModule trigger => new TriggerModule { b = B("trigger"), ps = this };
        public SubEmittersModule subEmitters => new SubEmittersModule { b = B("subEmitters"), ps = this };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { b = B("textureSheetAnimation"), ps = this };
        public LightsModule lights => new LightsModule { b = B("lights"), ps = this };
        public TrailModule trails => new TrailModule { b = B("trails"), ps = this };
        public CustomDataModule customData => new CustomDataModule { b = B("customData"), ps = this };

        public uint randomSeed { get => B("state").G(0u); set => B("state").S(value); }
        public bool useAutoRandomSeed { get => B("state").G(true); set => B("state").S(value); }
        System.Random Rng => rng ??= useAutoRandomSeed ? new System.Random() : new System.Random((int)randomSeed);
        float Rand() => (float)Rng.NextDouble();
        float Now => main.useUnscaledTime ? Time.unscaledTime : Time.time;

        // Brings the simulation up to the current time; a system not yet started plays on its own (playOnAwake) once seen active.
        void Sync()
        {
            Own(); float now = Now;
            if (!gameObject.activeInHierarchy) { if (started) { parts.Clear(); playing = emitting = paused = false; started = false; } last = now; return; }
            if (!started && main.playOnAwake) { started = true; Begin(); last = now; if (main.prewarm && main.loop) Advance(main.duration); }
            if (float.IsNaN(last)) last = now;
            float dt = now - last; last = now;
            if (!paused && dt > 0f) Advance(dt * main.simulationSpeed);
        }
        void Begin() { playing = emitting = true; paused = false; t = 0f; emitAcc = 0f; delayLeft = main.startDelay.Evaluate(0f, Rand()); }
        /// <summary>
        /// Unlike Unity, particles do not move between calls. Elapsed time is replayed here in
        /// steps of at most 0.05 seconds, and anything beyond 120 seconds since the last Sync is
        /// dropped, so a system left unread for 200 seconds simulates only 120.
        /// </summary>
        void Advance(float dt) { dt = Math.Min(dt, 120f); while (dt > 1e-6f) { float s = Math.Min(dt, 0.05f); Step(s); dt -= s; } }
        void Step(float s)
        {
            // Only main, emission, shape, velocityOverLifetime and forceOverLifetime affect
            // particles in this stub. Collision, noise, limit and inherit velocity, the color,
            // size and rotation modules, and rateOverDistance are stored but ignored, whereas
            // Unity applies them.
            var m = main; Vector3 g = Physics.gravity; bool world = m.simulationSpace == ParticleSystemSimulationSpace.World;
            var vol = velocityOverLifetime; var force = forceOverLifetime; bool useVol = vol.enabled, useForce = force.enabled;
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                var p = parts[i]; p.remainingLifetime -= s;
                if (p.remainingLifetime <= 0f) { parts.RemoveAt(i); continue; }
                float a = p.Age01, r = (p.randomSeed % 1000) / 1000f;
                // Physics.gravity is added without conversion even in Local simulation space, so
                // the particles of a rotated Local system fall along the system's own axes, while
                // Unity pulls them toward world down.
                p.velocity += g * (m.gravityModifier.Evaluate(a, r) * s);
                if (useForce) p.velocity += Space(new Vector3(force.x.Evaluate(a, r), force.y.Evaluate(a, r), force.z.Evaluate(a, r)), force.space, world) * s;
                p.animatedVelocity = useVol ? Space(new Vector3(vol.x.Evaluate(a, r), vol.y.Evaluate(a, r), vol.z.Evaluate(a, r)), vol.space, world) : Vector3.zero;
                p.position += p.totalVelocity * s;
                p.rotation3D += p.angularVelocity3D * s;
                parts[i] = p;
            }
            if (!playing || !emitting) { if (playing && parts.Count == 0) playing = false; return; }
            float e = s;
            if (delayLeft > 0f) { delayLeft -= s; if (delayLeft > 0f) return; e = -delayLeft; delayLeft = 0f; }
            float dur = m.duration, t0 = t, t1 = t + e; var em = emission;
            if (em.enabled)
            {
                emitAcc += em.rateOverTime.Evaluate(Mathf.Clamp01(t0 / dur), Rand()) * e;
                int n = (int)emitAcc; emitAcc -= n; if (n > 0) EmitN(n, null);
                foreach (var bu in em.bursts)
                {
                    int cycles = bu.cycleCount <= 0 ? int.MaxValue : bu.cycleCount;
                    for (int c = 0; c < cycles; c++)
                    {
                        float bt = bu.time + c * Math.Max(0.0001f, bu.repeatInterval);
                        if (bt >= t1 || bt >= dur) break;
                        if (bt >= t0 && Rand() <= bu.probability) EmitN((int)Math.Round(bu.count.Evaluate(bt / dur, Rand())), null);
                    }
                }
            }
            t = t1;
            if (t >= dur) { if (m.loop) t -= dur; else { t = dur; emitting = false; } }
        }
        Vector3 Space(Vector3 v, ParticleSystemSimulationSpace space, bool world)
            => space == ParticleSystemSimulationSpace.World == world ? v : world ? transform.TransformDirection(v) : transform.InverseTransformDirection(v);
        Vector3 RandomUnit() { float z = Rand() * 2f - 1f, a = Rand() * Mathf.PI * 2f, r = Mathf.Sqrt(1f - z * z); return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z); }
        void ShapePoint(out Vector3 pos, out Vector3 dir)
        {
            var sh = shape; pos = Vector3.zero; dir = Vector3.forward;
            if (sh.enabled)
            {
                float rad = sh.radius * (1f - sh.radiusThickness * Rand()), arc = Rand() * sh.arc * Mathf.Deg2Rad;
                Vector3 ring = new Vector3(Mathf.Cos(arc), Mathf.Sin(arc), 0f);
                switch (sh.shapeType)
                {
                    case ParticleSystemShapeType.Sphere: case ParticleSystemShapeType.SphereShell: dir = RandomUnit(); pos = dir * (sh.shapeType == ParticleSystemShapeType.SphereShell ? sh.radius : rad); break;
                    case ParticleSystemShapeType.Hemisphere: case ParticleSystemShapeType.HemisphereShell: dir = RandomUnit(); if (dir.z < 0) dir = new Vector3(dir.x, dir.y, -dir.z); pos = dir * (sh.shapeType == ParticleSystemShapeType.HemisphereShell ? sh.radius : rad); break;
                    case ParticleSystemShapeType.Cone: case ParticleSystemShapeType.ConeShell: case ParticleSystemShapeType.ConeVolume: case ParticleSystemShapeType.ConeVolumeShell:
                        {
                            float f = sh.radius > 0 ? rad / sh.radius : 0f, ang = sh.angle * Mathf.Deg2Rad * f;
                            pos = ring * rad; dir = new Vector3(ring.x * Mathf.Sin(ang), ring.y * Mathf.Sin(ang), Mathf.Cos(ang));
                            if (sh.shapeType >= ParticleSystemShapeType.ConeVolume) pos += dir * (sh.length * Rand());
                            break;
                        }
                    case ParticleSystemShapeType.Circle: case ParticleSystemShapeType.CircleEdge: case ParticleSystemShapeType.Donut: pos = ring * (sh.shapeType == ParticleSystemShapeType.Circle ? rad : sh.radius); dir = ring; break;
                    case ParticleSystemShapeType.SingleSidedEdge: pos = new Vector3((Rand() * 2f - 1f) * sh.radius, 0f, 0f); dir = Vector3.up; break;
                    // BoxShell and BoxEdge fill the same volume as Box here: a unit cube scaled by
                    // shape.scale, with the direction left at +Z. Unity emits from the faces or
                    // edges for those types.
                    case ParticleSystemShapeType.Box: case ParticleSystemShapeType.BoxShell: case ParticleSystemShapeType.BoxEdge: case ParticleSystemShapeType.Rectangle:
                        pos = new Vector3(Rand() - 0.5f, Rand() - 0.5f, sh.shapeType == ParticleSystemShapeType.Rectangle ? 0f : Rand() - 0.5f); break;
                    case ParticleSystemShapeType.Mesh: case ParticleSystemShapeType.MeshRenderer: case ParticleSystemShapeType.SkinnedMeshRenderer:
                        {
                            Mesh mesh = sh.shapeType == ParticleSystemShapeType.Mesh ? sh.mesh : sh.shapeType == ParticleSystemShapeType.MeshRenderer ? sh.meshRenderer?.GetComponent<MeshFilter>()?.sharedMesh : sh.skinnedMeshRenderer?.sharedMesh;
                            var v = mesh != null ? mesh.vertices : new Vector3[0]; var nn = mesh != null ? mesh.normals : new Vector3[0];
                            if (v.Length > 0) { int k = Rng.Next(v.Length); pos = v[k]; dir = k < nn.Length ? nn[k] : Vector3.forward; }
                            break;
                        }
                }
                if (sh.randomDirectionAmount > 0f) dir = Vector3.Slerp(dir, RandomUnit(), sh.randomDirectionAmount);
                if (sh.sphericalDirectionAmount > 0f && pos.sqrMagnitude > 0f) dir = Vector3.Slerp(dir, pos.normalized, sh.sphericalDirectionAmount);
                Quaternion rot = Quaternion.Euler(sh.rotation);
                pos = rot * Vector3.Scale(pos, sh.scale) + sh.position; dir = (rot * dir).normalized;
            }
        }
        void EmitN(int n, EmitParams? ep)
        {
            var m = main; int max = m.maxParticles; float nt = Mathf.Clamp01(t / m.duration); bool world = m.simulationSpace == ParticleSystemSimulationSpace.World;
            for (int i = 0; i < n && parts.Count < max; i++)
            {
                Vector3 pos, dir; ShapePoint(out pos, out dir);
                if (ep is EmitParams q && q.pos.HasValue && !q.applyShapeToPosition) pos = Vector3.zero;
                var p = new Particle { randomSeed = (uint)Rng.Next() };
                float life = m.startLifetime.Evaluate(nt, Rand());
                p.startLifetime = p.remainingLifetime = life;
                float sz = m.startSize.Evaluate(nt, Rand());
                p.startSize3D = m.startSize3D ? new Vector3(sz, m.startSizeY.Evaluate(nt, Rand()), m.startSizeZ.Evaluate(nt, Rand())) : new Vector3(sz, sz, sz);
                p.startColor = m.startColor.Evaluate(nt, Rand());
                p.rotation3D = m.startRotation3D ? new Vector3(m.startRotationX.Evaluate(nt, Rand()), m.startRotationY.Evaluate(nt, Rand()), m.startRotation.Evaluate(nt, Rand())) * Mathf.Rad2Deg : new Vector3(0, 0, m.startRotation.Evaluate(nt, Rand()) * Mathf.Rad2Deg);
                Vector3 vel = dir * m.startSpeed.Evaluate(nt, Rand());
                if (world) { pos = transform.TransformPoint(pos); vel = transform.TransformDirection(vel); }
                if (ep is EmitParams e)
                {
                    if (e.pos.HasValue) pos += e.pos.Value; if (e.vel.HasValue) vel = e.vel.Value;
                    if (e.size3.HasValue) p.startSize3D = e.size3.Value;
                    if (e.rot3.HasValue) p.rotation3D = e.rot3.Value;
                }
                p.position = pos; p.velocity = vel;
                if (p.remainingLifetime > 0f) parts.Add(p);
            }
        }
        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public bool isPlaying { get { Sync(); return playing && !paused; } }
        public bool isEmitting { get { Sync(); return playing && emitting && !paused; } }
        public int particleCount { get { Sync(); return parts.Count; } }
        public float time { get { Sync(); return t; } set { Sync(); t = Mathf.Clamp(value, 0f, main.duration); } }
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var s in Family(withChildren)) s.PlaySelf(); }
        void PlaySelf() { Sync(); started = true; if (paused) { paused = false; return; } if (!playing || !emitting) Begin(); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Family(withChildren)) { s.Sync(); s.started = true; s.playing = s.emitting = s.paused = false; s.t = 0f; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.parts.Clear(); }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var s in Family(withChildren)) { s.Sync(); s.parts.Clear(); } }
        public bool IsAlive(bool withChildren) => Family(withChildren).Any(s => { s.Sync(); return s.parts.Count > 0 || (s.playing && s.emitting); });
        public void Emit(int count) { Sync(); started = true; EmitN(count, null); }
        public void Emit(EmitParams emitParams, int count) { Sync(); started = true; EmitN(count, emitParams); }
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            Sync(); int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), parts.Count - offset));
            for (int i = 0; i < n; i++) particles[i] = parts[offset + i];
            return n;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        Mesh[] meshes = new Mesh[0];
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Material trailMaterial { get; set; }
        public Mesh mesh { get => meshes.Length > 0 ? meshes[0] : null; set => meshes = value == null ? new Mesh[0] : new[] { value }; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
