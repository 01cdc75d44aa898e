using System;
using System.Collections.Generic;
using UnityEngine;

namespace AirportLights
{
    internal sealed class LayoutOptions
    {
        public bool Approach, Papi, Beacon, Taxi, Floods;
    }

    /// <summary>
    /// One runway's survey, resumable across frames.
    /// </summary>
    internal sealed class LayoutStage
    {
        public readonly List<Vector3> Queue = new List<Vector3>();
        public readonly HashSet<long> Queued = new HashSet<long>();
        public readonly HashSet<long> Tried = new HashSet<long>();
        /// <summary>Index within Queue of the next entry to test.</summary>
        public int Next;
        public int Pass;
        public int Known;
        public bool Retry;
        public int MissesBefore;
    }

    /// <summary>The fixture list a survey tests against, with the centre of their bounds and each fixture kind's
    /// farthest distance from it.</summary>
    internal sealed class FixtureIndex
    {
        public readonly List<Fixture> Source;
        public readonly Fixture[] All;
        /// <summary>Indices into All, grouped by kind.</summary>
        public readonly int[][] ByKind;
        public readonly float[] Extent;
        public Vector3 Centre;

        public FixtureIndex(List<Fixture> source)
        {
            Source = source;
            All = source.ToArray();
            // Kind values are cast to byte and used as array indices, so they must run from 0 with
            // no gaps.
            int kinds = Enum.GetValues(typeof(Kind)).Length;
            var count = new int[kinds];
            foreach (var f in All) count[(byte)f.Kind]++;
            ByKind = new int[kinds][];
            for (int k = 0; k < kinds; k++) ByKind[k] = new int[count[k]];
            var fill = new int[kinds];
            Extent = new float[kinds];
            // An empty list leaves ByKind empty, every Extent at 0 and Centre at zero.
            if (All.Length == 0) return;
            var lo = All[0].P; var hi = lo;
            foreach (var f in All) { lo = Vector3.Min(lo, f.P); hi = Vector3.Max(hi, f.P); }
            // This is the centre of the bounding box, not the mean; fixtures spanning x = 0 to 100
            // give x = 50.
            Centre = (lo + hi) * 0.5f;
            for (int i = 0; i < All.Length; i++)
            {
                int k = (byte)All[i].Kind;
                ByKind[k][fill[k]++] = i;
                var d = (All[i].P - Centre).magnitude;
                // A kind with no fixtures keeps an Extent of 0.
                if (d > Extent[k]) Extent[k] = d;
            }
        }
    }

    /// <summary>The kinds of light, in the order the summary counts them.</summary>
    internal enum Kind : byte
    {
        Edge, Threshold, Centre, Tdz, Approach, Flasher, Reil, Papi, Taxi, Beacon, Flood,
    }

    /// <summary>One light: where it stands, which way it faces and how it shows.</summary>
    internal struct Fixture
    {
        public Vector3 P;
        public Vector3 Dir;
        public Vector3 PoolPos;
        public Kind Kind;
        public float Along;
        public float Length;
        public float Caution;
        public float Intensity;
        public float Base;
        public float Setting;
        public float PoolSize;
        public float PoolHeading;
        public int Seq;
        public int SeqCount;
        public bool Inset;
        public bool Pool;
    }

    /// <summary>What a probe found under a spot; the default is unknown ground.</summary>
    internal struct Ground
    {
        public bool Known;
        public bool Water;
        public bool Blocked;
        public float Y;
    }

    /// <summary>The kinds of structure under the lights: approach-light bar, PAPI housing, beacon tower, flood pole.</summary>
    internal enum PropKind { AlsBar, Papi, Tower, FloodPole }

    /// <summary>One structure under the lights.</summary>
    internal struct PropSpec
    {
        public PropKind Kind;
        public Vector3 Foot;
        public float Heading;
        public float Height;
        public float HalfSpan;
        public float Scale;
    }

    /// <summary>A runway's ends and width as measured on the game's pavement.</summary>
    internal struct RunwayFix
    {
        public Vector3 A;
        public Vector3 B;
        public float Width;
    }
}
