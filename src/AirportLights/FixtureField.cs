/*
 * Turns each airport's surveyed fixture list into cached meshes and draws them each frame. Update
 * goes through the airports in order. It frees those that are unplaced, use game lights or are too
 * far away. For a dirty airport within range it buckets the fixtures into 600 m cells. Then,
 * across all airports, it builds one cell per frame, going from BuildStep through Model to
 * Combine. An airport's chunks are published and drawn only once all of its cells are built, each
 * as two submeshes (body metal, lens glass) after a distance cull and a shift by the floating
 * origin offset. Materials are made on the first build, and the lens brightness is set from the
 * frame's night and tint values.
 */
using System;
using System.Collections.Generic;
using Valdaren.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirportLights;

/// <summary>
/// The light fixtures themselves: bodies and lenses for every surveyed
/// fixture, built into cached meshes chunked by cell and drawn with
/// <see cref="Graphics.RenderMesh"/>. A mesh is freed when its airport goes
/// far out of range and rebuilt from the kept data on return.
/// </summary>
internal sealed class FixtureField : IDisposable
{
    /// <summary>
    /// Per-frame input from the caller; passed by in so Update and Draw read it without copying.
    /// </summary>
    public struct Frame
    {
        public Camera Camera;
        /// <summary>
        /// Camera position in absolute coordinates, compared against airport centres and chunk
        /// bounds, which are both absolute.
        /// </summary>
        public Vector3 CameraAbs;
        /// <summary>
        /// Floating origin offset subtracted from absolute positions just before drawing.
        /// </summary>
        public Vector3 Offset;
        public float Night;
        public float Tint;
        /// <summary>
        /// Draw range in metres; chunks whose bounds lie farther than this from the camera are
        /// culled, and both margins below are added to it.
        /// </summary>
        public float Distance;
    }

    // Chunks are cell-aligned and measured in relative coordinates, so
    // matrices and bounds stay small however far the airport is from the
    // origin.
    private const float Cell = 600f;
    /// <summary>
    /// Building starts within Distance + 3500 and meshes are freed beyond Distance + 8000, so the
    /// 4500 m gap stops a build and free from alternating at the edge; with Distance 10000 a dirty
    /// airport builds at up to 13500 m and is kept until 18000 m.
    /// </summary>
    private const float BuildMargin = 3500f;
    private const float FreeMargin = 8000f;

    /// <summary>
    /// Finished chunks per airport; an entry appears only when every cell of its build job is done,
    /// so half-built airports are never drawn.
    /// </summary>
    private readonly Dictionary<Airport, List<Chunk>> _chunks = new();
    /// <summary>
    /// Airports whose chunks are still being built one cell per frame; their chunks are owned here
    /// until published to _chunks.
    /// </summary>
    private readonly Dictionary<Airport, BuildJob> _building = new();

    /// <summary>
    /// Geometry gatherers for the current cell: _body goes to submesh 0 (metal) and _lens to
    /// submesh 1 (glass); both are cleared before and after each cell.
    /// </summary>
    private readonly MeshData _body = new();
    private readonly MeshData _lens = new();
    // Combine scratch, grown once.
    private readonly List<Vector3> _verts = new();
    private readonly List<Vector3> _normals = new();
    private readonly List<Vector2> _uvs = new();
    private readonly List<Color32> _colours = new();
    private readonly List<int> _lensTris = new();
    private Material _metal;
    private Material _glass;
    private RenderParams _metalParams;
    private RenderParams _glassParams;
    /// <summary>
    /// Set once material creation fails and never reset, so EnsureMaterials stops retrying and only
    /// the glows remain.
    /// </summary>
    private bool _materialsFailed;

    /// <summary>
    /// Last tint values written to the glass material; -1 sits outside the range of any real night
    /// value, so the next UpdateLens always writes.
    /// </summary>
    private float _lensNight = -1f;
    private float _lensTint = -1f;

    /// <summary>
    /// Statistics recomputed by Count from finished chunks only; meshes still in a build job are
    /// not included.
    /// </summary>
    public int Built { get; private set; }
    public int Vertices { get; private set; }
    public int ChunksBuilt { get; private set; }
    public int ChunksDrawn { get; private set; }
    /// <summary>
    /// Each drawn chunk issues one RenderMesh call per submesh, hence twice the chunk count.
    /// </summary>
    public int DrawCalls => ChunksDrawn * 2;

