using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AirportLights.Tests;

/// <summary>Where <see cref="Layout.Build"/> puts each light, on runways along +z (threshold A at the origin, B at z =
/// length; right of A's approach is +x).</summary>
public class LayoutTests
{
    internal static readonly LayoutOptions All = new() { Approach = true, Papi = true, Beacon = true, Taxi = true, Floods = true };

    internal static RunwayDef Rw(float length, float width, Surface s = Surface.Paved, Approach a = Approach.None,
        Approach b = Approach.None, bool papi = false) => new()
    {
        Name = "R", Width = width, Surface = s,
        A = new EndDef { Name = "A", Threshold = Vector3.zero, Approach = a, Papi = papi },
        B = new EndDef { Name = "B", Threshold = new Vector3(0f, 0f, length), Approach = b, Papi = papi },
    };

    internal static Airport Build(RunwayDef rw, Func<Vector3, Ground> ground = null, LayoutOptions o = null)
    {
        var ap = new Airport(new AirportDef { Name = "Test", Runways = { rw } });
        Layout.Build(ap, o ?? All, ground ?? Flat(0f));
        return ap;
    }

    internal static Func<Vector3, Ground> Flat(float y) => _ => new Ground { Known = true, Y = y };
    static Fixture[] Of(Airport ap, Kind k) => ap.Fixtures.Where(f => f.Kind == k).ToArray();
    static float[] Sorted(params float[] v) => v.OrderBy(x => x).ToArray();
    static void Near(float expected, float actual, float tol = 0.05f) => Assert.InRange(actual, expected - tol, expected + tol);

    [Fact]
    public void EdgeLights_SpacedUnder60m_BeyondThePavement_WithCautionZoneOnPavedOnly()
    {
        var paved = Of(Build(Rw(1000f, 30f)), Kind.Edge);
        // ceil(1000 / 60) = 17 intervals: 18 lamps a side, both ends included, 1 m beyond the 15 m half width.
        Assert.Equal(36, paved.Length);
        Assert.Equal(Enumerable.Range(0, 18).Select(k => 1000f * k / 17f), paved.Where(f => f.P.x < 0f).Select(f => f.P.z).OrderBy(z => z), new Tol());
        Assert.All(paved, f => { Near(16f, Mathf.Abs(f.P.x)); Near(0.35f, f.P.y); Assert.Equal(500f, f.Caution); Assert.Equal(1f, f.Intensity); });
        // Caution is 600 m on a long runway, half the length on a short one (above), none on grass.
        Assert.All(Of(Build(Rw(3000f, 45f)), Kind.Edge), f => Assert.Equal(600f, f.Caution));
        var grass = Of(Build(Rw(1000f, 30f, Surface.Unpaved)), Kind.Edge);
        Assert.All(grass, f => { Near(15f, Mathf.Abs(f.P.x)); Assert.Equal(0f, f.Caution); Assert.Equal(0.45f, f.Intensity); });
    }

    [Fact]
    public void ThresholdBars_AcrossBothEnds_FacingTheApproach_InsetOnlyWhereThePadMeetsTheGround()
    {
        var bars = Of(Build(Rw(1000f, 30f)), Kind.Threshold);
        // Paved 30 m: round(30 / 3) + 1 = 11 lamps 3 m apart, 1 m outside each threshold.
        var near = bars.Where(f => f.P.z < 500f).ToArray();
        var far = bars.Where(f => f.P.z > 500f).ToArray();
        Assert.Equal(11, far.Length);
        Assert.Equal(Enumerable.Range(0, 11).Select(i => -15f + 3f * i), near.Select(f => f.P.x).OrderBy(x => x), new Tol());
        Assert.All(near, f => { Near(-1f, f.P.z); Assert.Equal(Vector3.forward, f.Dir); Assert.True(f.Inset); });
        Assert.All(far, f => { Near(1001f, f.P.z); Assert.Equal(Vector3.back, f.Dir); });
        // A narrow strip still gets 4 lamps a bar; grass gets three at each side, 3 m apart, dimmer.
        Assert.Equal(8, Of(Build(Rw(1000f, 6f)), Kind.Threshold).Length);
        var grass = Of(Build(Rw(1000f, 30f, Surface.Unpaved)), Kind.Threshold).Where(f => f.P.z < 500f);
        Assert.Equal(Sorted(-15f, -12f, -9f, 9f, 12f, 15f), grass.Select(f => f.P.x).OrderBy(x => x), new Tol());
        Assert.All(grass, f => Assert.Equal(0.6f, f.Intensity));
        // Ground a metre below the pad: the lamp stays at pad level on a stand down to the ground, not inset.
        Assert.All(Of(Build(Rw(1000f, 30f), Flat(-1f)), Kind.Threshold), f =>
        { Near(0.3f, f.P.y); Near(-1f, f.Base); Assert.False(f.Inset); });
    }

