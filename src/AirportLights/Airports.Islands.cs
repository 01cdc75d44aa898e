using System;
using System.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight.Proximity;
using Assets.Scripts.Flight.StartLocations;
using Assets.Scripts.Flight.WorldObjects;
using Assets.Scripts.Flight.WorldObjects.Structures;
using BepInEx.Bootstrap;
using UnityEngine;

namespace AirportLights
{
    /// <summary>
    /// Where a third-party airport island has been placed: its mod puts a clone of the island under the proximity
    /// loader, and we follow that clone to line our lights up with its runways.
    /// </summary>
    internal static class Islands
    {
        private const string MapId = "DefaultMap"; // the stock start-location list

        private static Transform _loaderRoot;          // "ProximityLoader", found once
        private static float _nextRootSearch;

        public static bool Installed(IslandRef island)
        {
            // A lookup failure is treated as "not installed" rather than let through to the
            // caller.
            try { return Chainloader.PluginInfos.ContainsKey(island.Guid); }
            catch (Exception) { return false; }
        }

        /// <summary>The island's clone: a child of the proximity loader under the island's clone name. Null when it
        /// isn't there or isn't active.</summary>
        public static Transform Clone(IslandRef island)
        {
            var loader = LoaderRoot();
            var t = loader != null ? loader.Find(island.CloneName) : null;
            // A clone that exists but is inactive in the hierarchy counts as absent, so callers
            // keep waiting for it.
            return t != null && t.gameObject.activeInHierarchy ? t : null;
        }

        private static Transform LoaderRoot()
        {
            // Once found, the root is cached; Unity's null check lets a destroyed root be searched
            // for again.
            if (_loaderRoot != null) return _loaderRoot;
            var l = ProximityLoader.Instance;
            // The singleton is only trusted when its object carries the expected name; otherwise
            // fall back to a scene search.
            if (l != null && l.gameObject.name == "ProximityLoader") return _loaderRoot = l.transform;
            // GameObject.Find scans the whole scene, so a failed search is retried at most every
            // 10 s of unscaled time, which keeps running while the game is paused or time-scaled.
            if (Time.unscaledTime < _nextRootSearch) return null;
            _nextRootSearch = Time.unscaledTime + 10f;
            var found = GameObject.Find("ProximityLoader");
            if (found != null) _loaderRoot = found.transform;
            return _loaderRoot;
        }

        /// <summary>The SP1-group origin of the island as its mod placed it: the clone's position plus Survey.Offset,
        /// cross-checked against its start location when that is available. False if the clone can't be found.</summary>
        public static bool TryOffset(IslandRef island, out Vector3 offset, out string how)
        {
            offset = Vector3.zero;
            how = "";
            var clone = Clone(island);
            if (clone == null) return false;
            offset = clone.position + Survey.Offset;
            how = $"{island.Name} placed by its mod with SP1-group origin at ({offset.x:F0}, {offset.y:F0}, {offset.z:F0})";
            // The start location only cross-checks the result; the clone's position is kept even
            // when the two disagree.
            if (TryStartOffset(island, out var fromStart))
            {
                // Only X and Z are compared, because TryStartOffset flattens Y to 0. A gap under 5
                // m counts as a match.
                var gap = new Vector2(fromStart.x - offset.x, fromStart.z - offset.z).magnitude;
                how += gap < 5f ? "; matches its start location '" + island.StartId + "'"
                                : $"; WARNING: its start location '{island.StartId}' implies an origin {gap:F0} m away (using the island itself)";
            }
            return true;
        }

