// Stand-in for the Unity engine, written for this project: ParticleSystem (particles emitted, aged, moved and read back; modules write through), ParticleSystemRenderer and their enums.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemAnimationRowMode { Custom = 0, Random = 1, MeshIndex = 2 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = .5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public Vector3 pivot { get; set; }
        public Mesh mesh { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        // Main module state (Unity's defaults for a new system).
        bool mPlayOnAwake = true, mLoop = true, mSize3D, mRotation3D;
        int mMaxParticles = 1000;
        /// <summary>
        /// The duration is fixed at 5 seconds here and cannot be changed, while Unity exposes it on
        /// the main module as a settable value with the same default.
        /// </summary>
        const float Duration = 5f;
        ParticleSystemSimulationSpace mSpace = ParticleSystemSimulationSpace.Local;
        Transform mCustomSpace;
        /// <summary>
        /// The scaling mode is only stored: emission here never applies the transform's scale,
        /// whereas Unity scales emission from the hierarchy, local or shape scale according to this
        /// mode.
        /// </summary>
        ParticleSystemScalingMode mScaling = ParticleSystemScalingMode.Local;
        MinMaxCurve mLifetime = 5f, mSpeed = 5f, mSize = 1f, mRate = 10f;
        bool mEmission = true, mShape = true;
        bool mSheet; int mTilesX = 1, mTilesY = 1, mRowIndex, mCycles = 1;
        ParticleSystemAnimationType mAnimation; ParticleSystemAnimationRowMode mRowMode;
        MinMaxCurve mStartFrame = 0f, mFrameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));

        readonly List<Particle> alive = new List<Particle>();
        readonly System.Random random = new System.Random();
        bool playing, paused, emitting;
        float lastTime, playTime, pending;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        internal override void OnEngineAdded()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (mPlayOnAwake && gameObject.activeInHierarchy) Play(false);
        }

        public int particleCount { get { Sync(); return alive.Count; } }

        public void Play(bool withChildren) => Each(withChildren, s =>
        {
            s.Sync();
            if (!s.playing) s.playTime = 0f;
            s.playing = true; s.emitting = true; s.paused = false;
        });
        public void Pause(bool withChildren) => Each(withChildren, s => { s.Sync(); s.paused = true; });
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => Each(withChildren, s =>
        {
            s.Sync();
            s.emitting = false; s.paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.alive.Clear(); s.playing = false; }
            else if (s.alive.Count == 0) s.playing = false;
        });

        void Each(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren) { action(this); return; }
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true)) action(system);
        }

        public void Emit(EmitParams emitParams, int count) { Sync(); for (int i = 0; i < count; i++) EmitOne(emitParams); playing = true; }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);
        public int GetParticles(Particle[] particles, int size)
        {
            Sync();
            int count = Math.Min(Math.Min(size, particles.Length), alive.Count);
            alive.CopyTo(0, particles, 0, count);
            return count;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            Sync();
            alive.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length) && alive.Count < mMaxParticles; i++)
                if (particles[i].remainingLifetime > 0f) alive.Add(particles[i]);
            if (alive.Count > 0) playing = true;
        }

        // The simulation runs lazily: whenever the system is touched it catches up with the game clock.
        void Sync()
        {
            float now = Time.time, step = now - lastTime;
            lastTime = now;
            if (step <= 0f || !playing || paused || !gameObject.activeInHierarchy) return;
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                Particle p = alive[i];
                p.remainingLifetime -= step;
                if (p.remainingLifetime <= 0f) { alive.RemoveAt(i); continue; }
                p.position += p.velocity * step;
                alive[i] = p;
            }
            if (emitting)
            {
                float before = playTime;
                playTime += step;
                if (!mLoop && playTime >= Duration) emitting = false;
                if (mEmission)
                {
                    float active = emitting ? step : Math.Max(0f, Duration - before);
                    pending += mRate.Evaluate(before % Duration / Duration, (float)random.NextDouble()) * active;
                    for (; pending >= 1f; pending -= 1f) EmitOne(default);
                }
            }
            if (!emitting && alive.Count == 0) playing = false;
        }

        void EmitOne(EmitParams e)
        {
            if (alive.Count >= mMaxParticles) return;
            float t = playTime % Duration / Duration;
            // Only World is treated specially, so Custom space behaves like Local here; Unity
            // simulates Custom-space particles relative to customSimulationSpace.
            bool world = mSpace == ParticleSystemSimulationSpace.World;
            Vector3 direction = new Vector3(0f, 0f, 1f);
            if (mShape)
            {
                // Cone of 25 degrees around the emitter's forward axis.
                float angle = (float)random.NextDouble() * 25f, turn = (float)random.NextDouble() * 360f;
                // The shape module has no settings beyond enabled here, so the cone is always 25
                // degrees and every particle starts at a single point; Unity's default cone also
                // spreads start positions across a base of radius 1.
                direction = Quaternion.Euler(0f, 0f, turn) * (Quaternion.Euler(angle, 0f, 0f) * direction);
            }
            if (world) direction = transform.rotation * direction;
            float size = mSize.Evaluate(t, (float)random.NextDouble());
            float life = e.hasLifetime ? e.startLifetime : mLifetime.Evaluate(t, (float)random.NextDouble());
            // Without an explicit position, a local-space particle starts at the origin and a
            // world-space one at the emitter's position, with no shape offset. Size is always
            // uniform, even when startSize3D is set.
            alive.Add(new Particle
            {
                position = e.hasPosition ? e.position : world ? transform.position : Vector3.zero,
                velocity = e.hasVelocity ? e.velocity : direction * mSpeed.Evaluate(t, (float)random.NextDouble()),
                startLifetime = life,
                remainingLifetime = life,
                startSize3D = e.hasSize ? e.startSize3D : new Vector3(size, size, size),
                rotation3D = e.hasRotation ? e.rotation3D : Vector3.zero,
                startColor = e.hasColor ? e.startColor : new Color32(255, 255, 255, 255),
                randomSeed = e.hasSeed ? e.randomSeed : (uint)random.Next()
            });
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 rotation3D { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            // No size- or colour-over-lifetime modules exist here, so the current values are the start values.
            public Vector3 GetCurrentSize3D(ParticleSystem system) => startSize3D;
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasLifetime, hasSize, hasColor, hasSeed, hasRotation;
            Vector3 p, v, size, rot; float life; Color32 color; uint seed;
            public Vector3 position { get => p; set { p = value; hasPosition = true; } }
            public Vector3 velocity { get => v; set { v = value; hasVelocity = true; } }
            public float startLifetime { get => life; set { life = value; hasLifetime = true; } }
            public float startSize { get => size.x; set { size = new Vector3(value, value, value); hasSize = true; } }
            public Vector3 startSize3D { get => size; set { size = value; hasSize = true; } }
            public Vector3 rotation3D { get => rot; set { rot = value; hasRotation = true; } }
            public Color32 startColor { get => color; set { color = value; hasColor = true; } }
            public uint randomSeed { get => seed; set { seed = value; hasSeed = true; } }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return constantMin + (constantMax - constantMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return Curves.Evaluate(curveMax?.keys, time) * curveMultiplier;
                    case ParticleSystemCurveMode.TwoCurves:
                        float low = Curves.Evaluate(curveMin?.keys, time), high = Curves.Evaluate(curveMax?.keys, time);
                        return (low + (high - low) * lerpFactor) * curveMultiplier;
                    default: return constantMax;
                }
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;
            public bool playOnAwake { get => s.mPlayOnAwake; set => s.mPlayOnAwake = value; }
            public bool loop { get => s.mLoop; set => s.mLoop = value; }
            public int maxParticles { get => s.mMaxParticles; set => s.mMaxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.mSpace; set => s.mSpace = value; }
            public Transform customSimulationSpace { get => s.mCustomSpace; set => s.mCustomSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.mScaling; set => s.mScaling = value; }
            public MinMaxCurve startLifetime { get => s.mLifetime; set => s.mLifetime = value; }
            public MinMaxCurve startSpeed { get => s.mSpeed; set => s.mSpeed = value; }
            public MinMaxCurve startSize { get => s.mSize; set => s.mSize = value; }
            public bool startSize3D { get => s.mSize3D; set => s.mSize3D = value; }
            public bool startRotation3D { get => s.mRotation3D; set => s.mRotation3D = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.mEmission; set => s.mEmission = value; }
            public MinMaxCurve rateOverTime { get => s.mRate; set => s.mRate = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.mShape; set => s.mShape = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.mSheet; set => s.mSheet = value; }
            public int numTilesX { get => s.mTilesX; set => s.mTilesX = value; }
            public int numTilesY { get => s.mTilesY; set => s.mTilesY = value; }
            public ParticleSystemAnimationType animation { get => s.mAnimation; set => s.mAnimation = value; }
            public ParticleSystemAnimationRowMode rowMode { get => s.mRowMode; set => s.mRowMode = value; }
            public int rowIndex { get => s.mRowIndex; set => s.mRowIndex = value; }
            public int cycleCount { get => s.mCycles; set => s.mCycles = value; }
            public MinMaxCurve startFrame { get => s.mStartFrame; set => s.mStartFrame = value; }
            public MinMaxCurve frameOverTime { get => s.mFrameOverTime; set => s.mFrameOverTime = value; }
        }
    }
}
