using System.Collections.Generic;
using UnityEngine;

namespace AirportLights
{
    internal sealed class Airport
    {
        public AirportDef Def;
        public Vector3 PivotFrom, PivotTo;
        public float Yaw;                 // degrees, about +Y, pivoting at PivotFrom
        public bool Anchored;
        public bool Surveyed;
        public bool StartsLogged;
        public bool GameLights;
        public bool LaidOut;
        public bool Placed;               // false while a third-party island's clone hasn't been found yet
        public Vector3 IslandOffset;      // where the mod actually put its island, relative to the SP1-group origin
        public bool KeepSp1;
        public Transform AnchorRoot;
        public int SurveyTries;
        public float NextSurvey;
        public int Misses;
        public bool FixturesLive;
        public LayoutStage Stage;         // resumable survey of the runway currently being laid out
        public FixtureIndex Index;
        /// <summary>The index over Fixtures, rebuilt only when the fixture list has been replaced.</summary>
        public FixtureIndex GetIndex()
        {
            // Only replacing the Fixtures list triggers a rebuild; edits made in place to the same
            // list are not picked up.
            if (Index == null || !ReferenceEquals(Index.Source, Fixtures)) Index = new FixtureIndex(Fixtures);
            return Index;
        }
        public readonly Dictionary<RunwayDef, RunwayFix> Fixes = new Dictionary<RunwayDef, RunwayFix>();
        /// <summary>When we started waiting on the game's own lights for this airport (-1: not waiting).</summary>
        public float WaitingSince = -1f;
        public string State = "from table";
        public readonly Dictionary<long, Ground> GroundCache = new Dictionary<long, Ground>();
        public List<Fixture> Fixtures = new List<Fixture>();
        public List<PropSpec> Props = new List<PropSpec>();
        public string Summary = "";
        public bool PropsDirty = true, FixturesDirty = true;

        public Airport(AirportDef def)
        {
            Def = def;
            // With equal pivots and a yaw of 0, Map returns its input unchanged until the island
            // is placed or rotated.
            PivotFrom = PivotTo = def.Centre;
            Placed = def.Island == null; // only third-party islands wait for their clone
        }

        /// <summary>Record where a mod moved the island, relative to the layout's SP1 origin (see Survey.Offset).</summary>
        public void Place(Vector3 offset)
        {
            IslandOffset = offset;
            PivotFrom = Def.Centre;
            PivotTo = Def.Centre + offset;
            Yaw = 0f;
            // Placing clears any earlier rotation and anchoring, so Map becomes a pure translation
            // by the offset.
            Anchored = false;
            Placed = true;
        }

        /// <summary>Island-relative SP1 coordinate into world space.</summary>
        public Vector3 Map(Vector3 p)
        {
            // For example, PivotFrom (0,0,0), PivotTo (10,0,0), Yaw 90 and p (1,0,0) map to
            // (10,0,-1).
            return PivotTo + Quaternion.Euler(0f, Yaw, 0f) * (p - PivotFrom);
        }

        /// <summary>World position of the island's centre.</summary>
        public Vector3 Centre => Map(Def.Centre);

        public void Ends(RunwayDef rw, out Vector3 a, out Vector3 b, out float width)
        {
            // A surveyed fix for this runway takes precedence over the table thresholds and width.
            if (Fixes.TryGetValue(rw, out var f)) { a = f.A; b = f.B; width = f.Width; return; }
            a = Map(rw.A.Threshold); b = Map(rw.B.Threshold); width = rw.Width;
        }
    }
}
