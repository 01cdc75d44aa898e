// Stand-in for the Unity engine: not the real Unity engine; just enough for the plug-in to run here.
// Shaders, materials, textures, meshes, renderers, lights, cameras: they keep what is set on them and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6,
        DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10
    }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public sealed class Shader : Object
    {
        public bool isSupported => true;
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        // Every shader is available here; one instance per name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || !s) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        HashSet<string> keywords = new HashSet<string>();
        Dictionary<string, string> tags = new Dictionary<string, string>();
        int _renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }
        internal override void CopyState()
        {
            colors = new Dictionary<string, Color>(colors); floats = new Dictionary<string, float>(floats);
            textures = new Dictionary<string, Texture>(textures); keywords = new HashSet<string>(keywords);
            tags = new Dictionary<string, string>(tags);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get => _renderQueue < 0 ? 2000 : _renderQueue; set => _renderQueue = value; }

        // The stand-in's shaders have every property.
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var v) ? v : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        static Texture2D white;
        bool isReadable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            pixels = new Color32[width * height];
        }
        internal override void CopyState() => pixels = (Color32[])pixels.Clone();

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var p = new Color32[16];
                    for (int i = 0; i < p.Length; i++) p[i] = new Color32(255, 255, 255, 255);
                    white.SetPixels32(p);
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture is not readable.");
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must be width * height.");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class Mesh : Object
    {
        List<Vector3> vertices_ = new List<Vector3>(), normals_ = new List<Vector3>();
        List<Vector2> uv0 = new List<Vector2>();
        List<Color32> colors_ = new List<Color32>();
        List<int[]> triangles = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => vertices_.Count;
        public int subMeshCount
        {
            get => triangles.Count;
            set { while (triangles.Count < value) triangles.Add(new int[0]); if (value >= 0 && value < triangles.Count) triangles.RemoveRange(value, triangles.Count - value); }
        }

        internal override void CopyState()
        {
            vertices_ = new List<Vector3>(vertices_); normals_ = new List<Vector3>(normals_); uv0 = new List<Vector2>(uv0);
            colors_ = new List<Color32>(colors_); triangles = triangles.ConvertAll(t => (int[])t.Clone());
        }

        void Write() { if (!isReadable) throw new InvalidOperationException("Not allowed to change a mesh that is not readable."); }

        public void SetVertices(List<Vector3> v) { Write(); vertices_ = new List<Vector3>(v); }
        // Per-vertex data must match the vertex count, as Unity requires.
        void Sized(int count, string what) { Write(); if (count != vertices_.Count) throw new ArgumentException($"Mesh.{what} needs {vertices_.Count} elements, got {count}."); }
        public void SetNormals(List<Vector3> n) { Sized(n.Count, "normals"); normals_ = new List<Vector3>(n); }
        public void SetUVs(int channel, List<Vector2> uvs) { Sized(uvs.Count, "uv"); if (channel == 0) uv0 = new List<Vector2>(uvs); }
        public void SetColors(List<Color32> c) { Sized(c.Count, "colors"); colors_ = new List<Color32>(c); }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true)
        {
            Write();
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            if (tris.Count % 3 != 0) throw new ArgumentException("Triangle index count must be a multiple of 3.");
            foreach (var i in tris)
            {
                if (i < 0 || i >= vertices_.Count) throw new ArgumentException("Triangle index out of range.");
                if (indexFormat == IndexFormat.UInt16 && i > 65535) throw new ArgumentException("Index above 65535 in a 16-bit index buffer.");
            }
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            triangles[submesh] = tris.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        // The box around the vertices.
        public void RecalculateBounds()
        {
            Vector3 min = vertices_.Count > 0 ? vertices_[0] : Vector3.zero, max = min;
            foreach (var p in vertices_) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        // Settable here, since there is no screen.
        public int pixelHeight { get; set; } = 1080;

        // The first enabled camera on an active object tagged "MainCamera".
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
        public RenderParams(Material mat)
        {
            material = mat; layer = 0; receiveShadows = true; shadowCastingMode = ShadowCastingMode.On;
            lightProbeUsage = LightProbeUsage.BlendProbes; reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            motionVectorMode = MotionVectorGenerationMode.Camera; camera = null;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
        }
        public Material material { get; set; }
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
        // Draws nothing: there is no renderer here.
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld)
        {
            if (rparams.material == null) throw new ArgumentNullException("rparams.material");
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
        }
    }

    public static class Resources
    {
        // The stand-in holds none of the game's assets.
        public static T Load<T>(string path) where T : Object => null;
    }
}