    [Fact]
    public void CentrelineAndTouchdownZone_OnlyOnLongWidePavedRunways()
    {
        var cl = Of(Build(Rw(1500f, 30f)), Kind.Centre);
        // Every 15 m, none on a threshold: 15 .. 1485.
        Assert.Equal(99, cl.Length);
        Assert.Equal(Enumerable.Range(1, 99).Select(k => 15f * k), cl.Select(f => f.P.z).OrderBy(z => z), new Tol());
        Assert.All(cl, f => { Assert.Equal(f.Along / 15f, f.Seq, 3); Assert.True(f.Inset); });
        Assert.Empty(Of(Build(Rw(1490f, 30f)), Kind.Centre));
        foreach (var none in new[] { Rw(3000f, 29f), Rw(3000f, 45f, Surface.Unpaved) })
            Assert.DoesNotContain(Build(none).Fixtures, f => f.Kind is Kind.Centre or Kind.Tdz);
        // From 1800 m: rows of six 10 to 13 m off the centreline every 30 m, out to 900 m from each threshold.
        var tdz = Of(Build(Rw(3000f, 45f)), Kind.Tdz);
        Assert.Equal(2 * 30 * 6, tdz.Length);
        var fromA = tdz.Where(f => f.Dir == Vector3.forward).ToArray();
        Assert.Equal(30f, fromA.Min(f => f.P.z), 2);
        Assert.Equal(900f, fromA.Max(f => f.P.z), 2);
        Assert.All(tdz, f => Assert.InRange(Mathf.Abs(f.P.x), 9.99f, 13.01f));
        Assert.Equal(2100f, tdz.Where(f => f.Dir == Vector3.back).Min(f => f.P.z), 2);
        Assert.Equal(360, Of(Build(Rw(1800f, 30f)), Kind.Tdz).Length);
        Assert.Empty(Of(Build(Rw(1790f, 30f)), Kind.Tdz));   // (1500 m above: centreline but no touchdown zone)
    }

    [Fact]
    public void ApproachStations_LeftOutOverRisingFallingOrBlockedGround_ReilStandsInWhenHalfAreOut()
    {
        // MALSF before A (z < 0), MALSR past B (z > 1000) of a 1000 m runway; the ground set per station distance.
        static Ground K(float y, bool blocked = false) => new() { Known = true, Y = y, Blocked = blocked };
        Ground G(Vector3 p)
        {
            float d = p.z < 0f ? -p.z : p.z - 1000f;
            return d < 30f ? K(0f) : Mathf.RoundToInt(d) switch
            {
                120 => K(7f),                   // rises more than 6 m: out
                180 => K(-31f),                 // falls more than 30 m: out
                240 => K(0f, blocked: true),    // something stands there: out
                300 => K(-5f),                  // pole up to threshold + 0.5
                360 => default,                 // unknown: kept at threshold + 0.5
                420 => K(-20f),                 // at most 8 m of pole
                60 or 480 or 540 when p.z > 0f => K(6.5f),   // past B: 6 of 12 out
                _ => K(0f),
            };
        }
        var ap = Build(Rw(1000f, 30f, a: Approach.Malsf, b: Approach.Malsr), G);
        var a = Of(ap, Kind.Approach).Where(f => f.P.z < 0f).GroupBy(f => f.P.z).OrderBy(g => g.Key).ToArray();
        Assert.Equal(Sorted(-420f, -360f, -300f, -60f), a.Select(g => g.Key), new Tol());
        Assert.Equal(new[] { -12f, 0.5f, 0.5f, 0.5f }, a.Select(g => g.First().P.y), new Tol());
        // 3 of 7 out before A: no REIL there; half (6 of 12) out past B: a REIL pair 12 m beyond the edges at B.
        var reil = Of(ap, Kind.Reil);
        Assert.Equal(2, reil.Length);
        Assert.All(reil, f => { Near(1000f, f.P.z); Near(27f, Mathf.Abs(f.P.x)); Assert.Equal(Vector3.back, f.Dir); });
        Assert.Contains("9/19 approach stations left out", ap.Summary);
    }

