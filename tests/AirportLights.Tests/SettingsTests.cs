using Xunit;

namespace AirportLights.Tests;

/// <summary>The settings' change handlers, on the example's world with the plug-in running.</summary>
public class SettingsTests
{
    static int Lights(string airport) => int.Parse(Host.Rows()[airport].Split(' ')[0]);

    [Fact]
    public void FeatureSetting_LaysAnAirportFromTheTableOutAgainAtOnce()
    {
        Host.Start();
        Host.Run(1f);
        int migicovsky = Lights("Migicovsky Airfield");
        // Migicovsky (not surveyed: laid out again at once) loses its beacon.
        Plugin.Beacon.Value = false;
        Host.Run(1f / 30f);
        Assert.Equal(migicovsky - 1, Lights("Migicovsky Airfield"));
    }
}
