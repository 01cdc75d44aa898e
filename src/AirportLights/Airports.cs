/*
 * Holds hand-entered airport data: each AirportDef names its runways (two threshold ends per
 * runway) and, optionally, anchor, scan-loader, taxi-light, flood and beacon settings. Airports
 * exposes two static lists, All and Classic, filled entirely by object initializers when the class
 * is first used. Centre derives a single reference point from the runway thresholds, and Flat
 * expands compact x,z float pairs into Vector3 points at a shared height, as Daland's taxi lights
 * do.
 */
namespace AirportLights;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>One lit airport: a named set of runways.</summary>
internal sealed class AirportDef
{
    public string Name;
    public IslandRef Island;
    /// <summary>
    /// No entry in either list assigns MapId, so every airport shown keeps this default.
    /// </summary>
    public string MapId = "DefaultMap";
    public string Sp1LightsPath;
    /// <summary>
    /// Starts as an empty string rather than null, so entries that omit Notes still have a usable
    /// value.
    /// </summary>
    public string Notes = "";

    /// <summary>
    /// Defaults to false; in the shown data only four Classic entries (Wright Airport, Wright North
    /// Runway, Jundroo AFB, Avalanche Airport) set it to true.
    /// </summary>
    public bool MeasureRunways;
    public string AnchorLoader;
    public string AnchorPath;
    public Vector3 AnchorPosition;
    /// <summary>
    /// Daland restates this default explicitly, while every Classic entry with an anchor overrides
    /// it with Vector3.forward.
    /// </summary>
    public Vector3 AnchorAxis = Vector3.right;
    public float AnchorHeading;

    /// <summary>
    /// These arrays start empty rather than null, so an airport that omits them, such as
    /// Migicovsky, still yields zero-length arrays.
    /// </summary>
    public string[] ScanLoaders = Array.Empty<string>();
    public string StartLocationMatch;
    public Vector3[] TaxiLights = Array.Empty<Vector3>();
    public FloodDef[] Floods = Array.Empty<FloodDef>();
    /// <summary>Rotating aerodrome beacon position.</summary>
    public Vector3? Beacon;
    /// <summary>
    /// Used as-is when an entry sets Beacon without a height; each shown entry with a Beacon also
    /// gives its own height.
    /// </summary>
    public float BeaconHeight = 12f;
    /// <summary>
    /// Only Jundroo AFB and Avalanche Airport set this flag in the shown data.
    /// </summary>
    public bool BeaconMilitary;

    /// <summary>
    /// Must be created here because the entries use collection-initializer syntax (Runways = { ...
    /// }), which adds to this existing list instead of assigning a new one; without it those
    /// initializers would throw a NullReferenceException.
    /// </summary>
    public List<RunwayDef> Runways = new List<RunwayDef>();

    /// <summary>
    /// Averages every runway threshold, with both ends of each runway counting equally. For
    /// Migicovsky's single runway, x = (8210 + 8760) / 2 = 8485, y = (455.3 + 455.9) / 2 = 455.6
    /// and z stays at -28110.
    /// </summary>
    public Vector3 Centre
    {
        get
        {
            var v = Vector3.zero;
            int n = 0;
            foreach (var rw in Runways) { v += rw.A.Threshold + rw.B.Threshold; n += 2; }
            // With no runways, n stays 0 and the property returns Vector3.zero instead of dividing
            // by zero.
            return n > 0 ? v / n : Vector3.zero;
        }
    }
}

