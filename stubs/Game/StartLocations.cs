// Stand-in for the game: not the real game; just enough for the plug-in to run here.
// Start locations and the reading of one <Map> element of a start-location file, in this stand-in's own format:
// <StartingLocations><Map id="DefaultMap"><StartLocation id="..." name="..." position="x,y,z" rotation="x,y,z" dynamic="false"/></Map></StartingLocations>
// (numbers in invariant culture; name, rotation and dynamic may be left out).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using UnityEngine;

namespace Assets.Scripts.Flight.StartLocations
{
    public enum StartLocationType { Airport, Helipad }

    public class StartLocationData
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public Vector3 Position { get; set; }
        /// <summary>Euler angles in degrees; y is the heading.</summary>
        public Vector3 Rotation { get; set; }
        public bool IsDynamicLocation { get; set; }
    }

    /// <summary>The start locations of one map.</summary>
    public class MapStartingLocations
    {
        internal MapStartingLocations(string mapId) => MapId = mapId;

        /// <summary>Reads one <c>&lt;Map id="..."&gt;</c> element of a start-location file of the given type.</summary>
        public MapStartingLocations(XElement map, StartLocationType type)
        {
            MapId = (string)map.Attribute("id");
            foreach (var e in map.Elements("StartLocation"))
            {
                var id = (string)e.Attribute("id");
                StartingLocations.Add(new StartLocationData
                {
                    Id = id,
                    DisplayName = (string)e.Attribute("name") ?? id,
                    Position = ParseVector((string)e.Attribute("position")),
                    Rotation = ParseVector((string)e.Attribute("rotation") ?? "0,0,0"),
                    IsDynamicLocation = (bool?)e.Attribute("dynamic") ?? false,
                });
            }
        }

        public string MapId { get; }
        public List<StartLocationData> StartingLocations { get; } = new List<StartLocationData>();

        private static Vector3 ParseVector(string text)
        {
            var v = Array.ConvertAll(text.Split(','), p => float.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture));
            return new Vector3(v[0], v[1], v[2]);
        }
    }
}
