// Stand-in for the Unity engine: not the real Unity engine; just enough for the plug-in to run here.
// Shaders, materials, textures, meshes, renderers, lights, cameras: they keep what is set on them and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0 }
    public enum LightShadows { None = 0 }
    public enum LightRenderMode { Auto = 0 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Trilinear = 2 }
    public enum MotionVectorGenerationMode { Camera = 0 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();

        /// <summary>
        /// Always true here; Unity's isSupported is false for a shader the graphics device cannot
        /// run.
        /// </summary>
        public bool isSupported => true;

        /// <summary>Every shader is available here; one instance per name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader here, whereas Unity's Shader.Find returns null
            // for a name it cannot find.
            if (!_found.TryGetValue(name, out var s) || !s) _found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get; set; }

        /// <summary>The stand-in's shaders have every property.</summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var v) ? v : default;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color32[] _pixels;
        private bool _isReadable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!_white)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var p = new Color32[16];
                    for (int i = 0; i < p.Length; i++) p[i] = new Color32(255, 255, 255, 255);
                    _white.SetPixels32(p);
                }
                return _white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!_isReadable) throw new InvalidOperationException("Texture is not readable.");
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("Array size must be width * height.");
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only the readable flag changes here; Unity's Apply also uploads the pixels to the
            // GPU.
            if (makeNoLongerReadable) _isReadable = false;
        }
    }

    public sealed class Mesh : Object
    {
        private List<Vector3> _vertices = new List<Vector3>();
        private List<Vector3> _normals = new List<Vector3>();
        private List<Vector2> _uv0 = new List<Vector2>();
        private List<Color32> _colors = new List<Color32>();
        private readonly List<int[]> _triangles = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Count;
        public int subMeshCount
        {
            get => _triangles.Count;
            set
            {
                while (_triangles.Count < value) _triangles.Add(new int[0]);
                if (value >= 0 && value < _triangles.Count) _triangles.RemoveRange(value, _triangles.Count - value);
            }
        }

        private void Write()
        {
            if (!isReadable) throw new InvalidOperationException("Not allowed to change a mesh that is not readable.");
        }

        /// <summary>Per-vertex data must match the vertex count, as Unity requires.</summary>
        private void Sized(int count, string what)
        {
            Write();
            if (count != _vertices.Count) throw new ArgumentException($"Mesh.{what} needs {_vertices.Count} elements, got {count}.");
        }

        public void SetVertices(List<Vector3> v)
        {
            Write();
            _vertices = new List<Vector3>(v);
        }

        public void SetNormals(List<Vector3> n)
        {
            Sized(n.Count, "normals");
            _normals = new List<Vector3>(n);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            Sized(uvs.Count, "uv");
            // Channels other than 0 are checked for size but not stored here; Unity keeps UVs for
            // channels 0 to 7.
            if (channel == 0) _uv0 = new List<Vector2>(uvs);
        }

        public void SetColors(List<Color32> c)
        {
            Sized(c.Count, "colors");
            _colors = new List<Color32>(c);
        }

        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true)
        {
            Write();
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            if (tris.Count % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3.");
            foreach (var i in tris)
            {
                if (i < 0 || i >= _vertices.Count) throw new ArgumentException("Triangle index out of range.");
                if (indexFormat == IndexFormat.UInt16 && i > 65535) throw new ArgumentException("Index above 65535 in a 16-bit index buffer.");
            }
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _triangles[submesh] = tris.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>The box around the vertices.</summary>
        public void RecalculateBounds()
        {
            Vector3 min = _vertices.Count > 0 ? _vertices[0] : Vector3.zero, max = min;
            foreach (var p in _vertices)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the readable flag changes here; Unity also sends the mesh data to the GPU.
            if (markNoLongerReadable) isReadable = false;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float intensity { get; set; }
        public float range { get; set; }
        public float spotAngle { get; set; }
        public float innerSpotAngle { get; set; }
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Fixed at 60 with no setter here; Unity's fieldOfView can be set.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>There is no screen here: a fixed height of 1080 pixels.</summary>
        public int pixelHeight { get; } = 1080;

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.all)
                {
                    if (go.tag != "MainCamera" || !go.activeInHierarchy) continue;
                    foreach (var c in go.components) if (c is Camera cam && cam.enabled) return cam;
                }
                return null;
            }
        }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) => material = mat;

        public Material material { get; }
        public int layer { get; set; }
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
        public Camera camera { get; set; }
        public Bounds worldBounds { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Draws nothing: there is no renderer here.</summary>
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld)
        {
            if (rparams.material == null) throw new ArgumentNullException("rparams.material");
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
        }
    }

    public static class Resources
    {
        /// <summary>The stand-in holds none of the game's assets.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