    /// <summary>
    /// One cell's mesh; vertices are stored relative to Origin so they stay small.
    /// </summary>
    private sealed class Chunk
    {
        public Mesh Mesh;
        /// <summary>
        /// Absolute lamp position of the cell's first fixture; used as the mesh translation when
        /// drawing.
        /// </summary>
        public Vector3 Origin;
        /// <summary>
        /// Mesh bounds moved into absolute coordinates, used for the distance cull and, after the
        /// offset, as render bounds.
        /// </summary>
        public Bounds Bounds;
        public int Fixtures;
        public int Vertices;
    }

    /// <summary>
    /// Incremental build state for one airport: fixture indices grouped by cell and the chunks made
    /// so far.
    /// </summary>
    private sealed class BuildJob
    {
        public List<Fixture> Fixtures;
        public List<List<int>> Cells;
        public readonly List<Chunk> Chunks = new();
        /// <summary>
        /// Index of the next cell in Cells to build.
        /// </summary>
        public int Next;
    }

    /// <summary>
    /// Only one BuildStep runs per call across all airports, so a large airport spreads its mesh
    /// work over many frames instead of stalling one.
    /// </summary>
    public void Update(List<Airport> airports, in Frame f)
    {
        ChunksDrawn = 0;
        if (airports == null)
        {
            return;
        }

        // One chunk per frame across the whole world.
        var built = false;
        foreach (var ap in airports)
        {
            // Cleared for every airport visited and set again only when it has chunks to draw this
            // frame.
            ap.FixturesLive = false;
            if (!ap.Placed || ap.GameLights)
            {
                Free(ap);
                continue;
            }

            var centre = ap.Centre;
            // Horizontal distance only (x and z); altitude does not delay freeing or building.
            var distance = new Vector2(centre.x - f.CameraAbs.x, centre.z - f.CameraAbs.z).magnitude;

            // Only an airport holding finished chunks is marked dirty here, so it rebuilds when
            // the camera comes back inside the build margin.
            if (distance > f.Distance + FreeMargin)
            {
                if (_chunks.ContainsKey(ap))
                {
                    Free(ap);
                    ap.FixturesDirty = true; // rebuild on return
                }

                continue;
            }

            // Free runs first so old meshes or an unfinished job are dropped; a dirty airport that
            // is unsurveyed or out of build range keeps the flag and is retried on a later frame.
            if (ap.FixturesDirty)
            {
                Free(ap);
                if (!ap.Surveyed || distance > f.Distance + BuildMargin)
                {
                    continue;
                }

                // Cleared only once the materials are confirmed, so a
                // rebuild is not lost when they are not.
                if (!EnsureMaterials())
                {
                    // Returning here ends the whole frame's loop, so later airports in the list
                    // are not visited and Count is not run.
                    return;
                }

                ap.FixturesDirty = false;
                try
                {
                    BeginBuild(ap);
                }
                catch (Exception e)
                {
                    Free(ap);
                    Plugin.LogOnce($"fixtures-{ap.Def.Name}", e,
                        $"Airport Lights: building the light fixtures at {ap.Def.Name} failed: {e}");
                    continue;
                }
            }

            // The built flag lets only the first airport with a pending job advance this frame;
            // later airports wait, even if their own build just began.
            if (!built && _building.TryGetValue(ap, out var job))
            {
                built = true;
                try
                {
                    if (BuildStep(ap, job))
                    {
                        _building.Remove(ap);
                    }
                }
                catch (Exception e)
                {
                    Free(ap);
                    Plugin.LogOnce($"fixtures-{ap.Def.Name}", e,
                        $"Airport Lights: building the light fixtures at {ap.Def.Name} failed: {e}");
                    continue;
                }
            }

            // An airport whose cells produced no geometry publishes an empty list, which this
            // check leaves undrawn and not live.
            if (_chunks.TryGetValue(ap, out var chunks) && chunks.Count > 0)
            {
                ap.FixturesLive = true;
                Draw(chunks, in f);
            }
        }

        // The lens tint is refreshed only when something was drawn, since the glass material may
        // not exist otherwise.
        if (ChunksDrawn > 0)
        {
            UpdateLens(f.Night, f.Tint);
        }

        Count();
    }