        /// <summary>The SP1-group position its start location implies (start position minus start coordinates, flattened
        /// to ground level), computed independently of the clone's world position, as a cross-check.</summary>
        private static bool TryStartOffset(IslandRef island, out Vector3 offset)
        {
            offset = Vector3.zero;
            try
            {
                // Any missing link in this chain, or an exception, makes the cross-check
                // unavailable rather than failing TryOffset.
                var start = Game.Instance?.Settings?.Cloud?.Locations?.GetAvailableLocations(MapId)?.StartingLocations
                    ?.FirstOrDefault(l => l.Id == island.StartId);
                if (start == null) return false;
                // For example, a start at (1000, 40, 2000) with StartSp1 (200, 10, 300) gives an
                // origin of (800, 0, 1700).
                offset = start.Position - island.StartSp1;
                offset.y = 0f;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Checks once whether Maywar's airport is lit by the game's own runway lights: counts runway light
        /// particle systems and SP1 light sets within 3.5 km of its (offset-resolved) site and logs the result. Waits
        /// for the clone to appear and then 10 s more before checking. True once done (or not applicable).</summary>
        public static bool CheckMaywar(float now, ref float since)
        {
            var island = IslandRef.Maywar;
            if (!Installed(island)) return true;
            if (!TryOffset(island, out var offset, out var how)) return false; // clone still loading: retry
            // A negative since means the clone has not been seen yet, so the 10 s wait starts from
            // the first sighting.
            if (since < 0f) since = now;
            if (now - since < 10f) return false; // give the scene a moment to settle before reading it
            var site = MaywarAirport + offset;
            int particles = 0, sets = 0;
            try
            {
                foreach (var r in UnityEngine.Object.FindObjectsByType<RunwayLightParticlesScript>(FindObjectsSortMode.None))
                    if (r != null && Flat(r.transform.position + Survey.Offset - site) < 3500f) particles++;
                foreach (var r in UnityEngine.Object.FindObjectsByType<RunwayLightsScript>(FindObjectsSortMode.None))
                    if (r != null && Flat(r.transform.position + Survey.Offset - site) < 3500f) sets++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo($"Airport Lights: couldn't check Maywar's airport lights ({e.Message}).");
                // Reported as done so a failing check is not retried and logged on every call.
                return true;
            }
            if (particles > 0 || sets > 0)
                Plugin.Log.LogInfo($"Airport Lights: Maywar Airport (the Cochran copy) is lit by the game's own runway lights " +
                                   $"({particles} runway light particle system(s), {sets} SP1 light set(s)); left alone.");
            else
                Plugin.Log.LogWarning($"Airport Lights: Maywar Airport has no game runway lights within 3.5 km of its site (airport switched off in the Maywar mod?). Airport Lights doesn't light it.");
            return true;
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>The game's SP1 runway lights for an airport under its anchor loader: the child at Sp1LightsPath and
        /// its RunwayLightsScript, switched off (with its LightsGameObject) when replaced, or switched back on. Returns
        /// a message when something changed, otherwise null.</summary>
        public static string ApplySp1Lights(AirportDef def, bool hide)
        {
            if (string.IsNullOrEmpty(def.Sp1LightsPath) || string.IsNullOrEmpty(def.AnchorLoader)) return null;
            GameObject group;
            try { group = ProximityLoader.Instance?.GetProximityLoadedGameObject(def.AnchorLoader); }
            catch (Exception) { return null; }
            if (group == null) return null;
            var light = group.transform.Find(def.Sp1LightsPath)?.GetComponent<RunwayLightsScript>();
            if (light == null) return null;
            var set = light.LightsGameObject;
            if (hide)
            {
                // When the lights are already off, nothing changes and no message is returned, so
                // repeated calls stay quiet.
                if (!light.enabled && (set == null || !set.activeSelf)) return null;
                light.enabled = false;
                if (set != null) set.SetActive(false);
                return $"{def.Name}: the game's SP1 runway lights switched off (replaced).";
            }
            // When the lights are already on, nothing changes and null is returned.
            if (light.enabled && (set == null || set.activeSelf)) return null;
            light.enabled = true;
            if (set != null) set.SetActive(true);
            return $"{def.Name}: the game's SP1 runway lights given back.";
        }

        /// <summary>
        /// The airport site in SP1-group coordinates; its world site is this plus the island
        /// offset.
        /// </summary>
        private static readonly Vector3 MaywarAirport = new Vector3(70375f, 165f, -32875f);
    }
}
