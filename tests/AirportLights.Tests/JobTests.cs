/*
 * Exercise each of the plug-in's jobs on the default map: start it through Host, move the camera,
 * step time, and read back the glows it emits, its menu rows and its log. Look holds Daland's
 * runway 12/30 in absolute coordinates. Its helpers add World.Offset to each glow particle's scene
 * position, find glows by distance or along the camera's line of sight, and sort their colours
 * into green, red, amber, white and blue. Tests change settings on Plugin between runs to check
 * that the plug-in follows them without a restart.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Enviro;
using UnityEngine;
using Xunit;

namespace AirportLights.Tests;

/// <summary>Daland's runway 12/30 (absolute) and what the tests read off the glows.</summary>
internal static class Look
{
    public static readonly Vector3 T12 = new(8463.94f, 28f, 872.93f), T30 = new(8933.42f, 28f, 632.99f);
    /// <summary>
    /// Left turns Fwd a quarter turn to the left in Unity's left-handed axes: Fwd (0, 0, 1) gives
    /// Left (-1, 0, 0).
    /// </summary>
    public static readonly Vector3 Fwd = (T30 - T12).normalized, Left = new(-Fwd.z, 0f, Fwd.x);

    /// <summary>The colours of the glows within <paramref name="r"/> metres of an absolute point.</summary>
    public static Color32[] Near(Vector3 abs, float r) =>
        Host.Glows().Where(p => (p.position + World.Offset - abs).magnitude < r).Select(p => p.startColor).ToArray();

    /// <summary>The glow drawn on the camera's line of sight to the light at an absolute point, if any.</summary>
    public static ParticleSystem.Particle? At(Vector3 abs)
    {
        // Both vectors are taken from the camera's absolute position: to points at the light and v
        // at each glow.
        var cam = World.Camera.transform.position + World.Offset;
        var to = abs - cam;
        foreach (var p in Host.Glows())
        {
            var v = p.position + World.Offset - cam;
            var k = Vector3.Dot(v, to) / to.sqrMagnitude; // 0 at the camera, 1 at the light
            // A glow matches when its projection falls between the camera and 1.01 of the way to
            // the light, and it lies within 0.3 m of that line; the first match in the glow list
            // is returned.
            if (k > 0f && k < 1.01f && (v - to * k).magnitude < 0.3f) return p;
        }
        return null;
    }

    public static Color32? Seen(Vector3 abs) => At(abs)?.startColor;
    /// <summary>
    /// Colours are judged by ratios of channels, not exact values. For example, (40, 200, 100) is
    /// green because 200 &gt; 80 and 200 &gt; 150, and amber needs red above green above twice
    /// blue.
    /// </summary>
    public static bool Green(Color32 c) => c.g > 2 * c.r && c.g > 1.5f * c.b;
    public static bool Red(Color32 c) => c.r > 4 * c.g;
    public static bool Amber(Color32 c) => c.r > c.g && c.g > 2 * c.b;
    public static bool White(Color32 c) => c.g > 0.85f * c.r && c.b > 0.7f * c.g;
    public static bool Blue(Color32 c) => c.b > 2 * c.g;

    /// <summary>A box collider on a layer, along Daland's runway, centred at an absolute point.</summary>
    public static void Box(int layer, Vector3 abs, Vector3 size)
    {
        var go = new GameObject("Box") { layer = layer };
        // Turned to face along the runway, so size.z runs along it and size.x across it.
        go.transform.SetPositionAndRotation(abs - World.Offset, Quaternion.LookRotation(Fwd));
        go.AddComponent<BoxCollider>().size = size;
    }
}

/// <summary>One test a job of the plug-in (see the jobs list), each driven as the example drives it.</summary>
public class JobTests
{
    /// <summary>
    /// Reads the written config, where 16 lines of the form 'Name = ' mean 16 bound settings. On
    /// restart, Brightness 9 reads back as 4, the top of its range, while RealLights 1 is in range
    /// and kept.
    /// </summary>
    [Fact]
    public void Load_BindsTheSettingsAndReadsThemBackWithinRange()
    {
        Host.Start();
        var file = File.ReadAllText(Host.ConfigFile);
        Assert.Equal(16, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("Airport Lights 0.3.2 loaded.", Host.Log);

        Host.Start(config: file.Replace("Brightness = 1.5", "Brightness = 9").Replace("RealLights = 2", "RealLights = 1"));
        Assert.Equal(4f, Plugin.Brightness.Value);
        Assert.Equal(1, Plugin.RealLights.Value);
    }

    /// <summary>
    /// Daland's island is held back to show the count taken from the table. Its runway object,
    /// moved 40 m right, is then surveyed, and the lights follow it, so colours are counted around
    /// the shifted thresholds. A second start detaches the runway object from the loader, and the
    /// lights then stay on the table's thresholds.
    /// </summary>
    [Fact]
    public void Airports_FromTable_ThenSurveyed_AndLit()
    {
        var shift = Look.Left * -40f; // the game's runway object stands 40 m right of the table
        GameObject daland = null;
        Host.Start(change: () =>
        {
            (daland = World.Loader.transform.Find("Daland").gameObject).SetActive(false);
            World.Loader.transform.Find("DalandBase/GA_Airport/GA_Runway").position += shift;
        });
        Host.Run(3);
        Assert.Equal("214 lights, waiting for Daland to load", Host.Rows()["Daland Airfield"]);
        Assert.Equal("35 lights, from table", Host.Rows()["Migicovsky Airfield"]);
        daland.SetActive(true);
        Host.Run(10);
        Assert.Equal(("Lights on.", "214 lights, surveyed"), (Host.Rows()["Status"], Host.Rows()["Daland Airfield"]));
        Assert.Contains("Daland Airfield: 12/30 527 x 20 m (Paved): 20 edge, 16 threshold/end, 90 approach", Host.Log);
        Assert.Matches(@"Wright Airport: 18/36 .*: \d+ edge, \d+ threshold/end, 148 centreline, 360 touchdown zone", Host.Log);
        // From the approach to 12: its bar green, the far bar red, the far edge lights amber.
        var near = Look.Near(Look.T12 + shift, 14f);
        var far = Look.Near(Look.T30 + shift, 14f);
        Assert.Equal((8, 0), (near.Count(Look.Green), near.Count(Look.Amber)));
        Assert.Equal((8, 2), (far.Count(Look.Red), far.Count(Look.Amber)));

        // The runway object gone from Daland's loader (a game update): surveyed on the table as it is.
        Host.Start(change: () => World.Loader.transform.Find("DalandBase/GA_Airport/GA_Runway").SetParent(null, true));
        Host.Run(10);
        Assert.Equal("214 lights, surveyed", Host.Rows()["Daland Airfield"]);
        Assert.Equal((8, 8), (Look.Near(Look.T12, 14f).Count(Look.Green), Look.Near(Look.T30, 14f).Count(Look.Red)));
    }

    [Fact]
    public void ApproachLights_LeftOutOverRisingOrBlockedGround()
    {
        // Raised ground on layer 20, topping out 10 m up at 420 m before 12, and a 240 m building
        // on layer 0 past 30 cost 5 of 14 approach stations. Daland then lists 55 approach lights
        // against 90 over open ground, and 4 sequenced flashers.
        Host.Start(change: () =>
        {
            Look.Box(20, Look.T12 - Look.Fwd * 420f + Vector3.up * 9.5f, new Vector3(20f, 1f, 20f)); // ground 10 m up at 12's 420 m station
            Look.Box(0, Look.T30 + Look.Fwd * 210f + Vector3.up * 5f, new Vector3(20f, 10f, 240f));  // a building over 30's 120-300 m
        });
        Host.Run(10);
        Assert.Contains("Daland Airfield: 12/30 527 x 20 m (Paved): 20 edge, 16 threshold/end, 55 approach, 4 sequenced flashers, 2 REIL, " +
                        "8 PAPI units, 5/14 approach stations left out (rising ground or obstacles), beacon", Host.Log);
        Assert.Matches(@"Wright Airport: .*, 90 approach, 8 sequenced flashers, 8 PAPI units", Host.Log); // MALSF and MALSR
    }

    /// <summary>
    /// Four PAPI units stand 22 to 43 m left of 12's centreline, 115.7 m along it: 0.22 of the
    /// 527.2 m runway, less 0.3 m. Seen puts the camera 1500 m before them at a glide angle. At 3°
    /// it sits 1500 × tan 3° = 78.6 m up, and each unit reads as R, W, - (no glow) or ?.
    /// </summary>
    [Fact]
    public void Papi_RedOverWhiteByAngle_AndByDay()
    {
        Host.Start(); Host.Run(10);
        var units = new[] { 22f, 29.5f, 35.5f, 43f }
            .Select(x => Look.T12 + Look.Fwd * (0.22f * (Look.T30 - Look.T12).magnitude - 0.3f) + Look.Left * x + Vector3.up * 1.0875f).ToArray();
        var mid = (units[0] + units[3]) * 0.5f;
        string Seen(float degrees)
        {
            Host.Camera(mid - Look.Fwd * 1500f + Vector3.up * (1500f * Mathf.Tan(degrees * Mathf.Deg2Rad)), mid);
            Host.Run(0.1f);
            return string.Concat(units.Select(u => Look.Seen(u) is not { } c ? "-" : Look.Red(c) ? "R" : Look.White(c) ? "W" : "?"));
        }
        // On the 3° path the units show two red and two white. At 4.5° the approach is too high
        // and all show white; at 1.5° it is too low and all show red.
        Assert.Equal(("RRWW", "WWWW", "RRRR"), (Seen(3f), Seen(4.5f), Seen(1.5f)));

        // At noon every other light goes off but the PAPI stays, still red on a low approach.
        // Switching DaytimePapi off then leaves no glows at all.
        World.Environment.TimeOfDay = 12f;
        Host.Run(5);
        Assert.Equal(("Daytime: PAPI only.", "RRRR"), (Host.Rows()["Status"], Seen(1.5f)));
        Assert.Empty(Look.Near(Look.T12, 14f));
        Plugin.DaytimePapi.Value = false;
        Host.Run(0.1f);
        Assert.Equal("Daytime: lights off.", Host.Rows()["Status"]);
        Assert.Empty(Host.Glows());
    }

    /// <summary>
    /// Daland's beacon gives one green and one white flash per turn. Jundroo's, seen from about 3.3
    /// km, gives one green and two white.
    /// </summary>
    [Fact]
    public void Beacon_GreenAndWhite_MilitaryTwoWhiteFlashes()
    {
        Host.Start(); Host.Run(10);
        Assert.Equal((1, 1), Flashes(new Vector3(8553.8f, 40.6f, 741.1f))); // Daland
        var jundroo = new Vector3(26019.5f, 384.9f, 53394.1f);
        Host.Camera(new Vector3(23000f, 600f, 52000f), jundroo);
        Host.Run(3);
        Assert.Equal((1, 2), Flashes(jundroo));
    }

    /// <summary>Green and white flashes of a beacon over one 5 s turn.</summary>
    static (int, int) Flashes(Vector3 lamp)
    {
        // Sorts the glow seen at the lamp: 1 for green (g above 120 and blue under 0.6 g), 2 for
        // white (g above 60 and blue above 0.75 g), 0 for no glow or anything else.
        int Kind() => Look.Seen(lamp) is not { } c ? 0 : c.g > 120 && c.b < 0.6f * c.g ? 1 : c.g > 60 && c.b > 0.75f * c.g ? 2 : 0;
        while (Kind() > 0) FrameLoop.Step(1f / 30f);
        var n = new int[3];
        // 150 frames of 1/30 s make one 5 s turn. Each change of kind adds one to the new kind, so
        // a flash counts once when it starts, and the dark after it counts in n[0].
        for (int i = 0, was = 0, k; i < 150; i++, was = k)
        {
            FrameLoop.Step(1f / 30f);
            if ((k = Kind()) != was) n[k]++;
        }
        return (n[1], n[2]);
    }

    /// <summary>
    /// Daland shows 65 blue glows. Switching taxiway lights off removes them from its count: 214 −
    /// 65 = 149.
    /// </summary>
    [Fact]
    public void TaxiwayLights_BlueAtDaland()
    {
        Host.Start(); Host.Run(10);
        Assert.Equal(65, Host.Glows().Count(p => Look.Blue(p.startColor)));
        Plugin.TaxiwayLights.Value = false;
        Host.Run(1);
        Assert.DoesNotContain(Host.Glows(), p => Look.Blue(p.startColor));
        Assert.Equal("149 lights, surveyed", Host.Rows()["Daland Airfield"]);
    }

    /// <summary>
    /// Four apron poles carry two glow heads each (8 glows within 3 m of the tops) and one light
    /// pool each. Spots maps every enabled real Light to the pole within 1.5 m of it. With the
    /// camera 150 m from the last pole, the config's 2 real lights go to poles 2 and 3. Raising
    /// RealLights to 4 lights all four poles, and from 600 m none is lit.
    /// </summary>
    [Fact]
    public void ApronFloodlights_GlowsPoolsRealLights()
    {
        Host.Start(); Host.Run(10);
        var tops = new[] { new Vector3(8698.8f, 37.7f, 706.3f), new(8630.3f, 37.7f, 741.3f), new(8570.2f, 37.7f, 772f), new(8521.2f, 37.7f, 800.4f) };
        var aim = Quaternion.Euler(0f, 27.07f, 0f) * Vector3.forward;
        Host.Camera(tops[3] + aim * 150f + Vector3.up * 20f, tops[3]);
        Host.Run(0.5f);
        Assert.Equal(8, tops.Sum(t => Look.Near(t, 3f).Length)); // two heads a pole
        Assert.Equal(4, Host.Particles("AirportLights Pools").Length);
        int[] Spots() => GameObject.Find("AirportLights Real Lights").GetComponentsInChildren<Light>().Where(l => l.enabled)
            .Select(l => Array.FindIndex(tops, t => (l.transform.position + World.Offset - t).magnitude < 1.5f)).OrderBy(i => i).ToArray();
        Assert.Equal(new[] { 2, 3 }, Spots());
        Plugin.RealLights.Value = 4;
        Host.Run(0.1f);
        Assert.Equal(new[] { 0, 1, 2, 3 }, Spots());
        Host.Camera(tops[3] + aim * 600f, tops[3]);
        Host.Run(0.1f);
        Assert.Empty(Spots());
    }

    /// <summary>
    /// Fixtures for 206 lights are built in 3 groups, none drawn while the camera is far. Four
    /// metres from 12's first left edge light some groups draw and no glow is seen at the lamp.
    /// Switching fixtures off removes their row and the glow shows again. Once back on, the row
    /// says none nearby for two frames and reports them built on the third.
    /// </summary>
    [Fact]
    public void LightFixtures_ACellAFrame_GlowsFade()
    {
        Host.Start(); Host.Run(10);
        Assert.Matches(@"^206 built \(\d+k vertices\), 0 of 3 groups drawn", Host.Rows()["Light fixtures"]);
        var lamp = Look.T12 + Look.Left * 11f + Vector3.up * 0.35f; // 12's first left edge light
        Host.Camera(lamp + Look.Fwd * 4f + Vector3.up * 1.5f, lamp);
        Host.Run(0.1f);
        Assert.Matches(@"^206 built .*, [123] of 3 groups drawn", Host.Rows()["Light fixtures"]);
        Assert.Null(Look.Seen(lamp));

        Plugin.LightFixtures.Value = false;
        Host.Run(0.1f);
        Assert.False(Host.Rows().ContainsKey("Light fixtures"));
        Assert.NotNull(Look.Seen(lamp));
        Plugin.LightFixtures.Value = true;
        FrameLoop.Step(1f / 30f); FrameLoop.Step(1f / 30f);
        Assert.Equal("none nearby", Host.Rows()["Light fixtures"]);
        FrameLoop.Step(1f / 30f);
        Assert.StartsWith("206 built", Host.Rows()["Light fixtures"]);
    }

    /// <summary>
    /// Worked count: (32 + 9 + 16 + 8) × 20 = 1300 vertices in one mesh. Switching the beacon off
    /// removes the tower's 9 boxes, leaving 56 × 20 = 1120.
    /// </summary>
    [Fact]
    public void Structures_OneMeshAnAirport()
    {
        Host.Start(); Host.Run(10);
        int Vertices() => Assert.Single(GameObject.Find("AirportLights Props/AirportLights Daland Airfield")
            .GetComponentsInChildren<MeshFilter>()).sharedMesh.vertexCount;
        // Boxes of 20 vertices: 2 x (6 bars on a pole + the crossbar on 3), the tower 9, 4 flood poles x 4, 2 PAPI x 4.
        Assert.Equal((32 + 9 + 16 + 8) * 20, Vertices());
        Plugin.Beacon.Value = false;
        Host.Run(1);
        Assert.Equal((32 + 16 + 8) * 20, Vertices());
    }

    /// <summary>
    /// Brightness 3 sets the red of the glow material's _BaseColor to 3, and LightSize 6 about
    /// doubles a glow's start size. Dawn at 6 h gives 35% night. Weather −1 gives full night and a
    /// 220% boost, so red becomes 3 × 2.2 = 6.6, while fog dims the distant lamp's green below 80%.
    /// </summary>
    [Fact]
    public void BrightnessAndWeather_ScaleTheGlows_NightFollowsTheDay_LowVisibilityTurnsUp_CloudsDim()
    {
        Host.Start(); Host.Run(10);
        var tint = GameObject.Find("AirportLights Lights").GetComponent<ParticleSystemRenderer>().sharedMaterial;
        var lamp = Look.T12 - Look.Fwd + Look.Left * 10f + Vector3.up * 0.3f; // a light of 12's bar, 2 km out
        var before = Look.At(lamp).Value;
        Plugin.Brightness.Value = 3f;
        Plugin.LightSize.Value = 6f;
        Host.Run(0.1f);
        Assert.Equal(3f, tint.GetColor("_BaseColor").r, 3);
        Assert.InRange(Look.At(lamp).Value.startSize / before.startSize, 1.95f, 2.05f);

        World.Environment.TimeOfDay = 6f;
        Host.Run(5);
        Assert.Equal("35%", Host.Rows()["Night"]);
        World.Environment.WeatherValue = -1f;
        Host.Run(5);
        Assert.Equal(("100%", "lights turned up 220%"), (Host.Rows()["Night"], Host.Rows()["Low visibility"]));
        Assert.Equal(6.6f, tint.GetColor("_BaseColor").r, 3);
        Assert.True(Look.Seen(lamp).Value.g < 0.8f * before.startColor.g); // fogged at 2 km

        // From 2500 m up, the environment's clouds dim the lights to 70%. An Enviro layer from
        // 1000 to 2000 m, below the camera, dims them to 15%. Moved to 3000–4000 m, above the
        // camera, the same layer takes the dimming row away.
        Host.Camera(new Vector3(6683f, 2500f, 1783f), Look.T12);
        Host.Run(0.1f);
        Assert.Equal("lights at 70%", Host.Rows()["Above clouds"]);
        var sky = new GameObject("Enviro").AddComponent<EnviroManager>();
        try
        {
            sky.VolumetricClouds = new() { settingsLayer1 = new() { coverage = 0f, bottomCloudsHeight = 1000f, topCloudsHeight = 2000f } };
            Host.Run(0.1f);
            Assert.Equal("lights at 15%", Host.Rows()["Above clouds"]);
            // The sky system's layer above the camera replaces the environment's below it: no dimming.
            sky.VolumetricClouds.settingsLayer1 = new() { coverage = 0f, bottomCloudsHeight = 3000f, topCloudsHeight = 4000f };
            Host.Run(0.1f);
            Assert.False(Host.Rows().ContainsKey("Above clouds"));
        }
        finally { sky.VolumetricClouds = null; }
    }
}
