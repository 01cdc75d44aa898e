using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirportLights
{
    /// <summary>
    /// The physical structures under the airport lights: the approach-light bars on their
    /// poles, the towers, the flood poles and the PAPI housings.
    ///
    /// Each airport's structures are one mesh at one GameObject parked at the airport's own
    /// position; every position inside the mesh is relative to the airport, so the mesh
    /// stays small. The whole thing is shadow-casting opaque geometry. A PAPI is the game's
    /// own housing model, or four plain boxes where that model can't be loaded.
    /// </summary>
    internal sealed class Props : IDisposable
    {
        private const string PapiPrefabPath = "Flight/WorldObjects/Structures/PapiLightArray";

        private readonly Dictionary<Airport, GameObject> _containers = new();
        private readonly Dictionary<Airport, Mesh> _meshes = new();
        private GameObject _root;
        private Material _metal;

        // The PAPI housing is the game's own model; where there's nothing at its path
        // the bars hang between plain boxes.
        private GameObject _papiPrefab;
        private bool _papiLoaded;
        private bool _materialFailed;

        /// <summary>
        /// Builds each airport's structures where its lights exist as lights, and takes
        /// them down again where they are hidden. One airport per call, so a rebuild is
        /// spread over several frames.
        /// </summary>
        public void Update(List<Airport> airports, bool visible)
        {
            // A root destroyed from outside, for example by a scene unload, compares equal to null
            // here, so the whole set of structures is rebuilt.
            if (_root == null || _root.Equals(null))
            {
                // Clear drops the stale dictionary entries and destroys the meshes, which do not
                // go away with their GameObjects.
                Clear();
                _root = new GameObject("AirportLights Props");

                // A new root means the structures built under the old one are gone.
                foreach (Airport other in airports)
                    other.PropsDirty = true;
            }
            if (_root.activeSelf != visible)
                _root.SetActive(visible);

            // While hidden nothing is built; dirty airports stay dirty until the structures are
            // visible again.
            if (!visible)
                return;

            // Kept clear of the floating origin so a big jump is rendered rigidly.
            var offset = -Survey.Offset;
            if (_root.transform.position != offset)
                _root.transform.position = offset;

            foreach (Airport ap in airports)
            {
                if (!ap.PropsDirty)
                    continue;

                // Load the PAPI prefab on this call and build on the next one.
                if (!_papiLoaded && ap.Props.Exists(x => x.Kind == PropKind.Papi))
                {
                    // PropsDirty is still set, so the same airport is built on the next call. The
                    // model is looked up at most once, because _papiLoaded is set even when the
                    // load fails.
                    LoadPapiPrefab();
                    return;
                }

                // Cleared before building, so a build that throws is not retried every frame; its
                // error is logged once per airport name.
                ap.PropsDirty = false;
                try { Build(ap); }
                catch (Exception e)
                {
                    Plugin.LogOnce("props-" + ap.Def.Name, $"Airport Lights: building the structures at {ap.Def.Name} failed: {e}");
                }
                // At most one airport is built per call, whether or not its build succeeded.
                return;
            }
        }

        private void Build(Airport ap)
        {
            // Destroying the old container also takes its PAPI instances with it. The mesh needs
            // its own Destroy.
            if (_containers.TryGetValue(ap, out GameObject old) && old != null)
                UnityEngine.Object.Destroy(old);
            // The entry is removed even when the old object was already destroyed elsewhere.
            _containers.Remove(ap);
            DestroyMesh(ap);

            // Where the game's own lights are in use, or there is nothing to put up, the
            // airport gets no structures.
            if (ap.GameLights || ap.Props.Count == 0)
                return;

            Vector3 centre = ap.Centre;
            var go = new GameObject("AirportLights " + ap.Def.Name);
            go.transform.SetParent(_root.transform, false);
            // Positions inside the container are relative to this point, which keeps mesh
            // coordinates near zero.
            go.transform.localPosition = centre;
            _containers[ap] = go;

            var data = new MeshData();
            foreach (PropSpec p in ap.Props)
            {
                // Relative to the airport's centre, turned to the prop's heading.
                Vector3 local = p.Foot - centre;
                Matrix4x4 pose = Matrix4x4.TRS(local, Quaternion.Euler(0f, p.Heading, 0f), Vector3.one);

                switch (p.Kind)
                {
                    case PropKind.Tower:
                    {
                        // An open lattice: four legs, horizontal rings up the run, a
                        // platform on top and a mast above it.
                        float h = p.Height;
                        // Legs are 0.14 wide at the corners of a 1.2 m square; the leg at x = -0.6
                        // spans -0.67 to -0.53.
                        foreach ((float x, float z) in new[] { (-0.6f, -0.6f), (0.6f, -0.6f), (0.6f, 0.6f), (-0.6f, 0.6f) })
                            data.Box(pose, new Vector3(x - 0.07f, 0f, z - 0.07f), new Vector3(x + 0.07f, h, z + 0.07f));
                        // Rings are placed every 3 m below h - 1. For h = 10 that gives rings at 3
                        // and 6, because 9 is not below 9.
                        for (float y = 3f; y < h - 1f; y += 3f)
                            data.Box(pose, new Vector3(-0.65f, y, -0.65f), new Vector3(0.65f, y + 0.08f, 0.65f));
                        // A 1.8 m square platform 0.1 thick at the top, then a 0.5 m mast rising
                        // 0.9 above it.
                        data.Box(pose, new Vector3(-0.9f, h - 0.1f, -0.9f), new Vector3(0.9f, h, 0.9f));
                        data.Box(pose, new Vector3(-0.25f, h, -0.25f), new Vector3(0.25f, h + 0.9f, 0.25f));
                        break;
                    }
                    case PropKind.FloodPole:
                    {
                        // A post, a cross-arm and the flood heads on it.
                        float h = p.Height;
                        data.Box(pose, new Vector3(-0.14f, 0f, -0.14f), new Vector3(0.14f, h, 0.14f));
                        // The cross-arm is 2.2 m long, sitting 0.30 to 0.45 below the top of the
                        // post.
                        data.Box(pose, new Vector3(-1.1f, h - 0.45f, -0.08f), new Vector3(1.1f, h - 0.30f, 0.08f));
                        foreach (float x in new[] { -0.7f, 0.7f })
                            data.Box(pose, new Vector3(x - 0.3f, h - 0.55f, 0.1f), new Vector3(x + 0.3f, h - 0.05f, 0.45f));
                        break;
                    }
                    case PropKind.AlsBar:
                    {
                        // A centre pole, two more under the longer bars, and the crossbar
                        // the lights sit on.
                        float h = p.Height;
                        float hs = p.HalfSpan;
                        // The pole reaches h - 0.05, just through the crossbar, which runs from h
                        // - 0.2 to h - 0.1.
                        data.Box(pose, new Vector3(-0.06f, 0f, -0.06f), new Vector3(0.06f, h - 0.05f, 0.06f));
                        // Only bars with a half-span over 4 m get outer poles, at three quarters
                        // of the span. For hs = 6 they stand at ±4.5 under a 12.4 m bar, which
                        // overhangs 0.2 at each end.
                        if (hs > 4f)
                            foreach (float x in new[] { -hs * 0.75f, hs * 0.75f })
                                data.Box(pose, new Vector3(x - 0.06f, 0f, -0.06f), new Vector3(x + 0.06f, h - 0.05f, 0.06f));
                        data.Box(pose, new Vector3(-hs - 0.2f, h - 0.2f, -0.05f), new Vector3(hs + 0.2f, h - 0.1f, 0.05f));
                        break;
                    }
                    case PropKind.Papi:
                        // The model instance goes under the container, not into the mesh. The
                        // fallback boxes at s = 1 are 1.2 wide, 0.8 deep and 1.7 tall; the outer
                        // one spans x 13.4 to 14.6.
                        if (!Papi(go.transform, local, p.Heading, p.Scale))
                            foreach (float x in new[] { -14f, -4f, 4f, 14f })
                            {
                                float s = p.Scale;
                                data.Box(pose, new Vector3(x * s - 0.6f * s, 0f, -0.4f * s),
                                                new Vector3(x * s + 0.6f * s, 1.7f * s, 0.4f * s));
                            }
                        break;
                }
            }

            // With no geometry no material is created. If the material fails, PAPI model instances
            // placed above stay up without the mesh.
            if (data.Count > 0 && EnsureMaterial())
            {
                var structures = new GameObject("Structures");
                structures.transform.SetParent(go.transform, false);
                Mesh mesh = data.ToMesh("AirportLights Structures " + ap.Def.Name);
                // Tracked so DestroyMesh and Clear can free it.
                _meshes[ap] = mesh;

                var f = structures.AddComponent<MeshFilter>();
                f.sharedMesh = mesh;
                var mr = structures.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _metal;

                // Shadow-casting opaque geometry; the lights' own pool draws after opaques.
                mr.shadowCastingMode = ShadowCastingMode.On;
                mr.receiveShadows = true;
                mr.lightProbeUsage = LightProbeUsage.Off;
            }
        }

        // ----- PAPIs ----------------------------------------------------------

        private void LoadPapiPrefab()
        {
            if (_papiLoaded)
                return;
            // Set before loading, so a load that throws or finds nothing is never repeated.
            _papiLoaded = true;
            try { _papiPrefab = Resources.Load<GameObject>(PapiPrefabPath); }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't load the PAPI housings ({PapiPrefabPath}): {e.Message}"); }
            if (_papiPrefab == null)
                Plugin.Log.LogWarning($"No PAPI housing model at {PapiPrefabPath}; plain boxes instead.");
        }

        /// <summary>
        /// Places an instance of the game's PAPI housing model under the airport, with its
        /// colliders stripped. False when the model isn't available.
        /// </summary>
        private bool Papi(Transform parent, Vector3 local, float heading, float scale)
        {
            // No-op when Update has already loaded the model.
            LoadPapiPrefab();
            if (_papiPrefab == null)
                return false;

            GameObject papi = UnityEngine.Object.Instantiate(_papiPrefab, parent, false);
            papi.name = "PAPI";
            // The housing is visual only. Destroy is deferred to the end of the frame.
            foreach (Collider c in papi.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);

            papi.transform.localPosition = local;
            papi.transform.localRotation = Quaternion.Euler(0f, heading, 0f);
            papi.transform.localScale = Vector3.one * scale;
            // Activated in case the model is stored inactive.
            papi.SetActive(true);
            return true;
        }

        private bool EnsureMaterial()
        {
            if (_metal != null && !_metal.Equals(null))
                return true;
            // Failure sticks: the shaders are not searched again and the warning appears once.
            if (_materialFailed)
                return false;

            _metal = SurfaceMaterials.Lit("AirportLights Metal", new Color(0.55f, 0.56f, 0.58f), 0.30f, 0.40f);
            if (_metal == null)
            {
                _materialFailed = true;
                Plugin.Log.LogWarning("No usable shader for the light structures; only the lights are drawn.");
                return false;
            }
            return true;
        }

        private void DestroyMesh(Airport ap)
        {
            if (_meshes.TryGetValue(ap, out Mesh m) && m != null)
                UnityEngine.Object.Destroy(m);
            _meshes.Remove(ap);
        }

        /// <summary>Destroys every airport's structures and the root, keeping the material.</summary>
        public void Clear()
        {
            foreach (GameObject go in _containers.Values)
                if (go != null && !go.Equals(null))
                    UnityEngine.Object.Destroy(go);
            _containers.Clear();

            foreach (Mesh m in _meshes.Values)
                if (m != null && !m.Equals(null))
                    UnityEngine.Object.Destroy(m);
            _meshes.Clear();

            if (_root != null && !_root.Equals(null))
                UnityEngine.Object.Destroy(_root);
            // A null root makes the next Update rebuild and mark every airport dirty.
            _root = null;
        }

        /// <summary>
        /// Destroys the structures and the shared structures material.
        /// </summary>
        public void Dispose()
        {
            Clear();
            // The material survives Clear and is freed only here.
            if (_metal != null && !_metal.Equals(null))
                UnityEngine.Object.Destroy(_metal);
            _metal = null;
        }
    }
}
