// Stand-in for UnityEngine's object model: Object (destroyed equals null), GameObject, Component, Transform,
// Behaviour/MonoBehaviour, Instantiate cloning a hierarchy as Unity does, and the messages Awake and OnDestroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name = "";
        [NonSerialized] internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        /// <summary>
        /// Equals compares references only, so a destroyed object does not Equals null in this
        /// stub, while Unity's Equals treats a destroyed object as null just as == does.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, new Pose(position, rotation));

        private static Object Clone(Object original, Transform parent, bool worldStays, Pose? pose)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy._id = ++_nextId;
                copy.name = original.name + "(Clone)";
                return original is ICloneTarget c ? c.AfterClone(copy) : copy;
            }
            var clone = GameObject.CloneHierarchy(source, parent, worldStays, pose);
            if (original is GameObject) return clone;
            int index = Array.IndexOf(source.Components.ToArray(), (Component)original);
            return clone.Components[index];
        }

        // Unity destroys at the end of the frame.
        public static void Destroy(Object o)
        {
            if (!Dead(o)) Engine.DestroyLater(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) go.DestroyNow();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.Destroyed = true;
        }

        /// <summary>
        /// Does nothing in this stub, while Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// The sort mode is ignored here and results come in creation order, while Unity sorts by
        /// instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    // Asset objects (meshes, materials) that need more than a field copy when instantiated.
    internal interface ICloneTarget { Object AfterClone(Object copy); }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public int layer;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Live.Add(this);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) Engine.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is Behaviour b) Engine.Wake(b);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) Engine.Sleep(b, true);
            Components.Remove(c);
            c.Destroyed = true;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        /// <summary>
        /// Inactive parents are searched here too, while Unity's GetComponentInParent skips
        /// inactive objects unless includeInactive is set.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // This object and everything below it, parents before children.
        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (var child in transform.Children.ToList())
                foreach (var g in child.gameObject.Hierarchy())
                    yield return g;
        }

        internal void DestroyNow()
        {
            if (Destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var b in Components.OfType<Behaviour>().ToList()) Engine.Sleep(b, true);
            transform.SetParent(null, false);
            foreach (var c in Components) c.Destroyed = true;
            Destroyed = true;
            Live.Remove(this);
        }

        // Unity's Instantiate: engine components copied whole, scripts new with their serialized fields
        // copied, references into the copied hierarchy pointed at the copies; Awake runs on an active copy.
        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldStays, Pose? pose)
        {
            var map = new Dictionary<Object, Object>();
            var clone = CopyTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            var t = clone.transform;
            if (pose.HasValue)
            {
                t.localPosition = pose.Value.position;
                t.localRotation = pose.Value.rotation;
            }
            else if (worldStays)
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
            }
            if (parent != null) t.SetParent(parent, worldStays || pose.HasValue, false);
            if (clone.activeInHierarchy) Engine.Activate(clone);
            return clone;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, _active = source._active };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source.Components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.Children)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.transform.SetParent(go.transform, false, false);
            }
            return go;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool script = from is MonoBehaviour;
            for (var type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (script && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (script && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() != typeof(List<>)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o when map.TryGetValue(o, out var copy): return copy;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (a.GetType().GetElementType().IsClass)
                        for (int i = 0; i < a.Length; i++) arr.SetValue(Remap(a.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copyList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copyList.Add(Remap(item, map));
                    return copyList;
                case object o when IsSerializableClass(o.GetType()):
                    // a [Serializable] class is copied with the object, as Unity's serializer does
                    var copyObject = MemberwiseCopy.Invoke(o, null);
                    foreach (var f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null))
                            f.SetValue(copyObject, Remap(f.GetValue(o), map));
                    return copyObject;
                // Null stays null here, even for a null [Serializable] class field of a script,
                // which Unity's serializer fills with a new instance on the copy.
                default: return value;
            }
        }

        private static readonly MethodInfo MemberwiseCopy =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static bool IsSerializableClass(Type t) =>
            t.IsClass && t.IsSerializable && t.Assembly != typeof(object).Assembly && !typeof(Object).IsAssignableFrom(t)
            && !typeof(Delegate).IsAssignableFrom(t);
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject _go;
        public GameObject gameObject { get => _go; internal set => _go = value; }
        public Transform transform => _go.transform;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool Awoken, Started;
        /// <summary>
        /// This is a plain field in this stub, so changing it calls no OnEnable or OnDisable,
        /// unlike Unity's enabled property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void InvokeRepeating(string method, float delay, float rate) => Engine.Invoke(this, method, delay, rate);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays) => SetParent(p, worldPositionStays, true);

        internal void SetParent(Transform p, bool worldPositionStays, bool notify)
        {
            if (p == _parent) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (!notify) return;
            if (!was && gameObject.activeInHierarchy) Engine.Activate(gameObject);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => localToWorldMatrix.lossyScale;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }
}
