using System;
using UnityEngine;
namespace Valdaren.Shared
{
    /// <summary>The light textures. Alpha-only on white, so <see cref="ParticleMaterials.SetTint"/> colours them.</summary>
    internal static class GlowTextures
    {
        /// <summary>
        /// A round glow: a Gaussian core, tighter as <paramref name="coreFalloff"/> grows, over a
        /// quadratic halo scaled by <paramref name="halo"/>, faded to nothing at the rim.
        /// </summary>
        public static Texture2D Point(string name, float coreFalloff, float halo, bool keepLoaded)
            => Make(name, keepLoaded, r =>
            {
                // r is the distance from the centre in radius units: 0 at the centre, 1 at the
                // rim, up to √2 in the corners. Beyond the rim edge is 0.
                float edge = Mathf.Clamp01(1f - r);
                // The last factor fades the outer quarter: at r = 0.9 the glow is scaled by 0.4,
                // and from r = 1 it is 0.
                return Mathf.Clamp01(Mathf.Exp(-r * r * coreFalloff) + edge * edge * halo) * Mathf.Clamp01(edge * 4f);
            });

        /// <summary>
        /// A soft disc: full in the middle, easing to nothing between 40% of the radius and the rim.
        /// </summary>
        public static Texture2D Soft(string name, bool keepLoaded)
            => Make(name, keepLoaded, r => (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 1f, r)))
                                         * (0.85f + 0.15f * Mathf.Clamp01(1f - r)));

        public static Texture2D Make(string name, bool keepLoaded, Func<float, float> alphaAt)
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            // Keeps the texture through Resources.UnloadUnusedAssets, for textures that outlive a
            // scene.
            if (keepLoaded) texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Color32[] pixels = new Color32[size * size];
            // 31.5, so the pattern is symmetric across the 64 pixels.
            float center = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - center) / center, ny = (y - center) / center;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    byte a = (byte)(255f * Mathf.Clamp01(alphaAt(r)));
                    // Colour channels equal alpha, so under One/One blending the colour fades with
                    // the alpha.
                    pixels[y * size + x] = new Color32(a, a, a, a);
                }
            }
            texture.SetPixels32(pixels);
            // The CPU copy is dropped after mipmaps are built; the pixels can't be read or
            // rewritten afterwards.
            texture.Apply(true, makeNoLongerReadable: true);
            return texture;
        }
    }
}