    /// <summary>
    /// Culls each chunk by the squared distance from the camera to its absolute bounds; with
    /// Distance 5000 the limit is 25,000,000.
    /// </summary>
    private void Draw(List<Chunk> chunks, in Frame f)
    {
        var max2 = f.Distance * f.Distance;
        _metalParams.camera = f.Camera;
        _glassParams.camera = f.Camera;

        foreach (var c in chunks)
        {
            // A null mesh is skipped, as is a chunk whose nearest point is past the draw range.
            if (c.Mesh == null || c.Bounds.SqrDistance(f.CameraAbs) > max2)
            {
                continue;
            }

            // Bounds and matrix are rebased by the floating origin offset.
            var b = c.Bounds;
            b.center -= f.Offset;

            // The mesh's relative vertices are placed by translating to the chunk origin, shifted
            // by the same offset as the bounds.
            var m = Matrix4x4.Translate(c.Origin - f.Offset);
            _metalParams.worldBounds = b;
            _glassParams.worldBounds = b;

            // Submesh 0 holds the body triangles and submesh 1 the lens triangles, as laid out by
            // Combine.
            Graphics.RenderMesh(ref _metalParams, c.Mesh, 0, m);
            Graphics.RenderMesh(ref _glassParams, c.Mesh, 1, m);
            ChunksDrawn++;
        }
    }

    /// <summary>
    /// Skips changes below 0.003 in both inputs so the material is not rewritten every frame for
    /// tiny drifts.
    /// </summary>
    private void UpdateLens(float night, float tint)
    {
        if (Mathf.Abs(night - _lensNight) < 0.003f && Mathf.Abs(tint - _lensTint) < 0.003f)
        {
            return;
        }

        _lensNight = night;
        _lensTint = tint;

        const float day = 0.45f;
        // The night factor is capped by tint at 4, so range runs from 1.2 up to 10; with tint 1
        // and night 0.5, range is 3.4 and k is 0.45 + (3.4 − 0.45) × 0.5 = 1.925, while full day
        // gives 0.45.
        var range = 1.2f + 2.2f * Mathf.Min(tint, 4f);
        var k = Mathf.Lerp(day, range, night);

        ParticleMaterials.SetTint(_glass, new Color(k, k, k, 1f));
    }

    /// <summary>
    /// Creates whichever material is missing; returns true only when both exist, and after any
    /// failure it returns false without trying again.
    /// </summary>
    private bool EnsureMaterials()
    {
        if (_metal != null && _glass != null)
        {
            return true;
        }

        if (_materialsFailed)
        {
            return false;
        }

        try
        {
            if (_metal == null)
            {
                _metal = SurfaceMaterials.Lit(
                    "AirportLights Fixture Metal",
                    new Color(0.8f, 0.66f, 0.18f), 0.35f, 0.25f);
            }

            if (_glass == null)
            {
                _glass = ParticleMaterials.Create("AirportLights Fixture Lenses", null, false, 2010);
            }

            // If only one material was created, the other remains assigned but the flag stops all
            // fixture building.
            if (_metal == null || _glass == null)
            {
                _materialsFailed = true;
                Plugin.LogOnce("fixture-material",
                    "Airport Lights: no usable shader for the light fixtures; only the glows are drawn.");
                return false;
            }

            // Render parameters are made only after both materials exist, because each one wraps
            // its material.
            _metalParams = Params(_metal);
            _glassParams = Params(_glass);

            // A lens emits, so it receives no shadows.
            _glassParams.receiveShadows = false;
            _lensNight = -1f; // force the first tint write
            return true;
        }
        catch (Exception e)
        {
            _materialsFailed = true;
            Plugin.LogOnce("fixture-material", $"Airport Lights: light fixture materials failed: {e}");
            return false;
        }
    }

    /// <summary>
    /// The fixtures cast no shadows and use no light probes, but they receive shadows and blend
    /// reflection probes; layer 0 is the default layer.
    /// </summary>
    private static RenderParams Params(Material m) => new(m)
    {
        layer = 0,
        receiveShadows = true,
        shadowCastingMode = ShadowCastingMode.Off,
        lightProbeUsage = LightProbeUsage.Off,
        reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
        motionVectorMode = MotionVectorGenerationMode.Camera,
    };

