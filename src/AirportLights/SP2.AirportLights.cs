/*
 * A BepInEx plugin that finds the airports the current map should light and works out where their
 * lights go, then hands them each frame to three drawers: glows (LightField), props (Props) and
 * fixture meshes (FixtureField). LateUpdate runs Tick, which resets per-scene state when the
 * flight scene changes and rebuilds the airport list when the map or island settings change. It
 * places island airports once their offsets are known and surveys the ground under nearby airports
 * one at a time. Layouts run in stages whose ground probes are spread over frames within a time
 * budget. Setting changes only raise flags, which the next Tick acts on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Valdaren.Shared;
using HarmonyLib;
using UnityEngine;

namespace AirportLights;

/// <summary>What becomes of an airport's own SP1 runway lights.</summary>
public enum Sp1LightsMode { Replace, Keep }

/// <summary>Lights the airports the game leaves dark: runway, approach, PAPI, beacon, taxiway and apron lights at
/// night.</summary>
[BepInPlugin(Guid, "Airport Lights", "0.3.2")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Plugin id given to BepInPlugin.
    /// </summary>
    public const string Guid = "jalteria.sp2.airportlights";
    /// <summary>
    /// Config section for the general settings; the other settings go under "Features" and "Classic
    /// Islands".
    /// </summary>
    public const string ValdarenMenuTab = "Airport Lights";
    /// <summary>
    /// Horizontal distance in metres, on x and z only, within which an airport is surveyed; an
    /// airport 9 km east and 9 km north of the camera is about 12.7 km away and is skipped.
    /// </summary>
    const float SurveyRadius = 12000f;
    /// <summary>
    /// Milliseconds of ground probing per frame in TickStage; the clock is checked after each
    /// probe, so at least one probe runs and the last one can run over.
    /// </summary>
    const double StageBudgetMs = 1d;
    internal static ManualLogSource Log;
    /// <summary>
    /// Settings are static so the other classes can read them; Awake binds them all before the
    /// first frame.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> Brightness;
    internal static ConfigEntry<float> LightSize;
    internal static ConfigEntry<bool> ApproachLights;
    internal static ConfigEntry<bool> Papi;
    internal static ConfigEntry<bool> Beacon;
    internal static ConfigEntry<bool> TaxiwayLights;
    internal static ConfigEntry<bool> ApronFloodlights;
    internal static ConfigEntry<bool> DaytimePapi;
    internal static ConfigEntry<int> RealLights;
    internal static ConfigEntry<bool> LightFixtures;
    internal static ConfigEntry<float> FixtureDistance;
    internal static ConfigEntry<bool> WrightIsles;
    internal static ConfigEntry<bool> Krakabloa;
    internal static ConfigEntry<bool> Snowstone;
    internal static ConfigEntry<Sp1LightsMode> JundrooAfbLights;

    /// <summary>
    /// Lets the static menu hooks reach the live plugin; while it is null they show nothing and do
    /// nothing.
    /// </summary>
    static Plugin _instance;
    /// <summary>
    /// The three drawers are cleared or hidden on a scene change and disposed in OnDestroy.
    /// </summary>
    readonly LightField _field = new();
    readonly Props _props = new();
    readonly FixtureField _fixtures = new();
    /// <summary>
    /// Scene seen on the last frame; a different one (including null) resets the per-scene state.
    /// </summary>
    FlightSceneScript _scene;
    /// <summary>
    /// Null until built for the current map; null forces BuildList on the next enabled frame.
    /// </summary>
    List<Airport> _airports;
    string _mapId;
    /// <summary>
    /// Raised by setting handlers and cleared in Tick: _relayout lays out again, _rebuild remakes
    /// the airport list.
    /// </summary>
    bool _relayout, _rebuild;
    /// <summary>Set once the Maywar check has reported done on the default map.</summary>
    bool _maywarChecked;
    /// <summary>
    /// -1 means no start time yet; passed by ref to Islands.CheckMaywar, which may set it.
    /// </summary>
    float _maywarSince = -1f;
    /// <summary>Set when the fixture setting changes, so the fixtures are rebuilt.</summary>
    bool _fixturesReset;
    /// <summary>
    /// Unscaled times at which the next island check and survey pass may run; 0 makes them run on
    /// the next frame.
    /// </summary>
    float _nextIslandCheck, _nextSurvey;
    /// <summary>
    /// Eased night fraction; above 0.001 the status reads "Lights on.", and the menu shows it as a
    /// percentage.
    /// </summary>
    float _night;
    /// <summary>How low the visibility is, 0 to 1, read off the game's weather value and eased up or down over 3s.</summary>
    float _lowVis;
    /// <summary>How much the cloud layer dims the lights at the camera's height (1 when it doesn't).</summary>
    float _cloudDim = 1f;
    /// <summary>
    /// Shown as the first menu row; every return path of Tick sets it.
    /// </summary>
    string _status = "Not in a flight.";
    readonly Stopwatch _watch = new();
    /// <summary>
    /// Moving average of Tick's cost: each frame moves it 5% toward the new time, so 1.0 ms
    /// followed by a 3.0 ms frame gives 1.1 ms.
    /// </summary>
    float _ms;

    // Survey diagnostics still to run, per airport, with the step they're at.
    readonly Queue<(Airport ap, int left)> _diagnostics = new();

    /// <summary>
    /// Binds every setting and hooks the ones that need more than a per-frame read. Brightness,
    /// size, distance, real lights and daytime PAPI are read fresh each Tick, so they have no
    /// handler.
    /// </summary>
    void Awake()
    {
        _instance = this;
        Log = Logger;
        // Routes SharedLog's messages, including every LogOnce call here, into this plugin's log.
        SharedLog.Source = Log;
        Enabled = Config.Bind(ValdarenMenuTab, "Enabled", true,
            new ConfigDescription("Light the airports the game leaves dark (Daland Airfield, the Migicovsky strip and the " +
                                  "classic islands' airports): runway, approach, PAPI, beacon, taxiway and apron lights at night.",
                null, "valdaren:label=Enabled"));
        Brightness = Config.Bind(ValdarenMenuTab, "Brightness", 1.5f,
            new ConfigDescription("Brightness of all the lights. Above 1 they bloom when the game's bloom is on. " +
                                  "They're brighter still in fog and low visibility, as real airport lights are turned up then.",
                new AcceptableValueRange<float>(0.25f, 4f), "valdaren:label=Brightness", "valdaren:step=0.25"));
        LightSize = Config.Bind(ValdarenMenuTab, "LightSize", 3f,
            new ConfigDescription("Size of the light dots on screen, in pixels (they keep this size at any distance, " +
                                  "so a lit runway shows from far away).",
                new AcceptableValueRange<float>(1f, 8f), "valdaren:label=Light Size", "valdaren:unit= px", "valdaren:step=0.5"));
        LightFixtures = Config.Bind(ValdarenMenuTab, "LightFixtures", true,
            new ConfigDescription("Real light fixtures under the lights: small edge and taxiway lights on stems, lights set into " +
                                  "the runway, lamp heads on the approach bars. Their lenses light up at night, so a light stays " +
                                  "a light right up close. They have nothing to bump into (no collision), like the game's own " +
                                  "runway lights.", null, "valdaren:label=Light Fixtures"));
        FixtureDistance = Config.Bind(ValdarenMenuTab, "FixtureDistance", 1500f,
            new ConfigDescription("How far away the light fixtures are drawn. Beyond it you only see the glows, " +
                                  "which is all you'd see that far out anyway.",
                new AcceptableValueRange<float>(300f, 4000f), "valdaren:label=Fixture Distance", "valdaren:unit= m", "valdaren:step=100"));
        ApproachLights = Config.Bind("Features", "ApproachLights", true,
            new ConfigDescription("Approach lights in front of the paved thresholds (light bars on short poles following the " +
                                  "ground, with sequenced flashers), left out where the ground rises or something stands in the way.",
                null, "valdaren:label=Approach Lights"));
        Papi = Config.Bind("Features", "Papi", true,
            new ConfigDescription("PAPI glide-slope lights beside the paved runways (4 units: two white and two red when you're " +
                                  "on a 3° approach, all white too high, all red too low).", null, "valdaren:label=PAPI"));
        DaytimePapi = Config.Bind("Features", "DaytimePapi", true,
            new ConfigDescription("Keep the PAPI lit by day too, as real ones are.", null, "valdaren:label=Daytime PAPI"));
        Beacon = Config.Bind("Features", "Beacon", true,
            new ConfigDescription("Rotating green and white airport beacon on a tower beside the field.", null, "valdaren:label=Beacon"));
        TaxiwayLights = Config.Bind("Features", "TaxiwayLights", true,
            new ConfigDescription("Blue taxiway and apron edge lights where the airport has taxiways (Daland).", null, "valdaren:label=Taxiway Lights"));
        ApronFloodlights = Config.Bind("Features", "ApronFloodlights", true,
            new ConfigDescription("Floodlight poles lighting the apron in front of the hangars (Daland).", null, "valdaren:label=Apron Floodlights"));
        // Passed to LightField each frame as the number of real spot lights.
        RealLights = Config.Bind("Features", "RealLights", 2,
            new ConfigDescription("Real spot lights at the floodlights nearest the camera (they light the apron and your craft). " +
                                  "0 = none.", new AcceptableValueRange<int>(0, 4), "valdaren:label=Real Lights", "valdaren:step=1"));
        WrightIsles = Config.Bind("Classic Islands", "WrightIsles", true,
            new ConfigDescription("Light Wright Airport and the North Runway on Wright Isles (needs the Wright Isles island mod).",
                null, "valdaren:label=Wright Isles"));
        Krakabloa = Config.Bind("Classic Islands", "Krakabloa", true,
            new ConfigDescription("Light Jundroo AFB (Yeager Airport, both parallel runways) and the Bandit dirt strip on Krakabloa " +
                                  "(needs the Krakabloa island mod).", null, "valdaren:label=Krakabloa"));
        Snowstone = Config.Bind("Classic Islands", "Snowstone", true,
            new ConfigDescription("Light Avalanche Airport on Snowstone (needs the Snowstone island mod).",
                null, "valdaren:label=Snowstone"));
        // Read only in BuildList, so changing it must remake the list (see the handler below).
        JundrooAfbLights = Config.Bind("Classic Islands", "JundrooAfbLights", Sp1LightsMode.Replace,
            new ConfigDescription("Jundroo AFB has SP1's old night lights (sparse edge lights, thresholds and short approach " +
                                  "bars). Replace: they're switched off and the full set is drawn instead. Keep: they stay, and " +
                                  "only centreline, touchdown zone, PAPI, REIL and the beacon are added.", null, "valdaren:label=Jundroo AFB SP1 Lights"));
        // The handlers only set flags; the work happens in the next Tick, on Unity's main thread.
        foreach (var e in new[] { ApproachLights, Papi, Beacon, TaxiwayLights, ApronFloodlights }) e.SettingChanged += (_, _) => _relayout = true;
        foreach (var e in new[] { WrightIsles, Krakabloa, Snowstone }) e.SettingChanged += (_, _) => _rebuild = true;
        JundrooAfbLights.SettingChanged += (_, _) => _rebuild = true;
        LightFixtures.SettingChanged += (_, _) => _fixturesReset = true;

        Log.LogInfo("Airport Lights 0.3.2 loaded.");
    }

    /// <summary>
    /// Frees what the three drawers hold.
    /// </summary>
    void OnDestroy()
    {
        _field.Dispose();
        _props.Dispose();
        _fixtures.Dispose();
    }

    /// <summary>
    /// Any exception from Tick is logged once per key and the glows are hidden, so an error that
    /// repeats every frame does not flood the log. The timing average only takes frames that
    /// succeed.
    /// </summary>
    void LateUpdate()
    {
        try
        {
            _watch.Restart();
            Tick();
            _watch.Stop();
            // Lerp weight 0.05 gives the slow average shown as "Update cost".
            _ms = Mathf.Lerp(_ms, (float)_watch.Elapsed.TotalMilliseconds, 0.05f);
        }
        catch (Exception e)
        {
            LogOnce("tick", e, $"Airport Lights update failed: {e}");
            _field.Hide();
        }
    }

    /// <summary>
    /// Runs one frame in order: track the scene, check the map, place island airports, lay out,
    /// survey, probe, ease night and weather, then draw.
    /// </summary>
    void Tick()
    {
        var scene = FlightSceneScript.Instance;
        if (scene != _scene)
        {
            // A new scene (or leaving one) drops the airport list, props, fixtures and the Maywar
            // check.
            _scene = scene;
            _airports = null;
            _props.Clear();
            _fixtures.Clear();
            _field.Hide();
            _maywarChecked = false;
            _maywarSince = -1f;
        }
        if (scene == null)
        {
            _status = "Not in a flight.";
            _field.Hide();
            return;
        }
        // While disabled, the props are kept hidden and every 2 s the classic airports' SP1 lights
        // are switched back on.
        if (!Enabled.Value)
        {
            _status = "Disabled.";
            _field.Hide();
            _props.Update(_airports ?? new(), visible: false);
            if (Time.unscaledTime >= _nextIslandCheck)
            {
                _nextIslandCheck = Time.unscaledTime + 2f;
                UpdateSp1Lights(false);
            }
            return;
        }
        var mapId = Game.Instance?.CurrentMap?.MapId;
        // The list is remade on the first enabled frame, on a map change, or when an island
        // setting changed.
        if (_airports == null || mapId != _mapId || _rebuild)
        {
            // Only a settings rebuild clears props and fixtures here, because the old airport
            // objects are being replaced.
            if (_rebuild) { _props.Clear(); _fixtures.Clear(); }
            _rebuild = false;
            _mapId = mapId;
            _airports = BuildList(mapId);
            // A new list is laid out straight away, and its survey and island check run on this
            // frame.
            _relayout = true;
            _nextSurvey = 0;
            _nextIslandCheck = 0;
        }
        if (_airports.Count == 0)
        {
            _status = "No airports to light on this map.";
            _field.Hide();
            return;
        }
        var cam = Camera.main;
        if (cam == null)
        {
            _status = "No camera.";
            _field.Hide();
            return;
        }

        // Survey.Offset is added to the camera's position to get its absolute position, which is
        // what the airports' coordinates are in.
        var offset = Survey.Offset;
        var camAbs = cam.transform.position + offset;

        // Island airports are placed once their island's offset is known; checked every 2s.
        if (Time.unscaledTime >= _nextIslandCheck)
        {
            _nextIslandCheck = Time.unscaledTime + 2f;
            PlaceIslandAirports();
            // Runs right after placing, so an airport placed in this pass has its SP1 lights
            // hidden in the same pass.
            UpdateSp1Lights(true);

            // The Maywar check runs only on the default map and stops once it reports done; a
            // scene change starts it over.
            if (!_maywarChecked && mapId == "DefaultMap"
                && Islands.CheckMaywar(Time.unscaledTime, ref _maywarSince))
                _maywarChecked = true;
        }

        // Lay out anything that needs it: places added, or a layout review requested from the settings.
        if (_relayout)
        {
            // Cleared before the loop, so a flag raised during the loop is not lost.
            _relayout = false;
            // Surveyed airports are laid out again in stages; the others straight away.
            foreach (var ap in _airports)
                if (ap.Surveyed) StartStage(ap, retry: false);
                else Relayout(ap);
        }

        // Survey the ground under nearby airports every 2s, one airport at a time.
        if (Time.unscaledTime >= _nextSurvey)
        {
            _nextSurvey = Time.unscaledTime + 2f;
            SurveyNearby(camAbs);
        }

        // The ground probes for a layout run in budgeted slices, a little each frame.
        TickStage();
        TickDiagnostics();

        // Night and weather are updated before drawing, since the tint and the visibility range
        // use them.
        UpdateNight(scene);
        UpdateWeather(scene, cam);
        _props.Update(_airports, visible: true);

        // Drops every built fixture and marks each airport's fixtures to be made again.
        if (_fixturesReset)
        {
            _fixturesReset = false;
            _fixtures.Clear();
            foreach (var ap in _airports) ap.FixturesDirty = true;
        }

        // Brightness, dimmed by the clouds and turned up in low visibility.
        var tint = Brightness.Value * _cloudDim * (1 + 1.2f * _lowVis);
        // 0 when fixtures are off; both the fixtures and the glow field get this value.
        var distance = LightFixtures.Value ? FixtureDistance.Value : 0;
        if (LightFixtures.Value)
            _fixtures.Update(_airports, new FixtureField.Frame
            {
                Camera = cam, CameraAbs = camAbs, Offset = offset,
                Night = _night, Tint = tint, Distance = distance,
            });
        else
            foreach (var ap in _airports) ap.FixturesLive = false;

        // Tangent of half the vertical field of view. 2 × halfSpan / pixelHeight is the height one
        // pixel covers per metre of distance: 60° over 1080 px gives about 0.00107. Max(1, …)
        // keeps a zero-height view from dividing by zero. SizeScale is 1 at the default 3 px.
        // Visibility runs from 40 km in the clear to 2.5 km at full low visibility, so 21,250 m at
        // half.
        var halfSpan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        var frame = new LightField.Frame
        {
            Camera = camAbs,
            Offset = offset,
            MetresPerPixel = 2 * halfSpan / Mathf.Max(1, cam.pixelHeight),
            SizeScale = LightSize.Value / 3f,
            FarClip = cam.farClipPlane * 0.98f,
            Night = _night,
            DayPapi = DaytimePapi.Value && Papi.Value,
            Time = Time.unscaledTime,
            Tint = tint,
            VisibilityRange = Mathf.Lerp(40000f, 2500f, _lowVis),
            RealLights = RealLights.Value,
            FixtureDistance = distance,
        };
        _field.Update(_airports, frame);
        // Status goes by the eased night value, so the lights still read as on while they fade out
        // at dawn.
        _status = _night > 0.001f ? "Lights on." : frame.DayPapi ? "Daytime: PAPI only." : "Daytime: lights off.";
    }

    /// <summary>
    /// Starts at most one survey or retry per call: the first airport that qualifies returns. An
    /// airport whose TrySurvey fails is passed over and the loop goes on. Surveyed airports with
    /// missing lights get up to 3 retries, 15 s apart, and a failure holds the airport back 30 s.
    /// </summary>
    void SurveyNearby(Vector3 camAbs)
    {
        foreach (var ap in _airports)
        {
            if (!ap.Placed) continue;
            // Surveyed airports come back for another look while some of their lights were missing and they've been
            // retried fewer than 4 times.
            if (ap.Surveyed && (ap.Misses == 0 || ap.SurveyTries >= 4)) continue;
            if (Time.unscaledTime < ap.NextSurvey) continue;
            if (ap.Stage != null) continue; // still laying out
            var c = ap.Centre;
            if (new Vector2(c.x - camAbs.x, c.z - camAbs.z).magnitude > SurveyRadius) continue;
            try
            {
                if (ap.Surveyed)
                {
                    ap.SurveyTries++;
                    ap.NextSurvey = Time.unscaledTime + 15f;
                    StartStage(ap, retry: true);
                }
                else
                {
                    if (!Survey.TrySurvey(ap)) continue;
                    ap.Surveyed = true;
                    ap.SurveyTries = 1;
                    // Ground heights cached before the survey are dropped, so the stage probes
                    // afresh.
                    ap.GroundCache.Clear();
                    // The airport's survey diagnostics start at step 0.
                    _diagnostics.Enqueue((ap, 0));
                    StartStage(ap, retry: false);
                }
                return; // surveying is the heavy part; do one per pass
            }
            catch (Exception e)
            {
                ap.NextSurvey = Time.unscaledTime + 30f;
                LogOnce("survey-" + ap.Def.Name, $"Airport Lights: surveying {ap.Def.Name} failed: {e}");
            }
        }
    }

    /// <summary>
    /// Built from the current settings each call, so a layout always sees the latest feature
    /// toggles.
    /// </summary>
    LayoutOptions Options() => new()
    {
        Approach = ApproachLights.Value, Papi = Papi.Value, Beacon = Beacon.Value, Taxi = TaxiwayLights.Value, Floods = ApronFloodlights.Value,
    };

    /// <summary>Starts laying out a surveyed airport, so the surface probes it needs can be spread over several frames
    /// instead of done in one.</summary>
    void StartStage(Airport ap, bool retry)
    {
        // An unplaced airport has no position to probe around, so no stage is made.
        if (!ap.Placed) return;
        // The miss count at the start lets FinishStage report how many lights found ground.
        ap.Stage = new LayoutStage { Retry = retry, MissesBefore = ap.Misses };
    }

    /// <summary>Advances the first airport being laid out, doing no more than the stage budget of probes each
    /// frame.</summary>
    void TickStage()
    {
        // Only the first airport in list order with a stage moves forward; the others wait their
        // turn.
        Airport ap = null;
        foreach (var a in _airports) if (a.Stage != null) { ap = a; break; }
        if (ap == null) return;
        var st = ap.Stage;
        try
        {
            // A stage alternates: once every queued probe is done, a Build pass runs and queues
            // whatever ground it still lacks.
            if (st.Next >= st.Queue.Count)
            {
                // a pass of Build: it draws on the ground heights cached so far, and asks about any spot it doesn't
                // find there, which queues it for a probe
                st.Queue.Clear();
                st.Queued.Clear();
                st.Next = 0;
                st.Pass++;
                // A cache hit returns the stored ground. A miss queues the spot unless it was
                // already tried or queued, or this is pass 8 or later, and returns default as "not
                // known". From pass 8 nothing is queued, so the stage is sure to end.
                Ground Ask(Vector3 p)
                {
                    var key = Survey.Key(p);
                    if (ap.GroundCache.TryGetValue(key, out var g)) return g;
                    if (st.Pass < 8 && !st.Tried.Contains(key) && st.Queued.Add(key)) st.Queue.Add(p);
                    return default;
                }
                // The callback reports true once nothing is queued and, on a retry, at least one
                // probe found ground.
                Layout.Build(ap, Options(), Ask, () => st.Queue.Count == 0 && (!st.Retry || st.Known > 0));
                // A pass that queued nothing ends the stage.
                if (st.Queue.Count == 0) { ap.Stage = null; FinishStage(ap, st); }
                return;
            }
            // Each probed key goes into Tried so it is never queued again; found ground is cached
            // and counted in Known.
            var budget = Stopwatch.StartNew();
            while (st.Next < st.Queue.Count)
            {
                var p = st.Queue[st.Next++];
                var key = Survey.Key(p);
                st.Tried.Add(key);
                var g = Survey.Probe(p);
                if (g.Known) { ap.GroundCache[key] = g; st.Known++; }
                if (budget.Elapsed.TotalMilliseconds >= StageBudgetMs) break;
            }
        }
        catch (Exception e)
        {
            // A failed layout drops its stage and holds the airport back 30 s before SurveyNearby
            // may look again.
            ap.Stage = null;
            ap.NextSurvey = Time.unscaledTime + 30f;
            LogOnce("layout-" + ap.Def.Name, $"Airport Lights: laying out {ap.Def.Name} failed: {e}");
        }
    }

    /// <summary>Logs and records the result of a finished layout.</summary>
    void FinishStage(Airport ap, LayoutStage st)
    {
        // A retry where no probe found ground returns early and leaves the drawn layout and its
        // state as they were. Otherwise, with MissesBefore 10 and 4 now, it logs "6 more lights
        // found (4 still missing)".
        if (st.Retry)
        {
            if (st.Known == 0) return; // the lookups turned out to fail too: keep what's drawn
            if (ap.Misses != st.MissesBefore)
                Log.LogInfo($"Airport Lights: {ap.Def.Name}: ground under {st.MissesBefore - ap.Misses} more lights found ({ap.Misses} still missing).");
        }
        else if (!ap.LaidOut)
        {
            ap.LaidOut = true;
            Log.LogInfo($"Airport Lights: {ap.Def.Name}: {ap.Summary}" + (ap.Misses > 0 ? $" [{ap.Misses} ground lookups missed; trying again]" : ""));
            // A first layout with misses schedules the first retry 15 s later.
            if (ap.Misses > 0) ap.NextSurvey = Time.unscaledTime + 15f;
        }
        ap.State = ap.GameLights ? "already lit by the game" :
                   ap.Misses > 0 ? $"surveyed ({ap.Misses} spots not loaded yet)" : "surveyed";
    }

    /// <summary>Runs the queued survey diagnostics, one step a frame, until each is done.</summary>
    void TickDiagnostics()
    {
        // Runs one diagnostic step per frame, taking turns: an entry is dequeued, stepped, and
        // queued again while Survey.Diagnose returns true. Entries for airports no longer in the
        // list are dropped.
        if (_diagnostics.Count == 0 || _airports == null) return;
        var (ap, left) = _diagnostics.Dequeue();
        if (!_airports.Contains(ap)) return;
        try
        {
            if (Survey.Diagnose(ap, ref left)) _diagnostics.Enqueue((ap, left));
        }
        catch (Exception e) { LogOnce("diag-" + ap.Def.Name, $"Airport Lights: the survey notes for {ap.Def.Name} failed: {e.Message}"); }
    }

    /// <summary>
    /// Gathers the map's own airports plus the classic island airports whose setting is on and
    /// whose island mod is installed. The rest are named in the log with the reason. Island
    /// airports start unplaced, waiting for their island.
    /// </summary>
    List<Airport> BuildList(string mapId)
    {
        var list = Airports.All.Where(a => a.MapId == mapId)
            .Select(a => new Airport(a)).ToList();
        var off = new List<string>();
        foreach (var a in Airports.Classic.Where(a => a.MapId == mapId))
        {
            if (!IslandSetting(a.Island)) off.Add(a.Name + " (switched off)");
            else if (!Islands.Installed(a.Island)) off.Add(a.Name + " (" + a.Island.Name + " mod not installed)");
            else
            {
                var ap = new Airport(a) { State = "waiting for " + a.Island.Name };
                // SP1 lights are kept only where the airport has an SP1 path and the setting is
                // Keep.
                ap.KeepSp1 = !string.IsNullOrEmpty(a.Sp1LightsPath) && JundrooAfbLights.Value == Sp1LightsMode.Keep;
                list.Add(ap);
            }
        }
        if (list.Count > 0)
            Log.LogInfo($"Airport Lights: {list.Count} airport(s) to light on '{mapId}': {string.Join(", ", list.Select(a => a.Def.Name))}."
                        + (off.Count > 0 ? " Not lit: " + string.Join(", ", off) + "." : ""));
        return list;
    }

    /// <summary>
    /// Matches the island by reference; any island other than the three gives false.
    /// </summary>
    static bool IslandSetting(IslandRef island) =>
        ReferenceEquals(island, IslandRef.Wright) ? WrightIsles.Value :
        ReferenceEquals(island, IslandRef.Krakabloa) ? Krakabloa.Value :
        ReferenceEquals(island, IslandRef.Snowstone) && Snowstone.Value;

    /// <summary>Places island airports once their island's offset is known, and lays them out.</summary>
    void PlaceIslandAirports()
    {
        // Airports whose island offset is not known yet are tried again at the next 2 s check.
        // Once placed, an airport is laid out at once without probes, and SurveyNearby later
        // surveys it.
        foreach (var ap in _airports)
        {
            if (ap.Placed || ap.Def.Island == null) continue;
            try
            {
                if (!Islands.TryOffset(ap.Def.Island, out var o, out var source)) continue;
                ap.Place(o);
                ap.State = "from table";
                Log.LogInfo($"Airport Lights: {ap.Def.Name}: {source}; centre now ({ap.Centre.x:F0}, {ap.Centre.y:F0}, {ap.Centre.z:F0}).");
                Relayout(ap);
            }
            catch (Exception e) { LogOnce("place-" + ap.Def.Name, e, $"Airport Lights: placing {ap.Def.Name} failed: {e}"); }
        }
    }

    /// <summary>Switches the classic airports' SP1 lights off where this mod lights the airport instead, and back on
    /// otherwise.</summary>
    void UpdateSp1Lights(bool enabled)
    {
        // Goes over every classic airport with SP1 lights, not only those on this map. The lights
        // are hidden only when enabled and the airport is in the list, placed and not set to keep
        // them; otherwise they are shown. The log key includes the hide state, so each direction
        // is noted once.
        foreach (var def in Airports.Classic)
        {
            if (string.IsNullOrEmpty(def.Sp1LightsPath)) continue;
            try
            {
                var ap = _airports?.FirstOrDefault(a => a.Def == def);
                var hide = enabled && ap is { Placed: true, KeepSp1: false };
                var note = Islands.ApplySp1Lights(def, hide);
                if (note != null) LogOnce($"sp1-{def.Name}-{hide}", note, error: false);
            }
            catch (Exception e) { LogOnce("sp1-" + def.Name, e, $"Airport Lights: switching {def.Name}'s SP1 lights failed: {e}"); }
        }
    }

    /// <summary>
    /// Lays out at once, in one go, using Survey.GroundFor as the ground source and no stage
    /// callback.
    /// </summary>
    void Relayout(Airport ap, bool live = false)
    {
        if (!ap.Placed) return;
        try { Layout.Build(ap, Options(), Survey.GroundFor(ap, live), null); }
        catch (Exception e) { LogOnce("layout-" + ap.Def.Name, $"Airport Lights: laying out {ap.Def.Name} failed: {e}"); }
    }

    /// <summary>Eases the night fraction towards the environment's.</summary>
    void UpdateNight(FlightSceneScript scene) =>
        _night = NightLight.Ease(_night, NightLight.Target(scene.Environment, 0.04f, 0.06f), 3f);

    /// <summary>Low visibility from the game's weather value (clearing below 0, thunder above 1.4), eased over 3s, and
    /// how much the cloud layer dims the lights at the camera's height.</summary>
    void UpdateWeather(FlightSceneScript scene, Camera camera)
    {
        var low = 0f;
        var cloudDim = 1f;
        try
        {
            var environment = scene.Environment;
            if (environment != null)
            {
                var weather = environment.WeatherValue;
                // Weather -0.5 gives 0.5, 1.8 gives 0.5 × 0.5 = 0.25, 2.2 and above give 0.5, and
                // 0 to 1.4 gives 0.
                low = Mathf.Clamp01(-weather) + 0.5f * Mathf.Clamp01((weather - 1.4f) / 0.8f);
                // Uses the camera's absolute height, adding the survey offset's y.
                cloudDim = CloudLayer.Read(environment).Dim(camera.transform.position.y + Survey.Offset.y);
            }
        }
        catch (Exception) { }
        // Moves at most 1/3 per second, so a full swing between clear and low visibility takes 3
        // s.
        _lowVis = Mathf.MoveTowards(_lowVis, Mathf.Clamp01(low), Time.unscaledDeltaTime / 3f);
        _cloudDim = cloudDim;
    }

    /// <summary>
    /// Each message is written once per key; the error flag picks Error or Info level.
    /// </summary>
    internal static void LogOnce(string key, string message) => SharedLog.Once(key, message, LogLevel.Error);
    internal static void LogOnce(string key, string message, bool error) => SharedLog.Once(key, message, error ? LogLevel.Error : LogLevel.Info);
    /// <summary>
    /// The exception goes into the key through SharedLog.KeyFor.
    /// </summary>
    internal static void LogOnce(string key, Exception e, string message) => LogOnce(SharedLog.KeyFor(key, e), message);

    /// <summary>The Valdaren menu's status rows for this mod: the state, what's lit, what's drawn and how long an update
    /// takes.</summary>
    public static Func<IEnumerable<(string label, string value)>> ValdarenMenuStatus => () => _instance != null ? _instance.StatusRows() : Array.Empty<(string, string)>();

    /// <summary>One-off actions in the same tab: surveying the ground under every airport again.</summary>
    public static IEnumerable<(string label, Action action)> ValdarenMenuActions => new (string label, Action action)[]
    {
        ("Survey Airports Again", () => _instance?.Resurvey()),
    };

    /// <summary>
    /// Resets survey and layout progress, clears Fixes and the logging flags, and keeps placement
    /// and drawn lights. The next Tick starts surveying again, and each successful survey clears
    /// the ground cache.
    /// </summary>
    void Resurvey()
    {
        if (_airports == null) return;
        foreach (var ap in _airports)
        {
            ap.Surveyed = false; ap.LaidOut = false; ap.Stage = null; ap.Fixes.Clear();
            ap.SurveyTries = 0; ap.NextSurvey = 0; ap.StartsLogged = false; ap.WaitingSince = -1;
        }
        _nextSurvey = 0;
    }

    /// <summary>
    /// "Airports lit" counts airports not already lit by the game that have at least one fixture.
    /// The low-visibility row shows the same boost as the tint: at half low visibility it reads
    /// 160%.
    /// </summary>
    IEnumerable<(string label, string value)> StatusRows()
    {
        var rows = new List<(string, string)> { ("Status", _status) };
        if (_airports != null && _airports.Count > 0)
        {
            var lit = _airports.Count(a => !a.GameLights && a.Fixtures.Count > 0);
            rows.Add(("Airports lit", $"{lit} of {_airports.Count}"));
            foreach (var ap in _airports)
                rows.Add((ap.Def.Name, $"{ap.Fixtures.Count} lights, {ap.State}"));
            rows.Add(("Lights drawn", $"{_field.Drawn} glows, {_field.PoolsDrawn} light pools, {_field.SpotsOn} real lights"));
            if (LightFixtures.Value)
                rows.Add(("Light fixtures", _fixtures.Built > 0
                    ? $"{_fixtures.Built} built ({_fixtures.Vertices / 1000}k vertices), {_fixtures.ChunksDrawn} of {_fixtures.ChunksBuilt} groups drawn ({_fixtures.DrawCalls} draw calls)"
                    : "none nearby"));
        }
        rows.Add(("Night", $"{_night * 100f:0}%"));
        if (_lowVis > 0.01f) rows.Add(("Low visibility", $"lights turned up {(1 + 1.2f * _lowVis) * 100f:0}%"));
        if (_cloudDim < 0.99f) rows.Add(("Above clouds", $"lights at {_cloudDim * 100f:0}%"));
        rows.Add(("Update cost", $"{_ms:0.00} ms per frame"));
        return rows;
    }
}
