/*
 * Builds a revolved mesh whose UVs and triangles are fixed once, then lets callers rewrite its
 * vertices and normals in place from a new profile. The constructor caches cos/sin per angle step,
 * fills the UVs and triangle indices and marks the mesh dynamic. Write reuses the same arrays on
 * every call: it fills profile normals through MeshKit.ProfileNormals and then sweeps each profile
 * point around +Y. Until the first Write, every vertex and normal is zero, so the mesh has no
 * visible shape.
 */
using UnityEngine;

namespace FeedingTroughs.Visual
{
    /// <summary>
    /// Runtime twin of <see cref="MeshKit.Lathe"/> with the mesh held open so fill-coupled
    /// geometry can rewrite vertices without allocating. The result is one profile revolved
    /// around +Y, with per-vertex normals from <see cref="MeshKit.ProfileNormals"/>.
    /// </summary>
    internal sealed class DynamicLathe
    {
        public readonly Mesh Mesh;

        private readonly int _profileCount;
        private readonly int _seg;
        private readonly Vector3[] _vertices;
        private readonly Vector3[] _normals;
        private readonly Vector2[] _profileNormals;
        // Cos/sin per angle step, computed once.
        private readonly float[] _cos;
        private readonly float[] _sin;

        public DynamicLathe(string name, int profileCount, int seg, float uTiles, float vTiles)
        {
            _profileCount = profileCount;
            _seg = seg;
            // One extra column per ring repeats angle 0 at 2π, so the seam gets its own vertices
            // with u = uTiles instead of wrapping back to u = 0; seg = 16 gives 17 vertices per
            // ring.
            int stride = seg + 1;
            int verts = _profileCount * stride;

            _vertices = new Vector3[verts];
            _normals = new Vector3[verts];
            _profileNormals = new Vector2[_profileCount];
            _cos = new float[stride];
            _sin = new float[stride];

            Vector2[] uv = new Vector2[verts];
            for (int s = 0; s <= seg; s++)
            {
                float ang = s * Mathf.PI * 2f / seg;
                _cos[s] = Mathf.Cos(ang);
                _sin[s] = Mathf.Sin(ang);
            }
            // v runs from 0 on the first profile point to vTiles on the last, spaced evenly by
            // index rather than by distance along the profile.
            for (int i = 0; i < _profileCount; i++)
            {
                for (int s = 0; s <= seg; s++)
                    uv[i * stride + s] = new Vector2(s / (float)seg * uTiles, i / (float)(_profileCount - 1) * vTiles);
            }

            // Each cell between two rings and two columns is two triangles of three indices; 5
            // profile points and 16 segments give 4 * 16 * 6 = 384 indices.
            int[] tri = new int[(_profileCount - 1) * seg * 6];
            int t = 0;
            for (int i = 0; i < _profileCount - 1; i++)
            {
                for (int s = 0; s < seg; s++)
                {
                    // a0/a1 are neighbouring columns on ring i and b0/b1 the same columns on ring
                    // i + 1, one stride further on.
                    int a0 = i * stride + s, a1 = a0 + 1, b0 = a0 + stride, b1 = b0 + 1;
                    tri[t++] = a0; tri[t++] = b0; tri[t++] = b1;
                    tri[t++] = a0; tri[t++] = b1; tri[t++] = a1;
                }
            }

            Mesh = new Mesh { name = name };
            // Tells Unity the vertex buffers will be rewritten often.
            Mesh.MarkDynamic();
            // These arrays are still all zero here; real positions and normals arrive with the
            // first Write.
            Mesh.vertices = _vertices;
            Mesh.normals = _normals;
            Mesh.uv = uv;
            Mesh.triangles = tri;
        }

        /// <summary>Rewrite all vertices/normals from a profile (same count as construction).</summary>
        public void Write(Vector2[] prof)
        {
            // Normals come from the new profile first, because the sweep below rotates them
            // together with the points.
            MeshKit.ProfileNormals(prof, _profileNormals);
            int stride = _seg + 1;
            for (int i = 0; i < _profileCount; i++)
            {
                Vector2 p = prof[i];
                Vector2 nm = _profileNormals[i];
                int b = i * stride;
                for (int s = 0; s <= _seg; s++)
                {
                    float cs = _cos[s], sn = _sin[s];
                    // Profile x is the radius and y the height, so each ring is the point rotated
                    // about +Y by the cached angle.
                    _vertices[b + s] = new Vector3(p.x * cs, p.y, p.x * sn);
                    _normals[b + s] = new Vector3(nm.x * cs, nm.y, nm.x * sn);
                }
            }
            // Reassigning the reused arrays pushes the rewritten data to the mesh; the bounds are
            // refreshed so culling follows the new shape.
            Mesh.vertices = _vertices;
            Mesh.normals = _normals;
            Mesh.RecalculateBounds();
        }
    }
}