/// <summary>All lit airports.</summary>
internal static class Airports
{
    /// <summary>
    /// Holds Daland and Migicovsky. Neither sets Island, so both keep that field's default value.
    /// Migicovsky also sets no anchor, scan loaders, taxi lights or floods, so those keep their
    /// defaults.
    /// </summary>
    public static readonly List<AirportDef> All = new List<AirportDef>
    {
        new AirportDef
        {
            // Daland's taxi lights below are passed to Flat as alternating x,z values, and every
            // resulting point shares the height 28, the same height used for its thresholds,
            // floods and beacon.
            Name = "Daland Airfield",
            AnchorLoader = "DalandBase",
            AnchorPath = "GA_Airport/GA_Runway",
            AnchorPosition = new Vector3(8694.12f, 28f, 755.3f),
            AnchorAxis = Vector3.right,
            AnchorHeading = 117.07f,
            ScanLoaders = new[] { "DalandBase", "Daland" },
            Notes = "paved GA runway, no lights in the game",
            StartLocationMatch = "Daland",
            Runways = {
                new RunwayDef { Name = "12/30", Width = 20f, Surface = Surface.Paved,
                    A = new EndDef { Name = "12", Threshold = new Vector3(8463.94f, 28f, 872.93f), Approach = Approach.Malsf, Papi = true },
                    B = new EndDef { Name = "30", Threshold = new Vector3(8933.42f, 28f, 632.99f), Approach = Approach.Malsf, Papi = true } },
            },
            TaxiLights = Flat(28f, new[] {
                8583.4f, 710.9f, 8605.3f, 699.2f, 8617.1f, 723.4f, 8617.6f, 697.5f,
                8602.9f, 730.6f, 8631.8f, 688.5f, 8650.4f, 678.5f, 8660.6f, 667.7f,
                8580f, 737.4f, 8564.4f, 736.3f, 8665.1f, 679.1f, 8675.4f, 667.1f,
                8683.9f, 657.8f, 8700.4f, 652.2f, 8712.8f, 649.3f, 8682.1f, 680.1f,
                8696.4f, 693.2f, 8708.8f, 701.3f, 8721.8f, 709.7f, 8713f, 718f,
                8682.8f, 733.3f, 8654.4f, 747.8f, 8627.9f, 753.5f, 8608.2f, 763.6f,
                8591.4f, 772.2f, 8581f, 785.3f, 8568.1f, 784.1f, 8551.8f, 800.2f,
                8532.3f, 810.2f, 8511.5f, 820.9f, 8473.4f, 840.3f, 8460.1f, 840.6f,
                8454.7f, 854.5f, 8471.7f, 853f, 8480.3f, 773.2f, 8476.1f, 786.8f,
                8492.6f, 780.6f, 8480.9f, 799.9f, 8503.9f, 788.4f, 8513.5f, 773.4f,
                8712f, 688.4f, 8556.8f, 774.7f, 8617.7f, 746.4f, 8643f, 737.9f,
                8728.9f, 721.6f, 8735.3f, 706.8f, 8737.7f, 694.1f, 8746.2f, 685.4f,
                8741.9f, 672.3f, 8744.1f, 645.8f, 8726.9f, 634.7f, 8731.4f, 665.5f,
                8749.5f, 660.5f, 8497.4f, 811.6f, 8511.9f, 804.1f, 8537.1f, 785.2f,
                8572.9f, 766.5f, 8583.9f, 760.9f, 8675.3f, 691.5f, 8596.9f, 754.2f,
                8710.3f, 666.9f, 8538.5f, 763.9f, 8558.1f, 753.5f, 8675.9f, 714.5f,
                8655.2f, 705.5f,
            }),
            Floods = new[] {
                new FloodDef(8698.8f, 28f, 706.3f, 27.07f),
                new FloodDef(8630.3f, 28f, 741.3f, 27.07f),
                new FloodDef(8570.2f, 28f, 772f, 27.07f),
                new FloodDef(8521.2f, 28f, 800.4f, 27.07f),
            },
            Beacon = new Vector3(8553.8f, 28f, 741.1f),
            BeaconHeight = 12f,
        },
        new AirportDef
        {
            Name = "Migicovsky Airfield",
            Notes = "grass strip, no lights in the game",
            StartLocationMatch = "Migicovsky",
            Runways = {
                new RunwayDef { Name = "09/27", Width = 24f, Surface = Surface.Unpaved,
                    A = new EndDef { Name = "09", Threshold = new Vector3(8210f, 455.3f, -28110f) },
                    B = new EndDef { Name = "27", Threshold = new Vector3(8760f, 455.9f, -28110f) } },
            },
            Beacon = new Vector3(8470f, 458f, -28055f),
            BeaconHeight = 10f,
        },
    };

