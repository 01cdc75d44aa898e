using BepInEx.Logging;
using UnityEngine;
namespace Valdaren.Shared
{
    /// <summary>
    /// Materials for custom <see cref="ParticleSystemRenderer"/>s, built on the first supported unlit
    /// particle shader found by name.
    /// </summary>
    internal static class ParticleMaterials
    {
        /// <summary>Unlit particle shaders, first supported match wins.</summary>
        private static readonly string[] ShaderNames =
        {
            "Universal Render Pipeline/Particles/Unlit",
            "Legacy Shaders/Particles/Additive",
            "Particles/Additive",
            "Sprites/Default",
        };

        /// <summary>
        /// The chosen shader is logged only for the first material built.
        /// </summary>
        private static bool _loggedShader;

        /// <summary>
        /// A transparent particle material, additive or alpha-blended, at the given render queue.
        /// Null when no listed shader is available.
        /// </summary>
        public static Material Create(string name, Texture texture, bool additive, int renderQueue)
        {
            Shader shader = null;
            foreach (string shaderName in ShaderNames)
            {
                // Find gives null for shaders not included in the build; isSupported rules out
                // ones the current GPU can't run.
                Shader found = Shader.Find(shaderName);
                if (found != null && found.isSupported) { shader = found; break; }
            }
            if (shader == null)
            {
                // Logged once per session, but every call still returns null, so callers must
                // expect it each time.
                SharedLog.Once("particle-shader", "No usable particle shader found; the lights can't be drawn.", LogLevel.Error);
                return null;
            }
            if (!_loggedShader)
            {
                _loggedShader = true;
                SharedLog.Source.LogInfo("Light shader: " + shader.name);
            }

            Material m = new Material(shader) { name = name };

            // A white texture leaves the colour entirely to the tint.
            if (texture == null) texture = Texture2D.whiteTexture;
            // URP's particle shader reads _BaseMap and the legacy shaders read _MainTex; both are
            // set so either works.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", texture);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);

            // Transparent surface; additive or alpha-blended by the flag.
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", additive ? 2f : 0f);
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // With the flag, colour is added (One, One) and depth isn't written, so overlapping
            // glows brighten each other rather than hiding one another; without it, colour is
            // blended by alpha (SrcAlpha, OneMinusSrcAlpha).
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_SrcBlendAlpha")) m.SetFloat("_SrcBlendAlpha", additive ? (float)UnityEngine.Rendering.BlendMode.Zero : (float)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_DstBlendAlpha")) m.SetFloat("_DstBlendAlpha", additive ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", additive ? 0f : 1f);
            // Culling off, so a billboard is drawn whichever face the camera sees.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);

            // Optional particle features off.
            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0f);
            if (m.HasProperty("_FlipbookBlending")) m.SetFloat("_FlipbookBlending", 0f);
            if (m.HasProperty("_SoftParticlesEnabled")) m.SetFloat("_SoftParticlesEnabled", 0f);
            if (m.HasProperty("_CameraFadingEnabled")) m.SetFloat("_CameraFadingEnabled", 0f);
            if (m.HasProperty("_DistortionEnabled")) m.SetFloat("_DistortionEnabled", 0f);

            // At runtime, setting properties doesn't switch shader variants, so the keywords are
            // set by hand to match.
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            foreach (string k in new[] { "_ALPHAPREMULTIPLY_ON", "_ALPHAMODULATE_ON", "_ALPHATEST_ON",
                    "_FLIPBOOKBLENDING_ON", "_SOFTPARTICLES_ON", "_FADING_ON", "_DISTORTION_ON",
                    "_COLOROVERLAY_ON", "_COLORCOLOR_ON", "_COLORADDSUBDIFF_ON", "_NORMALMAP", "_EMISSION" })
                m.DisableKeyword(k);

            m.SetOverrideTag("RenderType", "Transparent");
            // 3000 is Unity's Transparent queue; Additive's default offset draws these after
            // ordinary transparents at 3010.
            m.renderQueue = renderQueue;
            m.enableInstancing = false;
            return m;
        }

        public static Material Additive(string name, Texture texture, int queueOffset = 10)
            => Create(name, texture, additive: true, 3000 + queueOffset);

        /// <summary>Tints a material whatever shader it's using — a shader without the property is skipped.</summary>
        public static void SetTint(Material m, Color tint)
        {
            if (m == null) return;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            // Legacy additive particle shaders double _TintColor, so it is halved to match the
            // others.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint * 0.5f);
        }
    }
}
