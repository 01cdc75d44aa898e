/*
 * Finds where an airport really sits in the loaded world and what the game already has there,
 * reporting through the plugin log. TrySurvey is called repeatedly and returns false with a reason
 * in ap.State until the anchor object, the scanned loaders and the ground are loaded; its last
 * pass resets and refills AnchorRoot, Fixes, Yaw, the pivot and GameLights on the airport. Probe
 * and Paved cast rays down from above an absolute point through one shared hit buffer, converting
 * to and from the floating-origin frame. Diagnose is stepped one call at a time and only logs.
 * MeasureRunway turns probes of the anchor model's pavement into RunwayFix entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace AirportLights
{
    /// Looks at the ground where we mean to light it, and on what the game itself already has there: its
    /// runway lights and its start locations.
    internal static class Survey
    {
        /// <summary>
        /// Shared by Probe and Paved, so each must read its hits before the next raycast; with more
        /// than 16 hits the extra ones are dropped.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// Ground is only the layer named TerrainLayer; the obstacle bits are tested only to set
        /// Ground.Blocked.
        /// </summary>
        const int TerrainLayer = 20, GroundMask = 1 << TerrainLayer, ObstacleMask = 1 | (1 << 11) | (1 << 23);
        const int ProbeMask = GroundMask | ObstacleMask;

        /// <summary>
        /// Points here are kept absolute, that is world position plus this offset; with no game
        /// world the offset is zero and the two frames are the same.
        /// </summary>
        public static Vector3 Offset => Assets.Scripts.GameWorld.Instance?.FloatingOriginOffset ?? Vector3.zero;
        /// <summary>
        /// Falls back to zero both when there is no game world and when reading its sea level
        /// throws.
        /// </summary>
        static float SeaLevel { get { try { return Assets.Scripts.GameWorld.Instance?.SeaLevel ?? 0f; } catch (Exception) { return 0f; } } }

        /// <summary>
        /// Quarter-metre grid on x and z only, so points that differ only in height share a key.
        /// Example: (10.1, y, -3.2) rounds to 40 and -13, giving (40 &lt;&lt; 32) ^ 0xFFFFFFF3; the
        /// mask keeps a negative z from filling the upper half with sign bits.
        /// </summary>
        internal static long Key(Vector3 p) => ((long)Mathf.RoundToInt(p.x * 4f) << 32) ^ (Mathf.RoundToInt(p.z * 4f) & 0xffffffffL);
        /// <summary>
        /// With live false this only reads the cache and answers default, Known false, on a miss;
        /// with live true it probes and caches only known results, so ground that has not loaded
        /// yet is probed again on a later call.
        /// </summary>
        public static Func<Vector3, Ground> GroundFor(Airport ap, bool live) => delegate(Vector3 p)
        {
            var k = Key(p);
            if (ap.GroundCache.TryGetValue(k, out var g)) return g;
            if (!live) return default;
            g = Probe(p);
            if (g.Known) ap.GroundCache[k] = g;
            return g;
        };
        /// Where the ground is under this point, and whether it is under water. Absolute in `abs`, absolute back out.
        public static Ground Probe(Vector3 abs)
        {
            var off = Offset;
            // The ray starts 250 m above the point and runs 700 m down, so it finds surfaces from
            // 250 m above to 450 m below it.
            var hits = Physics.RaycastNonAlloc(new Vector3(abs.x - off.x, abs.y + 250f - off.y, abs.z - off.z), Vector3.down, Hits, 700f, ProbeMask, QueryTriggerInteraction.Ignore);
            float g = float.MinValue, o = float.MinValue;
            for (int i = 0; i < hits; i++)
            {
                var c = Hits[i].collider;
                if (c == null) continue;
                // Ground and obstacle heights are each the highest hit of their kind, whatever
                // order the hits come back in.
                if (IsGround(c, Hits[i])) g = Mathf.Max(g, Hits[i].point.y);
                else o = Mathf.Max(o, Hits[i].point.y);
            }
            var r = default(Ground);
            if (g > float.MinValue)
            {
                r.Known = true;
                // Converted back to absolute here; the water check and Blocked both use this
                // absolute height.
                r.Y = g + off.y;
                var sea = SeaLevel;
                // Ground below sea level is lifted to the sea surface and marked as water, so Y is
                // never under sea level when Known is true.
                if (r.Y < sea) { r.Y = sea; r.Water = true; }
                // Blocked is measured against the possibly lifted Y. Example: ground at 10 m with
                // an obstacle top at 12 m is blocked, because 12 is more than 10 + 1.5.
                r.Blocked = o > float.MinValue && o + off.y > r.Y + 1.5f;
            }
            return r;
        }
        static bool IsGround(Collider c, in RaycastHit hit)
        {
            // A collider off the ground layer is never ground, even if it is terrain-shaped.
            if ((GroundMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.GetType().Name == "TerrainCollider") return true;
            var s = c.bounds.size;
            // Anything on the ground layer at most 4 m tall counts, such as a flat slab; taller
            // pieces count only as the wide, nearly level shelf below.
            if (s.y <= 4f) return true;
            return Mathf.Max(s.x, s.z) >= 250f && hit.normal.y > 0.97f;         // a wide shelf that is roughly level is terrain too
        }

        /// Work out where this airport actually is, what the game already puts there, and whether what the
        /// map says matches what the game built. Returns false to be asked again.
        public static bool TrySurvey(Airport ap)
        {
            var def = ap.Def;
            var log = new StringBuilder();
            if (def.Island != null)
                log.AppendLine($"  on {def.Island.Name}: table moved by ({ap.IslandOffset.x:F1}, {ap.IslandOffset.y:F1}, {ap.IslandOffset.z:F1}) to where the island mod put the island.");
            // Cleared on every pass, so a pass that ends without an anchor leaves no root or fixes
            // from an earlier pass.
            ap.AnchorRoot = null;
            ap.Fixes.Clear();
            if (!string.IsNullOrEmpty(def.AnchorLoader))
            {
                // Any failure from TryAnchor stores its reason as the state and ends this pass;
                // the caller tries again later.
                if (!TryAnchor(def, out var at, out var axis, out var root, out var why, log)) { ap.State = why; return false; }
                // A loaded anchor object without the anchor path gives no root: the table is used as is.
                if (root != null)
                {
                    // proj and h are taken before PivotFrom, PivotTo and Yaw are replaced below,
                    // so the logged distance and turn compare the anchor against the values left
                    // before this pass.
                    var proj = ap.Map(def.AnchorPosition);
                    var h = def.AnchorHeading + ap.Yaw;
                    ap.PivotFrom = def.AnchorPosition; ap.PivotTo = at;
                    // Yaw is the signed turn from the table's heading to the measured axis, so a
                    // table heading of 350 and an axis of 10 give +20, not -340.
                    ap.Yaw = Mathf.DeltaAngle(def.AnchorHeading, axis);
                    ap.Anchored = true;
                    ap.AnchorRoot = root;
                    var d = at - proj; var pd = d.magnitude; var dh = Mathf.DeltaAngle(h, axis);
                    log.AppendLine($"  anchor {def.AnchorLoader}/{def.AnchorPath} at ({at.x:F1}, {at.y:F1}, {at.z:F1}), axis {axis:F2} deg; " +
                        (pd < 0.5f && Mathf.Abs(dh) < 0.1f ? "matches the table" : $"table moved by {pd:F1} m and turned {dh:F2} deg to match"));
                    if (pd > 500f) log.AppendLine("  WARNING: the anchor is far from where the table expects it (game updated?).");
                }
            }
            foreach (var name in def.ScanLoaders)
            {
                GameObject o = null;
                try { o = Assets.Scripts.Flight.Proximity.ProximityLoader.Instance?.GetProximityLoadedGameObject(name); } catch (Exception) { }
                // A loader that is missing or inactive holds the survey for up to 45 s of unscaled
                // time, counted from the first pass that found one waiting; after that the survey
                // goes on without it.
                if (o == null || !o.activeInHierarchy)
                {
                    // A negative WaitingSince means no wait has started; it is not reset here, so
                    // the 45 s are counted once for all loaders together.
                    if (ap.WaitingSince < 0f) ap.WaitingSince = Time.unscaledTime;
                    if (Time.unscaledTime - ap.WaitingSince < 45f) { ap.State = $"waiting for {name} to load"; return false; }
                    log.AppendLine($"  {name} never loaded; surveying without it.");
                }
            }
            // Where the ground is, measured at the middle of the main runway.
            var main = def.Runways[0];
            // The main runway is always the first one in the table, and its mapped midpoint is
            // where the ground has to be loaded before the survey can finish.
            var middle = ap.Map((main.A.Threshold + main.B.Threshold) * 0.5f);
            var g = Probe(middle);
            // Without ground under the runway middle, no fixes or lights are decided yet; the pass
            // is asked again.
            if (!g.Known) { ap.State = "waiting for the ground to load"; return false; }
            if (Mathf.Abs(g.Y - middle.y) > 25f) log.AppendLine($"  ground at the runway middle is {g.Y:F1} m, table says {middle.y:F1} m: using the ground.");
            // Only paved runways are measured, and only when an anchor root was found, because
            // MeasureRunway looks for pavement among that root's colliders. A failure on one
            // runway is logged and the rest are still measured.
            if (def.MeasureRunways && ap.AnchorRoot != null)
            foreach (var rw in def.Runways.Where(r => r.Surface == Surface.Paved))
            {
                try { log.Append(MeasureRunway(ap, rw, ap.AnchorRoot)); }
                catch (Exception e) { log.AppendLine("  measuring runway " + rw.Name + " failed: " + e.Message); }
            }
            foreach (var rw in def.Runways)
            {
                ap.Ends(rw, out var a, out var b, out var w);
                var dir = b - a; dir.y = 0; var hdg = Layout.Heading(dir); var len = dir.magnitude;
                var ga = Probe(a); var gb = Probe(b);
                log.AppendLine($"  runway {rw.Name} ({rw.Surface}, {w:F0} m wide, {len:F0} m long): " +
                    $"{rw.A.Name} threshold ({a.x:F1}, {(ga.Known ? ga.Y : a.y):F1}, {a.z:F1}) heading {hdg:F1}; " +
                    $"{rw.B.Name} threshold ({b.x:F1}, {(gb.Known ? gb.Y : b.y):F1}, {b.z:F1}) heading {(hdg + 180f) % 360f:F1}");
            }
            // The game's own runway lights, anywhere near any of this. The range scales with the runways.
            ap.GameLights = false;
            var c = ap.Centre;
            // Half the longest runway plus 800 m; with more than one runway, the largest distance
            // from a runway middle to the table's centre is added. Example: a 2000 m longest
            // runway and a second runway whose middle is 600 m from the centre give 1000 + 800 +
            // 600 = 2400 m.
            var radius = def.Runways.Max(r => (r.B.Threshold - r.A.Threshold).magnitude) * 0.5f + 800f;
            if (def.Runways.Count > 1)
                radius += def.Runways.Max(r => ((r.A.Threshold + r.B.Threshold) * 0.5f - def.Centre).magnitude);
            var found = new List<string>();
            var off = Offset;
            try
            {
                // The scripts' positions are in the floating-origin frame, so the offset is added
                // before comparing with the absolute centre.
                foreach (var s in UnityEngine.Object.FindObjectsByType<Assets.Scripts.Flight.WorldObjects.Structures.RunwayLightParticlesScript>(FindObjectsSortMode.None))
                    if (s != null && ((s.transform.position + off) - c).magnitude < radius) found.Add($"RunwayLightParticles '{s.name}'");
                foreach (var l in UnityEngine.Object.FindObjectsByType<Assets.Scripts.Flight.WorldObjects.RunwayLightsScript>(FindObjectsSortMode.None))
                {
                    if (l == null) continue;
                    if ((l.transform.position + off - c).magnitude >= radius) continue;
                    // SP1 lights under the anchored model are only logged, not counted in found,
                    // so they alone never set GameLights.
                    if (!string.IsNullOrEmpty(def.Sp1LightsPath) && ap.AnchorRoot != null && l.transform.IsChildOf(ap.AnchorRoot))
                        log.AppendLine($"  the game's SP1 runway lights on '{l.name}' (edge, threshold and approach bars): {(ap.KeepSp1 ? "kept; only what they lack is added." : "switched off and replaced.")}");
                    else
                        found.Add($"RunwayLights '{l.name}'");
                }
            }
            catch (Exception e) { log.AppendLine("  (couldn't search for the game's runway lights: " + e.Message + ")"); }
            // Any one light script inside the radius sets GameLights, which marks the field as
            // already lit by the game.
            if (found.Count > 0)
            {
                ap.GameLights = true;
                log.AppendLine("  the game already lights this field (" + string.Join(", ", found) + "): runway lights left out.");
            }
            else
                log.AppendLine($"  no game runway lights within {radius:F0} m.");
            Plugin.Log.LogInfo($"Survey of {def.Name} ({def.Notes}):\n{log.ToString().TrimEnd()}");
            return true;
        }

        /// Logs what the game already has at the airport, one step per call. Returns true while there is
        /// more to ask.
        public static bool Diagnose(Airport ap, ref int step)
        {
            var def = ap.Def;
            // The step is advanced before the case runs, so each call does one stage; steps 0 to 2
            // return true and any later step returns false.
            switch (step++)
            {
                case 0:
                {
                    var log = new StringBuilder();
                    foreach (var name in def.ScanLoaders) log.Append(Scan(name));
                    if (def.ScanLoaders.Length == 0) log.AppendLine("  no location object (terrain only).");
                    Plugin.Log.LogInfo($"Survey of {def.Name}, what the game has there:\n{log.ToString().TrimEnd()}");
                    return true;
                }
                case 1:
                {
                    // Start locations are logged once per airport, but the step still returns true
                    // so the caller moves on to step 2.
                    if (ap.StartsLogged) return true;
                    ap.StartsLogged = true;
                    var text = StartLocations(ap).TrimEnd();
                    if (text.Length > 0) Plugin.Log.LogInfo($"Survey of {def.Name}, start locations:\n{text}");
                    return true;
                }
                case 2:
                {
                    var log = new StringBuilder();
                    foreach (var rw in def.Runways)
                        if (rw.Surface == Surface.Unpaved)
                        {
                            ap.Ends(rw, out var sa, out var sb, out var w);
                            log.Append($"  runway {rw.Name}: " + StripProbe(sa, sb, w));
                        }
                    if (log.Length > 0) Plugin.Log.LogInfo($"Survey of {def.Name}, grass strip:\n{log.ToString().TrimEnd()}");
                    return true;
                }
                default: return false;
            }
        }

        /// Where the loaded airport actually is, read off the game's own object rather than the table's
        /// word for it. A loaded object without the anchor path gives true with no anchor.
        static bool TryAnchor(AirportDef def, out Vector3 pos, out float heading, out Transform anchor, out string why, StringBuilder log)
        {
            // Every out value is set first, because the early returns below leave them as they
            // are.
            pos = Vector3.zero; heading = 0; anchor = null;
            var loader = Assets.Scripts.Flight.Proximity.ProximityLoader.Instance;
            if (loader == null) { why = "no proximity loader"; return false; }
            GameObject o;
            try { o = loader.GetProximityLoadedGameObject(def.AnchorLoader); }
            catch (Exception e) { why = "can't ask the game for " + def.AnchorLoader; Plugin.LogOnce("anchor-" + def.Name, "Airport Lights: asking for '" + def.AnchorLoader + "' failed: " + e.Message); return false; }
            // An inactive loaded object counts as not loaded yet, and the caller waits for it.
            if (o == null || !o.activeInHierarchy) { why = "waiting for " + def.AnchorLoader + " to load"; return false; }
            var t = string.IsNullOrEmpty(def.AnchorPath) ? o.transform : o.transform.Find(def.AnchorPath);
            // A missing path still returns true, with a null anchor and an empty reason, and is
            // logged once per airport, so the table is used unmoved and no wait follows.
            if (t == null) { why = ""; Plugin.LogOnce("anchor-path-" + def.Name, "Airport Lights: '" + def.AnchorLoader + "' has no '" + def.AnchorPath + "'; using the table as is."); return true; }
            // The bundle is in the floating-origin frame; everything else here is the shipped table's frame
            anchor = o.transform; pos = t.position + Offset;
            // The anchor axis is given in the anchored object's local space; it is turned into
            // world space and flattened before taking its heading.
            var v = t.TransformDirection(def.AnchorAxis); v.y = 0;
            heading = Layout.Heading(v);
            // The collider and renderer counts and the mesh bounds below only go to the log and do
            // not change the outputs.
            var mf = t.GetComponent<MeshFilter>();
            if (mf == null && t == o.transform)
                log.AppendLine($"  {o.name}: {o.GetComponentsInChildren<Collider>(true).Length} collider(s), " +
                    $"{o.GetComponentsInChildren<MeshRenderer>(true).Length} mesh renderer(s)");
            if (mf != null && mf.sharedMesh != null)
            {
                var b = mf.sharedMesh.bounds;
                var sx = t.TransformVector(new Vector3(b.size.x, 0, 0)).magnitude;
                var sy = t.TransformVector(new Vector3(0, b.size.y, 0)).magnitude;
                var sz = t.TransformVector(new Vector3(0, 0, b.size.z)).magnitude;
                log.AppendLine($"  {t.name} mesh bounds {sx:F0} x {sy:F0} x {sz:F0} m (readable: {mf.sharedMesh.isReadable})");
            }
            why = "";
            return true;
        }

        /// What this game build already has in this loader: lights, particle systems, runway light scripts
        /// and night switches, counted.
        static string Scan(string loaderName)
        {
            try
            {
                var o = Assets.Scripts.Flight.Proximity.ProximityLoader.Instance?.GetProximityLoadedGameObject(loaderName);
                if (o == null) return "  " + loaderName + ": not loaded.\n";
                // Every count includes inactive children, so objects that are switched on only at
                // night are counted too.
                var lights = o.GetComponentsInChildren<Light>(true).Length;
                var sp = o.GetComponentsInChildren<ParticleSystem>(true).Length;
                var rlp = o.GetComponentsInChildren<Assets.Scripts.Flight.WorldObjects.Structures.RunwayLightParticlesScript>(true).Length;
                var sp1 = o.GetComponentsInChildren<Assets.Scripts.Flight.WorldObjects.RunwayLightsScript>(true).Length;
                var night = o.GetComponentsInChildren<Assets.Scripts.Flight.WorldObjects.EnableGameObjectsAtNightScript>(true).Length;
                // Lists each distinct component type whose name contains Night in any case, and
                // shows none when there is none.
                var nightScripts = o.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m != null && m.GetType().Name.IndexOf("Night", StringComparison.OrdinalIgnoreCase) >= 0).Select(m => m.GetType().Name).Distinct();
                return $"  {loaderName}: {lights} Light(s), {sp} particle system(s), {rlp} runway light particle script(s), " +
                    $"{sp1} SP1 runway light script(s), {night} night switch(es); night scripts: {string.Join(", ", nightScripts.DefaultIfEmpty("none"))}\n";
            }
            catch (Exception e) { return "  " + loaderName + ": scan failed (" + e.Message + ")\n"; }
        }

        /// The map's fixed start locations near this airport, each placed relative to the runway threshold
        /// it faces.
        static string StartLocations(Airport ap)
        {
            var s = new StringBuilder();
            try
            {
                // The map id comes from the current game and may be null here; any failure reading
                // the locations is caught and reported in the text.
                var all = Valdaren.Shared.StartLocations.ForMap(Assets.Scripts.Game.Instance?.CurrentMap?.MapId);
                var c = ap.Centre;
                var ends = new List<(string name, Vector3 at, Vector3 along)>();
                foreach (var rw in ap.Def.Runways)
                {
                    var a = ap.Map(rw.A.Threshold); var b = ap.Map(rw.B.Threshold);
                    // Each end is stored with the direction a craft there would face down the
                    // runway: A looks towards B, B looks back towards A.
                    var along = (b - a); along.y = 0; along.Normalize();
                    ends.Add((rw.A.Name, a, along)); ends.Add((rw.B.Name, b, -along));
                }
                foreach (var l in all.Where(l => !l.IsDynamicLocation))
                {
                    // A location is kept if its name contains the table's match text, or if it
                    // lies within 1500 m of the centre on the ground plane.
                    var byName = !string.IsNullOrEmpty(ap.Def.StartLocationMatch) && (l.DisplayName ?? "").IndexOf(ap.Def.StartLocationMatch, StringComparison.OrdinalIgnoreCase) >= 0;
                    var near = Vector2.Distance(new Vector2(l.Position.x, l.Position.z), new Vector2(c.x, c.z)) <= 1500f;
                    if (!byName && !near) continue;
                    // Folds any yaw into 0 to 360; for example -90 gives -90 % 360 = -90, then
                    // +360 = 270, then % 360 = 270.
                    var heading = ((l.Rotation.y % 360f) + 360f) % 360f;
                    // Ends facing within 45 degrees of the location's heading are ranked by
                    // distance; the rest rank at 1e9. If no end faces that way, all tie and the
                    // stable sort keeps the first, which is the first runway's A end.
                    var best = ends.OrderBy(e => Mathf.Abs(Mathf.DeltaAngle(Layout.Heading(e.along), heading)) > 45f ? 1e9f : (l.Position - e.at).magnitude).First();
                    var rel = l.Position - best.at;
                    var along = Vector3.Dot(rel, best.along);
                    // (z, 0, -x) is the direction to the right of the runway direction with y up,
                    // so positive values lie to the right of a pilot looking down the runway.
                    var right = Vector3.Dot(rel, new Vector3(best.along.z, 0, -best.along.x));
                    s.AppendLine($"  start location '{l.DisplayName}' ({l.Id}) at ({l.Position.x:F1}, {l.Position.y:F1}, {l.Position.z:F1}) heading {heading:F0}: " +
                        $"{along:F0} m along / {right:F0} m right of threshold {best.name}");
                }
            }
            catch (Exception e) { s.AppendLine("  (couldn't read the start locations: " + e.Message + ")"); }
            return s.ToString();
        }

        /// Walks one paved runway along the table's centreline on the model's own collider and says where
        /// the pavement actually is. Records a fix and returns the report; nothing for a runway too short
        /// to measure.
        static string MeasureRunway(Airport ap, RunwayDef rw, Transform root)
        {
            ap.Ends(rw, out var a, out var b, out var w);
            // Runways under 50 m give an empty report and no fix.
            var d = b - a; d.y = 0; var len = d.magnitude; if (len < 50f) return "";
            d /= len; var perp = new Vector3(d.z, 0, -d.x);
            // Samples every 5 m from 400 m before the A threshold to 400 m past the B threshold.
            // For a 2000 m runway this is ceil(2800 / 5) + 1 = 561 samples, from -400 to 2400 m;
            // under 10 paved samples the table is kept and no fix is recorded.
            var count = Mathf.CeilToInt((len + 800f) / 5f) + 1;
            var on = new bool[count]; var ys = new float[count];
            var paved = 0;
            for (int i = 0; i < count; i++)
            {
                var s = -400f + i * 5f;
                on[i] = Paved(a + d * s, root, out ys[i]);
                if (on[i]) paved++;
            }
            // Of the paved runs along the centreline, keep the one through the middle, else the longest.
            if (paved < 10) return "  runway " + rw.Name + ": no pavement of '" + root.name + "' found under the table's centreline; table kept.\n";
            // The sample index nearest the runway's middle; for 2000 m it is (1000 + 400) / 5 =
            // 280.
            var seed = Mathf.Clamp(Mathf.RoundToInt(((len * 0.5f) + 400f) / 5f), 0, count - 1);
            int start = -1, end = -1, bestStart = -1, bestEnd = -1;
            // The loop runs one step past the end so a run that reaches the last sample is closed
            // too.
            for (int i = 0; i <= count; i++)
            {
                if (i < count && on[i]) { if (start < 0) start = i; end = i; continue; }
                if (start >= 0)
                {
                    // A run through the middle always wins. The first run found is taken until a
                    // better one comes, and a longer run replaces the best only while the best
                    // does not hold the middle. Runs never overlap, so once the middle run is
                    // chosen it stays chosen.
                    if ((start <= seed && seed <= end) || bestStart < 0
                        || (end - start > bestEnd - bestStart && (bestStart > seed || seed > bestEnd)))
                    { bestStart = start; bestEnd = end; }
                    start = -1;
                }
            }
            // Distances along the table's centreline, measured from the A threshold, of the first
            // and last paved sample in the chosen run.
            var runStart = -400f + bestStart * 5f; var runEnd = -400f + bestEnd * 5f;
            // Width, at a handful of cross-sections (each is its own search; a narrow end of one doesn't bias the rest).
            var widths = new List<float>(); var shifts = new List<float>();
            foreach (var f in new[] { 0.25f, 0.5f, 0.75f })
            {
                // Cross-sections lie at a quarter, half and three quarters of the part of the run
                // that falls between the two thresholds.
                var at = a + d * Mathf.Lerp(Mathf.Max(0, runStart), Mathf.Min(len, runEnd), f);
                if (!Paved(at, root, out _)) continue;
                int l = 0, r = 0;
                while (l < 150 && Paved(at - perp * (l + 1), root, out _)) l++;
                while (r < 150 && Paved(at + perp * (r + 1), root, out _)) r++;
                // A side that still has pavement after 150 one-metre steps, as on a wide apron,
                // drops that cross-section.
                if (l >= 150 || r >= 150) continue;
                // Width counts the centre metre too, and shift is positive to the right. Example:
                // 20 m paved to the left and 24 m to the right give a width of 45 and a shift of
                // +2.
                widths.Add(l + r + 1); shifts.Add((r - l) * 0.5f);
            }
            widths.Sort(); shifts.Sort();
            // Sorting takes the median, the upper one for an even count; widths and shifts are
            // sorted apart, so the two medians may come from different cross-sections.
            var width = widths.Count > 0 ? widths[widths.Count / 2] : -1f;
            var shift = shifts.Count > 0 ? shifts[shifts.Count / 2] : 0f;
            var changes = new List<string>();
            var pa = a; var pb = b; var pw = w;
            // Each threshold is pulled onto the paved run; a threshold already on pavement stays
            // where it is.
            var end1 = Mathf.Clamp(0, runStart, runEnd); var end2 = Mathf.Clamp(len, runStart, runEnd);
            // Heights are read 30 m inside each end, away from the pavement's edge, and are NaN
            // when no paved sample lies near.
            var y1 = SurfaceAt(end1 + 30f); var y2 = SurfaceAt(end2 - 30f);
            var report = new StringBuilder();
            report.Append($"  runway {rw.Name} measured on '{root.name}': paved from {runStart:F0} to {runEnd:F0} m along the table's centreline " +
                $"(thresholds at 0 and {len:F0})");
            report.Append(width > 0 ? $", {width:F0} m wide (table {w:F0}), middle {shift:+0.0;-0.0} m to the right" : ", width not measurable");
            if (!float.IsNaN(y1) && !float.IsNaN(y2)) report.Append($", surface {y1:F1} / {y2:F1} m (table {a.y:F1} / {b.y:F1})");
            // Thresholds move only when the pavement ends more than 30 m short of them.
            if (runStart > 30f) { pa = a + d * runStart; changes.Add($"{rw.A.Name} threshold moved {runStart:F0} m onto the pavement"); }
            if (runEnd < len - 30f) { pb = a + d * runEnd; changes.Add($"{rw.B.Name} threshold moved {len - runEnd:F0} m onto the pavement"); }
            // Shifts of 3 m or less leave the centreline where the table puts it.
            if (width > 0 && Mathf.Abs(shift) > 3f) { pa += perp * shift; pb += perp * shift; changes.Add($"centreline moved {shift:+0.0;-0.0} m"); }
            // Only a runway measured more than 6 m narrower than the table is narrowed, to 2 m
            // less than measured, so edge lights fall on the pavement; a wider measurement never
            // widens it.
            if (width > 0 && width < w - 6f) { pw = width - 2f; changes.Add($"width {w:F0} -> {pw:F0} m"); }
            if (!float.IsNaN(y1)) pa.y = y1;
            if (!float.IsNaN(y2)) pb.y = y2;
            // A fix is recorded whenever enough pavement was found, even with no changes, and
            // replaces any fix this runway already had.
            ap.Fixes[rw] = new RunwayFix { A = pa, B = pb, Width = pw };
            report.Append(changes.Count > 0 ? "; corrected: " + string.Join(", ", changes) : "; table confirmed");
            return report.Append('\n').ToString();

            // Median height of the paved samples within 60 m of a distance along the centreline,
            // so one odd sample cannot set the surface height.
            float SurfaceAt(float s)
            {
                var ss = new List<float>();
                for (int i = 0; i < count; i++)
                {
                    var ps = -400f + i * 5f;
                    // Rebuilds each sample's distance in the same way as the sampling loop above,
                    // so index and distance agree.
                    if (on[i] && Mathf.Abs(ps - s) <= 60f) ss.Add(ys[i]);
                }
                if (ss.Count == 0) return float.NaN;
                ss.Sort();
                return ss[ss.Count / 2];
            }
        }

        /// Is there pavement under this point, and how high is it (absolute). Only counted where the prop
        /// itself holds it up: the meadow round these fields is the ground and must not make a strip longer
        /// than it is.
        static bool Paved(Vector3 abs, Transform root, out float y)
        {
            y = 0;
            var off = Offset;
            // Only the ground layer is cast against, so obstacles neither hide pavement nor count
            // as pavement.
            var n = Physics.RaycastNonAlloc(new Vector3(abs.x - off.x, abs.y + 250f - off.y, abs.z - off.z), Vector3.down, Hits, 700f, GroundMask, QueryTriggerInteraction.Ignore);
            var any = false; float top = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                var c = Hits[i].collider;
                // A hit counts only on a collider under the anchored model that is ground by
                // IsGround and near level; a normal y of 0.99 allows about 8 degrees of tilt.
                if (c == null || !c.transform.IsChildOf(root) || !IsGround(c, Hits[i]) || Hits[i].normal.y < 0.99f) continue;
                top = Mathf.Max(top, Hits[i].point.y); any = true;
            }
            if (any) y = top + off.y;
            return any;
        }

        /// Profiles a slab's length along its heading and its width at a few stations, both by probing,
        /// and says what it finds: absolute next to the table's values.
        static string StripProbe(Vector3 a, Vector3 b, float width)
        {
            // The same right-hand side as in MeasureRunway, with distances along the centreline
            // from the a end.
            var d = b - a; d.y = 0; var len = d.magnitude; d /= len;
            var perp = new Vector3(d.z, 0, -d.x);
            var ground = new List<(float s, float y)>();
            // Ground is sampled every 10 m from 200 m before a to 200 m past b; unloaded ground
            // and water are left out of the profile.
            for (float s = -200; s <= len + 200; s += 10) { var g = Probe(a + d * s); if (g.Known && !g.Water) ground.Add((s, g.Y)); }
            if (ground.Count < 5) return "    strip probe: ground not loaded.\n";
            // Starts from the first sample at or past half the length, or from the middle of the
            // list if none reaches it.
            var mid = ground.FindIndex(h => h.s >= len * 0.5f); if (mid < 0) mid = ground.Count / 2;
            var ymid = ground[mid].y;
            int lo = mid, hi = mid;
            // Two neighbours are flat enough when their slope is under 5 per cent and the next one
            // is within 3 m of the middle's height. Example: 0.4 m over 10 m gives 0.04 and is
            // flat; the spacing is taken as at least 1 m.
            bool flatEnough((float s, float y) next, (float s, float y) cur) =>
                Mathf.Abs(next.y - cur.y) / Mathf.Max(1f, Mathf.Abs(next.s - cur.s)) < 0.05f && Mathf.Abs(next.y - ymid) < 3f;
            while (lo > 0 && flatEnough(ground[lo - 1], ground[lo])) lo--;
            while (hi < ground.Count - 1 && flatEnough(ground[hi + 1], ground[hi])) hi++;
            var spread = 0f;
            // Compares the ground on the centreline with the ground half the width to each side at
            // stations one sixth of the length apart; the largest difference is reported.
            for (float s = 0; s <= len; s += len / 6f)
            {
                var dv = Probe(a + d * s);
                foreach (var sign in new[] { -1, 1 })
                {
                    var dw = Probe(a + d * s + perp * (sign * width * 0.5f));
                    if (dv.Known && dw.Known) spread = Mathf.Max(spread, Mathf.Abs(dw.Y - dv.Y));
                }
            }
            // The height range is over every kept sample, the 200 m beyond each end included, not
            // just the flat run.
            return $"    strip probe: flat ground from {ground[lo].s:F0} to {ground[hi].s:F0} m along the table's centreline " +
                $"(table: 0 to {len:F0} m), {ground.Min(h => h.y):F1}-{ground.Max(h => h.y):F1} m high; " +
                $"largest step to the edge lights {spread:F1} m\n";
        }
    }
}
