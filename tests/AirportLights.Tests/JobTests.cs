using System.IO;
using Xunit;

namespace AirportLights.Tests;

/// <summary>One test a job of the plug-in (see the jobs list), each driven as the example drives it.</summary>
public class JobTests
{
    [Fact]
    public void Load_BindsTheSettingsAndReadsThemBackWithinRange()
    {
        Host.Start();
        var file = File.ReadAllText(Host.ConfigFile);
        Assert.Equal(16, System.Text.RegularExpressions.Regex.Matches(file, @"^\w+ = ", System.Text.RegularExpressions.RegexOptions.Multiline).Count);
        Assert.Contains("Airport Lights 0.3.2 loaded.", Host.Log);

        Host.Start(config: file.Replace("Brightness = 1.5", "Brightness = 9").Replace("RealLights = 2", "RealLights = 1"));
        Assert.Equal(4f, Plugin.Brightness.Value);
        Assert.Equal(1, Plugin.RealLights.Value);
    }
}
