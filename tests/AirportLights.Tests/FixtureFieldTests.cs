using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static AirportLights.Tests.LightFieldTests;

namespace AirportLights.Tests;

/// <summary>The light fixtures' meshes, built by 600 m cells, and the glows giving way to them up close.</summary>
public class FixtureFieldTests
{
    static Airport Ap(params Fixture[] f) => new(new AirportDef { Name = "Test" }) { Fixtures = f.ToList(), Surveyed = true };

    [Fact]
    public void Chunks_By600mCell_OneBuiltAFrame_PapiWithoutAModel()
    {
        Host.Reset();
        // Cells (0,0) twice, (1,0), (0,-1); the PAPI unit alone in (2,0) gets no model and so no chunk.
        static Fixture E(Kind k, float x, float z) => F(k, x, 0f, z, Vector3.forward);
        var a = Ap(E(Kind.Edge, 10f, 10f), E(Kind.Edge, 590f, 590f), E(Kind.Edge, 610f, 10f), E(Kind.Edge, 10f, -10f), E(Kind.Papi, 1300f, 10f));
        var b = Ap(E(Kind.Taxi, 50f, 50f));
        var field = new FixtureField();
        var frame = new FixtureField.Frame { Night = 1f, Tint = 1f, Distance = 1500f };
        var chunks = Enumerable.Range(0, 4).Select(_ => { field.Update(new List<Airport> { a, b }, frame); return field.ChunksBuilt; }).ToArray();
        // A's three cells over three frames, published together; then B's.
        Assert.Equal(new[] { 0, 0, 3, 4 }, chunks);
        Assert.Equal(5, field.Built);
        Assert.True(a.FixturesLive && b.FixturesLive);
        field.Dispose();
    }

    [Fact]
    public void Lenses_FaceTheirNormal_AlphaBlended()
    {
        // Both windings of u and v: each triangle's front (clockwise, as the engine culls) faces the normal asked for.
        var mesh = new MeshData();
        mesh.Polygon(Vector3.zero, Vector3.forward, Vector3.right, 1f, 8, Vector3.up);
        mesh.Polygon(Vector3.zero, Vector3.right, Vector3.forward, 1f, 8, Vector3.up);
        for (int i = 0; i < mesh.T.Count; i += 3)
            Assert.True(Vector3.Cross(mesh.V[mesh.T[i + 1]] - mesh.V[mesh.T[i]], mesh.V[mesh.T[i + 2]] - mesh.V[mesh.T[i]]).y > 0f);
        var glass = Valdaren.Shared.ParticleMaterials.Create("Lenses", null, false, 2010);
        Assert.Equal((5f, 10f), (glass.GetFloat("_SrcBlend"), glass.GetFloat("_DstBlend"))); // SrcAlpha, OneMinusSrcAlpha
    }

    [Fact]
    public void Glow_FadesAsTheFixturesLensGrowsOnScreen()
    {
        // An edge lamp's 0.13 m lens at 0.001 m a pixel: 6.3 px from 20 m (glow gone), 2.2 px from 60 m (glow at 81%).
        var edge = new[] { F(Kind.Edge, 0f, 0f, 0f, Vector3.forward) };
        var near = new Vector3(0f, 5f, -20f);
        Assert.Single(Draw(edge, near));
        Assert.Empty(Draw(edge, near, fixturesLive: true, fixtureDistance: 1500f));
        Assert.Single(Draw(edge, near, fixturesLive: true, fixtureDistance: 10f));   // beyond the fixture distance
        float G(bool live) => ((Color32)Draw(edge, new Vector3(0f, 5f, -60f), fixturesLive: live, fixtureDistance: 1500f)[0].startColor).g;
        Assert.InRange(G(true) / G(false), 0.77f, 0.85f);
        // A PAPI unit has no lens: its glow stays.
        Assert.Single(Draw(new[] { new Fixture { Kind = Kind.Papi, P = Vector3.zero, Dir = Vector3.forward, Setting = 3f, Intensity = 1f } },
            new Vector3(0f, 1f, -20f), fixturesLive: true, fixtureDistance: 1500f));
    }
}