    // ---- build --------------------------------------------------------------

    private void BeginBuild(Airport ap)
    {
        // Bucket by cell in one pass over the fixtures, so no chunk rescans
        // them.
        var cells = new Dictionary<long, List<int>>();
        // The job keeps this same list and stores indices into it, so the fixtures must not be
        // reordered while a build is pending.
        var fixtures = ap.Fixtures;
        for (var i = 0; i < fixtures.Count; i++)
        {
            // PAPI fixtures and those with out-of-range lamp or base values are left out of every
            // cell.
            if (!HasModel(fixtures[i]))
            {
                continue;
            }

            var p = fixtures[i].P;
            if (!Sane(p) || !Sane(fixtures[i].Base))
            {
                continue;
            }

            // The high 32 bits hold the x cell and the low 32 bits the z cell; the uint cast keeps
            // a negative z from sign-extending into the high half. For example, x 1250 and z −100
            // give cells 2 and −1, so the key is 2 << 32 with all low 32 bits set.
            var key = ((long)Mathf.FloorToInt(p.x / Cell) << 32) ^ (uint)Mathf.FloorToInt(p.z / Cell);
            if (!cells.TryGetValue(key, out var list))
            {
                cells[key] = list = new List<int>();
            }

            list.Add(i);
        }

        // Replaces any earlier job for the airport; Update always calls Free beforehand, so a
        // replaced job has no live meshes.
        _building[ap] = new BuildJob
        {
            Fixtures = fixtures,
            Cells = new List<List<int>>(cells.Values),
        };
    }

    /// <returns>True when every chunk of the airport is built.</returns>
    private bool BuildStep(Airport ap, BuildJob job)
    {
        // Builds at most one cell per call and returns true once no cells remain; an airport with
        // no cells completes on its first call with an empty chunk list.
        if (job.Next < job.Cells.Count)
        {
            var idx = job.Cells[job.Next++];
            var fixtures = job.Fixtures;
            // Each cell holds at least one index, so the first fixture's lamp position can serve
            // as the origin that every vertex in the cell is built relative to.
            var origin = fixtures[idx[0]].P;
            _body.Clear();
            _lens.Clear();

            foreach (var i in idx)
            {
                Model(fixtures[i], origin);
            }

            // A cell can yield no geometry when its kinds have no case in Model; no mesh or chunk
            // is added for it.
            if (_body.Count + _lens.Count > 0)
            {
                var mesh = Combine("AirportLights Fixtures " + ap.Def.Name);
                var bounds = mesh.bounds;
                bounds.center += origin;
                // Combine has just filled _verts for this cell, so its count is this chunk's
                // vertex total.
                job.Chunks.Add(new Chunk
                {
                    Mesh = mesh,
                    Origin = origin,
                    Bounds = bounds,
                    Fixtures = idx.Count,
                    Vertices = _verts.Count,
                });
            }

            _body.Clear();
            _lens.Clear();
        }

        if (job.Next < job.Cells.Count)
        {
            return false;
        }

        // Published in one step, so drawing starts only when the whole airport is ready.
        _chunks[ap] = job.Chunks;
        return true;
    }

    /// <summary>
    /// Merges body then lens into one vertex list; lens triangle indices are shifted by the body
    /// vertex count, so with 120 body vertices a lens index 0 becomes 120.
    /// </summary>
    private Mesh Combine(string name)
    {
        _verts.Clear();
        _normals.Clear();
        _uvs.Clear();
        _colours.Clear();
        _verts.AddRange(_body.V);
        _verts.AddRange(_lens.V);
        _normals.AddRange(_body.N);
        _normals.AddRange(_lens.N);
        _uvs.AddRange(_body.UV);
        _uvs.AddRange(_lens.UV);
        _colours.AddRange(_body.C);
        _colours.AddRange(_lens.C);

        // _body.Count is used as the number of body vertices, which is where the lens vertices
        // start.
        var offset = _body.Count;
        _lensTris.Clear();
        foreach (var t in _lens.T)
        {
            _lensTris.Add(t + offset);
        }

        var mesh = new Mesh { name = name };

        // Past the 16-bit index range the mesh needs 32-bit indices.
        if (_verts.Count > 65000)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }

