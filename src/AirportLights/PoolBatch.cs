/*
 * Keeps one persistent particle system that draws glow pools as particles rendered with a quad
 * mesh. Ensure builds the GameObject, system, renderer and material, or rebuilds them when any is
 * gone, but keeps the quad mesh and pool texture across rebuilds. Reserve sizes the particle array
 * that callers fill through Buffer, and Submit then pushes the first count particles and the tint.
 * Dispose also destroys the mesh and texture.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirportLights
{
    /// <summary>
    /// One particle system that draws a batch of ground glow pools. Each particle is one
    /// flat quad carrying the pool texture; the caller fills <see cref="Buffer"/> and
    /// submits a count and a tint. Blended, unshadowed, and hidden while nothing is
    /// submitted.
    /// </summary>
    internal sealed class PoolBatch : IDisposable
    {
        private GameObject _go;
        private ParticleSystem _system;
        private ParticleSystemRenderer _renderer;
        private ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[0];
        private Material _material;
        private Mesh _mesh;
        private Texture2D _texture;
        private Color _color = new Color(-1f, 0f, 0f); // forces the first tint apply

        /// <summary>
        /// Callers write particles straight into this array. After a Reserve that grows it, Buffer
        /// returns a different array, so a reference held from before the call must be fetched
        /// again.
        /// </summary>
        public ParticleSystem.Particle[] Buffer => _particles;

        public bool Valid
        {
            get
            {
                // True only when the system, renderer, material and mesh all exist and none has
                // been destroyed. The texture is not checked.
                return _system != null && !_system.Equals(null)
                    && _renderer != null && !_renderer.Equals(null)
                    && _material != null && !_material.Equals(null)
                    && _mesh != null && !_mesh.Equals(null);
            }
        }

        /// <summary>
        /// Creates and starts the container on first use, rebuilding fully if any of it
        /// went away (scene reload). False when the material can't be built.
        /// </summary>
        public bool Ensure()
        {
            if (Valid)
                return true;

            // Destroys any leftover GameObject and material before rebuilding. It also resets the
            // stored tint, so the next Submit applies its tint to the new material.
            DisposeObjects();

            if (_mesh == null || _mesh.Equals(null))
                _mesh = Shapes.PoolQuad();
            if (_texture == null || _texture.Equals(null))
                _texture = Shapes.PoolTexture();

            // Blended, in the transparent queue, so the pools draw over the runway after
            // the opaque geometry.
            _material = Valdaren.Shared.ParticleMaterials.Create("AirportLights Pools", _texture, additive: true, renderQueue: 3005);
            // Nothing has been created yet at this point, so Valid stays false and the next Ensure
            // tries again.
            if (_material == null)
                return false;

            _go = new GameObject("AirportLights Pools");
            // Marks the container to survive scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

            _system = _go.AddComponent<ParticleSystem>();
            // Stops the system and clears its particles so it can be configured before Play.
            _system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            // The long start lifetime, together with the lifetimes Reserve writes, keeps the
            // submitted particles alive between submits.
            main.startLifetime = 1000f;
            main.startRotation3D = true;
            main.startSize3D = true;
            // At least one, because the buffer may still be empty before the first Reserve.
            // Reserve raises this limit later.
            main.maxParticles = Mathf.Max(1, _particles.Length);
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            ParticleSystem.EmissionModule emission = _system.emission;
            // With emission and shape off, particles come only from SetParticles.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = _system.shape;
            shape.enabled = false;

            _renderer = _go.GetComponent<ParticleSystemRenderer>();
            _renderer.renderMode = ParticleSystemRenderMode.Mesh;
            _renderer.mesh = _mesh;
            _renderer.alignment = ParticleSystemRenderSpace.World;
            _renderer.sortMode = ParticleSystemSortMode.None;
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _renderer.enableGPUInstancing = false;
            _renderer.minParticleSize = 0f;
            _renderer.maxParticleSize = 1f;
            // Stays hidden until a Submit with a positive count.
            _renderer.enabled = false;

            _system.Play(false);
            return true;
        }

        /// <summary>Grows the backing buffer to at least <paramref name="capacity"/> elements.</summary>
        public void Reserve(int capacity)
        {
            // Never below 16 and never shrinks. For example, Reserve(10) gives 16, and a later
            // Reserve(12) keeps that array.
            capacity = Mathf.Max(16, capacity);
            if (_particles.Length >= capacity)
                return;

            // The old contents are not copied. Every element starts with the long lifetime, unit
            // size and white, so callers must refill the buffer after it grows.
            var array = new ParticleSystem.Particle[capacity];
            for (int i = 0; i < array.Length; i++)
            {
                array[i].startLifetime = 1000f;
                array[i].remainingLifetime = 1000f;
                array[i].startSize3D = Vector3.one;
                array[i].startColor = new Color32(255, 255, 255, 255);
            }
            _particles = array;

            if (_system != null && !_system.Equals(null))
            {
                ParticleSystem.MainModule main = _system.main;
                main.maxParticles = capacity;
            }
        }

        /// <summary>
        /// Draws the first <paramref name="count"/> elements of the buffer with the given
        /// tint; nothing to draw hides the batch.
        /// </summary>
        public void Submit(int count, Color tint)
        {
            if (!Valid)
                return;

            if (count <= 0)
            {
                Hide();
                return;
            }

            // The system simulates in local space, so particle positions act as world positions
            // only while the container sits at the origin.
            if (_go.transform.position != Vector3.zero)
                _go.transform.position = Vector3.zero;
            if (!_system.isPlaying)
                _system.Play(false);

            // The count is capped at the buffer length, so a count of 40 with a 32-element buffer
            // draws 32.
            _system.SetParticles(_particles, Mathf.Clamp(count, 0, _particles.Length));

            if (tint != _color)
            {
                _color = tint;
                Valdaren.Shared.ParticleMaterials.SetTint(_material, tint);
            }
            if (!_renderer.enabled)
                _renderer.enabled = true;
        }

        public void Hide()
        {
            // Particles are cleared only when the renderer goes from enabled to disabled. Repeated
            // calls do nothing.
            if (_renderer == null || !_renderer.enabled)
                return;

            _renderer.enabled = false;
            if (_system != null)
                _system.SetParticles(_particles, 0);
        }

        private void DisposeObjects()
        {
            if (_go != null)
                UnityEngine.Object.Destroy(_go);
            if (_material != null)
                UnityEngine.Object.Destroy(_material);
            _go = null;
            _system = null;
            _renderer = null;
            _material = null;
            _color = new Color(-1f, 0f, 0f);
        }

        /// <summary>
        /// Unlike a rebuild in Ensure, this also destroys the mesh and texture. A later Ensure
        /// recreates them.
        /// </summary>
        public void Dispose()
        {
            DisposeObjects();
            if (_mesh != null)
                UnityEngine.Object.Destroy(_mesh);
            if (_texture != null)
                UnityEngine.Object.Destroy(_texture);
            _mesh = null;
            _texture = null;
        }
    }
}
