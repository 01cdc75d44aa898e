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
}
