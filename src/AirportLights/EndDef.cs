/*
 * Plain data records for airport lighting. A runway holds a name, two ends, a width and a surface
 * kind. Each end holds its threshold position, its approach light system, the Papi settings and a
 * glide slope. Floodlights are a foot position and a heading, and island references are four
 * fixed, shared instances with names, ids and a start position.
 */
using UnityEngine;
namespace AirportLights
{
    internal sealed class RunwayDef
    {
        public string Name;
        /// <summary>
        /// These are the runway's two ends, each with its own threshold and lighting.
        /// </summary>
        public EndDef A, B;
        public float Width;
        public Surface Surface;
    }

    internal sealed class EndDef
    {
        public string Name;
        public Vector3 Threshold;
        public Approach Approach;
        public bool Papi;
        public float PapiDistance;
        /// <summary>
        /// This defaults to 3 when an initializer leaves it unset.
        /// </summary>
        public float GlideSlope = 3f;
    }

    /// <summary>A floodlight's foot position and heading.</summary>
    internal struct FloodDef
    {
        public Vector3 Foot;
        public float Heading;
        /// <summary>
        /// A default FloodDef, built without this constructor, has its foot at the origin and a
        /// heading of 0.
        /// </summary>
        public FloodDef(float x, float y, float z, float heading) { Foot = new Vector3(x, y, z); Heading = heading; }
    }

    /// <summary>Where one island's facility lives in the game data.</summary>
    internal sealed class IslandRef
    {
        public string Name;
        public string Guid;
        public string CloneName;
        public string StartId;
        public Vector3 StartSp1;

        /// <summary>
        /// Each of the four is a single instance built by the static initializer and shared by
        /// every reader.
        /// </summary>
        public static readonly IslandRef Wright = new IslandRef { Name = "Wright Isles", Guid = "rygar.sp2.island.wright",
            CloneName = "SP1_WrightIsles", StartId = "Classic_WrightAirport", StartSp1 = new Vector3(6019.41f, 75.50f, -5522.00f) };
        public static readonly IslandRef Krakabloa = new IslandRef { Name = "Krakabloa", Guid = "rygar.sp2.island.krakabloa",
            CloneName = "SP1_Krakabloa", StartId = "Classic_YeagerAirport", StartSp1 = new Vector3(26392.92f, 369.7402f, 53185.99f) };
        public static readonly IslandRef Snowstone = new IslandRef { Name = "Snowstone", Guid = "rygar.sp2.island.snowstone",
            CloneName = "SP1_Snowstone", StartId = "Classic_SnowstoneAvalanche", StartSp1 = new Vector3(5581.700f, 63.47459f, 141011.0f) };
        public static readonly IslandRef Maywar = new IslandRef { Name = "Maywar Island", Guid = "rygar.sp2.island.maywar",
            CloneName = "SP1_MaywarIsland", StartId = "Classic_MaywarMirage", StartSp1 = new Vector3(61173.85f, 39.17679f, -36631.99f) };
    }

    /// <summary>A runway's surface: paved, or grass and dirt.</summary>
    internal enum Surface { Paved, Unpaved }

    /// <summary>The approach light system at a runway end.</summary>
    internal enum Approach { None, Malsf, Malsr, Alsf1, Odals, Reil }
}
