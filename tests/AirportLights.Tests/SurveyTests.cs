using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight.Proximity;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace AirportLights.Tests;

/// <summary>Ground probes and runway measurement against box colliders in a world of the tests' own, shifted by a
/// floating origin.</summary>
public class SurveyTests
{
    internal static readonly Vector3 Off = new(1000f, 20f, -3000f);

    /// <summary>An empty world with its floating origin, sea level 0, and the proximity loader.</summary>
    internal static Transform World()
    {
        Host.Reset();
        Plugin.Log ??= Logger.CreateLogSource("Airport Lights");
        new GameObject("GameWorld").AddComponent<GameWorld>().FloatingOriginOffset = Off;
        var loader = new GameObject("ProximityLoader");
        loader.AddComponent<ProximityLoader>();
        return loader.transform;
    }

    /// <summary>A box collider centred at an absolute position.</summary>
    internal static Transform Box(int layer, Vector3 at, Vector3 size, Transform parent = null)
    {
        var go = new GameObject("Box") { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.position = at - Off;
        go.AddComponent<BoxCollider>().size = size;
        return go.transform;
    }

    internal static void Near(Vector3 expected, Vector3 actual) => Assert.True((actual - expected).magnitude < 0.01f, actual.ToString());

    [Fact]
    public void Probe_GroundObstaclesWaterAndNothing()
    {
        World();
        Box(20, new Vector3(0f, 10f, 0f), new Vector3(200f, 1f, 200f));            // ground, top 10.5
        Box(0, new Vector3(-60f, 11f, 0f), new Vector3(10f, 1f, 10f));             // 1 m above it: not in the way
        Box(11, new Vector3(60f, 13f, 0f), new Vector3(10f, 5f, 10f));             // 5 m above it: blocked
        Box(23, new Vector3(0f, 13f, 60f), new Vector3(10f, 5f, 10f));
        Box(5, new Vector3(0f, 13f, -60f), new Vector3(10f, 5f, 10f));             // not a probed layer
        Box(20, new Vector3(500f, -6f, 0f), new Vector3(50f, 1f, 50f));            // below sea level
        Box(0, new Vector3(900f, 0f, 0f), new Vector3(10f, 10f, 10f));             // an obstacle with no ground under it
        Box(20, new Vector3(1200f, 5f, 0f), new Vector3(20f, 10f, 20f));           // a thick block on the terrain layer: not ground
        Box(20, new Vector3(2000f, 0f, 0f), new Vector3(300f, 10f, 300f));         // a wide level shelf: ground, top 5

        Ground At(float x, float z = 0f) => Survey.Probe(new Vector3(x, 0f, z));
        Assert.Equal(new Ground { Known = true, Y = 10.5f }, At(0f));
        Assert.Equal(new[] { false, true, true, false }, new[] { At(-60f), At(60f), At(0f, 60f), At(0f, -60f) }.Select(g => g.Blocked));
        Assert.Equal(new Ground { Known = true, Water = true, Y = 0f }, At(500f));
        Assert.All(new[] { At(700f), At(900f), At(1200f) }, g => Assert.False(g.Known));
        Assert.Equal(new Ground { Known = true, Y = 5f }, At(2000f));
    }

    [Fact]
    public void MeasureRunway_NoPavementUnderTheCentreline_TableKept()
    {
        var loader = World();
        var strip = new GameObject("Strip").transform;
        strip.SetParent(loader, false);
        strip.position = new Vector3(0f, 0f, 1000f) - Off;
        Box(20, new Vector3(0f, -0.5f, 1000f), new Vector3(2000f, 1f, 5000f));                    // the meadow around
        Box(20, new Vector3(5f, 0.05f, 1077f), new Vector3(40.5f, 0.1f, 1950f), strip);          // the anchor's pavement
        var paved = LayoutTests.Rw(2000f, 60f);
        var other = LayoutTests.Rw(2000f, 60f);
        other.A.Threshold.x = other.B.Threshold.x = 500f;                                          // no pavement under it
        var ap = new Airport(new AirportDef
        {
            Name = "Strip", AnchorLoader = "Strip", AnchorPath = "", AnchorPosition = new Vector3(0f, 0f, 1000f),
            AnchorAxis = Vector3.forward, MeasureRunways = true, Runways = { paved, other },
        });
        Assert.True(Survey.TrySurvey(ap));
        Assert.True(ap.Fixes.ContainsKey(paved));
        Assert.False(ap.Fixes.ContainsKey(other));
        Assert.Contains("no pavement of 'Strip' found under the table's centreline; table kept", Host.Log);
    }
}
