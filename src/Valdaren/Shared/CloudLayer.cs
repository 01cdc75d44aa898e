using Assets.Scripts.Environment;
using Assets.Scripts.Flight;
using Enviro;
using UnityEngine;
namespace Valdaren.Shared
{
    /// <summary>
    /// The cloud layer's coverage and heights, read from the environment and, where available, from
    /// Enviro's first volumetric cloud layer.
    /// </summary>
    internal struct CloudLayer
    {
        /// <summary>The layer's coverage; Enviro's own figure when it could be read. −1 if unread.</summary>
        public float Raw;

        /// <summary>The environment's coverage figure. −1 if unread.</summary>
        public float Target;

        /// <summary><see cref="ToCover"/> of <see cref="Raw"/>.</summary>
        public float Cover;

        /// <summary>The layer's base height, metres.</summary>
        public float Bottom;

        /// <summary>The top of the layer, metres; at least 100 m above the base.</summary>
        public float Top;
        /// <summary>
        /// True only when Enviro's layer was read; Bottom and Top then come from Enviro too.
        /// </summary>
        public bool FromEnviro;

        /// <summary>
        /// Coverage mapped to 0..1: 0 at −0.6 and below, 1 at 0 and above, linear between.
        /// </summary>
        /// <param name="raw">Coverage, −0.6 through 0.</param>
        public static float ToCover(float raw) => Mathf.Clamp01(Mathf.InverseLerp(-0.6f, 0f, raw));

        /// <summary>
        /// The layer's coverage, base height and top. Defaults to a 1500–3000 m layer when nothing can be read.
        /// </summary>
        public static CloudLayer Read(IEnvironment env)
        {
            // These defaults stand for whatever can't be read. The two reads are separate, so a
            // failing environment doesn't stop the Enviro read.
            var r = new CloudLayer { Raw = -1f, Target = -1f, Bottom = 1500f, Top = 3000f };
            try
            {
                if (env != null)
                {
                    r.Target = env.CloudsCoverage;
                    r.Raw = r.Target;
                    r.Bottom = env.CloudBottomHeight;
                    r.Top = env.CloudTopHeight;
                }
            }
            catch (System.Exception) { }
            try
            {
                EnviroVolumetricCloudsModule clouds = EnviroAccess.Manager?.VolumetricClouds;
                EnviroCloudLayerSettings cloudLayer = clouds != null ? clouds.settingsLayer1 : null;
                if (cloudLayer != null)
                {
                    // Enviro's values replace the environment's coverage and heights; Target keeps
                    // the environment's own figure.
                    r.Raw = cloudLayer.coverage;
                    r.Bottom = cloudLayer.bottomCloudsHeight;
                    r.Top = cloudLayer.topCloudsHeight;
                    r.FromEnviro = true;
                }
            }
            catch (System.Exception) { }
            // Keeps the middle above the base and the fade span non-zero: base 2000, top 1500 →
            // top 2100.
            r.Top = Mathf.Max(r.Top, r.Bottom + 100f);
            r.Cover = ToCover(r.Raw);
            return r;
        }

        /// <summary>
        /// The multiplier on lights seen from <paramref name="absoluteAltitude"/>: 1 below the base or with
        /// no cover, easing down to 0.15 at full cover from the layer's middle upward.
        /// </summary>
        public float Dim(float absoluteAltitude)
        {
            if (Cover <= 0f) return 1f;
            float middle = (Bottom + Top) * 0.5f;
            float denseness = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Bottom, middle, absoluteAltitude));
            // Full cover at the middle or above gives 0.15; Cover 0.5 gives 1 − 0.85 × 0.354 ≈
            // 0.70.
            return 1f - 0.85f * Mathf.Pow(Cover, 1.5f) * denseness;
        }

        /// <summary>The dimming for whatever a night flight is lit by, from its own camera.</summary>
        public static float DimFor(FlightSceneScript scene, Camera camera)
        {
            try
            {
                IEnvironment env = scene != null ? scene.Environment : null;
                Assets.Scripts.GameWorld world = Assets.Scripts.GameWorld.Instance;
                if (env == null || world == null || camera == null) return 1f;
                // The camera is placed relative to the floating origin; adding the offset gives an
                // altitude comparable with the cloud heights. Any failure leaves lights undimmed.
                return Read(env).Dim(camera.transform.position.y + world.FloatingOriginOffset.y);
            }
            catch (System.Exception) { return 1f; }
        }

        public override string ToString()
            => $"Enviro coverage {Raw:0.00} (target {Target:0.00}) = {Cover * 100:0}% cover, base {Bottom:0} m, top {Top:0} m"
               + (FromEnviro ? "" : " (cloud module not found)");
    }
}
