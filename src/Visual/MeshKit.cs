/*
 * Generates geometry into a MeshBuilder and assembles finished meshes into GameObjects. Round
 * shapes (cylinders, ellipsoids, tori) build a 2D profile and pass it to Lathe inside a
 * mb.Push/mb.Pop pair, so the emitted vertices land in that pushed frame; every Push here is
 * matched by a Pop in the same method. Flat and swept shapes (Box, Sector, ExtrudeXZ, HelicalFin)
 * go through QuadN/TriN, which pick the triangle winding from an explicit outward normal instead
 * of trusting point order. Part, Child and CenterOnBounds then place meshes in a transform
 * hierarchy and recenter it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FeedingTroughs.Visual
{
    /// <summary>
    /// Shared build tools: the lathe (profile curve swept around an axis) does most of the
    /// heavy lifting for anything round-ish. Everything emits into <see cref="MeshBuilder"/>s.
    /// </summary>
    internal static class MeshKit
    {
        private const float Tau = Mathf.PI * 2f;

        /// <summary>Rotations mapping the lathe Y axis onto X / Z.</summary>
        public static Quaternion AlongX => Quaternion.Euler(0f, 0f, -90f);

        /// <summary>
        /// Rotating 90 degrees about X carries +Y onto +Z, as the -90 degree Z rotation above
        /// carries it onto +X.
        /// </summary>
        public static Quaternion AlongZ => Quaternion.Euler(90f, 0f, 0f);

        /// <summary>Outward normal per profile point.</summary>
        public static void ProfileNormals(IList<Vector2> p, Vector2[] result)
        {
            // Each point sums the unit normals of its one or two adjacent segments, with (d.y,
            // -d.x) turning a segment direction so that an upward segment d = (0, 1) gives (1, 0),
            // away from the axis. Segments shorter than about 1e-6 are skipped so duplicated
            // points yield no NaN, and a point left with no usable normal falls back to (1, 0).
            // result must hold at least p.Count entries.
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 nm = Vector2.zero;
                if (i > 0)
                {
                    Vector2 d = p[i] - p[i - 1];
                    if (d.sqrMagnitude > 1e-12f) nm += new Vector2(d.y, -d.x).normalized;
                }
                if (i < n - 1)
                {
                    Vector2 d = p[i + 1] - p[i];
                    if (d.sqrMagnitude > 1e-12f) nm += new Vector2(d.y, -d.x).normalized;
                }
                result[i] = nm.sqrMagnitude > 1e-12f ? nm.normalized : new Vector2(1f, 0f);
            }
        }

        /// <summary>
        /// Revolve a profile (y = axis height, x = radius, starting/ending on the axis for caps)
        /// around the local Y axis. <paramref name="normals"/> overrides the averaged normals
        /// (used for spheres and tori).
        /// </summary>
        public static void Lathe(
            MeshBuilder mb,
            IList<Vector2> prof,
            int seg,
            float uTiles = 1f,
            float vPerMeter = 1f,
            IList<Vector2> normals = null,
            bool swapUV = false)
        {
            int n = prof.Count;
            // Fewer than two profile points or three segments emit nothing.
            if (n < 2 || seg < 3) return;

            Vector2[] nm = new Vector2[n];
            // Supplied normals are copied as given and must cover every profile point.
            if (normals != null) for (int i = 0; i < n; i++) nm[i] = normals[i];
            else ProfileNormals(prof, nm);

            float[] a = new float[n];
            // a[i] is the arc length along the profile up to point i, giving textures a fixed
            // density per meter; points (0,0), (1,0), (1,2) give 0, 1, 3.
            for (int i = 1; i < n; i++) a[i] = a[i - 1] + Vector2.Distance(prof[i], prof[i - 1]);

            int stride = seg + 1;
            // first holds the index of the first vertex added, so quad indices stay correct when
            // the builder already contains geometry; the indexing below treats the added vertices
            // as consecutive.
            int first = -1;
            for (int i = 0; i < n; i++)
            {
                for (int s = 0; s <= seg; s++)
                {
                    float ang = s * (Tau / seg);
                    float c = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                    Vector2 uv = new Vector2(s / (float)seg * uTiles, a[i] * vPerMeter);
                    // With swapUV the arc length runs along u and the angle along v.
                    if (swapUV) uv = new Vector2(uv.y, uv.x);
                    int idx = mb.Add(
                        new Vector3(prof[i].x * c, prof[i].y, prof[i].x * sn),
                        new Vector3(nm[i].x * c, nm[i].y, nm[i].x * sn),
                        uv);
                    if (first < 0) first = idx;
                }
            }
            for (int i = 0; i < n - 1; i++)
            {
                // A zero-length segment comes from a duplicated point used for a hard edge; both
                // copies keep their own vertices, but no faces join them.
                if ((prof[i + 1] - prof[i]).sqrMagnitude < 1e-12f) continue;
                // A segment with both ends on the axis would sweep to nothing, so it gets no
                // faces; a segment with one end on the axis still does, collapsing to a fan at
                // that end.
                if (prof[i].x <= 0f && prof[i + 1].x <= 0f) continue;
                for (int s = 0; s < seg; s++)
                {
                    int a0 = first + i * stride + s, a1 = a0 + 1;
                    int b0 = a0 + stride, b1 = b0 + 1;
                    // Same cell order as DynamicLathe: ring i to ring i + 1 and column s to s + 1.
                    mb.Quad(a0, b0, b1, a1);
                }
            }
        }

        /// <summary>Lathe wrapped in a temporary push so its Y axis runs along local +X from origin.</summary>
        public static void LatheX(MeshBuilder mb, Vector3 origin, IList<Vector2> prof, int seg,
            float uTiles = 1f, float vPerMeter = 1f, bool swapUV = false)
        {
            // The profile is built about Y, so the push rotates Y onto +X and moves it to origin;
            // Pop restores the previous frame.
            mb.Push(origin, AlongX);
            Lathe(mb, prof, seg, uTiles, vPerMeter, swapUV: swapUV);
            mb.Pop();
        }

        /// <summary>
        /// Same as LatheX, but the rotation carries the lathe Y axis onto +Z.
        /// </summary>
        public static void LatheZ(MeshBuilder mb, Vector3 origin, IList<Vector2> prof, int seg,
            float uTiles = 1f, float vPerMeter = 1f, bool swapUV = false)
        {
            mb.Push(origin, AlongZ);
            Lathe(mb, prof, seg, uTiles, vPerMeter, swapUV: swapUV);
            mb.Pop();
        }

        /// <summary>Whole number of texture tiles around a circumference, at least one.</summary>
        public static float Tiles(float radius, float perMeter) => Mathf.Max(1f, Mathf.Round(Tau * radius * perMeter));

        /// <summary>Arc points around a center, degrees measured from +X toward +Y.</summary>
        public static void Arc(List<Vector2> list, Vector2 center, float radius, float fromDeg, float toDeg, int steps)
        {
            // steps + 1 points are added, both ends included; 0 to 90 degrees in 2 steps gives 0,
            // 45 and 90.
            for (int i = 0; i <= steps; i++)
            {
                float a = Mathf.Lerp(fromDeg, toDeg, i / (float)steps) * Mathf.Deg2Rad;
                list.Add(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius);
            }
        }

        /// <summary>Capped cylinder between two points.</summary>
        public static void Cylinder(MeshBuilder mb, Vector3 a, Vector3 b, float ra, float rb, int seg,
            bool capA = true, bool capB = true, float uTiles = 1f, float vPerMeter = 1f, bool swapUV = false)
        {
            Vector3 axis = b - a;
            float len = axis.magnitude;
            // A near-zero axis has no direction to align to, so nothing is emitted.
            if (len < 1e-6f) return;

            List<Vector2> p = new List<Vector2>(6);
            // Each cap repeats the rim point so the edge stays hard: (ra, 0) first follows the
            // segment from the center and gets a downward normal, and its copy follows the side
            // and gets a side normal, while the zero-length segment between them is skipped both
            // times.
            if (capA) { p.Add(new Vector2(0f, 0f)); p.Add(new Vector2(ra, 0f)); }
            p.Add(new Vector2(ra, 0f));
            // Different end radii make the side a cone frustum running from height 0 to len.
            p.Add(new Vector2(rb, len));
            if (capB) { p.Add(new Vector2(rb, len)); p.Add(new Vector2(0f, len)); }

            // The lathe Y axis is turned onto the a-to-b direction and placed at a, so profile
            // heights 0..len span the segment.
            mb.Push(a, Quaternion.FromToRotation(Vector3.up, axis / len));
            Lathe(mb, p, seg, uTiles, vPerMeter, swapUV: swapUV);
            mb.Pop();
        }

        /// <summary>
        /// One radius for both ends, and the same caps flag is applied to both ends.
        /// </summary>
        public static void Cylinder(MeshBuilder mb, Vector3 a, Vector3 b, float r, int seg, bool caps = true,
            float uTiles = 1f, float vPerMeter = 1f)
            => Cylinder(mb, a, b, r, r, seg, caps, caps, uTiles, vPerMeter);

        /// <summary>Sphere built as a lathe with analytic normals.</summary>
        public static void Sphere(MeshBuilder mb, Vector3 c, float r, int seg = 12, int rings = 8)
            => Ellipsoid(mb, c, new Vector3(r, r, r), Quaternion.identity, seg, rings);

        public static void Ellipsoid(MeshBuilder mb, Vector3 c, Vector3 radii, Quaternion rot, int seg = 12, int rings = 8)
        {
            Vector2[] p = new Vector2[rings + 1];
            Vector2[] nm = new Vector2[rings + 1];
            for (int i = 0; i <= rings; i++)
            {
                // t runs 0 to π, so (sin t, -cos t) walks the unit circle from the bottom pole (0,
                // -1) to the top (0, 1); on a unit circle each point equals its own normal, so one
                // array serves as both.
                float t = i / (float)rings * Mathf.PI;
                nm[i] = new Vector2(Mathf.Sin(t), -Mathf.Cos(t));
                p[i] = nm[i];
            }
            // The unit sphere is scaled by radii, rotated by rot and moved to c through one pushed
            // matrix.
            mb.Push(Matrix4x4.TRS(c, rot, radii));
            Lathe(mb, p, seg, vPerMeter: 0.5f, normals: nm);
            mb.Pop();
        }

        /// <summary>Torus around the local Y axis, placed at c with rot.</summary>
        public static void Torus(MeshBuilder mb, Vector3 c, Quaternion rot, float majorR, float minorR,
            int seg, int tubeSeg, float uTiles = 1f, float vPerMeter = 1f)
        {
            Vector2[] p = new Vector2[tubeSeg + 1];
            Vector2[] nm = new Vector2[tubeSeg + 1];
            for (int i = 0; i <= tubeSeg; i++)
            {
                // t covers one full turn from -π to π, so the first and last points coincide and
                // close the tube with a seam; t = -π gives the inner point (majorR - minorR, 0).
                float t = -Mathf.PI + i * Tau / tubeSeg;
                nm[i] = new Vector2(Mathf.Cos(t), Mathf.Sin(t));
                p[i] = new Vector2(majorR, 0f) + nm[i] * minorR;
            }
            mb.Push(c, rot);
            Lathe(mb, p, seg, uTiles, vPerMeter, normals: nm);
            mb.Pop();
        }

        public static void Box(MeshBuilder mb, Vector3 center, Vector3 size) => Box(mb, center, size, Quaternion.identity);

        /// <summary>Box with UVs scaled to real meters.</summary>
        public static void Box(MeshBuilder mb, Vector3 center, Vector3 size, Quaternion rot, float uvPerMeter = 2f)
        {
            mb.Push(center, rot);
            Vector3 half = size * 0.5f;
            // Index of the longest dimension; ties go to x, then y.
            int longest = (size.x >= size.y && size.x >= size.z) ? 0 : (size.y >= size.z ? 1 : 2);
            for (int axis = 0; axis < 3; axis++)
            {
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    int uA = (axis + 1) % 3, uB = (axis + 2) % 3;
                    // The longest dimension is moved onto the u direction whenever it falls on the
                    // second tangent.
                    if (uB == longest) { int t = uA; uA = uB; uB = t; }
                    Vector3 n = Axis(axis) * sign;
                    Vector3 fc = n * half[axis];
                    Vector3 eu = Axis(uA) * half[uA], ev = Axis(uB) * half[uB];
                    // UVs are centered on each face and scaled by real size; a 1 m edge with
                    // uvPerMeter 2 runs from -1 to 1.
                    float tu = half[uA] * uvPerMeter, tv = half[uB] * uvPerMeter;
                    FlatQuad(mb,
                        fc - eu - ev, fc - eu + ev, fc + eu + ev, fc + eu - ev, n,
                        new Vector2(-tu, -tv), new Vector2(-tu, tv), new Vector2(tu, tv), new Vector2(tu, -tv));
                }
            }
            mb.Pop();
        }

        /// <summary>
        /// 0 gives X, 1 gives Y and any other value gives Z.
        /// </summary>
        private static Vector3 Axis(int k) => k == 0 ? Vector3.right : (k == 1 ? Vector3.up : Vector3.forward);

        /// <summary>Flat cap/plate on XZ facing +Y.</summary>
        public static void Disc(MeshBuilder mb, Vector3 c, float r, int seg, float uvRadius = 0.5f, float uvRotDeg = 0f)
        {
            // The UV circle is rotated by uvRotDeg about (0.5, 0.5), with uvRadius setting its
            // size.
            float ca = Mathf.Cos(uvRotDeg * Mathf.Deg2Rad), sa = Mathf.Sin(uvRotDeg * Mathf.Deg2Rad);
            int cen = mb.Add(c, Vector3.up, new Vector2(0.5f, 0.5f));
            int first = -1;
            // seg + 1 rim vertices are added, the last repeating the first at a full turn so the
            // fan closes.
            for (int i = 0; i <= seg; i++)
            {
                float a = i * Tau / seg;
                float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
                Vector2 uv = new Vector2(0.5f + uvRadius * (cs * ca - sn * sa), 0.5f + uvRadius * (cs * sa + sn * ca));
                int idx = mb.Add(c + new Vector3(cs * r, 0f, sn * r), Vector3.up, uv);
                if (first < 0) first = idx;
            }
            for (int i = 0; i < seg; i++) mb.Tri(cen, first + i + 1, first + i);
        }

        /// <summary>
        /// Annular sector, extruded along Z and centered at Z=0. Angle 0 points down (-Y),
        /// +90 points to +X.
        /// </summary>
        public static void Sector(MeshBuilder mb, float rIn, float rOut, float phi0Deg, float phi1Deg,
            float thickness, int seg, float uvPerMeter)
        {
            // Front and back faces sit at ±z, half the thickness either side of Z = 0.
            float z = thickness * 0.5f;
            float p0 = phi0Deg * Mathf.Deg2Rad, p1 = phi1Deg * Mathf.Deg2Rad;
            Vector3 fz = new Vector3(0f, 0f, z);

            for (int i = 0; i < seg; i++)
            {
                float a0 = Mathf.Lerp(p0, p1, i / (float)seg);
                float a1 = Mathf.Lerp(p0, p1, (i + 1) / (float)seg);
                Vector3 d0 = SectorDir(a0), d1 = SectorDir(a1);

                // Front/back faces.
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 n = new Vector3(0f, 0f, sign), o = fz * sign;
                    Vector3 p0o = d0 * rOut + o, p1o = d1 * rOut + o;
                    // An inner radius above 1e-5 is treated as an annulus; anything smaller is a
                    // solid wedge.
                    if (rIn > 1e-5f)
                    {
                        Vector3 pi0 = d0 * rIn + o, pi1 = d1 * rIn + o;
                        // CCW viewed from outside so both faces aim outward.
                        FlatQuad(mb, pi0, p0o, p1o, pi1, n,
                            PlanarXY(pi0, uvPerMeter), PlanarXY(p0o, uvPerMeter), PlanarXY(p1o, uvPerMeter), PlanarXY(pi1, uvPerMeter));
                    }
                    else
                    {
                        // Disc front/back: plain fan (a zero-length inner edge would degenerate quads).
                        TriN(mb, o, p0o, p1o, n, n, n,
                            PlanarXY(o, uvPerMeter), PlanarXY(p0o, uvPerMeter), PlanarXY(p1o, uvPerMeter), n);
                    }
                }

                // Outer and (annular-only) inner rim faces.
                float uA = z * uvPerMeter;
                // Rim u is arc length in meters times uvPerMeter; an angle of π/2 at rOut 0.5 with
                // uvPerMeter 10 gives about 7.85.
                float uS0 = a0 * rOut * uvPerMeter, uS1 = a1 * rOut * uvPerMeter;
                // Radial vertex normals shade the outer rim smoothly, while d0 + d1, the mid
                // direction, only decides the winding.
                QuadN(mb, d0 * rOut - fz, d0 * rOut + fz, d1 * rOut + fz, d1 * rOut - fz, d0, d0, d1, d1,
                    new Vector2(uS0, -uA), new Vector2(uS0, uA), new Vector2(uS1, uA), new Vector2(uS1, -uA), d0 + d1);
                if (rIn > 1e-5f)
                {
                    float v0 = a0 * rIn * uvPerMeter, v1 = a1 * rIn * uvPerMeter;
                    // The inner rim faces the axis, so both its vertex normals and its winding
                    // normal are negated.
                    QuadN(mb, d0 * rIn - fz, d0 * rIn + fz, d1 * rIn + fz, d1 * rIn - fz, -d0, -d0, -d1, -d1,
                        new Vector2(v0, -uA), new Vector2(v0, uA), new Vector2(v1, uA), new Vector2(v1, -uA), -(d0 + d1));
                }
            }

            // Radial side cuts at the arc endpoints.
            for (int e = 0; e < 2; e++)
            {
                // e = 0 closes the start of the arc and e = 1 its end.
                float a = e == 0 ? p0 : p1;
                Vector3 d = SectorDir(a);
                // (cos a, sin a, 0) is the direction in which the arc advances at angle a;
                // negating it at the start makes both ends face outward when phi1 is greater than
                // phi0.
                Vector3 n = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * (e == 0 ? -1f : 1f);
                float uRi = rIn * uvPerMeter, uRo = rOut * uvPerMeter, uz = z * uvPerMeter;
                FlatQuad(mb,
                    d * rIn - fz, d * rOut - fz, d * rOut + fz, d * rIn + fz, n,
                    new Vector2(uRi, -uz), new Vector2(uRo, -uz), new Vector2(uRo, uz), new Vector2(uRi, uz));
            }
        }

        public static Vector3 SectorDir(float phiRad) => new Vector3(Mathf.Sin(phiRad), -Mathf.Cos(phiRad), 0f);

        private static Vector2 PlanarXY(Vector3 p, float s) => new Vector2(p.x * s, p.y * s);

        /// <summary>Prism from an XZ plan polygon.</summary>
        public static void ExtrudeXZ(MeshBuilder mb, IList<Vector2> poly, float y0, float y1, float uvPerMeter = 20f)
        {
            // ctr is the mean of the vertices; the caps fan out from it, so they cover the polygon
            // correctly only when every edge is visible from that point, as with convex polygons.
            int n = poly.Count;
            Vector2 ctr = Vector2.zero;
            for (int i = 0; i < n; i++) ctr += poly[i];
            ctr /= n;

            for (int cap = 0; cap < 2; cap++) // 0 = top (+Y), 1 = floor
            {
                float y = cap == 0 ? y1 : y0;
                Vector3 up = cap == 0 ? Vector3.up : Vector3.down;
                Vector3 c = new Vector3(ctr.x, y, ctr.y);
                for (int i = 0; i < n; i++)
                {
                    Vector2 p0 = poly[i], p1 = poly[(i + 1) % n];
                    // TriN orients each fan triangle by the cap normal, so the polygon may be
                    // listed in either turning direction.
                    TriN(mb, c, new Vector3(p0.x, y, p0.y), new Vector3(p1.x, y, p1.y), up, up, up,
                        ctr * uvPerMeter, p0 * uvPerMeter, p1 * uvPerMeter, up);
                }
            }
            for (int i = 0; i < n; i++)
            {
                Vector2 p0 = poly[i], p1 = poly[(i + 1) % n];
                Vector2 e = p1 - p0;
                // The edge normal is flipped to point away from ctr, so side faces come out
                // outward whichever direction the polygon runs.
                Vector2 nm = new Vector2(e.y, -e.x).normalized;
                if (Vector2.Dot(nm, (p0 + p1) * 0.5f - ctr) < 0f) nm = -nm;
                Vector3 n3 = new Vector3(nm.x, 0f, nm.y);
                // u runs along the edge and v up the height; a 0.1 m edge with uvPerMeter 20 spans
                // u 0 to 2.
                float uL = e.magnitude * uvPerMeter, uH = (y1 - y0) * uvPerMeter;
                FlatQuad(mb,
                    new Vector3(p0.x, y0, p0.y), new Vector3(p0.x, y1, p0.y),
                    new Vector3(p1.x, y1, p1.y), new Vector3(p1.x, y0, p1.y), n3,
                    new Vector2(0f, 0f), new Vector2(0f, uH), new Vector2(uL, uH), new Vector2(uL, 0f));
            }
        }

        /// <summary>
        /// Twisted plate swept along a helix around the Z axis (fins). Normals come from central
        /// differences along the sweep and across the plate; u runs along the axis, v across the plate.
        /// </summary>
        public static void HelicalFin(MeshBuilder mb, float z0, float z1, float rIn, float rOut0, float rOut1,
            float angle0Deg, float twistDeg, float thickness, int steps, float uvPerMeter = 10f)
        {
            // t runs along the sweep and g across the plate: the angle advances by twistDeg and z
            // goes from z0 to z1 as t goes 0 to 1, while g = 0 sits at rIn and g = 1 at an outer
            // radius blending from rOut0 to rOut1.
            Vector3 Cf(float t, float g)
            {
                float ang = (angle0Deg + twistDeg * t) * Mathf.Deg2Rad;
                float r = Mathf.Lerp(rIn, Mathf.Lerp(rOut0, rOut1, t), g);
                return new Vector3(r * Mathf.Cos(ang), r * Mathf.Sin(ang), Mathf.Lerp(z0, z1, t));
            }
            // Normal from central differences with step 0.01 in t and g; Cf is closed form, so
            // sampling slightly outside 0..1 at the ends is still defined.
            Vector3 Nrm(float t, float g)
            {
                Vector3 dt = Cf(t + 0.01f, g) - Cf(t - 0.01f, g);
                Vector3 dg = Cf(t, g + 0.01f) - Cf(t, g - 0.01f);
                return Vector3.Cross(dt, dg).normalized;
            }
            // h is half the thickness; the two faces are offset by ±h along the local normal.
            float h = thickness * 0.5f;
            float axial = Mathf.Abs(z1 - z0);

            for (int i = 0; i < steps; i++)
            {
                float t0 = i / (float)steps, t1 = (i + 1) / (float)steps;
                for (int sg = -1; sg <= 1; sg += 2) // both faces of the plate
                {
                    // sg = -1 flips the normals so the second pass builds the opposite face.
                    Vector3 n0 = Nrm(t0, 0f) * sg, n1 = Nrm(t0, 1f) * sg;
                    Vector3 m0 = Nrm(t1, 0f) * sg, m1 = Nrm(t1, 1f) * sg;
                    Vector3 lo0 = Cf(t0, 0f) + n0 * h, hi0 = Cf(t0, 1f) + n1 * h;
                    Vector3 hi1 = Cf(t1, 1f) + m1 * h, lo1 = Cf(t1, 0f) + m0 * h;
                    float w = (rOut0 - rIn) * uvPerMeter;
                    QuadN(mb, lo0, hi0, hi1, lo1, n0, n1, m1, m0,
                        new Vector2(t0 * axial * uvPerMeter, 0f), new Vector2(t0 * axial * uvPerMeter, w),
                        new Vector2(t1 * axial * uvPerMeter, w), new Vector2(t1 * axial * uvPerMeter, 0f), n0 + m1);
                }
                // Outer rim, normal pointing radially away from the axis.
                Vector3 B = Cf(t0, 1f), E = Cf(t1, 1f);
                // The position projected onto XY points straight away from the Z axis, giving the
                // rim a radial normal.
                Vector3 mB = new Vector3(B.x, B.y, 0f).normalized, mE = new Vector3(E.x, E.y, 0f).normalized;
                Vector3 bb = Nrm(t0, 1f) * h, be = Nrm(t1, 1f) * h;
                QuadN(mb, B + bb, B - bb, E - be, E + be, mB, mB, mE, mE,
                    new Vector2(t0, 0f), new Vector2(t0, 0.1f), new Vector2(t1, 0.1f), new Vector2(t1, 0f),
                    mB + mE);
            }

            for (int e = 0; e < 2; e++) // plate edges, outward-tangential normals
            {
                float t = e;
                Vector3 B = Cf(t, 0f), M = Cf(t, 1f);
                Vector3 hb = Nrm(t, 0f) * h, hm = Nrm(t, 1f) * h;
                // The sweep tangent is sampled at mid-plate with t clamped to 0..1, then negated
                // at the start edge so each end faces away from the fin.
                Vector3 dir = (Cf(Mathf.Clamp01(t + 0.01f), 0.5f) - Cf(Mathf.Clamp01(t - 0.01f), 0.5f)).normalized
                    * (e == 0 ? -1f : 1f);
                FlatQuad(mb, B + hb, M + hm, M - hm, B - hb, dir,
                    new Vector2(0f, 0f), new Vector2(0.2f, 0f), new Vector2(0.2f, 0.02f), new Vector2(0f, 0.02f));
            }
        }

        // ---- Quad/tri with an explicit outward normal driving winding ------------------------

        public static void FlatQuad(MeshBuilder mb, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n,
            Vector2 t0, Vector2 t1, Vector2 t2, Vector2 t3)
            => QuadN(mb, p0, p1, p2, p3, n, n, n, n, t0, t1, t2, t3, n);

        /// <summary>Winding is flipped when the listed order would face away from faceN.</summary>
        public static void QuadN(MeshBuilder mb, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n0,
            Vector3 n1, Vector3 n2, Vector3 n3, Vector2 t0, Vector2 t1, Vector2 t2, Vector2 t3, Vector3 faceN)
        {
            int a = mb.Add(p0, n0, t0), b = mb.Add(p1, n1, t1), c = mb.Add(p2, n2, t2), d = mb.Add(p3, n3, t3);
            // The cross product of the two diagonals gives the orientation of the listed order;
            // when it disagrees with faceN the quad is emitted as a, d, c, b, and a zero dot keeps
            // the listed order.
            if (Vector3.Dot(Vector3.Cross(p2 - p0, p3 - p1), faceN) >= 0f) mb.Quad(a, b, c, d);
            else mb.Quad(a, d, c, b);
        }

        /// <summary>Winding is flipped when the listed order would face away from faceN.</summary>
        public static void TriN(MeshBuilder mb, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n0, Vector3 n1,
            Vector3 n2, Vector2 t0, Vector2 t1, Vector2 t2, Vector3 faceN)
        {
            int a = mb.Add(p0, n0, t0), b = mb.Add(p1, n1, t1), c = mb.Add(p2, n2, t2);
            // Same test on two edges from p0; a disagreeing triangle swaps its last two vertices.
            if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), faceN) >= 0f) mb.Tri(a, b, c);
            else mb.Tri(a, c, b);
        }

        // ---- Assembly ------------------------------------------------------------------------

        public static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material mat, bool shadows = true)
        {
            // Parenting without keeping world position leaves the new part at the parent's local
            // origin.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // The mesh and material are assigned as shared assets, so later edits to either affect
            // every renderer using them.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // The flag controls only shadow casting; shadows are always received.
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
            return mr;
        }

        public static Transform Child(Transform parent, string name, Vector3 localPos, Quaternion localRot)
        {
            GameObject go = new GameObject(name);
            Transform t = go.transform;
            // The local position and rotation are set after parenting, so they are relative to
            // parent.
            t.SetParent(parent, false);
            t.localPosition = localPos;
            t.localRotation = localRot;
            return t;
        }

        public static Transform Child(Transform parent, string name) => Child(parent, name, Vector3.zero, Quaternion.identity);

        /// <summary>Recenters all root children so the bounds box is centered on the object's origin.</summary>
        public static void CenterOnBounds(GameObject root)
        {
            // Inactive children count as well, and filters without a mesh are skipped below.
            MeshFilter[] mfs = root.GetComponentsInChildren<MeshFilter>(true);
            bool any = false;
            Bounds b = new Bounds();
            Matrix4x4 w2l = root.transform.worldToLocalMatrix;
            foreach (MeshFilter mf in mfs)
            {
                if (mf.sharedMesh == null) continue;
                // m maps each mesh's local space into the root's local space.
                Matrix4x4 m = w2l * mf.transform.localToWorldMatrix;
                Bounds bm = mf.sharedMesh.bounds;
                Vector3 c = bm.center, e = bm.extents;
                // All eight corners of each local bounds box are transformed, so a rotated child
                // yields an enclosing box that can be larger than its tight fit.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y,
                        (i & 4) == 0 ? -e.z : e.z);
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    // The first corner seeds the box, so the root origin is not wrongly included
                    // as it would be with the default empty Bounds.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            // With no meshes found nothing is moved.
            if (!any) return;
            Vector3 shift = -b.center;
            // The shift is in the root's local space, as direct children's local positions are, so
            // moving them moves all deeper descendants along with them.
            for (int i = 0; i < root.transform.childCount; i++) root.transform.GetChild(i).localPosition += shift;
        }
    }
}
