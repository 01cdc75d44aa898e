/*
 * Check the plug-in's switching off and on, its menu status rows, its survey action and notes, and
 * how it copes with a missing, empty or replaced flight scene and with a failing log. Each test
 * starts the plug-in through Host, runs game time, then reads Host's rows, log and glows. The last
 * test also swaps Console.Out for a writer that throws, so that one update fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.StartLocations;
using Assets.Scripts.Flight.WorldObjects;
using UnityEngine;
using Xunit;

namespace AirportLights.Tests;

/// <summary>The jobs about switching off, the menu, the survey notes and the flight scene.</summary>
public class SceneJobTests
{
    /// <summary>
    /// Disabling empties the glows and removes the props object. Enabling brings back about the
    /// same number of glows, within 20 either way.
    /// </summary>
    [Fact]
    public void SwitchOff_HidesGlowsAndStructures_OnAgainLightsUp()
    {
        Host.Start(); Host.Run(10);
        int glows = Host.Glows().Length;
        Plugin.Enabled.Value = false;
        Host.Run(1);
        Assert.Equal("Disabled.", Host.Rows()["Status"]);
        Assert.Empty(Host.Glows());
        Assert.Null(GameObject.Find("AirportLights Props"));
        Plugin.Enabled.Value = true;
        Host.Run(1);
        Assert.Equal("Lights on.", Host.Rows()["Status"]);
        Assert.InRange(Host.Glows().Length, glows - 20, glows + 20); // the flashers come and go
        Assert.NotNull(GameObject.Find("AirportLights Props/AirportLights Daland Airfield"));
    }

    /// <summary>
    /// Weather −0.5 and a camera 2.5 km up make all 14 rows appear, in order. Rows 2 to 7 are the
    /// six airports, each with a non-zero light count. The 'Lights drawn' row must match the glows
    /// and pools Host sees, with no real lights at that height.
    /// </summary>
    [Fact]
    public void MenuStatusRows_AllInOrder_SayingWhatIsShown()
    {
        Host.Start(weather: -0.5f);
        Host.Camera(new Vector3(6683f, 2500f, 1783f), Look.T12);
        Host.Run(10);
        var rows = Plugin.ValdarenMenuStatus().ToList();
        Assert.Equal(new[] { "Status", "Airports lit", "Daland Airfield", "Migicovsky Airfield", "Wright Airport", "Wright North Runway", "Jundroo AFB",
            "Bandit Airport", "Lights drawn", "Light fixtures", "Night", "Low visibility", "Above clouds", "Update cost" }, rows.Select(r => r.label));
        Assert.Equal(("Lights on.", "6 of 6"), (rows[0].value, rows[1].value));
        Assert.All(rows.Skip(2).Take(6), r => Assert.Matches(@"^[1-9]\d* lights, \w", r.value));
        Assert.Equal($"{Host.Glows().Length} glows, {Host.Particles("AirportLights Pools").Length} light pools, 0 real lights", rows[8].value);
        Assert.Matches(@"^206 built \(\d+k vertices\), 0 of 3 groups drawn \(0 draw calls\)$", rows[9].value);
        Assert.Matches(@"^\d+\.\d\d ms per frame$", rows[13].value);
    }

    /// <summary>
    /// Counts 'Survey of &lt;airport&gt; (' lines in the log: one each after start and two after
    /// the menu action, with Daland still surveyed at the end.
    /// </summary>
    [Fact]
    public void SurveyAirportsAgain_SurveysEveryAirportAgain()
    {
        Host.Start(); Host.Run(10);
        string Surveys() => string.Join(",", new[] { "Daland Airfield", "Wright Airport" }.Select(a => Regex.Matches(Host.Log, $@"Survey of {a} \(").Count));
        Assert.Equal("1,1", Surveys());
        Host.Action("Survey Airports Again");
        Host.Run(10);
        Assert.Equal("2,2", Surveys());
        Assert.Equal("214 lights, surveyed", Host.Rows()["Daland Airfield"]);
    }

    /// <summary>
    /// A Light and a night switch script added to Daland appear in its survey note, and a
    /// registered start location is placed 100 m along and 30 m right of threshold 12. The camera
    /// then moves near Migicovsky, whose grass strip gets surveyed and has its ground profile
    /// logged.
    /// </summary>
    [Fact]
    public void SurveyNotes_WhatTheGameHas_StartLocationsNear_GrassStripProfile()
    {
        Host.Start(change: () =>
        {
            var daland = World.Loader.transform.Find("Daland").gameObject;
            daland.AddComponent<Light>();
            daland.AddComponent<EnableGameObjectsAtNightScript>();
            Game.Instance.Settings.Cloud.Locations.Register("DefaultMap", new StartLocationData
                { Id = "Ramp", DisplayName = "Hangar Ramp", Position = new Vector3(8539.33f, 28.5f, 800.71f), Rotation = new Vector3(0f, 117.07f, 0f) });
        });
        Host.Run(10);
        Host.Camera(new Vector3(8000f, 700f, -27000f), new Vector3(8485f, 455f, -28110f)); // near Migicovsky
        Host.Run(10);
        Assert.Contains("  Daland: 1 Light(s), 0 particle system(s), 0 runway light particle script(s), 0 SP1 runway light script(s), " +
                        "1 night switch(es); night scripts: EnableGameObjectsAtNightScript", Host.Log);
        Assert.Contains("start location 'Hangar Ramp' (Ramp) at (8539.3, 28.5, 800.7) heading 117: 100 m along / 30 m right of threshold 12", Host.Log);
        Assert.Contains("(Migicovsky09) at (8240.0, 455.8, -28110.0) heading 90: 30 m along / 0 m right of threshold 09", Host.Log);
        Assert.Matches(@"Migicovsky Airfield, grass strip:\s+runway 09/27:\s+strip probe: flat ground from -200 to 750 m along the table's centreline \(table: 0 to 550 m\)", Host.Log);
        Assert.Equal("35 lights, surveyed", Host.Rows()["Migicovsky Airfield"]);
    }

    [Fact]
    public void FlightScene_Missing_NoAirports_NoCamera_New_AndAFailingUpdate()
    {
        // Restarts with one change and reads the status after 0.2 s: no flight scene, a map with
        // no airports, or no camera.
        string Status(Action change) { Host.Start(change: change); Host.Run(0.2f); return Host.Rows()["Status"]; }
        Assert.Equal("Not in a flight.", Status(() => UnityEngine.Object.Destroy(FlightSceneScript.Instance.gameObject)));
        Assert.Equal("No airports to light on this map.", Status(() => Game.Instance.CurrentMap.MapId = "Another Map"));
        Assert.Equal("No camera.", Status(() => UnityEngine.Object.Destroy(World.Camera.gameObject)));

        Host.Start(); Host.Run(10);
        var built = GameObject.Find("AirportLights Props/AirportLights Daland Airfield");
        // When a new flight scene starts, the plug-in drops what it built within one frame and
        // falls back to the table.
        new GameObject("FlightScene 2").AddComponent<FlightSceneScript>().Environment = World.Environment;
        FrameLoop.Step(1f / 30f);
        Assert.True(built == null);
        Assert.Equal(("214 lights, from table", "none nearby"), (Host.Rows()["Daland Airfield"], Host.Rows()["Light fixtures"]));

        // The host's log fails as the plug-in logs its new list of airports: the update fails.
        Host.Run(1);
        Assert.NotEmpty(Host.Glows());
        var log = Console.Out;
        // FailingLog throws when the plug-in writes its new airport list, and each Snowstone
        // toggle changes that list. Each toggle therefore fails that frame's update and leaves no
        // glows. The failure is logged only once across both frames, and the first frame after the
        // log is restored lights up again.
        Console.SetOut(new FailingLog(log));
        try
        {
            foreach (var on in new[] { false, true })
            {
                Plugin.Snowstone.Value = on;
                FrameLoop.Step(1f / 30f);
                Assert.Empty(Host.Glows());
            }
        }
        finally { Console.SetOut(log); }
        Assert.Single(Regex.Matches(Host.Log, "Airport Lights update failed"));
        FrameLoop.Step(1f / 30f);
        Assert.NotEmpty(Host.Glows());
    }

    /// <summary>
    /// Passes every line through to the real output, except a line containing 'airport(s) to
    /// light': the throw expression inside the conditional raises an IOException before anything is
    /// written.
    /// </summary>
    sealed class FailingLog(TextWriter inner) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void WriteLine(string value) =>
            inner.WriteLine(value.Contains("airport(s) to light") ? throw new IOException("the log failed") : value);
    }
}
