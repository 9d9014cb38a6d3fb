// Stand-in for UnityEngine's mesh, material, renderer, texture, camera, physics and animation components.
// Meshes keep their data and materials their properties; nothing is drawn: a render gives a blank texture.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object, ICloneTarget
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        /// <summary>
        /// Indices are not checked against the vertex count here, while Unity rejects triangles
        /// whose indices are out of range.
        /// </summary>
        public int[] triangles { get => (int[])_triangles.Clone(); set { _triangles = (int[])value.Clone(); RecalculateBounds(); } }

        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => _normals = n.ToArray();
        /// <summary>
        /// UV channels other than 0 are dropped in this stub, while Unity keeps each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uv) { if (channel == 0) _uv = uv.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds)
        {
            _triangles = t.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _triangles = new int[0];
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void RecalculateTangents() { }

        Object ICloneTarget.AfterClone(Object copy)
        {
            var m = (Mesh)copy;
            m._vertices = (Vector3[])_vertices.Clone();
            m._normals = (Vector3[])_normals.Clone();
            m._uv = (Vector2[])_uv.Clone();
            m._triangles = (int[])_triangles.Clone();
            return m;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        /// <summary>
        /// Always gives a new shader with that name, while Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            name = source.name;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Unity asks the shader, but here _Color and _MainTex always count, as does any float set
        /// on this material, and every id counts when the shader is named Standard.
        /// </summary>
        public bool HasProperty(int id) => id == Shader.PropertyToID("_Color") || id == Shader.PropertyToID("_MainTex") || _floats.ContainsKey(id)
            || shader != null && shader.name == "Standard";
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int id, float v) => _floats[id] = v;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void ReadPixels(Rect source, int x, int y) { }
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format) => new RenderTexture { width = w, height = h };
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string path) { }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// Unity's sharedMaterials getter returns a fresh array, while this public field hands out
        /// the array itself, so writing to its elements changes the renderer.
        /// </summary>
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // The world box of the mesh beside it.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var m = transform.localToWorldMatrix;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var box = mesh.bounds;
                var b = new Bounds(m.MultiplyPoint3x4(box.min), Vector3.zero);
                for (int c = 0; c < 8; c++)
                    b.Encapsulate(m.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class LODGroup : Component { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Gives the shared mesh itself, while Unity's mesh getter first gives this filter its own
        /// copy of a shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Animator : Behaviour
    {
        public void SetTrigger(string name) { }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 65f;
        /// <summary>
        /// Takes the first camera on an active object regardless of its enabled flag or tag, while
        /// Unity's Camera.main wants an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindFirstObjectByType<Camera>();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}
