// Stand-in for the game: not the real game; just enough for the plug-in to run here.
// The game object with its map, settings and data files, and the game world's origin and sea level.
using System.Collections.Generic;
using System.IO;
using Assets.Scripts.Flight.StartLocations;
using Assets.Scripts.Settings;
using UnityEngine;

namespace Assets.Scripts
{
    public class Game : MonoBehaviour
    {
        public static Game Instance { get; private set; }

        /// <summary>The scenery map being flown; null before one is loaded.</summary>
        public MapInfo CurrentMap { get; set; }
        public GameSettings Settings { get; } = new GameSettings();
        public ResourceLoader ResourceLoader { get; set; }

        private void Awake() => Instance = this;
    }

    public class MapInfo
    {
        public string MapId { get; set; }
    }

    /// <summary>Reads the game's data files: <c>&lt;folder&gt;/&lt;path&gt;.xml</c>.</summary>
    public class ResourceLoader
    {
        private readonly string _folder;

        /// <summary>Stand-in only: the game folder to read from.</summary>
        public ResourceLoader(string folder) => _folder = folder;

        /// <summary>The text of a data file; a missing file throws.</summary>
        public string LoadText(string path, bool throwIfMissing) => File.ReadAllText(Path.Combine(_folder, path + ".xml"));
    }

    public class GameWorld : MonoBehaviour
    {
        public static GameWorld Instance { get; private set; }

        /// <summary>How far the world has been shifted to keep the camera near the origin: absolute = scene + offset.</summary>
        public Vector3 FloatingOriginOffset { get; set; }
        public float SeaLevel { get; }

        private void Awake() => Instance = this;
    }
}

namespace Assets.Scripts.Settings
{
    public class GameSettings
    {
        public CloudSettings Cloud { get; } = new CloudSettings();
    }

    public class CloudSettings
    {
        public StartLocationRegistry Locations { get; } = new StartLocationRegistry();
    }

    /// <summary>Start locations registered per map (by mods, or here by the example).</summary>
    public class StartLocationRegistry
    {
        private readonly Dictionary<string, MapStartingLocations> _byMap = new Dictionary<string, MapStartingLocations>();

        /// <summary>The locations registered for a map; an empty list for a map with none.</summary>
        public MapStartingLocations GetAvailableLocations(string mapId) =>
            mapId != null && _byMap.TryGetValue(mapId, out var found) ? found : new MapStartingLocations(mapId);

        /// <summary>Stand-in only: adds a start location to a map.</summary>
        public void Register(string mapId, StartLocationData location)
        {
            if (!_byMap.TryGetValue(mapId, out var map)) _byMap[mapId] = map = new MapStartingLocations(mapId);
            map.StartingLocations.Add(location);
        }
    }
}
