using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
namespace Valdaren.Shared
{
    /// <summary>
    /// Runway names and pairing. A start location's display name carries the runway number, e.g.
    /// "Wright Airport 01" / "Wright Airport 19".
    /// </summary>
    internal static class RunwayNames
    {
        /// <summary>
        /// A name ending in a facility word, optionally followed by a runway number:
        /// "Wright Airport 01", "Yeager Station 19R".
        /// </summary>
        private static readonly Regex RunwayPattern = new Regex(
            @"\b(Airport|Airfield|Airstrip|Station|Field|Runway)\b(\s+\d{1,2}[LRC]?)?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The pattern is anchored at the end, so trailing spaces would defeat it. The number is
        /// optional, so "Wright Airport" alone also counts as a runway.
        /// </summary>
        public static bool IsRunway(string displayName) => !string.IsNullOrWhiteSpace(displayName) && RunwayPattern.IsMatch(displayName.Trim());

        /// <summary>
        /// The name without its trailing runway number: "Wright Airport 01" → "Wright Airport". A name
        /// without one is its own airport; an empty name is "Unknown".
        /// </summary>
        public static string Airport(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName)) return "Unknown";
            string[] words = displayName.Trim().Split(' ');
            // "Yeager Station 19R" → "Yeager Station". A one-word name, or a last word without a
            // digit, is returned whole.
            if (words.Length <= 1 || !words.Last().Any(char.IsDigit)) return displayName.Trim();
            return string.Join(" ", words.Take(words.Length - 1));
        }

        /// <summary>"Wright Airport 16" → "16"; unnumbered, the runway's own heading is the number ("01"–"36").</summary>
        public static string Designator(string displayName, float heading)
        {
            // A null name is read as empty. A last word holding any digit is returned as it
            // stands, suffix included ("19R").
            string last = (displayName ?? "").Trim().Split(' ').Last();
            if (last.Any(char.IsDigit)) return last;
            // Tens of degrees: 184° → 18.4 → "18"; 356° → 35.6 → "36"; 3° → 0 → "36", so there is
            // never a "00".
            int h = Mathf.RoundToInt(NormalizeHeading(heading) / 10f);
            return (h == 0 ? 36 : h).ToString("00");
        }

        /// <summary>
        /// C# % keeps the dividend's sign, hence the second wrap: -30 → -30 + 360 = 330; 400 → 40.
        /// </summary>
        public static float NormalizeHeading(float degrees) => ((degrees % 360f) + 360f) % 360f;

        /// <summary>
        /// Each end's reciprocal and its distance along the heading, or (-1, 0): same airport, against
        /// its own heading (within 10°), more than 300 m ahead of its threshold and less than 150 m off
        /// the heading line, the laterally closest winning. Generic over how a site reads its ends.
        /// </summary>
        public static (int other, float along)[] PairReciprocals<T>(IList<T> ends, Func<T, string> airport, Func<T, Vector3> threshold, Func<T, float> heading)
        {
            // Indexed like ends. Both ends of a pair hold the same along distance, measured from
            // whichever end was visited first.
            var paired = new (int other, float along)[ends.Count];
            for (int i = 0; i < paired.Length; i++) paired[i] = (-1, 0f);

            for (int i = 0; i < ends.Count; i++)
            {
                // Greedy in list order: once an end is paired it is never reconsidered, even if a
                // later end would have fitted it better.
                if (paired[i].other >= 0) continue;
                string airportI = airport(ends[i]);
                float headingI = heading(ends[i]);
                Vector3 pos = threshold(ends[i]);

                // A unit step along this end's heading, and one across it in the ground plane.
                Vector3 along = Quaternion.Euler(0f, headingI, 0f) * Vector3.forward;
                // Perpendicular to along in the ground plane; only its absolute value is used, so
                // the side doesn't matter.
                Vector3 across = new Vector3(along.z, 0f, -along.x);

                int best = -1;
                float bestDist = float.MaxValue, bestAlong = 0f;
                for (int j = 0; j < ends.Count; j++)
                {
                    if (j == i || paired[j].other >= 0 || airport(ends[j]) != airportI) continue;
                    // DeltaAngle wraps, so 355° and 174° count as reciprocal (1° apart).
                    if (Mathf.Abs(Mathf.DeltaAngle(heading(ends[j]), headingI + 180f)) >= 10f) continue;

                    Vector3 delta = threshold(ends[j]) - pos;
                    // Height difference between thresholds is ignored; only ground distance
                    // counts.
                    delta.y = 0f;
                    float a = Vector3.Dot(delta, along);
                    float lateral = Mathf.Abs(Vector3.Dot(delta, across));
                    // Strict comparison: on equal lateral offsets the earlier candidate stays.
                    if (a <= 300f || lateral >= 150f || lateral >= bestDist) continue;
                    best = j; bestDist = lateral; bestAlong = a;
                }

                if (best >= 0)
                {
                    paired[i] = (best, bestAlong);
                    paired[best] = (i, bestAlong);
                }
            }

            return paired;
        }
    }
}