    [Fact]
    public void ApproachSystems_MalsfMalsrOdalsAndReil_StationLayouts()
    {
        static (float d, int seq, int count)[] Flashers(Airport ap) => ap.Fixtures.Where(f => f.Kind == Kind.Flasher && f.P.z < 0f)
            .Select(f => (-f.P.z, f.Seq, f.SeqCount)).OrderByDescending(x => x.Item1).ToArray();
        static float[] Bars(Airport ap) => Of(ap, Kind.Approach).Where(f => f.P.z < 0f).Select(f => -f.P.z).Distinct().OrderBy(d => d).ToArray();
        float[] seven = { 60f, 120f, 180f, 240f, 300f, 360f, 420f };

        // MALSF: seven bars every 60 m (the 300 m one the 15-lamp crossbar), flashers on the outer three, outermost first.
        var malsf = Build(Rw(1000f, 30f, a: Approach.Malsf));
        Assert.Equal(seven, Bars(malsf), new Tol());
        Assert.Equal(15, Of(malsf, Kind.Approach).Count(f => f.P.z == -300f));
        Assert.Equal(5, Of(malsf, Kind.Approach).Count(f => f.P.z == -420f));
        Assert.Equal(new[] { (420f, 0, 3), (360f, 1, 3), (300f, 2, 3) }, Flashers(malsf));
        // MALSR: the same bars without flashers, and five lone flashers running in from 720 m to 480 m.
        var malsr = Build(Rw(1000f, 30f, a: Approach.Malsr));
        Assert.Equal(seven, Bars(malsr), new Tol());
        Assert.Equal(new[] { (720f, 0, 5), (660f, 1, 5), (600f, 2, 5), (540f, 3, 5), (480f, 4, 5) }, Flashers(malsr));
        // ODALS: five lone flashers (1500 ft to 300 ft) and a pair beside the threshold firing last; no bars, no REIL.
        var odals = Build(Rw(1000f, 30f, a: Approach.Odals));
        Assert.Empty(Bars(odals));
        Assert.Equal(new[] { (457f, 0, 6), (366f, 1, 6), (274f, 2, 6), (183f, 3, 6), (91f, 4, 6) }, Flashers(odals));
        var pair = Of(odals, Kind.Flasher).Where(f => f.P.z == 0f).ToArray();
        Assert.Equal(2, pair.Length);
        Assert.All(pair, f => { Assert.Equal((5, 6), (f.Seq, f.SeqCount)); Near(27f, Mathf.Abs(f.P.x)); });
        Assert.Empty(Of(odals, Kind.Reil));
        // REIL: just the pair beside the threshold.
        var reil = Build(Rw(1000f, 30f, a: Approach.Reil));
        Assert.Equal(2, Of(reil, Kind.Reil).Length);
        Assert.Empty(Bars(reil));
        // Approach lights switched off, or a grass strip: none of it, REIL included.
        foreach (var none in new[] { Build(Rw(1000f, 30f, a: Approach.Malsf, b: Approach.Reil), o: new LayoutOptions()),
                                     Build(Rw(1000f, 30f, Surface.Unpaved, Approach.Malsf, Approach.Reil)) })
            Assert.DoesNotContain(none.Fixtures, f => f.Kind is Kind.Approach or Kind.Flasher or Kind.Reil);
    }

