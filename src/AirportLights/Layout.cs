/*
 * Turns an airport's runway, beacon, taxiway and floodlight definitions into lamp fixtures and
 * prop specs sitting on the terrain, then hands them to the airport in one step. Build takes each
 * runway in turn. It derives a flat forward axis and a right axis from the two ends, then lays
 * edge, threshold, centreline, touchdown, approach, REIL and PAPI lamps. Each lamp height comes
 * from the ground callback or, where that callback knows nothing, from the runway end heights.
 * Stations supplies the approach patterns, ClearSpot moves poles off blocked ground, and Name
 * labels the per-runway counts in the summary. Nothing is written to the airport until the
 * optional commit callback agrees, so a rejected build leaves the previous results in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace AirportLights
{
    internal static class Layout
    {
        /// <summary>
        /// Tallest pole an approach station may stand on; a station lamp is never placed more than
        /// this above its own ground.
        /// </summary>
        private const float MaxPole = 8f;
        private const float MaxRise = 6f;   // approach ground more than this above the threshold drops the station
        private const float MaxDrop = 30f;  // and so does ground more than this below it

        /// <summary>
        /// One approach station: its distance out from the threshold, the lamp offsets across the
        /// approach path, and its step in the flasher sequence, where Flasher is -1 for none and
        /// FlasherCount is the sequence length.
        /// </summary>
        private struct Station
        {
            public float Distance;
            public float[] Laterals;
            public int Flasher;
            public int FlasherCount;
        }

        public static readonly Color White = new Color(1f, 0.93f, 0.8f);
        public static readonly Color Amber = new Color(1f, 0.7f, 0.18f);
        public static readonly Color Green = new Color(0.2f, 1f, 0.45f);
        public static readonly Color Red = new Color(1f, 0.1f, 0.06f);
        public static readonly Color Blue = new Color(0.18f, 0.35f, 1f);
        public static readonly Color FlashWhite = new Color(0.85f, 0.9f, 1f);
        public static readonly Color PapiWhite = new Color(1f, 0.97f, 0.9f);
        public static readonly Color BeaconGreen = new Color(0.2f, 1f, 0.4f);
        public static readonly Color FloodColour = new Color(1f, 0.88f, 0.72f);

        /// <summary>
        /// Lateral offsets in metres for a standard five-lamp station bar, 1 m apart.
        /// </summary>
        private static readonly float[] Bar = { -2f, -1f, 0f, 1f, 2f };
        /// <summary>
        /// Wider bar used once per pattern, at the 300 m station: fifteen lamps reaching 10 m
        /// either side.
        /// </summary>
        private static readonly float[] CrossBar = { -10f, -8.5f, -7f, -5.5f, -4f, -2f, -1f, 0f, 1f, 2f, 4f, 5.5f, 7f, 8.5f, 10f };

        public static void Build(Airport ap, LayoutOptions o, Func<Vector3, Ground> ground, Func<bool> commit = null)
        {
            var fixtures = new List<Fixture>();
            var props = new List<PropSpec>();
            var notes = new StringBuilder();
            int misses = 0;
            // Wraps the ground callback so every lookup with unknown height is counted in misses;
            // ClearSpot and the flood aim point call ground directly and are not counted.
            Ground Probe(Vector3 p)
            {
                var gp = ground(p);
                if (!gp.Known) { misses++; }
                return gp;
            }

            foreach (var rw in ap.Def.Runways)
            {
                ap.Ends(rw, out var a, out var b, out float width);
                var flat = b - a; flat.y = 0f;
                float length = flat.magnitude;
                // Runways shorter than 50 m in plan get no lights and no summary entry.
                if (length < 50f) { continue; }
                var fwd = flat / length;
                // Horizontal perpendicular to the right of fwd: fwd (0,0,1) gives (1,0,0).
                var right = new Vector3(fwd.z, 0f, -fwd.x);
                float hw = width * 0.5f;
                // Per-runway tally by kind, read only for the summary text.
                var counts = new Dictionary<Kind, int>();
                int nApprMissed = 0;
                int nAppr = 0;
                void Add(Fixture f)
                {
                    fixtures.Add(f);
                    counts.TryGetValue(f.Kind, out int n);
                    counts[f.Kind] = n + 1;
                }
                // Height at a distance along, interpolated between the two end heights and clamped
                // to the runway; used where the ground is unknown.
                float Cl(float along) => Mathf.Lerp(a.y, b.y, Mathf.Clamp01(along / length));

                bool paved = rw.Surface == Surface.Paved;
                bool keptSp1 = ap.KeepSp1;

                // Edge lamps along both sides, just beyond the paved strip; unpaved strips
                // get them at the runway edge at lower intensity.
                float stripHalf = paved ? hw + 1f : hw;
                // Caution zone length handed to the edge lamps: 600 m, or half the runway when
                // that is shorter; zero on unpaved strips.
                float caution = paved ? Mathf.Min(600f, length * 0.5f) : 0f;
                var sides = new[] { -1, 1 };
                // Number of edge intervals, at most 60 m apart and at least two; -1 skips the
                // loop, so kept SP1 lights get no edge lamps. A 1000 m runway gives 17 intervals,
                // 18 lamps per side.
                int nEdge = keptSp1 ? -1 : Mathf.Max(2, Mathf.CeilToInt(length / 60f));
                for (int k = 0; k <= nEdge; k++)
                {
                    float along = length * k / nEdge;
                    foreach (int side in sides)
                    {
                        var p = a + fwd * along + right * (side * stripHalf);
                        var g = Probe(p);
                        float baseY = g.Known ? g.Y : Cl(along);
                        p.y = baseY + 0.35f;
                        Add(new Fixture { P = p, Dir = fwd, Kind = Kind.Edge, Along = along, Length = length, Caution = caution, Intensity = paved ? 1f : 0.45f, Base = baseY });
                    }
                }

                // Threshold/end bar across the runway at both ends.
                var barLateral = paved
                    ? Enumerable.Range(0, Mathf.Max(4, Mathf.RoundToInt(width / 3f) + 1)).Select(i => -hw + width * i / (Mathf.Max(4, Mathf.RoundToInt(width / 3f) + 1) - 1)).ToArray()
                    : new[] { -hw, -hw + 3f, -hw + 6f, hw - 6f, hw - 3f, hw };
                // A paved bar has max(4, round(width/3)+1) lamps spread evenly edge to edge, so 45
                // m gives 16 lamps 3 m apart; an unpaved bar has three lamps in from each edge at
                // 3 m spacing.
                if (keptSp1)
                {
                    barLateral = new float[0];
                }
                // Each tuple is the end point, the direction its lamps face, and the distance
                // along from a where the bar sits, 1 m outside each end; both ends are positioned
                // from a.
                var ends = new[] { (a, fwd, -1f), (b, -fwd, length + 1f) };
                foreach (var (e, direction, along) in ends)
                {
                    foreach (float lat in barLateral)
                    {
                        var p = a + fwd * along + right * lat;
                        var g = Probe(p);
                        // Pavement lamps stay at pad level if the ground there is lower.
                        float baseY = (paved ? Mathf.Max(g.Known ? g.Y : e.y, e.y) : (g.Known ? g.Y : e.y)) + 0.3f;
                        float groundY = g.Known ? g.Y : e.y;
                        p.y = baseY;
                        // Inset when the pad level stands less than 0.25 m above the ground; Base
                        // is then the pad, otherwise the lower ground under a raised lamp.
                        bool inset = paved && baseY - 0.3f - groundY < 0.25f;
                        Add(new Fixture { P = p, Dir = direction, Kind = Kind.Threshold, Intensity = paved ? 1f : 0.6f, Base = inset ? baseY - 0.3f : groundY, Inset = inset });
                    }
                }

                // Centreline lamps every 15 m.
                if (paved && length >= 1500f && width >= 30f)
                {
                    // Lamps at k*15 m for k from 1 to n-1, so none sits on either end: 1500 m
                    // gives n=100 and 99 lamps, the last at 1485 m.
                    int n = Mathf.FloorToInt(length / 15f);
                    for (int k = 1; k < n; k++)
                    {
                        float along = k * 15f;
                        var p = a + fwd * along;
                        var g = Probe(p);
                        // Never sinks below the interpolated runway height.
                        float baseY = g.Known ? Mathf.Max(g.Y, Cl(along)) : Cl(along);
                        p.y = baseY + 0.05f;
                        Add(new Fixture { P = p, Dir = fwd, Kind = Kind.Centre, Along = along, Length = length, Seq = k, Intensity = 0.8f, Base = baseY, Inset = true });
                    }
                }

                // Touchdown-zone rows every 30 m, out to 900 m or mid-runway.
                if (paved && length >= 1800f && width >= 30f)
                {
                    for (int side = 0; side < 2; side++)
                    {
                        var e = side == 0 ? a : b;
                        var direction = side == 0 ? fwd : -fwd;
                        var perp = new Vector3(direction.z, 0f, -direction.x);
                        // Rows run 30 m apart from 30 m in; a 1800 m runway reaches 900 m, giving
                        // 30 rows of six lamps per end.
                        for (float d = 30f; d <= Mathf.Min(900f, length * 0.5f); d += 30f)
                        {
                            foreach (float x in new[] { -13f, -11.5f, -10f, 10f, 11.5f, 13f })
                            {
                                var p = e + direction * d + perp * x;
                                var g = Probe(p);
                                float baseY = g.Known ? Mathf.Max(g.Y, e.y) : e.y;
                                p.y = baseY + 0.05f;
                                Add(new Fixture { P = p, Dir = direction, Kind = Kind.Tdz, Intensity = 0.7f, Base = baseY, Inset = true });
                            }
                        }
                    }
                }

                // Approach lights out from each threshold: a bar per station, a crossbar at 300 m,
                // sequenced flashers where the system has them; a REIL pair where the system calls
                // for it or at least half the stations had to be left out.
                foreach (var (end, threshold, direction) in new[] { (rw.A, a, fwd), (rw.B, b, -fwd) })
                {
                    var perp = new Vector3(direction.z, 0f, -direction.x);
                    // Approach lights need both the option and a paved surface; otherwise the
                    // end's pattern is treated as none.
                    var kind = (o.Approach && paved) ? end.Approach : Approach.None;
                    // Kept SP1 lights leave only a REIL pattern.
                    if (keptSp1 && kind != Approach.Reil)
                    {
                        kind = Approach.None;
                    }
                    var stations = Stations(kind);
                    int skipped = 0;
                    foreach (var spec in stations)
                    {
                        nAppr++;
                        // Stations run outward from the threshold, against the landing direction.
                        var centre = threshold - direction * spec.Distance;
                        var cg = Probe(centre);
                        // Unknown ground never skips a station; known ground skips it when blocked
                        // or outside the rise and drop limits.
                        if (cg.Known && (cg.Y > threshold.y + MaxRise || cg.Blocked || cg.Y < threshold.y - MaxDrop))
                        { skipped++; continue; }
                        // Lamps aim for threshold height plus 0.5 m but stay between 0.5 m and
                        // MaxPole above the station ground. Ground 20 m below the threshold: the
                        // min gives threshold-12, an 8 m pole. Ground 3 m above: the max gives
                        // ground+0.5.
                        float lampY = cg.Known ? Mathf.Max(cg.Y + 0.5f, Mathf.Min(threshold.y + 0.5f, cg.Y + MaxPole)) : threshold.y + 0.5f;
                        foreach (float lat in spec.Laterals)
                        {
                            var p = centre + perp * lat;
                            p.y = lampY;
                            Add(new Fixture { P = p, Dir = direction, Kind = Kind.Approach, Intensity = 1f, Base = lampY - 0.1f });
                        }
                        if (spec.Flasher >= 0)
                        {
                            var p = centre; p.y = lampY + 0.35f;
                            Add(new Fixture { P = p, Dir = direction, Kind = Kind.Flasher, Seq = spec.Flasher, SeqCount = spec.FlasherCount, Intensity = 1f, Base = lampY - 0.1f });
                        }
                        if (spec.Laterals.Length > 0 || spec.Flasher >= 0)
                        {
                            float stationBase = cg.Known ? cg.Y : threshold.y;
                            // Half-width of the bar prop from the widest lamp offset, 0.3 m for a
                            // flasher-only station; Height has the same 0.3 m floor.
                            float span = spec.Laterals.Length > 0 ? Mathf.Max(Mathf.Abs(spec.Laterals.Min()), Mathf.Abs(spec.Laterals.Max())) : 0.3f;
                            props.Add(new PropSpec { Kind = PropKind.AlsBar, Foot = new Vector3(centre.x, stationBase, centre.z), Heading = Heading(direction), Height = Mathf.Max(0.3f, lampY - stationBase), HalfSpan = span });
                        }
                    }
                    nApprMissed += skipped;
                    // A threshold pair is added for REIL and ODALS, and also when a pattern lost
                    // at least half its stations, such as 6 of ALSF-1's 12. For ODALS the pair are
                    // flashers at step 5 of 6, after the stations numbered 0 to 4; otherwise they
                    // are REIL lamps.
                    if ((kind == Approach.Reil || kind == Approach.Odals || (stations.Count > 0 && skipped * 2 >= stations.Count)) && o.Approach && paved)
                    {
                        foreach (int side in new[] { -1, 1 })
                        {
                            // 12 m out beyond each runway edge, level with the threshold.
                            var p = threshold + perp * (side * (hw + 12f));
                            var g = Probe(p);
                            float baseY = g.Known ? g.Y : threshold.y;
                            p.y = baseY + 0.8f;
                            if (kind == Approach.Odals)
                            {
                                Add(new Fixture { P = p, Dir = direction, Kind = Kind.Flasher, Seq = 5, SeqCount = 6, Intensity = 1f, Base = baseY });
                            }
                            else
                            {
                                Add(new Fixture { P = p, Dir = direction, Kind = Kind.Reil, Intensity = 1f, Base = baseY });
                            }
                        }
                    }

                    // PAPI set beside the runway, 0.22 x length in (90 to 300 m) unless the end
                    // gives its own distance; scaled down on a narrow strip.
                    if (o.Papi && end.Papi && paved)
                    {
                        // A 1000 m runway gives 220 m; 3000 m would give 660 and clamps to 300.
                        float pd = end.PapiDistance > 0f ? end.PapiDistance : Mathf.Clamp(0.22f * length, 90f, 300f);
                        float scale = width < 35f ? 0.75f : 1f;
                        var inboard = -perp;
                        // Set centre lies to the left of the landing direction, placed so the
                        // nearest unit stands hw + 12 m from the centreline and the farthest
                        // 28*scale m beyond that.
                        float draw = hw + 12f + 14f * scale;
                        var foot = threshold + direction * pd + inboard * draw;
                        var fg = Probe(foot);
                        foot.y = fg.Known ? fg.Y : threshold.y;
                        float[] laterals = { -14f * scale, -4f * scale, 4f * scale, 14f * scale };
                        float gs = end.GlideSlope;
                        // Settings fall from gs+0.5 at the unit nearest the runway to gs-0.5 at
                        // the farthest.
                        float[] settings = { gs + 0.5f, gs + 0.17f, gs - 0.17f, gs - 0.5f };
                        for (int q = 0; q < 4; q++)
                        {
                            // Lamp heads 1.45*scale above the foot and 0.4*scale back toward the
                            // approach.
                            var p = foot + inboard * laterals[q] + Vector3.up * (1.45f * scale) - direction * (0.4f * scale);
                            Add(new Fixture { P = p, Dir = direction, Kind = Kind.Papi, Setting = settings[q], Intensity = 1f, Base = foot.y });
                        }
                        props.Add(new PropSpec { Kind = PropKind.Papi, Foot = foot, Heading = Heading(direction), Scale = scale });
                    }
                }

                // Runways are separated by "; " while the beacon, taxiway and flood entries below
                // append with ", ", so they follow the last runway's text.
                notes.Append(notes.Length > 0 ? "; " : "").Append($"{rw.Name} {length:F0} x {width:F0} m ({rw.Surface}{(keptSp1 ? ", SP1 lights kept" : "")}): ");
                // Counts are listed in Kind declaration order.
                notes.Append(string.Join(", ", counts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Value} {Name(kv.Key)}")));
                if (nApprMissed > 0)
                { notes.Append($", {nApprMissed}/{nAppr} approach stations left out (rising ground or obstacles)"); }
            }

            if (o.Beacon && ap.Def.Beacon.HasValue)
            {
                var p = ClearSpot(ap.Map(ap.Def.Beacon.Value), ground);
                // Seq is 1 for a military beacon, 0 otherwise; the lamp sits 0.6 m above the tower
                // top.
                fixtures.Add(new Fixture { P = p + Vector3.up * (ap.Def.BeaconHeight + 0.6f), Dir = Vector3.zero, Kind = Kind.Beacon, Seq = ap.Def.BeaconMilitary ? 1 : 0, Intensity = 1f, Base = p.y });
                props.Add(new PropSpec { Kind = PropKind.Tower, Foot = p, Height = ap.Def.BeaconHeight });
                notes.Append(", beacon");
            }
            if (o.Taxi && ap.Def.TaxiLights.Length > 0)
            {
                foreach (var t in ap.Def.TaxiLights)
                {
                    var p = ap.Map(t);
                    var g = Probe(p);
                    // Unknown ground keeps the mapped height.
                    if (g.Known) { p.y = g.Y; }
                    float baseY = p.y;
                    p.y += 0.3f;
                    fixtures.Add(new Fixture { P = p, Dir = Vector3.zero, Kind = Kind.Taxi, Intensity = 0.6f, Base = baseY });
                }
                notes.Append($", {ap.Def.TaxiLights.Length} taxiway");
            }

            if (o.Floods && ap.Def.Floods.Length > 0)
            {
                foreach (var fl in ap.Def.Floods)
                {
                    var foot = ClearSpot(ap.Map(fl.Foot), ground);
                    // The definition heading is turned by the airport yaw; Euler about y turns +z
                    // toward +x, the same sense Heading measures.
                    float heading = fl.Heading + ap.Yaw;
                    var dir = Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
                    var right = new Vector3(dir.z, 0f, -dir.x);
                    var aim = foot + dir * 16f;
                    var aimGround = ground(aim);
                    aim.y = (aimGround.Known ? aimGround.Y : foot.y) + 0.15f;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Two heads 9.7 m up, 0.55 m forward and 0.7 m to each side; only the left
                        // one carries a ground pool, so each pole lights one 30 m pool at the aim
                        // point 16 m out.
                        var head = foot + Vector3.up * 9.7f + dir * 0.55f + right * (0.7f * side);
                        fixtures.Add(new Fixture { P = head, Dir = dir, Kind = Kind.Flood, Intensity = 0.9f, Pool = side < 0, PoolPos = aim, PoolSize = 30f, PoolHeading = heading, Base = foot.y });
                    }
                    props.Add(new PropSpec { Kind = PropKind.FloodPole, Foot = foot, Heading = heading, Height = 10f });
                }
                notes.Append($", {ap.Def.Floods.Length} apron floodlight poles");
            }

            // Last look before anything is touched: a rebuild queued just
            // behind us must not lose its own placement to these results.
            if (commit != null && !commit())
            {
                return;
            }

            // All results replace the previous ones together, and only then are both dirty flags
            // raised.
            ap.Fixtures = fixtures;
            ap.Props = props;
            ap.Misses = misses;
            ap.Summary = notes.ToString();
            ap.PropsDirty = true;
            ap.FixturesDirty = true;
        }

        /// <summary>
        /// Approach patterns as stations listed farthest first; None, REIL and any other unlisted
        /// kind give an empty list.
        /// </summary>
        private static List<Station> Stations(Approach kind)
        {
            var list = new List<Station>();
            switch (kind)
            {
                case Approach.Alsf1:
                case Approach.Malsr:
                case Approach.Malsf:
                    // Only MALSF puts flashers on the bar stations.
                    bool r = kind == Approach.Malsf;
                    // Seven stations 60 m apart from 420 m down to 60 m, with the crossbar at 300
                    // m.
                    for (int n = 7; n >= 1; n--)
                    {
                        float dist = n * 60f;
                        int flasher = r && n >= 5 ? 7 - n : -1; // n=5 -> 2 (300 m), 6 -> 1 (360 m), 7 -> 0 (420 m)
                        list.Add(new Station { Distance = dist, Laterals = n == 5 ? CrossBar : Bar, Flasher = flasher, FlasherCount = 3 });
                    }
                    // ALSF-1 and MALSR instead get five flasher-only stations beyond the bars.
                    if (!r)
                    {
                        for (int n = 0; n < 5; n++) // five flashers running back 720..480 m
                        {
                            list.Add(new Station { Distance = 720f - n * 60f, Laterals = new float[0], Flasher = n, FlasherCount = 5 });
                        }
                    }
                    break;
                case Approach.Odals:
                    // Five flasher-only stations; FlasherCount 6 leaves step 5 for the threshold
                    // pair Build adds.
                    float[] odals = { 457f, 366f, 274f, 183f, 91f };
                    for (int n = 0; n < odals.Length; n++)
                    {
                        list.Add(new Station { Distance = odals[n], Laterals = new float[0], Flasher = n, FlasherCount = 6 });
                    }
                    break;
            }
            return list;
        }

        // Ground for a pole: the spot itself if it is clear, else the nearest clear spot
        // within 30 m at about the same height, else the blocked spot's own height.
        private static Vector3 ClearSpot(Vector3 p, Func<Vector3, Ground> ground)
        {
            var here = ground(p);
            if (here.Known && !here.Blocked)
            {
                p.y = here.Y;
                return p;
            }

            if (here.Known)
            {
                // Search rings at 6, 12, 18, 24 and 30 m, eight bearings 45° apart starting along
                // +x; the first clear spot within 3 m of the original height wins, so nearer rings
                // come first.
                for (float r = 6f; r <= 30f; r += 6f)
                {
                    for (int k = 0; k < 8; k++)
                    {
                        float a = k * Mathf.PI / 4f;
                        var q = p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                        var g = ground(q);
                        if (g.Known && !g.Blocked && Mathf.Abs(g.Y - here.Y) < 3f)
                        {
                            q.y = g.Y;
                            return q;
                        }
                    }
                }

                p.y = here.Y;
            }

            // Unknown ground returns the spot with its mapped height unchanged.
            return p;
        }

        /// <summary>
        /// Any kind not listed, Flood included, falls to the floodlight text.
        /// </summary>
        public static string Name(Kind k) => k switch
        {
            Kind.Edge => "edge",
            Kind.Threshold => "threshold/end",
            Kind.Centre => "centreline",
            Kind.Tdz => "touchdown zone",
            Kind.Approach => "approach",
            Kind.Flasher => "sequenced flashers",
            Kind.Reil => "REIL",
            Kind.Papi => "PAPI units",
            Kind.Taxi => "taxiway",
            Kind.Beacon => "beacon",
            _ => "floodlight lamps",
        };

        /// <summary>
        /// Compass heading in degrees from +z turning toward +x, in [0, 360): (1,0,0) gives 90 and
        /// (-1,0,0) gives -90+360 = 270.
        /// </summary>
        public static float Heading(Vector3 dir) => (Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg + 360f) % 360f;
    }
}
