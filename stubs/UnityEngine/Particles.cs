// Stand-in for the Unity engine: not the real Unity engine; just enough for the plug-in to run here.
// ParticleSystem keeps its settings and the particles given to it; nothing is simulated or drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Particle system types that only keep state: Play and Stop just set isPlaying on this system
    /// or, with children, on every system beneath it; Stop with StopEmittingAndClear also empties
    /// the kept particles; and SetParticles and GetParticles copy arrays in and out.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemSimulationSpace { Local = 0 }
    public enum ParticleSystemScalingMode { Local = 1 }
    public enum ParticleSystemCullingMode { AlwaysSimulate = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Mesh = 4 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1 }
    public enum ParticleSystemSortMode { None = 0 }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Only a constant value is kept in this stub, while Unity's MinMaxCurve also has curve and
        /// random-between modes.
        /// </summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { this.constant = constant; }
            public float constant { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Particle
        {
            private Vector3 _size3D;
            public Vector3 position { get; set; }
            public Vector3 rotation3D { get; set; }
            /// <summary>One value with <see cref="startSize3D"/>: setting it sets all three axes.</summary>
            public float startSize { get => _size3D.x; set => _size3D = new Vector3(value, value, value); }
            public Vector3 startSize3D { get => _size3D; set => _size3D = value; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        /// <summary>Writes through to its system, as in Unity.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public bool loop { get => _system._loop; set => _system._loop = value; }
            public bool playOnAwake { get => _system._playOnAwake; set => _system._playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _system._simulationSpace; set => _system._simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => _system._scalingMode; set => _system._scalingMode = value; }
            public MinMaxCurve startSpeed { get => _system._startSpeed; set => _system._startSpeed = value; }
            public MinMaxCurve startLifetime { get => _system._startLifetime; set => _system._startLifetime = value; }
            public MinMaxCurve gravityModifier { get => _system._gravityModifier; set => _system._gravityModifier = value; }
            public bool startRotation3D { get => _system._startRotation3D; set => _system._startRotation3D = value; }
            public bool startSize3D { get => _system._startSize3D; set => _system._startSize3D = value; }
            public int maxParticles { get => _system._maxParticles; set => _system._maxParticles = Math.Max(0, value); }
            public ParticleSystemCullingMode cullingMode { get => _system._cullingMode; set => _system._cullingMode = value; }
        }

        /// <summary>Writes through to its system, as in Unity.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem _system;
            internal EmissionModule(ParticleSystem system) { _system = system; }
            public bool enabled { get => _system._emissionEnabled; set => _system._emissionEnabled = value; }
        }

        /// <summary>Writes through to its system, as in Unity.</summary>
        public struct ShapeModule
        {
            private readonly ParticleSystem _system;
            internal ShapeModule(ParticleSystem system) { _system = system; }
            public bool enabled { get => _system._shapeEnabled; set => _system._shapeEnabled = value; }
        }

        private bool _loop;
        private bool _playOnAwake = true;
        private bool _startRotation3D;
        private bool _startSize3D;
        private bool _emissionEnabled;
        private bool _shapeEnabled;
        private ParticleSystemSimulationSpace _simulationSpace;
        private ParticleSystemScalingMode _scalingMode;
        private ParticleSystemCullingMode _cullingMode;
        private MinMaxCurve _startSpeed;
        private MinMaxCurve _startLifetime;
        private MinMaxCurve _gravityModifier;
        private int _maxParticles = 1000;
        private Particle[] _particles = new Particle[0];

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public bool isPlaying { get; private set; }
        public int particleCount => _particles.Length;

        internal override void OnAdded()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            if (_playOnAwake && gameObject.activeInHierarchy) isPlaying = true;
        }
        internal override void CopyState() => _particles = (Particle[])_particles.Clone();

        public void Play(bool withChildren)
        {
            foreach (var s in Systems(withChildren)) s.isPlaying = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Systems(withChildren))
            {
                s.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s._particles = new Particle[0];
            }
        }

        private ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>Keeps a copy of the first <paramref name="size"/> particles (at most maxParticles).</summary>
        public void SetParticles(Particle[] particles, int size)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), _maxParticles));
            // Particles set here never age: no frame lowers remainingLifetime or removes them,
            // unlike Unity, where the simulation advances particles and kills them when their
            // lifetime runs out.
            _particles = new Particle[n];
            Array.Copy(particles, _particles, n);
        }

        public int GetParticles(Particle[] particles)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int n = Math.Min(particles.Length, _particles.Length);
            Array.Copy(_particles, particles, n);
            return n;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public bool enableGPUInstancing { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; }
        public bool allowRoll { get; set; }
    }
}
