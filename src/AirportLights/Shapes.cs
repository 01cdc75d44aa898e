using System.Collections.Generic;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirportLights
{
    /// <summary>
    /// The pool quad and the glow and pool textures.
    /// </summary>
    internal static class Shapes
    {
        /// <summary>
        /// Unit quad in XZ, facing up, with white vertex colours; each particle's size and
        /// colour scale and tint it.
        /// </summary>
        public static Mesh PoolQuad()
        {
            var data = new MeshData();
            // Corner order is (-,-), (-,+), (+,+), (+,-); the outward direction is up.
            data.Quad(new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f), Vector3.up);

            var mesh = new Mesh { name = "AirportLights Pool" };
            mesh.SetVertices(data.V);
            mesh.SetNormals(data.N);
            mesh.SetUVs(0, data.UV);
            // White, so only each particle's colour and the material tint colour the pool.
            mesh.SetColors(new List<Color32> { new(255, 255, 255, 255), new(255, 255, 255, 255), new(255, 255, 255, 255), new(255, 255, 255, 255) });
            mesh.SetTriangles(data.T, 0);
            mesh.RecalculateBounds();
            // Left readable, because mesh particles need CPU access to the mesh.
            mesh.UploadMeshData(false);
            return mesh;
        }

        /// <summary>
        /// The glow sprite for point lights, from the shared glow texture builder.
        /// </summary>
        public static Texture2D GlowTexture()
        {
            return GlowTextures.Point("AirportLights Glow", 18f, 0.35f, false);
        }

        // 64px, mipmapped and clamped: a soft round pool that falls to zero at its edge,
        // with the same brightness in every channel, alpha included.
        public static Texture2D PoolTexture()
        {
            const int size = 64;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "AirportLights Pool",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };

            var pixels = new Color32[size * size];
            // c = 31.5, between the two middle pixels; x = 0 gives dx = -1.
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Radius as a fraction of the texture's half-width.
                    float dx = (x - c) / c, dy = (y - c) / c;
                    // Clamped, so the corners beyond r = 1 come out as zero.
                    float r = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                    // Squared parabola falling to zero at r = 1, lifted a little toward
                    // the centre.
                    float g = (1f - r * r) * (1f - r * r);
                    // r = 0 gives 1 (255). At r = 0.5 the value is 0.5625 × 0.806 ≈ 0.453, which
                    // is 115. r = 1 gives 0.
                    g *= 0.75f + 0.25f * Mathf.Exp(-r * r * 6f);

                    byte v = (byte)(255f * Mathf.Clamp01(g));
                    // Alpha matches the colour, so the pool fades out in both together.
                    pixels[y * size + x] = new Color32(v, v, v, v);
                }
            }

            t.SetPixels32(pixels);
            // Builds the mip chain and drops the CPU copy, leaving the texture unreadable.
            t.Apply(true, true);
            return t;
        }
    }
}