    /// <summary>
    /// Holds five airports across the Wright, Krakabloa and Snowstone islands. Every entry that
    /// sets an anchor uses an empty AnchorPath. Jundroo AFB is the only entry with two runways and
    /// the only one with Sp1LightsPath. Wright North Runway and Bandit Airport set no Beacon, so
    /// theirs stays null, and Bandit also sets no anchor fields at all.
    /// </summary>
    public static readonly List<AirportDef> Classic = new List<AirportDef>
    {
        new AirportDef { Name = "Wright Airport", Island = IslandRef.Wright,
            AnchorLoader = "TarpleySouth", AnchorPath = "",
            AnchorPosition = new Vector3(6019.18f, 70f, -4661.28f),
            AnchorAxis = Vector3.forward, AnchorHeading = 180f,
            ScanLoaders = new[] { "TarpleySouth" },
            Notes = "Wright Isles, paved, no lights in the game",
            StartLocationMatch = "Wright Airport", MeasureRunways = true,
            Runways = { new RunwayDef { Name = "18/36", Width = 62f, Surface = Surface.Paved,
                A = new EndDef { Name = "18", Threshold = new Vector3(6019.18f, 70.50f, -3293.28f), Approach = Approach.Malsf, Papi = true },
                B = new EndDef { Name = "36", Threshold = new Vector3(6019.18f, 70.50f, -5601.28f), Approach = Approach.Malsr, Papi = true } } },
            Beacon = new Vector3(5789f, 70.1f, -5621f), BeaconHeight = 14f },
        new AirportDef { Name = "Wright North Runway", Island = IslandRef.Wright,
            AnchorLoader = "TarpleyNorth", AnchorPath = "",
            AnchorPosition = new Vector3(-4472, 276, 6172.9f),
            AnchorAxis = Vector3.forward, AnchorHeading = 80.004f,
            ScanLoaders = new[] { "TarpleyNorth" },
            Notes = "Wright Isles, paved strip, no lights in the game",
            StartLocationMatch = "North Runway", MeasureRunways = true,
            Runways = { new RunwayDef { Name = "08/26", Width = 75f, Surface = Surface.Paved,
                A = new EndDef { Name = "08", Threshold = new Vector3(-4964.41f, 276.50f, 6086.11f), Approach = Approach.Reil, Papi = true },
                B = new EndDef { Name = "26", Threshold = new Vector3(-3979.59f, 276.50f, 6259.69f), Approach = Approach.Reil, Papi = true } } } },
        new AirportDef { Name = "Jundroo AFB", Island = IslandRef.Krakabloa,
            AnchorLoader = "JundrooAFB_Runway", AnchorPath = "",
            AnchorPosition = new Vector3(25984.02f, 364.62f, 52691.03f),
            AnchorAxis = Vector3.forward, AnchorHeading = 189.006f,
            ScanLoaders = new[] { "JundrooAFB_Runway" },
            Notes = "Krakabloa (Yeager Airport), two parallel paved runways, SP1 night lights",
            StartLocationMatch = "Yeager",
            Sp1LightsPath = "Runway_Mesh", MeasureRunways = true, BeaconMilitary = true,
            Runways = { new RunwayDef { Name = "19R/01L", Width = 63f, Surface = Surface.Paved,
                    A = new EndDef { Name = "19R", Threshold = new Vector3(26068.86f, 369.28f, 53226.35f), Approach = Approach.Reil, Papi = true },
                    B = new EndDef { Name = "01L", Threshold = new Vector3(25666.89f, 369.45f, 50690.01f), Approach = Approach.Malsr, Papi = true } },
                new RunwayDef { Name = "19L/01R", Width = 63f, Surface = Surface.Paved,
                    A = new EndDef { Name = "19L", Threshold = new Vector3(26389.49f, 369.24f, 53175.53f), Approach = Approach.Reil, Papi = true },
                    B = new EndDef { Name = "01R", Threshold = new Vector3(25987.52f, 369.41f, 50639.19f), Approach = Approach.Malsr, Papi = true } } },
            Beacon = new Vector3(26019.50f, 369.30f, 53394.10f), BeaconHeight = 15f },
        new AirportDef { Name = "Bandit Airport", Island = IslandRef.Krakabloa,
            ScanLoaders = new[] { "JundrooAFB_WW2Base" },
            Notes = "Krakabloa WW2 base, dirt strip, no lights in the game",
            StartLocationMatch = "Bandit",
            Runways = { new RunwayDef { Name = "21/03", Width = 50f, Surface = Surface.Unpaved,
                A = new EndDef { Name = "21", Threshold = new Vector3(14657.44f, 186.5f, 59210.55f) },
                B = new EndDef { Name = "03", Threshold = new Vector3(13987.53f, 186.5f, 58178.98f) } } } },
        new AirportDef { Name = "Avalanche Airport", Island = IslandRef.Snowstone,
            AnchorLoader = "SnowstoneAirBase", AnchorPath = "",
            AnchorPosition = new Vector3(6249.31f, 60.20f, 140725.9f),
            AnchorAxis = Vector3.forward, AnchorHeading = 0f,
            ScanLoaders = new[] { "SnowstoneAirBase" },
            Notes = "Snowstone air base, paved, no lights in the game",
            StartLocationMatch = "Avalanche", MeasureRunways = true, BeaconMilitary = true,
            Runways = { new RunwayDef { Name = "09/27", Width = 94f, Surface = Surface.Paved,
                A = new EndDef { Name = "09", Threshold = new Vector3(5559.31f, 61.45f, 141010.9f), Approach = Approach.Malsf, Papi = true },
                B = new EndDef { Name = "27", Threshold = new Vector3(7161.31f, 61.45f, 141010.9f), Approach = Approach.Malsf, Papi = true } } },
            Beacon = new Vector3(5650.30f, 61.20f, 140869.90f), BeaconHeight = 14f },
    };

    /// <summary>Turns x,z pairs into points at height y.</summary>
    private static Vector3[] Flat(float y, params float[] xz)
    {
        // Integer division drops a trailing unpaired value, so an odd-length input yields one
        // point per complete pair. For example, 5 floats give 2 points and the fifth value is
        // ignored, while an empty array gives an empty result.
        var points = new Vector3[xz.Length / 2];
        // Point i reads x from index 2i and z from index 2i + 1, so the input order must strictly
        // alternate x then z.
        for (int i = 0; i < points.Length; i++)
            points[i] = new Vector3(xz[2 * i], y, xz[2 * i + 1]);
        return points;
    }
}
