using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirportLights
{
    /// <summary>
    /// Collects quads, boxes, polygons and prism walls into vertex, normal, UV, colour and
    /// index lists, and turns them into a mesh. <see cref="Colour"/> is stamped on every
    /// vertex added.
    /// </summary>
    internal sealed class MeshData
    {
        public readonly List<Vector3> V = new();
        public readonly List<Vector3> N = new();
        public readonly List<Vector2> UV = new();
        public readonly List<Color32> C = new();
        public readonly List<int> T = new();
        public Color32 Colour = new Color32(255, 255, 255, 255);

        public int Count => V.Count;

        public void Clear()
        {
            V.Clear();
            N.Clear();
            UV.Clear();
            C.Clear();
            T.Clear();
            Colour = new Color32(255, 255, 255, 255);
        }

        /// <summary>
        /// A flat quad a-b-c-d, wound so that it faces <paramref name="outward"/>.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
        {
            Vector3 normal = Vector3.Cross(b - a, c - a);
            // Swapping b and d reverses the winding, so the triangles face the same side as the
            // flipped normal.
            if (Vector3.Dot(normal, outward) < 0f)
            {
                (b, d) = (d, b);
                normal = -normal;
            }
            // A zero-area quad gets an up normal instead of a NaN.
            normal = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up;

            int start = V.Count;
            V.Add(a);
            V.Add(b);
            V.Add(c);
            V.Add(d);
            for (int i = 0; i < 4; i++)
            {
                N.Add(normal);
                C.Add(Colour);
            }
            UV.Add(new Vector2(0f, 0f));
            UV.Add(new Vector2(0f, 1f));
            UV.Add(new Vector2(1f, 1f));
            UV.Add(new Vector2(1f, 0f));

            // Triangles a-b-c and a-c-d share the a-c diagonal; the quad is taken as planar and
            // convex.
            T.Add(start);
            T.Add(start + 1);
            T.Add(start + 2);
            T.Add(start);
            T.Add(start + 2);
            T.Add(start + 3);
        }

        /// <summary>
        /// An axis-aligned box from <paramref name="min"/> to <paramref name="max"/> in the
        /// space of <paramref name="m"/>. No bottom face: the boxes stand on the ground.
        /// </summary>
        public void Box(Matrix4x4 m, Vector3 min, Vector3 max)
        {
            // Corners 0 to 3 are the bottom and 4 to 7 the top, in the same x/z order.
            var corners = new[]
            {
                m.MultiplyPoint3x4(new Vector3(min.x, min.y, min.z)),
                m.MultiplyPoint3x4(new Vector3(max.x, min.y, min.z)),
                m.MultiplyPoint3x4(new Vector3(max.x, min.y, max.z)),
                m.MultiplyPoint3x4(new Vector3(min.x, min.y, max.z)),
                m.MultiplyPoint3x4(new Vector3(min.x, max.y, min.z)),
                m.MultiplyPoint3x4(new Vector3(max.x, max.y, min.z)),
                m.MultiplyPoint3x4(new Vector3(max.x, max.y, max.z)),
                m.MultiplyPoint3x4(new Vector3(min.x, max.y, max.z)),
            };

            // Each face's outward direction is its centre minus this one, so faces wind correctly
            // under any rotation in m.
            Vector3 centre = Vector3.zero;
            foreach (Vector3 corner in corners)
                centre += corner;
            centre /= 8f;

            Face(corners[4], corners[5], corners[6], corners[7], centre); // top
            Face(corners[1], corners[2], corners[6], corners[5], centre); // +x
            Face(corners[0], corners[3], corners[7], corners[4], centre); // -x
            Face(corners[3], corners[2], corners[6], corners[7], centre); // +z
            Face(corners[0], corners[1], corners[5], corners[4], centre); // -z
        }

        private void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 centre)
        {
            Quad(a, b, c, d, (a + b + c + d) * 0.25f - centre);
        }

        /// <summary>
        /// A flat regular polygon around <paramref name="centre"/> in the plane of
        /// <paramref name="u"/> and <paramref name="v"/>, facing <paramref name="normal"/>.
        /// </summary>
        public void Polygon(Vector3 centre, Vector3 u, Vector3 v, float radius, int sides, Vector3 normal)
        {
            int hub = V.Count;
            V.Add(centre);
            N.Add(normal);
            UV.Add(new Vector2(0.5f, 0.5f));
            C.Add(Colour);

            for (int i = 0; i < sides; i++)
            {
                // A half-step offset: with 4 sides the corners fall at 45°, 135° and so on, so the
                // edges run along u and v.
                float angle = (i + 0.5f) * Mathf.PI * 2f / sides;
                float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                V.Add(centre + (u * cos + v * sin) * radius);
                N.Add(normal);
                UV.Add(new Vector2(0.5f + 0.5f * cos, 0.5f + 0.5f * sin));
                C.Add(Colour);
            }

            // Flipped when u × v points against the requested normal.
            bool flip = Vector3.Dot(Vector3.Cross(u, v), normal) < 0f;
            for (int i = 0; i < sides; i++)
            {
                int here = hub + 1 + i;
                int next = hub + 1 + (i + 1) % sides;
                T.Add(hub);
                T.Add(flip ? next : here);
                T.Add(flip ? here : next);
            }
        }

        /// <summary>
        /// The side walls of a regular prism running from <paramref name="a"/> to
        /// <paramref name="b"/>, each facing outward. <paramref name="colourFor"/> may colour
        /// each wall by its outward direction; <see cref="Colour"/> is restored afterwards.
        /// </summary>
        public void PrismWalls(Vector3 a, Vector3 b, Vector3 u, Vector3 v, float radius, int sides, Func<Vector3, Color32> colourFor = null)
        {
            Color32 saved = Colour;
            for (int i = 0; i < sides; i++)
            {
                // Wall corners fall at whole steps from u, half a step away from Polygon's corners
                // for the same u and v.
                float from = i * Mathf.PI * 2f / sides;
                float to = (i + 1) * Mathf.PI * 2f / sides;
                float mid = (i + 0.5f) * Mathf.PI * 2f / sides;

                Vector3 edge0 = (u * Mathf.Cos(from) + v * Mathf.Sin(from)) * radius;
                Vector3 edge1 = (u * Mathf.Cos(to) + v * Mathf.Sin(to)) * radius;
                Vector3 outward = u * Mathf.Cos(mid) + v * Mathf.Sin(mid);

                if (colourFor != null)
                    Colour = colourFor(outward);
                Quad(a + edge0, b + edge0, b + edge1, a + edge1, outward);
            }
            Colour = saved;
        }

        /// <summary>Builds a read-only mesh from everything collected so far.</summary>
        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices reach only 65535 vertices.
            if (V.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(V);
            mesh.SetNormals(N);
            mesh.SetUVs(0, UV);
            mesh.SetColors(C);
            // Bounds are computed once, on the next line.
            mesh.SetTriangles(T, 0, false);
            mesh.RecalculateBounds();
            // Frees the CPU copy; the mesh cannot be read or edited afterwards.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
