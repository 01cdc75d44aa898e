// Stand-in for the Unity engine: not the real Unity engine; just enough for the plug-in to run here.
// Box colliders and ray casts against them, placed, turned and scaled by their transforms.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    /// <summary>Abstract here: box colliders are the only kind the world is built of.</summary>
    public abstract class Collider : Component
    {
        /// <summary>The world axis-aligned box around the collider.</summary>
        public abstract Bounds bounds { get; }
        /// <summary>The first surface hit along the (unit) ray within maxDistance, or false.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; }

        public override Bounds bounds
        {
            get
            {
                var t = transform;
                Vector3 e = size * 0.5f, min = default, max = default;
                for (int i = 0; i < 8; i++)
                {
                    var local = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    var p = t.TransformPoint(local);
                    if (i == 0)
                    {
                        min = max = p;
                        continue;
                    }
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                var b = new Bounds();
                b.SetMinMax(min, max);
                return b;
            }
        }

        /// <summary>Slab method in the box's local space; the ray parameter is the same in both spaces.</summary>
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var t = transform;
            Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformVector(dir);
            Vector3 hi = size * 0.5f, lo = -hi;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float s = -1;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    s = 1;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                    sign = s;
                }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            // A ray starting inside the box does not hit it, as in Unity.
            if (axis < 0 || tmin < 0 || tmin > maxDistance) return false;
            Vector3 n = Vector3.zero, u = Vector3.zero, v = Vector3.zero;
            n[axis] = sign;
            u[(axis + 1) % 3] = 1;
            v[(axis + 2) % 3] = 1;
            var wn = Vector3.Cross(t.TransformVector(u), t.TransformVector(v)).normalized;
            if (Vector3.Dot(wn, t.TransformVector(n)) < 0) wn = -wn;
            hit = new RaycastHit { point = origin + dir * tmin, normal = wn, distance = tmin, _collider = this };
            return true;
        }
    }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
    }

    public static class Physics
    {
        /// <summary>Hits nearest first; returns how many were written (at most results.Length). No trigger colliders here.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            if (dir == Vector3.zero || results == null) return 0;
            var found = new List<RaycastHit>();
            foreach (var go in GameObject.all)
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.components)
                    if (c is Collider col && col.Cast(origin, dir, maxDistance, out var hit))
                        found.Add(hit);
            }
            found.Sort((a, b) => a.distance.CompareTo(b.distance));
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}
