using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight.StartLocations;
using Assets.Scripts.Settings;
namespace Valdaren.Shared
{
    /// <summary>Everything the game's startup-location picker can offer for a scenery map.</summary>
    internal static class StartLocations
    {
        /// <summary>
        /// Every start location for <paramref name="mapId"/>: the game's own two catalogues, then the
        /// game's registered list. Duplicates are one start: the first entry with an id is kept.
        /// </summary>
        public static List<StartLocationData> ForMap(string mapId, Action<string> warn = null)
        {
            Game g = Game.Instance;
            List<StartLocationData> found = new List<StartLocationData>();
            foreach (StartLocationType group in new[] { StartLocationType.Airport, StartLocationType.Helipad })
            {
                try
                {
                    // Each catalogue is read in its own try, so a missing or malformed Airport
                    // file is warned about and the Helipad file is still read.
                    string xml = g.ResourceLoader.LoadText("Data/StartingLocations_" + group, true);
                    foreach (XElement map in XDocument.Parse(xml).Elements("StartingLocations").Elements("Map"))
                    {
                        MapStartingLocations locations = new MapStartingLocations(map, group);
                        // A catalogue can hold several maps; only entries under this map's id are
                        // kept.
                        if (locations.MapId == mapId) found.AddRange(locations.StartingLocations);
                    }
                }
                catch (Exception e) { warn?.Invoke($"Couldn't read {group} start locations: {e.Message}"); }
            }
            try
            {
                // A null anywhere along the chain adds nothing and raises no warning; only a
                // thrown exception is reported.
                List<StartLocationData> extra = g.Settings?.Cloud?.Locations?.GetAvailableLocations(mapId)?.StartingLocations;
                if (extra != null) found.AddRange(extra);
            }
            catch (Exception e) { warn?.Invoke("Couldn't read registered start locations: " + e.Message); }

            // Null entries are dropped. GroupBy keeps first-seen order, so a catalogue entry wins
            // over a registered one with the same id. Entries with a null id collapse into one.
            return found.Where(l => l != null).GroupBy(l => l.Id).Select(same => same.First()).ToList();
        }

        /// <summary>How many starts the registry carries for this map. -1 if it can't be reached.</summary>
        public static int RegisteredCount(string mapId)
        {
            try
            {
                // A null link anywhere in the chain gives 0; only a thrown exception gives -1.
                return Game.Instance?.Settings?.Cloud?.Locations?.GetAvailableLocations(mapId)?.StartingLocations?.Count ?? 0;
            }
            catch { return -1; }
        }
    }
}
