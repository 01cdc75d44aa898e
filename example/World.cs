using System;
using Assets.Scripts;
using Assets.Scripts.Environment;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Proximity;
using Assets.Scripts.Flight.StartLocations;
using Assets.Scripts.Flight.WorldObjects;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// The host's part: the game's world of the default map with the Wright Isles and Krakabloa island mods, a flight
/// scene with its camera, and the game's frames. Positions are absolute (the game's own map coordinates); the
/// scene holds them less the floating-origin offset.
/// </summary>
public static class World
{
    public static readonly Vector3 Offset = new Vector3(8000f, 0f, 1000f);
    public const string WrightGuid = "rygar.sp2.island.wright", KrakabloaGuid = "rygar.sp2.island.krakabloa";

    public static GameObject Loader;
    public static EnvironmentState Environment;
    public static Camera Camera;

    /// <summary>Builds the world, the island mods' clones and the flight scene, with the camera on the approach.</summary>
    public static void Build(float hour, float weather)
    {
        var game = new GameObject("Game").AddComponent<Game>();
        game.CurrentMap = new MapInfo { MapId = "DefaultMap" };
        game.ResourceLoader = new ResourceLoader(AppContext.BaseDirectory);
        new GameObject("GameWorld").AddComponent<GameWorld>().FloatingOriginOffset = Offset;

        // Ground: thin boxes on the terrain layer under Daland (along its runway) and Migicovsky.
        Box("Daland Ground", null, new Vector3(8698.68f, 27.5f, 752.96f), 117.07f, new Vector3(400f, 1f, 1700f));
        Box("Migicovsky Ground", null, new Vector3(8485f, 454.8f, -28110f), 90f, new Vector3(300f, 1f, 1400f));
        Loader = new GameObject("ProximityLoader");
        Loader.AddComponent<ProximityLoader>();
        var dalandBase = Place("DalandBase", Loader.transform, Vector3.zero, 0f);
        var gaAirport = Place("GA_Airport", dalandBase, Vector3.zero, 0f);
        Place("GA_Runway", gaAirport, new Vector3(8694.12f, 28f, 755.3f), 27.07f);
        Place("Daland", Loader.transform, Vector3.zero, 0f);

        // The island mods, each with its clone placed with the SP1 group's origin at the map's origin.
        var locations = game.Settings.Cloud.Locations;
        Chainloader.PluginInfos[WrightGuid] = new PluginInfo { Metadata = new BepInPlugin(WrightGuid, "Wright Isles", "1.0.0") };
        var wright = Place("SP1_WrightIsles", Loader.transform, Vector3.zero, 0f);
        var tarpley = Place("TarpleySouth", wright, new Vector3(6019.18f, 70f, -4661.28f), 180f);
        Box("Wright Ground", wright, new Vector3(6000f, 70f, -4447f), 0f, new Vector3(1200f, 1f, 4400f));
        // The pavement: 50 m wide, its middle 4 m to the west of the table's, ending 60 m short of threshold 36.
        Box("Runway Pavement", tarpley, new Vector3(6015.18f, 70.55f, -4412.28f), 0f, new Vector3(50f, 0.1f, 2258f));
        Place("TarpleyNorth", wright, new Vector3(-4472f, 276f, 6172.9f), 80.004f);
        locations.Register("DefaultMap", new StartLocationData
            { Id = "Classic_WrightAirport", DisplayName = "Wright Airport 36", Position = new Vector3(6019.41f, 75.5f, -5522f), Rotation = new Vector3(0f, 0f, 0f) });

        Chainloader.PluginInfos[KrakabloaGuid] = new PluginInfo { Metadata = new BepInPlugin(KrakabloaGuid, "Krakabloa", "1.0.0") };
        var krakabloa = Place("SP1_Krakabloa", Loader.transform, Vector3.zero, 0f);
        var jundroo = Place("JundrooAFB_Runway", krakabloa, new Vector3(25984.02f, 364.62f, 52691.03f), 189.006f);
        var sp1 = Place("Runway_Mesh", jundroo, new Vector3(25984.02f, 364.62f, 52691.03f), 189.006f).gameObject.AddComponent<RunwayLightsScript>();
        sp1.LightsGameObject = Place("Lights", sp1.transform, sp1.transform.position + Offset, 189.006f).gameObject;
        Place("JundrooAFB_WW2Base", krakabloa, new Vector3(14322f, 186.5f, 58695f), 0f);
        locations.Register("DefaultMap", new StartLocationData
            { Id = "Classic_YeagerAirport", DisplayName = "Yeager Airport 19L", Position = new Vector3(26392.92f, 369.74f, 53185.99f), Rotation = new Vector3(0f, 189f, 0f) });

        // The flight scene, and the camera 2 km out on a 3° approach to Daland's runway 12, looking at it.
        Environment = new EnvironmentState { TimeOfDay = hour, WeatherValue = weather, CloudsCoverage = -0.3f, CloudBottomHeight = 1500f, CloudTopHeight = 3000f };
        new GameObject("FlightScene").AddComponent<FlightSceneScript>().Environment = Environment;
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        Camera = cam.AddComponent<Camera>();
        Camera.farClipPlane = 60000f;
        var threshold12 = new Vector3(8463.94f, 28f, 872.93f);
        var along = new Vector3(0.890447f, 0f, -0.455086f);
        var at = threshold12 - along * 2000f + Vector3.up * (2000f * Mathf.Tan(3f * Mathf.Deg2Rad));
        cam.transform.SetPositionAndRotation(at - Offset, Quaternion.LookRotation(threshold12 - at, Vector3.up));
    }

    /// <summary>Runs the game's frames for this many seconds at 30 a second.</summary>
    public static void Run(float seconds)
    {
        for (int i = 0; i < seconds * 30f; i++) FrameLoop.Step(1f / 30f);
    }

    static Transform Place(string name, Transform parent, Vector3 absolute, float yaw)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.SetPositionAndRotation(absolute - Offset, Quaternion.Euler(0f, yaw, 0f));
        return t;
    }

    static void Box(string name, Transform parent, Vector3 absolute, float yaw, Vector3 size)
    {
        var t = Place(name, parent, absolute, yaw);
        t.gameObject.layer = 20;
        t.gameObject.AddComponent<BoxCollider>().size = size;
    }
}