    [Fact]
    public void Papi_FourUnitsOnTheLeft_SetHighToLowFromTheRunway_AtTheirDistanceAndScale()
    {
        // A's set, innermost first: 0.22 x 1000 = 220 m in, left of the approach, the innermost 12 m beyond the edge.
        static Fixture[] Set(RunwayDef rw, Vector3 dir) => Of(Build(rw), Kind.Papi).Where(f => f.Dir == dir).OrderBy(f => Mathf.Abs(f.P.x)).ToArray();
        var a = Set(Rw(1000f, 45f, papi: true), Vector3.forward);
        Assert.Equal(new[] { -34.5f, -44.5f, -52.5f, -62.5f }, a.Select(f => f.P.x), new Tol());
        Assert.Equal(new[] { 3.5f, 3.17f, 2.83f, 2.5f }, a.Select(f => f.Setting), new Tol());
        Assert.All(a, f => { Near(219.6f, f.P.z); Near(1.45f, f.P.y); });
        // B's set, mirrored: left of its approach is +x.
        Assert.All(Set(Rw(1000f, 45f, papi: true), Vector3.back), f => { Assert.True(f.P.x > 34f); Near(780.4f, f.P.z); });
        // 0.22 x length held within 90 to 300 m; an end's own distance and glide slope win; under 35 m wide a 3/4 set.
        Near(300f - 0.4f, Set(Rw(2000f, 45f, papi: true), Vector3.forward)[0].P.z);
        Near(90f - 0.4f, Set(Rw(300f, 45f, papi: true), Vector3.forward)[0].P.z);
        var own = Rw(1000f, 45f, papi: true);
        own.A.PapiDistance = 150f;
        own.A.GlideSlope = 3.5f;
        var ownA = Set(own, Vector3.forward);
        Near(149.6f, ownA[0].P.z);
        Assert.Equal(new[] { 4f, 3.67f, 3.33f, 3f }, ownA.Select(f => f.Setting), new Tol());
        var small = Set(Rw(1000f, 30f, papi: true), Vector3.forward);
        Assert.Equal(new[] { -27f, -34.5f, -40.5f, -48f }, small.Select(f => f.P.x), new Tol());
        Assert.All(small, f => Near(1.45f * 0.75f, f.P.y));
        // None with PAPI switched off, none on grass.
        Assert.Empty(Of(Build(Rw(1000f, 45f, papi: true), o: new LayoutOptions { Approach = true }), Kind.Papi));
        Assert.Empty(Of(Build(Rw(1000f, 45f, Surface.Unpaved, papi: true)), Kind.Papi));
    }

    [Fact]
    public void KeptSp1Lights_NoEdgeThresholdOrApproachBars_ButReilPapiCentrelineAndTdz()
    {
        var def = Airports.Classic.Single(d => d.Name == "Jundroo AFB");
        int Count(Airport ap, Kind k) => ap.Fixtures.Count(f => f.Kind == k);
        Airport replaced = new(def), kept = new(def) { KeepSp1 = true };
        Layout.Build(replaced, All, _ => default);
        Layout.Build(kept, All, _ => default);
        foreach (var k in new[] { Kind.Edge, Kind.Threshold, Kind.Approach, Kind.Flasher })
            Assert.True(Count(replaced, k) > 0 && Count(kept, k) == 0, k.ToString());
        // 19R and 19L are REIL ends: their pairs stay, as do both runways' PAPI, centreline and touchdown zone.
        Assert.Equal(4, Count(kept, Kind.Reil));
        Assert.Equal(16, Count(kept, Kind.Papi));
        foreach (var k in new[] { Kind.Centre, Kind.Tdz, Kind.Beacon }) Assert.Equal(Count(replaced, k), Count(kept, k));
        Assert.Contains("SP1 lights kept", kept.Summary);
    }

    /// <summary>Floats compared to 0.05.</summary>
    internal sealed class Tol : IEqualityComparer<float>
    {
        public bool Equals(float x, float y) => Mathf.Abs(x - y) < 0.05f;
        public int GetHashCode(float v) => 0;
    }
}
