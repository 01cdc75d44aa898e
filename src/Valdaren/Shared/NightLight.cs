using Assets.Scripts.Environment;
using UnityEngine;
namespace Valdaren.Shared
{
    /// <summary>
    /// How much a flight scene is drawn by night, for whatever stays lit only then.
    ///
    /// Darkness is read off the time of day as <c>|TimeOfDay/12 − 1|</c>, and the line where night
    /// begins is moved toward noon by the weather.
    /// </summary>
    internal static class NightLight
    {
        /// <summary>Width of the fade before and after the night line, in darkness units (1 = twelve hours).</summary>
        public const float FadeBefore = 0.04f;
        /// <summary>
        /// With clear weather the night line is at 0.5 (06:00 and 18:00), so the fade runs from
        /// darkness 0.46 to 0.56.
        /// </summary>
        public const float FadeAfter = 0.06f;

        /// <summary>
        /// The night level for an environment, 0 by day through 1 by night.
        /// </summary>
        public static float Target(IEnvironment env, float before = FadeBefore, float after = FadeAfter)
        {
            try
            {
                if (env == null) return 0f;
                // TimeOfDay in hours: 06:00 and 18:00 both give 0.5.
                float darkness = Mathf.Abs(env.TimeOfDay / 12f - 1f);    // 0 at noon, 1 at midnight
                float weather = env.WeatherValue;
                // Positive weather: 1 − (w/2.25)⁴, so 2.25 drops the line to 0 (night all day).
                // Negative weather: 1 + w, so −0.2 gives 0.8.
                weather = weather < 0f ? 1f + weather : 1f - Mathf.Pow(weather / 2.25f, 4f);
                float sunrise = 0.5f * weather;                          // the night line, lowered by weather
                // Clear weather at 06:00: InverseLerp(0.46, 0.56, 0.5) = 0.4, SmoothStep → 0.352.
                // Any failure reads as day.
                return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(sunrise - before, sunrise + after, darkness));
            }
            catch (System.Exception) { return 0f; }
        }

        /// <summary>Moves <paramref name="current"/> toward <paramref name="target"/> at a fixed rate.</summary>
        public static float Ease(float current, float target, float seconds = 3f)
            => Mathf.MoveTowards(current, target, Time.unscaledDeltaTime / seconds);
    }
}
