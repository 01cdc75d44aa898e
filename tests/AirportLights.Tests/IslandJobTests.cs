/*
 * Drive the plug-in through Host and FrameLoop against an edited game world, then check its menu
 * rows and log for island airports. The cases are a classic island that loads late and is moved,
 * Jundroo AFB whose game lights can be kept or replaced, a Maywar clone checked for the game's own
 * lights, and an airfield the game already lights. Each test edits the scene in Host.Start's
 * change callback, advances game time with Host.Run, and may then flip a setting on Plugin and run
 * again to see the plug-in react.
 */
using Assets.Scripts.Flight.WorldObjects;
using Assets.Scripts.Flight.WorldObjects.Structures;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace AirportLights.Tests;

/// <summary>The jobs about the islands' airports and the airports the game lights itself.</summary>
public class IslandJobTests
{
    /// <summary>
    /// Wright Isles is hidden and moved by (500, 0, 300) first. Its airport therefore waits for the
    /// island, is placed from the island's own origin once it appears, and has its runway corrected
    /// by the survey.
    /// </summary>
    [Fact]
    public void ClassicIslands_WaitForTheClone_PlacedAndMeasured_SettingsRebuildTheList()
    {
        GameObject wright = null;
        Host.Start(change: () =>
        {
            wright = World.Loader.transform.Find("SP1_WrightIsles").gameObject;
            wright.transform.position += new Vector3(500f, 0f, 300f);
            wright.SetActive(false);
        });
        Host.Run(3);
        Assert.Equal("0 lights, waiting for Wright Isles", Host.Rows()["Wright Airport"]);
        // Activating the island is what ends the wait; ten more seconds let the placement and
        // survey finish.
        wright.SetActive(true);
        Host.Run(10);
        Assert.Contains("Wright Airport: Wright Isles placed by its mod with SP1-group origin at (500, 0, 300); WARNING: its start location " +
                        "'Classic_WrightAirport' implies an origin 583 m away (using the island itself); centre now (6519, 70, -4147).", Host.Log);
        Assert.Contains("corrected: 36 threshold moved 63 m onto the pavement, centreline moved +4.0 m, width 62 -> 49 m", Host.Log);
        Assert.EndsWith(" lights, surveyed", Host.Rows()["Wright Airport"]);

        // Switching the Krakabloa setting off rebuilds the airport list within a second: Jundroo
        // AFB and Bandit Airport are logged as switched off and Jundroo's row disappears.
        Plugin.Krakabloa.Value = false;
        Host.Run(1);
        Assert.Contains("4 airport(s) to light on 'DefaultMap': Daland Airfield, Migicovsky Airfield, Wright Airport, Wright North Runway. " +
                        "Not lit: Jundroo AFB (switched off), Bandit Airport (switched off), Avalanche Airport (Snowstone mod not installed).", Host.Log);
        Assert.False(Host.Rows().ContainsKey("Jundroo AFB"));
    }

    /// <summary>
    /// The game's SP1 light script on Jundroo's runway keeps running in Keep mode, is switched off
    /// along with its lights object in Replace mode, and both are handed back when the plug-in is
    /// disabled.
    /// </summary>
    [Fact]
    public void JundrooAfb_Sp1LightsKeptOrReplaced_GivenBackWhenOff()
    {
        Host.Start();
        var sp1 = World.Loader.transform.Find("SP1_Krakabloa/JundrooAFB_Runway/Runway_Mesh").GetComponent<RunwayLightsScript>();
        Plugin.JundrooAfbLights.Value = Sp1LightsMode.Keep;
        Host.Run(3);
        // Kept: only 2 x (170 centreline, 360 touchdown zone, 2 REIL, 8 PAPI) and the beacon are added.
        Assert.Equal("1081 lights, from table", Host.Rows()["Jundroo AFB"]);
        Assert.True(sp1.enabled && sp1.LightsGameObject.activeSelf);
        // Replace adds 364 lights over Keep: 1445 against 1081.
        Plugin.JundrooAfbLights.Value = Sp1LightsMode.Replace;
        Host.Run(3);
        Assert.Equal("1445 lights, from table", Host.Rows()["Jundroo AFB"]);
        Assert.False(sp1.enabled || sp1.LightsGameObject.activeSelf);
        Plugin.Enabled.Value = false;
        Host.Run(3);
        Assert.True(sp1.enabled, "SP1 light script given back");
        Assert.True(sp1.LightsGameObject.activeSelf, "SP1 lights object given back");
    }

    /// <summary>
    /// Runs twice, with the game's light set 1000 m from Maywar's site (inside the 3.5 km search)
    /// and then 5000 m from it (outside). Registering a plug-in under Maywar's id and adding an
    /// inactive SP1_MaywarIsland object under the loader make the island look installed and its
    /// clone loaded.
    /// </summary>
    [Fact]
    public void Maywar_TenSecondsAfterItsClone_TheLogSaysWhetherTheGameLightsIt()
    {
        foreach (var lit in new[] { true, false })
        {
            GameObject clone = null;
            Host.Start(change: () =>
            {
                const string guid = "rygar.sp2.island.maywar";
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, "Maywar Island", "1.0.0") };
                (clone = new GameObject("SP1_MaywarIsland")).transform.SetParent(World.Loader.transform, false);
                // Subtracting World.Offset turns an absolute position into a scene position; Look
                // adds it back to read absolute ones.
                clone.transform.position = -World.Offset;
                clone.SetActive(false);
                new GameObject("Lights").AddComponent<RunwayLightsScript>().transform.position = // from Maywar's site
                    new Vector3(70375f + (lit ? 1000f : 5000f), 165f, -32875f) - World.Offset;
            });
            Host.Run(6);
            clone.SetActive(true);
            // Eight seconds after the clone turns active nothing is logged yet; six more seconds
            // bring the finding.
            Host.Run(8);
            Assert.DoesNotContain("Maywar Airport", Host.Log);
            Host.Run(6);
            Assert.Contains(lit ? "Maywar Airport (the Cochran copy) is lit by the game's own runway lights (0 runway light particle system(s), 1 SP1 light set(s))"
                                : "Maywar Airport has no game runway lights within 3.5 km of its site", Host.Log);
        }
    }

    [Fact]
    public void AirportTheGameLights_NothingDrawnThere_NotCountedAsLit()
    {
        // A runway light particle script at threshold 30 marks Daland as lit by the game. The
        // plug-in then leaves its runway lights out: nothing glows within 800 m of the runway's
        // middle, no structures are built there, and only 5 of 6 airports count as lit.
        Host.Start(change: () =>
            new GameObject("Game Lights").AddComponent<RunwayLightParticlesScript>().transform.position = Look.T30 - World.Offset);
        Host.Run(10);
        var rows = Host.Rows();
        Assert.Equal(("214 lights, already lit by the game", "5 of 6", "none nearby"), (rows["Daland Airfield"], rows["Airports lit"], rows["Light fixtures"]));
        Assert.Contains("the game already lights this field (RunwayLightParticles 'Game Lights'): runway lights left out.", Host.Log);
        Assert.Empty(Look.Near((Look.T12 + Look.T30) * 0.5f, 800f));
        Assert.Null(GameObject.Find("AirportLights Props/AirportLights Daland Airfield"));
    }
}
