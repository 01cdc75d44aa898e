// Stand-in for the Unity engine: not the real Unity engine; just enough for the plug-in to run here.
// ParticleSystem keeps its settings and the particles given to it; nothing is simulated or drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { this.constant = constant; }
            public float constant { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Particle
        {
            Vector3 size3D;
            public Vector3 position { get; set; }
            public Vector3 rotation3D { get; set; }
            // startSize and startSize3D are one value: setting startSize sets all three axes.
            public float startSize { get => size3D.x; set => size3D = new Vector3(value, value, value); }
            public Vector3 startSize3D { get => size3D; set => size3D = value; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        // Modules write through to their system, as in Unity.
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public bool startRotation3D { get => s.startRotation3D; set => s.startRotation3D = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = Math.Max(0, value); }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
        }

        bool loop = true, playOnAwake = true, startRotation3D, startSize3D, emissionEnabled = true, shapeEnabled = true;
        ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        ParticleSystemCullingMode cullingMode = ParticleSystemCullingMode.Automatic;
        MinMaxCurve startSpeed = 5f, startLifetime = 5f, gravityModifier = 0f;
        int maxParticles = 1000;
        Particle[] particles = new Particle[0];

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public bool isPlaying { get; private set; }
        public int particleCount => particles.Length;

        internal override void OnAdded()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (playOnAwake && gameObject.activeInHierarchy) isPlaying = true;
        }
        internal override void CopyState() => particles = (Particle[])particles.Clone();

        public void Play(bool withChildren) { foreach (var s in Systems(withChildren)) s.isPlaying = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particles = new Particle[0];
            }
        }

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        // Keeps a copy of the first `size` particles (at most maxParticles).
        public void SetParticles(Particle[] particles, int size)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), maxParticles));
            this.particles = new Particle[n];
            Array.Copy(particles, this.particles, n);
        }

        public int GetParticles(Particle[] particles)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int n = Math.Min(particles.Length, this.particles.Length);
            Array.Copy(this.particles, particles, n);
            return n;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode { get; set; } = ParticleSystemSortMode.None;
        public bool enableGPUInstancing { get; set; } = true;
        public float minParticleSize { get; set; } = 0f;
        public float maxParticleSize { get; set; } = 0.5f;
        public bool allowRoll { get; set; } = true;
    }
}
