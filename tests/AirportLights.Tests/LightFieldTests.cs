using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AirportLights.Tests;

/// <summary>What colour a light shows from where: glows of <see cref="LightField.Update"/>, in the order drawn.</summary>
public class LightFieldTests
{
    internal static ParticleSystem.Particle[] Draw(IEnumerable<Fixture> fixtures, Vector3 camera, float time = 0f,
        bool fixturesLive = false, float fixtureDistance = 0f)
    {
        Host.Reset();
        var ap = new Airport(new AirportDef { Name = "Test" }) { Fixtures = fixtures.ToList(), FixturesLive = fixturesLive };
        var field = new LightField();
        field.Update(new List<Airport> { ap }, new LightField.Frame
        {
            Camera = camera, MetresPerPixel = 0.001f, SizeScale = 1f, FarClip = 100000f, Night = 1f, Time = time,
            Tint = 1f, VisibilityRange = 40000f, FixtureDistance = fixtureDistance,
        });
        return Host.Glows();
    }

    internal static Fixture F(Kind kind, float x, float y, float z, Vector3 dir) =>
        new() { Kind = kind, P = new Vector3(x, y, z), Dir = dir, Intensity = 1f };

    /// <summary>The glows show these colours, in order (hue and saturation; brightness aside).</summary>
    static void Shows(ParticleSystem.Particle[] glows, params Color[] expected)
    {
        for (int i = 0; i < expected.Length; i++)
        {
            Color32 c = glows[i].startColor;
            Color x = expected[i];
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b)), e = Mathf.Max(x.r, Mathf.Max(x.g, x.b));
            Assert.True(m > 20f && Mathf.Abs(c.r / m - x.r / e) < 0.04f && Mathf.Abs(c.g / m - x.g / e) < 0.04f
                        && Mathf.Abs(c.b / m - x.b / e) < 0.04f, $"glow {i}: {c}, expected {(Color32)x}");
        }
    }

    static readonly Vector3 South = new(5f, 20f, -2000f), North = new(5f, 20f, 5000f);

    [Fact]
    public void EdgeLights_AmberOverTheLast600mAhead_WhiteElsewhere()
    {
        // A 3000 m runway along +z; the lamp's Dir is +z; caution 600 m; the last a grass lamp (no caution).
        Fixture E(float along, float caution = 600f) =>
            new() { Kind = Kind.Edge, P = new Vector3(-20f, 0f, along), Dir = Vector3.forward, Along = along, Length = 3000f, Caution = caution, Intensity = 1f };
        var lamps = new[] { E(2700f), E(300f), E(1500f), E(2900f, 0f) };
        Shows(Draw(lamps, South), Layout.Amber, Layout.White, Layout.White, Layout.White);   // landing towards +z
        Shows(Draw(lamps, North), Layout.White, Layout.Amber, Layout.White);                 // landing towards -z
    }

    [Fact]
    public void ThresholdLights_GreenFromTheApproach_DimmerRedFromTheRunway()
    {
        var bar = new[] { F(Kind.Threshold, 0f, 0f, 0f, Vector3.forward) };
        var approach = Draw(bar, new Vector3(0f, 30f, -1000f));
        var runway = Draw(bar, new Vector3(0f, 30f, 1000f));
        Shows(approach, Layout.Green);
        Shows(runway, Layout.Red);
        Assert.True(((Color32)runway[0].startColor).r < ((Color32)approach[0].startColor).g);
    }

    [Fact]
    public void CentrelineLights_RedInTheLast300m_AlternatingTo900m_WhiteBefore()
    {
        Fixture C(int seq) => new() { Kind = Kind.Centre, P = new Vector3(0f, 0f, seq * 15f), Dir = Vector3.forward, Along = seq * 15f, Length = 3000f, Seq = seq, Intensity = 0.8f };
        // Seen landing towards -z the distance remaining is Along: 150, 600 (even), 615 (odd), 1500.
        var lamps = new[] { C(10), C(40), C(41), C(100) };
        Shows(Draw(lamps, North), Layout.Red, Layout.Red, Layout.White, Layout.White);
        Shows(Draw(lamps, South), Layout.White);   // landing towards +z the first has 2850 m left

    }

    [Fact]
    public void Beacon_GreenBeamWithWhiteOpposite_MilitaryHasTwoWhiteBeams()
    {
        // At time 0 the green beam points north (bearing 0); seen from 1 km at a bearing.
        Fixture B(bool military) => new() { Kind = Kind.Beacon, P = Vector3.zero, Dir = Vector3.zero, Seq = military ? 1 : 0, Intensity = 1f };
        Color32 Seen(bool military, float bearing) =>
            Draw(new[] { B(military) }, new Vector3(Mathf.Sin(bearing * Mathf.Deg2Rad), 0f, Mathf.Cos(bearing * Mathf.Deg2Rad)) * 1000f)[0].startColor;
        static bool Green(Color32 c) => c.g > 200 && c.r < 100 && c.b < 160;
        Assert.True(Green(Seen(false, 0f)));
        Assert.True(Seen(false, 180f).b > 200);                        // civil: white opposite the green
        Assert.True(Seen(false, 90f).b < 20 && Seen(false, 90f).g < 20); // dark between the beams
        Assert.True(Seen(true, 172f).b > 200 && Seen(true, 188f).b > 200); // military: white 8 degrees either side of opposite,
        Assert.True(Seen(true, 180f).b < 100);                         // with a gap between
        // Five seconds a turn: at 1.25 s the green beam points east.
        Assert.True(Green(Draw(new[] { B(false) }, new Vector3(1000f, 0f, 0f), 1.25f)[0].startColor));
    }

    [Fact]
    public void SequencedFlashers_RunInwardOver03s_TwiceASecond_ReilOnceASecond()
    {
        // The three MALSF flashers (420, 360, 300 m out before a threshold at the origin, facing +z).
        Fixture Fl(int seq) => new() { Kind = Kind.Flasher, P = new Vector3(0f, 0.5f, -420f + 60f * seq), Dir = Vector3.forward, Seq = seq, SeqCount = 3, Intensity = 1f };
        var lamps = new[] { Fl(0), Fl(1), Fl(2), F(Kind.Reil, 27f, 0.8f, 0f, Vector3.forward) };
        var cam = new Vector3(0f, 60f, -2500f);
        float[] Lit(float t) => Draw(lamps, cam, t).Select(p => p.position.z).ToArray();
        void Only(float z, float t) { var lit = Lit(t); Assert.Single(lit); Assert.InRange(lit[0], z - 25f, z + 5f); }
        Only(-360f, 100.15f);
        Only(-300f, 100.3f);
        Only(-420f, 100.5f);
        // At a whole second the first flasher fires together with the REIL.
        Assert.Equal(2, Lit(101f).Length);
        Assert.Empty(Lit(100.4f));
    }
}
