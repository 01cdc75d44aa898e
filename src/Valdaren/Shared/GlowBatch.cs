/*
 * Draws many lights as one particle system whose particles the caller writes directly. The usual
 * order is Reserve for capacity, then Ensure to build, then fill Buffer and call Submit with a
 * count and tint each frame. Hide blanks it, and Dispose frees everything. The GameObject and
 * material are rebuilt by Ensure whenever any of them is gone, while the texture is made once by
 * the factory and survives those rebuilds. A sentinel colour makes the first Submit after each
 * build push its tint.
 */
using System;
using UnityEngine;
namespace Valdaren.Shared
{
    /// <summary>
    /// A non-emitting particle system whose particles are written each frame through
    /// <see cref="ParticleSystem.SetParticles(ParticleSystem.Particle[], int)"/>, one billboard per light.
    /// </summary>
    internal sealed class GlowBatch : IDisposable
    {
        private GameObject _go;
        private ParticleSystem _system;
        private ParticleSystemRenderer _renderer;
        private Material _material;
        private Texture2D _texture;
        /// <summary>
        /// The buffer starts empty, so a Submit before Reserve clamps its count to 0.
        /// </summary>
        private ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[0];
        /// <summary>
        /// The −1 red channel is a sentinel that forces the first Submit after a build to set the
        /// tint.
        /// </summary>
        private Color _color = new Color(-1f, 0, 0);
        private readonly string _name;
        private readonly int _queueOffset;
        /// <summary>
        /// The factory is called only while _texture is null, and that texture is destroyed only by
        /// Dispose.
        /// </summary>
        private readonly Func<Texture2D> _makeTexture;

        public GlowBatch(string name, int queueOffset, Func<Texture2D> makeTexture)
        {
            _name = name; _queueOffset = queueOffset; _makeTexture = makeTexture;
        }

        /// <summary>
        /// This is the live array, and Reserve replaces it when it grows, so a reference held
        /// across a Reserve call goes stale.
        /// </summary>
        public ParticleSystem.Particle[] Buffer => _particles;

        public bool Valid => _system != null && _renderer != null && _material != null;

        public string ShaderName => _material != null && _material.shader != null ? _material.shader.name : "none";

        /// <summary>Builds the system and material. Safe to call each frame; rebuilds only when needed.</summary>
        public bool Ensure()
        {
            if (Valid) return true;
            // This clears whatever remains of a partial or destroyed build before starting over.
            DisposeObjects();

            if (_texture == null) _texture = _makeTexture();
            _material = ParticleMaterials.Additive(_name, _texture, _queueOffset);
            // With no usable shader, this returns before any GameObject exists, and Valid stays
            // false so the next call retries.
            if (_material == null) return false;

            _go = new GameObject(_name);
            // The object persists across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

            _system = _go.AddComponent<ParticleSystem>();
            _system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            main.startLifetime = 1000f;
            // This caps the system at the current buffer size, and Reserve raises it later.
            main.maxParticles = Mathf.Max(1, _particles.Length);
            // The system always simulates, so it keeps updating even when nothing is visible.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var emission = _system.emission; emission.enabled = false;
            var shape = _system.shape; shape.enabled = false;

            _renderer = _go.GetComponent<ParticleSystemRenderer>();
            _renderer.renderMode = ParticleSystemRenderMode.Billboard;
            _renderer.alignment = ParticleSystemRenderSpace.View;
            _renderer.sortMode = ParticleSystemSortMode.None;
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            _renderer.allowRoll = false;
            _renderer.minParticleSize = 0f;
            _renderer.maxParticleSize = 1f;

            // Hidden until the first submit.
            _renderer.enabled = false;
            // Play is called here without children.
            _system.Play(false);
            return true;
        }

        /// <summary>Grows the buffer to hold at least <paramref name="capacity"/> lights (64 minimum); its contents are reset.</summary>
        public void Reserve(int capacity)
        {
            capacity = Mathf.Max(64, capacity);
            if (_particles.Length >= capacity) return;
            // Sizes round up to a power of two through 4096 and to a multiple of 2048 above that.
            // For example, 100 becomes 128, and 5000 becomes (5000+2047)/2048*2048 = 6144.
            ParticleSystem.Particle[] next = new ParticleSystem.Particle[capacity <= 4096 ? Mathf.NextPowerOfTwo(capacity) : (capacity + 2047) / 2048 * 2048];
            for (int i = 0; i < next.Length; i++)
            {
                // Each slot gets long-lived, unit-size, white defaults, so a caller that writes
                // only positions still gets visible particles.
                next[i].startLifetime = 1000f;
                next[i].remainingLifetime = 1000f;
                next[i].startSize = 1f;
                next[i].startColor = new Color32(255, 255, 255, 255);
            }
            _particles = next;
            // Without raising maxParticles, SetParticles would be held to the old cap.
            if (_system != null)
            {
                var main = _system.main;
                main.maxParticles = next.Length;
            }
        }

        /// <summary>Submits <paramref name="count"/> particles from <see cref="Buffer"/>, tinted by <paramref name="tint"/>.</summary>
        public void Submit(int count, Color tint)
        {
            if (!Valid) return;
            // A non-positive count hides the renderer instead of submitting an empty set.
            if (count <= 0) { Hide(); return; }

            // Particles are in local space, so the object must stay at the origin for their
            // positions to act as world positions.
            if (_go.transform.position != Vector3.zero) _go.transform.position = Vector3.zero;
            if (!_system.isPlaying) _system.Play(false);

            // The count is clamped so it never reads past the buffer.
            count = Mathf.Clamp(count, 0, _particles.Length);
            Sanitize(count);
            _system.SetParticles(_particles, count);

            // The material is written only when the tint changes, not every frame.
            if (tint != _color)
            {
                _color = tint;
                ParticleMaterials.SetTint(_material, tint);
            }
            if (!_renderer.enabled) _renderer.enabled = true;
        }

        private void Sanitize(int count)
        {
            // Out-of-range or non-finite particles are collapsed to nothing.
            for (int i = 0; i < count; i++)
            {
                Vector3 p = _particles[i].position;
                Vector3 s = _particles[i].startSize3D;
                // NaN fails both comparisons and infinities fail one, so either collapses the
                // particle just like a position beyond 1e7 or a size beyond 1e6.
                if (!Sane(p.x, 1e7f) || !Sane(p.y, 1e7f) || !Sane(p.z, 1e7f)
                    || !Sane(s.x, 1e6f) || !Sane(s.y, 1e6f) || !Sane(s.z, 1e6f))
                {
                    _particles[i].position = Vector3.zero;
                    _particles[i].startSize = 0f;
                }
            }
        }

        private static bool Sane(float v, float limit) => v > -limit && v < limit;

        public void Hide()
        {
            if (_renderer != null && _renderer.enabled)
            {
                _renderer.enabled = false;
                // This also clears the system's live particles.
                if (_system != null) _system.SetParticles(_particles, 0);
            }
        }

        private void DisposeObjects()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _go = null; _system = null; _renderer = null; _material = null;
            // Resetting the sentinel makes a rebuilt material receive the tint again.
            _color = new Color(-1f, 0, 0);
        }

        /// <summary>
        /// After Dispose, a later Ensure would call the factory for a fresh texture.
        /// </summary>
        public void Dispose() { DisposeObjects(); if (_texture != null) UnityEngine.Object.Destroy(_texture); _texture = null; }
    }
}
