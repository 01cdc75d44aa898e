using System;
using System.Linq;
using Assets.Scripts.Environment;
using Enviro;
using UnityEngine;
using Valdaren.Shared;
using Xunit;

namespace AirportLights.Tests;

/// <summary>The night level from the time of day and weather, and the cloud layer's dimming.</summary>
public class WeatherTests
{
    static float Night(float hour, float weather = 0f) => MathF.Round(NightLight.Target(new EnvironmentState { TimeOfDay = hour, WeatherValue = weather }), 3);

    [Fact]
    public void NightLevel_FromTheTimeOfDay_WithWeatherMovingTheNightLine()
    {
        // Noon, midnight, 06:00 and 18:00 on the night line (partway through the fade), 05:00, 07:00.
        Assert.Equal(new[] { 0f, 1f, 0.352f, 0.352f, 1f, 0f }, new[] { 12f, 0f, 6f, 18f, 5f, 7f }.Select(h => Night(h)));
        // Bad weather (1.8) and clearing weather (-0.3) move the line toward noon: night by 07:00; 1.0 not yet.
        Assert.Equal(new[] { 1f, 1f, 0f }, new[] { 1.8f, -0.3f, 1f }.Select(w => Night(7f, w)));
        Assert.Equal(0f, NightLight.Target(null));
    }

    [Fact]
    public void CloudDimming_BelowTheBaseNone_FullCoverDimsTo015FromTheMiddleUp()
    {
        Host.Reset();
        new GameObject("Enviro").AddComponent<EnviroManager>();   // no cloud module: the environment's layer counts
        CloudLayer Layer(float coverage, float bottom, float top) =>
            CloudLayer.Read(new EnvironmentState { CloudsCoverage = coverage, CloudBottomHeight = bottom, CloudTopHeight = top });
        var full = Layer(0f, 1000f, 2000f);
        Assert.Equal(new[] { 1f, 0.575f, 0.15f, 0.15f }, new[] { 900f, 1250f, 1500f, 5000f }.Select(h => MathF.Round(full.Dim(h), 3)));
        Assert.Equal(1f, Layer(-0.6f, 1000f, 2000f).Dim(5000f), 3);   // no cover
        Assert.Equal(0.699f, Layer(-0.3f, 1000f, 2000f).Dim(1500f), 3); // half cover
        Assert.Equal(0.15f, Layer(0f, 2000f, 1500f).Dim(2050f), 3);     // top kept 100 m above the base
    }
}
