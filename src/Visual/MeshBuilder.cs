using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FeedingTroughs.Visual
{
    // Accumulates a triangle mesh under a stack of local transforms, then
    // emits one Mesh + MeshRenderer per material. One object can carry e.g.
    // wood and straw without an extra GameObject level per part.
    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>(256);
        public readonly List<Vector3> Normals = new List<Vector3>(256);
        public readonly List<Vector2> UVs = new List<Vector2>(256);
        public readonly List<int> Triangles = new List<int>(512);

        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _base = Matrix4x4.identity;  // set once per part
        private Matrix4x4 _local = Matrix4x4.identity;
        private Matrix4x4 _m = Matrix4x4.identity;
        private Matrix4x4 _n = Matrix4x4.identity;
        private bool _flip;

        public bool IsEmpty => Triangles.Count == 0;

        // The transform the whole part is built under, set once per part
        // instead of being folded into every emit. Applies to the vertices
        // added after it is set.
        public void SetBase(Matrix4x4 m)
        {
            // Skipping an unchanged base avoids recomputing the inverse for every indexer access.
            if (m == _base)
                return;
            _base = m;
            Recalc();
        }

        public void Push(Matrix4x4 m)
        {
            _stack.Push(_local);
            // m applies inside the current local frame, so a vertex ends up as base * local * m *
            // p.
            _local = _local * m;
            Recalc();
        }

        // Position + rotation, the common case.
        public void Push(Vector3 pos, Quaternion rot) =>
            Push(Matrix4x4.TRS(pos, rot, Vector3.one));

        public void Pop()
        {
            // Popping an empty stack resets to identity instead of throwing.
            _local = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity;
            Recalc();
        }

        private void Recalc()
        {
            _m = _base * _local;
            // The inverse transpose keeps normals perpendicular under non-uniform scale. With
            // scale (2,1,1), normal (1,1,0) becomes (0.5,1,0) before normalising.
            _n = _m.inverse.transpose;
            _flip = _m.determinant < 0f;
        }

        public int Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            Vertices.Add(_m.MultiplyPoint3x4(p));
            Vector3 wn = _n.MultiplyVector(n);
            float len = wn.magnitude;
            // A degenerate transform can shrink the normal to zero length, and up is used instead.
            Normals.Add(len > 1e-8f ? wn / len : Vector3.up);
            UVs.Add(uv);
            // The returned index is only valid for this builder's own Tri and Quad calls.
            return Vertices.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            // A negative determinant (mirrored transform) inverts winding, so
            // keep the intended front facing out.
            Triangles.Add(a);
            if (_flip) { Triangles.Add(c); Triangles.Add(b); }
            else { Triangles.Add(b); Triangles.Add(c); }
        }

        public void Quad(int a, int b, int c, int d)
        {
            // The quad is split along the a–c diagonal, so a, b, c, d must be given in order
            // around its edge.
            Tri(a, b, c);
            Tri(a, c, d);
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // A large mesh can pass 65k vertices: 16-bit indices would
            // silently wrap.
            if (Vertices.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, UVs);
            // The final true makes Unity recompute the mesh bounds.
            mesh.SetTriangles(Triangles, 0, true);
            // Tangents are derived from normals and UV0, so both must be set before this call.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Only the geometry is cleared. Base, local transform and stack stay as they are.
        /// </summary>
        public void Clear()
        {
            Vertices.Clear();
            Normals.Clear();
            UVs.Clear();
            Triangles.Clear();
        }
    }

    // One set of mesh builders, one per material, for a single built part.
    internal sealed class PartSet
    {
        private readonly List<Material> _mats = new List<Material>();
        private readonly List<MeshBuilder> _builders = new List<MeshBuilder>();
        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _current = Matrix4x4.identity;

        /// <summary>
        /// Materials are matched by reference, so two materials with equal names get separate
        /// builders.
        /// </summary>
        public MeshBuilder this[Material mat]
        {
            get
            {
                MeshBuilder found = null;
                for (int i = 0; i < _mats.Count; i++)
                    if (ReferenceEquals(_mats[i], mat)) { found = _builders[i]; break; }
                if (found == null)
                {
                    found = new MeshBuilder();
                    _mats.Add(mat);
                    _builders.Add(found);
                }
                // The base is taken from the transform at access time. After Push or Pop, fetch
                // the builder through the indexer again, or new vertices use the old transform.
                found.SetBase(_current);
                return found;
            }
        }

        public void Push(Matrix4x4 m) { _stack.Push(_current); _current = _current * m; }
        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        public void Push(Vector3 pos, Quaternion rot, Vector3 scale) => Push(Matrix4x4.TRS(pos, rot, scale));
        /// <summary>
        /// Popping an empty stack resets to identity, as in MeshBuilder.
        /// </summary>
        public void Pop() => _current = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity;

        public void Emit(Transform parent, string name)
        {
            for (int i = 0; i < _builders.Count; i++)
            {
                var b = _builders[i];
                var mat = _mats[i];
                // Materials that received no triangles produce no GameObject.
                if (b.IsEmpty)
                    continue;
                // "Troughs_Wood" gives the suffix "Wood". Vanilla material names are kept whole.
                string suffix = mat != null ? mat.name.Replace("Troughs_", "") : "Mat";
                var go = new GameObject(name + "_" + suffix);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh(go.name);
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
            }
            // The set is reset so it can build the next part from scratch. Emitted meshes are not
            // shared with it.
            _mats.Clear();
            _builders.Clear();
            _stack.Clear();
            _current = Matrix4x4.identity;
        }
    }
}
