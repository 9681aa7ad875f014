/*
 * Collects vertices, UVs and triangle indices from primitive shapes into three parallel lists and
 * turns them into one Unity mesh. Every shape ends in AddQuad or AddTri, which append fresh
 * vertices for each face, so neighbouring faces share no vertices and shading stays faceted. Each
 * face samples one band of a single striped texture, picked by the band index. Shapes may be added
 * in any order, then Build copies the lists without clearing them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Weapons
{
    // Построитель сетки из простых примитивов.
    internal sealed class MeshBuilder
    {
        // Текстурные полосы: одна текстура, по полосе шириной BandPx на каждый материал.
        public const int METAL = 0, WOOD = 1, BLACK = 2, OLIVE = 3, RED = 4, STEEL_LIGHT = 5,
                         WOOD_DARK = 6, POLYMER = 7, BRASS = 8, ORANGE_WOOD = 9, BandCount = 10, BandPx = 64,
                         TexW = BandCount * BandPx, TexH = 64;
        /// <summary>
        /// Insets 6 px from each band edge so samples stay clear of neighbouring bands; band 2
        /// gives u0 = (128+6)/640 ≈ 0.209 and u1 = (192−6)/640 ≈ 0.291.
        /// </summary>
        private static void BandUV(int band, out float u0, out float u1) { u0 = (band * BandPx + 6f) / TexW; u1 = ((band + 1) * BandPx - 6f) / TexW; }

        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<int> _t = new List<int>();

        public void AddTri(Vector3 a, Vector3 b, Vector3 c, int band)
        {
            BandUV(band, out float u0, out float u1);
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c);
            // V stays within 0.05 to 0.95, and the third vertex sits at mid-band.
            _uv.Add(new Vector2(u0, 0.05f)); _uv.Add(new Vector2(u1, 0.05f)); _uv.Add(new Vector2((u0 + u1) * 0.5f, 0.95f));
            _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
        }

        public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int band)
        {
            BandUV(band, out float u0, out float u1);
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
            _uv.Add(new Vector2(u0, 0.05f)); _uv.Add(new Vector2(u1, 0.05f)); _uv.Add(new Vector2(u1, 0.95f)); _uv.Add(new Vector2(u0, 0.95f));
            // The quad is split along the a–c diagonal into a-b-c and a-c-d, so corner order sets
            // which side faces out and callers must pass corners in a consistent winding.
            _t.Add(i); _t.Add(i + 1); _t.Add(i + 2); _t.Add(i); _t.Add(i + 2); _t.Add(i + 3);
        }

        public void AddBox(Vector3 center, Vector3 size, int band) => AddBox(center, size, Vector3.zero, band);

        public void AddBox(Vector3 center, Vector3 size, Vector3 eulerAngles, int band)
        {
            var rot = Quaternion.Euler(eulerAngles); var hx = size * 0.5f;
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                // Picks a tangent that is never parallel to the face normal: forward for the top
                // and bottom faces, up for the rest.
                Vector3 t1 = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 t2 = Vector3.Cross(n, t1);
                // Scaling unit directions by half the size gives offsets to the face centre and
                // its edges; size (2,1,4) on the right face gives cN = (1,0,0), c1 = (0,0.5,0),
                // and c2 = Cross(right, up) scaled = (0,0,2).
                Vector3 cN = Vector3.Scale(n, hx), c1 = Vector3.Scale(t1, hx), c2 = Vector3.Scale(t2, hx);
                // Corners are rotated before center is added, so the box turns about its own
                // centre.
                AddQuad(center + rot * (cN - c1 - c2), center + rot * (cN + c1 - c2), center + rot * (cN + c1 + c2), center + rot * (cN - c1 + c2), band);
            }
        }

        public void AddCylinder(Vector3 center, Vector3 axis, float radius, float length, int segments, int band)
            => AddTaperedCylinder(center, axis, radius, radius, length, segments, band);

        // Усечённый конус с торцами (rTop = 0 — острие).
        public void AddTaperedCylinder(Vector3 center, Vector3 axis, float rBottom, float rTop,
                                       float length, int segments, int band)
        {
            axis.Normalize();
            // Projects a reference vector that is not near the axis off the axis to get r1, then
            // r2 = axis × r1, giving an orthonormal frame around the axis.
            Vector3 r1 = Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up;
            r1 = (r1 - axis * Vector3.Dot(r1, axis)).normalized;
            Vector3 r2 = Vector3.Cross(axis, r1);
            float h = length * 0.5f;
            // Holds segments + 1 points because the last repeats the first at angle 2π, which
            // closes the loop without wraparound indexing.
            var rim0 = new Vector3[segments + 1]; var rim1 = new Vector3[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                float a = 2 * Mathf.PI * i / segments;
                Vector3 k = Mathf.Cos(a) * r1 + Mathf.Sin(a) * r2;
                rim0[i] = center - axis * h + k * rBottom;
                rim1[i] = center + axis * h + k * rTop;
            }
            Vector3 c0 = center - axis * h, c1 = center + axis * h;
            for (int i = 0; i < segments; i++)
            {
                AddQuad(rim0[i], rim0[i + 1], rim1[i + 1], rim1[i], band);
                // Caps are skipped when a radius is near zero, so rTop = 0 ends in a point with no
                // collapsed cap.
                if (rTop > 0.0001f) AddTri(c1, rim1[i], rim1[i + 1], band);
                if (rBottom > 0.0001f) AddTri(c0, rim0[i + 1], rim0[i], band);
            }
        }

        public void AddRing(Vector3 center, Vector3 axis, float majorR, float minorR, int majSeg, int minSeg, int band)
        {
            axis.Normalize();
            Vector3 u = Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up;
            u = (u - axis * Vector3.Dot(u, axis)).normalized;
            Vector3 v = Vector3.Cross(axis, u);
            // Index i moves around the major circle in the u–v plane and j around the tube, with
            // sin(b) lifting along the axis; i = majSeg or j = minSeg gives angle 2π and lands
            // back on the start.
            Vector3 P(int i, int j)
            {
                float a = 2 * Mathf.PI * i / majSeg, b = 2 * Mathf.PI * j / minSeg;
                return center + (Mathf.Cos(a) * u + Mathf.Sin(a) * v) * (majorR + Mathf.Cos(b) * minorR)
                              + axis * (Mathf.Sin(b) * minorR);
            }
            for (int i = 0; i < majSeg; i++)
                for (int j = 0; j < minSeg; j++) AddQuad(P(i, j), P(i + 1, j), P(i + 1, j + 1), P(i, j + 1), band);
        }

        public void AddSphere(Vector3 c, float r, int lat, int lon, int band)
        {
            // th is latitude from −π/2 to π/2 and ph is longitude, with y as the polar axis.
            Vector3 P(float th, float ph) => c + new Vector3(Mathf.Cos(th) * Mathf.Cos(ph), Mathf.Sin(th), Mathf.Cos(th) * Mathf.Sin(ph)) * r;
            for (int i = 0; i < lat; i++)
            {
                float t0 = Mathf.PI * (-0.5f + (float)i / lat), t1 = Mathf.PI * (-0.5f + (float)(i + 1) / lat);
                for (int j = 0; j < lon; j++)
                {
                    float p0 = 2 * Mathf.PI * j / lon, p1 = 2 * Mathf.PI * (j + 1) / lon;
                    Vector3 a = P(t0, p0), b = P(t1, p0), cc = P(t1, p1), d = P(t0, p1);
                    // In the first row a and d meet at the lower pole, and in the last row b and
                    // cc meet at the upper pole, so one triangle without the repeated corner
                    // replaces the quad.
                    if (i == 0) AddTri(a, b, cc, band);
                    else if (i == lat - 1) AddTri(a, b, d, band);
                    else AddQuad(a, b, cc, d, band);
                }
            }
        }

        public Mesh Build(string name)
        {
            var m = new Mesh { name = name, vertices = _v.ToArray(), uv = _uv.ToArray(), triangles = _t.ToArray() };
            m.RecalculateNormals();
            m.RecalculateBounds();
            // Keeps the mesh from being freed as an unused asset while no scene object references
            // it.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }
    }
}
