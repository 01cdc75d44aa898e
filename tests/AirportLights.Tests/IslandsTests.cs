using Assets.Scripts;
using Assets.Scripts.Flight.StartLocations;
using UnityEngine;
using Xunit;

namespace AirportLights.Tests;

/// <summary>Where an island's mod put it, from its clone under the proximity loader, checked against its start location.</summary>
public class IslandsTests
{
    [Fact]
    public void TryOffset_FromTheClone_CrossCheckedWithTheStartLocation()
    {
        var loader = SurveyTests.World();
        var game = new GameObject("Game").AddComponent<Game>();
        var island = IslandRef.Wright;
        Assert.False(Islands.TryOffset(island, out _, out _));

        var clone = new GameObject(island.CloneName).transform;
        clone.SetParent(loader, false);
        clone.position = new Vector3(300f, 0f, -200f) - SurveyTests.Off;
        Assert.True(Islands.TryOffset(island, out var offset, out var how));
        SurveyTests.Near(new Vector3(300f, 0f, -200f), offset);
        Assert.DoesNotContain("start location", how);

        // A start location that puts the origin within 5 m matches.
        game.Settings.Cloud.Locations.Register("DefaultMap", new StartLocationData { Id = island.StartId, Position = island.StartSp1 + new Vector3(302f, 0f, -199f) });
        Assert.True(Islands.TryOffset(island, out _, out how));
        Assert.Contains("matches its start location 'Classic_WrightAirport'", how);
    }
}