        mesh.SetVertices(_verts);
        mesh.SetNormals(_normals);
        mesh.SetUVs(0, _uvs);
        mesh.SetColors(_colours);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(_body.T, 0, false);
        mesh.SetTriangles(_lensTris, 1, false);
        mesh.RecalculateBounds();
        // Passing true releases the CPU copy, so the mesh can no longer be read or edited; changes
        // mean a rebuild from the fixture data.
        mesh.UploadMeshData(true);
        return mesh;
    }

    /// <summary>Non-finite or absurd coordinates: a save that shipped NaN must not reach the renderer.</summary>
    private static bool Sane(Vector3 p) => Sane(p.x) && Sane(p.y) && Sane(p.z);
    /// <summary>
    /// Rejects values outside ±1e7; NaN fails both comparisons and infinities fail one, so neither
    /// passes.
    /// </summary>
    private static bool Sane(float v) => v > -1e7f && v < 1e7f;

    // ---- model --------------------------------------------------------------

    /// <summary>PAPI units get no model here.</summary>
    public static bool HasModel(in Fixture f) => f.Kind != Kind.Papi;

    /// <summary>
    /// Lens sizes in metres per kind; kinds not listed, such as PAPI, flasher, REIL and beacon, get
    /// 0.
    /// </summary>
    public static float LensSize(in Fixture f) => f.Kind switch
    {
        Kind.Edge or Kind.Taxi => 0.13f,
        Kind.Threshold => f.Inset ? 0.1f : 0.13f,
        Kind.Centre or Kind.Tdz => 0.1f,
        Kind.Approach => 0.15f,
        Kind.Flood => 0.5f,
        _ => 0f,
    };

    /// <summary>
    /// Flattens the fixture direction to the ground plane; a near-vertical or zero direction falls
    /// back to world forward.
    /// </summary>
    private void Model(in Fixture f, Vector3 origin)
    {
        var fwd = f.Dir;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
        // The horizontal perpendicular of fwd: for fwd (0, 0, 1) it is (1, 0, 0).
        var right = new Vector3(fwd.z, 0f, -fwd.x);

        // Built relative to the chunk origin, so the mesh stores small
        // coordinates.
        var lamp = f.P - origin;
        var foot = new Vector3(lamp.x, f.Base - origin.y, lamp.z);

        // Intensity is clamped to 0.35–1, so even a dim fixture keeps a visible lens colour.
        var i = Mathf.Clamp(f.Intensity, 0.35f, 1f);

        switch (f.Kind)
        {
            case Kind.Edge:
            {
                // Amber marks the last Caution metres toward the far end (lead-in) or the first
                // Caution metres (exit); with Length 3000 and Caution 600, Along 2500 is lead-in
                // and Along 400 is exit.
                var leadIn = f.Caution > 0f && f.Along > f.Length - f.Caution;
                var exit = f.Caution > 0f && f.Along < f.Caution;
                var front = Col(leadIn ? Layout.Amber : Layout.White, i);
                var back = Col(exit ? Layout.Amber : Layout.White, i);

                Elevated(foot, lamp, fwd, right, back, front);
                break;
            }
            case Kind.Threshold:
            {
                var green = Col(Layout.Green, i);
                // Red is drawn at three quarters of the green brightness; the elevated and inset
                // forms receive the same two colours in the same order.
                var red = Col(Layout.Red, i * 0.75f);
                if (f.Inset)
                {
                    Inset(foot, fwd, right, red, green, true, true);
                    break;
                }

                Elevated(foot, lamp, fwd, right, red, green);
                break;
            }
            case Kind.Centre:
            {
                // Each side's colour depends on the runway remaining in the direction it faces;
                // with Length 3000 and Along 2500, one side has 500 m left and alternates by Seq
                // while the other has 2500 m and stays white.
                var front = Col(CentreColour(f.Length - f.Along, f.Seq), i);
                var back = Col(CentreColour(f.Along, f.Seq), i);
                Inset(foot, fwd, right, back, front, true, true);
                break;
            }
            case Kind.Tdz:
                // Touchdown zone lights get only the back lens; the default front colour is never
                // used.
                Inset(foot, fwd, right, default, Col(Layout.White, i), false, true);
                break;
            case Kind.Taxi:
            {
                // Taxi lenses ignore the fixture intensity and always use full blue.
                var blue = Col(Layout.Blue, 1f);
                Elevated(foot, lamp, fwd, right, blue, blue);
                break;
            }
            case Kind.Approach:
                Housing(foot, lamp, fwd, right, 0.08f, 0.16f, Col(Layout.White, i), 0.03f);
                break;
            case Kind.Flasher:
                Housing(foot, lamp, fwd, right, 0.12f, 0.22f, new Color32(46, 48, 54, 255), 0.04f);
                break;
            case Kind.Reil:
                Reil(foot, lamp, fwd, right);
                break;
            case Kind.Beacon:
                Beacon(lamp, f.Seq == 1);
                break;
            case Kind.Flood:
            {
                _lens.Colour = Col(Layout.FloodColour, 1f);
                // The flood light is a lone lens quad, 0.54 m wide and 0.44 m tall, set 0.085 m
                // back from the lamp and facing fwd.
                var at = lamp - fwd * 0.085f;
                var halfWidth = right * 0.27f;
                var halfHeight = Vector3.up * 0.22f;
                _lens.Quad(at - halfWidth - halfHeight, at - halfWidth + halfHeight, at + halfWidth + halfHeight, at + halfWidth - halfHeight, fwd);
                break;
            }
        }
    }

    /// <summary>
    /// Beyond 900 m remaining the light is white; between 300 and 900 m odd Seq values are white
    /// and even ones red; under 300 m it is red.
    /// </summary>
    private static Color CentreColour(float remaining, int seq)
    {
        if (remaining >= 900f)
        {
            return Layout.White;
        }

        if (remaining >= 300f)
        {
            return (seq & 1) != 0 ? Layout.White : Layout.Red;
        }

        return Layout.Red;
    }

    // ---- colour --------------------------------------------------------------

    private static Color32 Col(Color c, float k) => new Color32(
        (byte)(255 * Mathf.Clamp01(c.r * k)),
        (byte)(255 * Mathf.Clamp01(c.g * k)),
        (byte)(255 * Mathf.Clamp01(c.b * k)), 255);

    // ---- primitives ----------------------------------------------------------

    /// <param name="foot">Floor level at the lamp.</param>
    /// <param name="lamp">Lamp position; its height sets the stem.</param>
    private void Elevated(Vector3 foot, Vector3 lamp, Vector3 fwd, Vector3 right, Color32 front, Color32 back)
    {
        // Stem height is the lamp's height above the floor, at least 0.12 m; the boxes are in a
        // frame at the foot whose z axis points along fwd.
        var b = Mathf.Max(0.12f, lamp.y - foot.y);
        var lensCentre = new Vector3(foot.x, foot.y + b, foot.z);

        var m = Matrix4x4.TRS(foot, Quaternion.LookRotation(fwd, Vector3.up), Vector3.one);
        _body.Box(m,
            new Vector3(-0.08f, -0.05f, -0.08f),
            new Vector3(0.08f, 0.035f, 0.08f));

        // Stems taller than 1.2 m are drawn nearly twice as thick.
        var tw = b > 1.2f ? 0.04f : 0.022f;
        _body.Box(m,
            new Vector3(-tw, 0.035f, -tw),
            new Vector3(tw, b - 0.06f, tw));

        _body.Box(m,
            new Vector3(-0.058f, b + 0.06f, -0.058f),
            new Vector3(0.058f, b + 0.085f, 0.058f));

        var lensBottom = lensCentre - Vector3.up * 0.06f;
        var lensTop = lensCentre + Vector3.up * 0.06f;

        // A single colour skips the per-face callback; otherwise faces pointing along fwd (dot
        // above 0.2) take front, those pointing away (below −0.2) take back, and faces between are
        // blended with t = 0.5 − 2.5 × dot, so dot 0 gives an even mix.
        if (front.Equals(back))
        {
            _lens.Colour = front;
            _lens.PrismWalls(lensBottom, lensTop, right, fwd, 0.065f, 8, null);
        }
        else
        {
            _lens.PrismWalls(lensBottom, lensTop, right, fwd, 0.065f, 8,
                n => { var d = Vector3.Dot(n, fwd); return d > 0.2f ? front : d < -0.2f ? back : Lerp(front, back, 0.5f - d * 2.5f); });
        }
    }

    /// <summary>Set flush into the surface.</summary>
    private void Inset(Vector3 surface, Vector3 fwd, Vector3 right,
        Color32 front, Color32 back, bool hasFront, bool hasBack)
    {
        // A 0.3 m square base set mostly below the surface, with each lens raised 0.015–0.05 m on
        // its side of the local z axis, which runs along fwd.
        var m = Matrix4x4.TRS(surface, Quaternion.LookRotation(fwd, Vector3.up), Vector3.one);
        _body.Box(m,
            new Vector3(-0.15f, -0.05f, -0.15f),
            new Vector3(0.15f, 0.025f, 0.15f));

        if (hasFront)
        {
            _lens.Colour = front;
            _lens.Box(m,
                new Vector3(-0.06f, 0.015f, 0.06f),
                new Vector3(0.06f, 0.05f, 0.11f));
        }

        if (hasBack)
        {
            _lens.Colour = back;
            _lens.Box(m,
                new Vector3(-0.06f, 0.015f, -0.11f),
                new Vector3(0.06f, 0.05f, -0.06f));
        }
    }

    /// <summary>
    /// A cylinder on a stem: flasher and approach light alike.
    /// </summary>
    private void Housing(Vector3 foot, Vector3 lamp, Vector3 fwd, Vector3 right,
        float radius, float length, Color32 lens, float stub)
    {
        // The housing axis points against fwd, tilted slightly upward; u and v span the
        // cross-section for the 8-sided prism.
        var toward = (-fwd + Vector3.up * 0.08f).normalized;
        var u = right;
        var v = Vector3.Cross(toward, u).normalized;

        var nearEnd = lamp + toward * (length * 0.4f);
        // 40% of the length lies on the near side of the lamp and 60% behind it; the far end is
        // capped in body material.
        var farEnd = lamp - toward * (length * 0.6f);

        _body.Colour = new Color32(255, 255, 255, 255);
        _body.PrismWalls(farEnd, nearEnd, u, v, radius, 8, null);
        _body.Polygon(farEnd, u, v, radius, 8, -toward);

        _lens.Colour = lens;
        // The lens disc is slightly smaller than the housing and sits 0.002 m beyond the near end,
        // so it stays just in front of the housing's open end.
        _lens.Polygon(nearEnd + toward * 0.002f, u, v, radius * 0.92f, 8, toward);

        // Legs are drawn only when the housing's underside is more than 0.03 m above the floor;
        // the stub box reaches 0.01 m past it.
        var legs = lamp.y - radius - foot.y;
        if (legs > 0.03f)
        {
            var s = Matrix4x4.TRS(new Vector3(lamp.x, foot.y, lamp.z),
                Quaternion.LookRotation(fwd, Vector3.up), Vector3.one);
            _body.Box(s,
                new Vector3(-stub, 0f, -stub),
                new Vector3(stub, legs + 0.01f, stub));
        }
    }

    /// <summary>
    /// A box on two legs, with the lens on its face.
    /// </summary>
    private void Reil(Vector3 foot, Vector3 lamp, Vector3 fwd, Vector3 right)
    {
        // The frame sits at floor level under the lamp, with z along fwd.
        var m = Matrix4x4.TRS(new Vector3(lamp.x, foot.y, lamp.z),
            Quaternion.LookRotation(fwd, Vector3.up), Vector3.one);

        // The box centre sits at least 0.3 m above the floor, and the two legs at x ±0.12 run from
        // just below the floor to the box bottom.
        var h = Mathf.Max(0.3f, lamp.y - foot.y);

        _body.Box(m,
            new Vector3(-0.18f, h - 0.15f, -0.12f),
            new Vector3(0.18f, h + 0.15f, 0.12f));

        foreach (var x in new[] { -0.12f, 0.12f })
        {
            _body.Box(m,
                new Vector3(x - 0.025f, -0.05f, -0.025f),
                new Vector3(x + 0.025f, h - 0.15f, 0.025f));
        }

        _lens.Colour = new Color32(46, 48, 54, 255);
        // The dark lens disc sits 0.123 m behind the lamp, 0.003 m outside the box face at z
        // −0.12, and faces against fwd.
        _lens.Polygon(lamp - fwd * 0.123f, right, Vector3.up, 0.13f, 8, -fwd);
    }

    /// <summary>
    /// An 8-sided drum 0.4 m in radius and 0.4 m tall; faces with a non-negative x normal are green
    /// and the rest white, with body-coloured caps top and bottom.
    /// </summary>
    private void Beacon(Vector3 lamp, bool military)
    {
        var green = Col(Layout.BeaconGreen, 0.55f);
        var white = Col(Layout.PapiWhite, 0.55f);

        var bottom = lamp - Vector3.up * 0.2f;
        var top = lamp + Vector3.up * 0.2f;

        _lens.PrismWalls(bottom, top, Vector3.right, Vector3.forward, 0.4f, 8,
            n => n.x >= 0f ? green : white);

        _body.Colour = new Color32(255, 255, 255, 255);
        _body.Polygon(top, Vector3.right, Vector3.forward, 0.4f, 8, Vector3.up);
        _body.Polygon(bottom, Vector3.right, Vector3.forward, 0.4f, 8, Vector3.down);
    }

    /// <summary>
    /// Interpolates each channel and truncates to a byte; alpha is always 255.
    /// </summary>
    private static Color32 Lerp(Color32 a, Color32 b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color32(
            (byte)Mathf.Lerp(a.r, b.r, t),
            (byte)Mathf.Lerp(a.g, b.g, t),
            (byte)Mathf.Lerp(a.b, b.b, t), 255);
    }

    /// <summary>
    /// Sums only published chunks that still hold a mesh; jobs in progress add nothing.
    /// </summary>
    private void Count()
    {
        var built = 0;
        var verts = 0;
        var chunks = 0;
        foreach (var list in _chunks.Values)
        {
            foreach (var c in list)
            {
                if (c.Mesh == null)
                {
                    continue;
                }

                built += c.Fixtures;
                verts += c.Vertices;
                chunks++;
            }
        }

        Built = built;
        Vertices = verts;
        ChunksBuilt = chunks;
    }

    /// <summary>
    /// Destroys the meshes of an unfinished job as well as published ones, so no chunk outlives its
    /// airport's entry; an airport with neither is a no-op.
    /// </summary>
    private void Free(Airport ap)
    {
        if (_building.TryGetValue(ap, out var job))
        {
            foreach (var c in job.Chunks)
            {
                if (c.Mesh != null)
                {
                    UnityEngine.Object.Destroy(c.Mesh);
                }
            }

            _building.Remove(ap);
        }

        if (!_chunks.TryGetValue(ap, out var chunks))
        {
            return;
        }

        foreach (var c in chunks)
        {
            if (c.Mesh != null)
            {
                UnityEngine.Object.Destroy(c.Mesh);
            }
        }

        _chunks.Remove(ap);
    }

    /// <summary>
    /// Destroys every mesh in both collections and zeroes the statistics; materials are kept, so
    /// later builds can resume.
    /// </summary>
    public void Clear()
    {
        foreach (var job in _building.Values)
        {
            foreach (var c in job.Chunks)
            {
                if (c.Mesh != null)
                {
                    UnityEngine.Object.Destroy(c.Mesh);
                }
            }
        }

        _building.Clear();

        foreach (var chunks in _chunks.Values)
        {
            foreach (var c in chunks)
            {
                if (c.Mesh != null)
                {
                    UnityEngine.Object.Destroy(c.Mesh);
                }
            }
        }

        _chunks.Clear();
        ChunksBuilt = ChunksDrawn = Vertices = Built = 0;
    }

    /// <summary>
    /// Materials are destroyed after the meshes; with the fields cleared, a later build would make
    /// them again unless creation had failed before.
    /// </summary>
    public void Dispose()
    {
        Clear();

        if (_metal != null)
        {
            UnityEngine.Object.Destroy(_metal);
        }

        if (_glass != null)
        {
            UnityEngine.Object.Destroy(_glass);
        }

        _metal = null;
        _glass = null;
    }
}
