using System.Linq;
using Assets.Scripts.Flight.WorldObjects;
using UnityEngine;
using Xunit;

namespace AirportLights.Tests;

/// <summary>The settings' change handlers, on the example's world with the plug-in running.</summary>
public class SettingsTests
{
    static int Lights(string airport) => int.Parse(Host.Rows()[airport].Split(' ')[0]);

    [Fact]
    public void FeatureSettings_LayTheAirportsOutAgain()
    {
        Host.Start();
        Host.Run(20f);
        Assert.StartsWith("214 lights, surveyed", Host.Rows()["Daland Airfield"]);
        int migicovsky = Lights("Migicovsky Airfield");
        // Daland (surveyed: laid out again in stages) loses its MALSF at both ends: 2 x 45 bar lamps and 6 flashers.
        Plugin.ApproachLights.Value = false;
        Host.Run(5f);
        Assert.Equal(214 - 96, Lights("Daland Airfield"));
        // Migicovsky (not surveyed: laid out again at once) loses its beacon.
        Plugin.Beacon.Value = false;
        Host.Run(1f / 30f);
        Assert.Equal(migicovsky - 1, Lights("Migicovsky Airfield"));
    }

    [Fact]
    public void IslandSetting_RebuildsTheList()
    {
        Host.Start();
        Host.Run(1f);
        Assert.Contains("Wright Airport", Host.Rows().Keys);
        Plugin.WrightIsles.Value = false;
        Host.Run(1f / 30f);
        Assert.DoesNotContain("Wright Airport", Host.Rows().Keys);
        Assert.DoesNotContain("Wright North Runway", Host.Rows().Keys);
        Assert.Contains("Not lit: Wright Airport (switched off), Wright North Runway (switched off)", Host.Log);
    }

    [Fact]
    public void JundrooKeep_RebuildsWithTheSp1LightsKept_AndGivesThemBack()
    {
        Host.Start();
        Host.Run(3f);
        int replaced = Lights("Jundroo AFB");
        var sp1 = Object.FindObjectsByType<RunwayLightsScript>(FindObjectsSortMode.None).Single();
        Assert.False(sp1.enabled || sp1.LightsGameObject.activeSelf);
        Plugin.JundrooAfbLights.Value = Sp1LightsMode.Keep;
        Host.Run(3f);
        Assert.InRange(Lights("Jundroo AFB"), 1, replaced - 1);   // no edge, threshold or approach bars of its own
        Assert.True(sp1.enabled, "the SP1 light script given back");
        Assert.True(sp1.LightsGameObject.activeSelf, "the SP1 lights object given back");
    }

    [Fact]
    public void LightFixturesOffAndOn_RebuildsTheFixtures()
    {
        Host.Start();
        Host.Run(20f);
        var built = Host.Rows()["Light fixtures"].Split(',')[0];
        Assert.Contains(" built ", built);
        Plugin.LightFixtures.Value = false;
        Host.Run(1f);
        Assert.DoesNotContain("Light fixtures", Host.Rows().Keys);
        Plugin.LightFixtures.Value = true;
        Host.Run(1f / 30f);
        Assert.Equal("none nearby", Host.Rows()["Light fixtures"]);   // cleared, rebuilding a chunk a frame
        Host.Run(5f);
        Assert.Equal(built, Host.Rows()["Light fixtures"].Split(',')[0]);
    }
}
