using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FeedingTroughs.Visual
{
    // The food in the troughs is rendered as the item's own dropped prefab,
    // copied as plain meshes without any of its scripts.
    //
    // All of the prefab's visible meshes are copied under one new root, onto
    // a pivot inside it. The scale and offset that fit the model into a unit
    // size standing on the ground live on the pivot, so the copied children
    // keep the transforms they had relative to the prefab.
    internal static class ItemLook
    {
        // Built templates, by item name; and items whose build failed, which
        // are not looked up again for ten seconds.
        private static readonly Dictionary<string, GameObject> Templates =
            new Dictionary<string, GameObject>();
        /// <summary>
        /// Item name mapped to the time until which another build is not tried.
        /// </summary>
        private static readonly Dictionary<string, float> Misses =
            new Dictionary<string, float>();

        private static Transform _holder;


        // A disabled holder object keeps the copies out of the scene; it is
        // never destroyed, and the templates are simply never unloaded.
        public static GameObject Template(string item)
        {
            // The null check also catches a template whose object has been destroyed.
            if (Templates.TryGetValue(item, out var found) && found != null)
                return found;
            if (Misses.TryGetValue(item, out float missedAt) &&
                Time.realtimeSinceStartup < missedAt)
                return null;

            found = Build(item);
            if (found != null)
            {
                Templates[item] = found;
                Misses.Remove(item);
            }
            else
            {
                // Real time is used, so the 10 second wait does not depend on the game's time
                // scale.
                Misses[item] = Time.realtimeSinceStartup + 10f;
            }
            return found;
        }

        private static GameObject Build(string item)
        {
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(item)
                : null;
            if (prefab == null)
                prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(item);
            if (prefab == null)
                return null;

            // The prefab's own 'attach' transform, when it has one; otherwise
            // the root is the pivot.
            Transform attach = prefab.transform.Find("attach");
            Transform pivot = attach != null ? attach : prefab.transform;

            if (_holder == null)
            {
                var holder = new GameObject("FeedingTroughs_ItemLooks");
                // An inactive holder keeps every template hidden. DontDestroyOnLoad keeps the
                // holder across scene loads.
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                _holder = holder.transform;
            }

            // Copy the prefab's enabled mesh renderers, each placed relative
            // to the pivot, and collect their bounds in pivot space.
            var root = new GameObject($"look_{item}");
            root.transform.SetParent(_holder, false);
            var pivotTr = new GameObject("pivot").transform;
            pivotTr.SetParent(root.transform, false);
            // Each copy's transform is expressed in pivot space, so the copies keep their
            // placement relative to the pivot.
            Matrix4x4 worldToPivot = pivot.worldToLocalMatrix;

            bool any = false;
            Bounds bounds = default;
            foreach (var r in pivot.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Renderers that are disabled, or that sit under an inactive object below the
                // pivot, are not copied.
                if (!r.enabled || !ActiveUpTo(r.transform, pivot))
                    continue;
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                    continue;

                Matrix4x4 m = worldToPivot * r.transform.localToWorldMatrix;
                var child = new GameObject(r.gameObject.name);
                child.transform.SetParent(pivotTr, false);
                child.transform.localPosition = m.GetColumn(3);
                // Rotation and scale are read back from the matrix, so any shear is lost.
                child.transform.localRotation = m.rotation;
                child.transform.localScale = m.lossyScale;
                child.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var look = child.AddComponent<MeshRenderer>();
                look.sharedMaterials = r.sharedMaterials;
                look.shadowCastingMode = ShadowCastingMode.On;
                look.receiveShadows = true;

                Bounds box = mf.sharedMesh.bounds;
                // All eight corners of the mesh box are taken into pivot space, so the bounds
                // cover a rotated or scaled box.
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = box.center + Vector3.Scale(box.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 w = m.MultiplyPoint3x4(corner);
                    if (!any) { bounds = new Bounds(w, Vector3.zero); any = true; }
                    else bounds.Encapsulate(w);
                }
            }
            // Nothing visible means no template; the empty root is destroyed and the item is
            // recorded as a miss.
            if (!any)
            {
                Object.Destroy(root);
                return null;
            }

            float span = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // The largest side becomes 1. For example, a model 0.4 at its widest gets scale 2.5. A
            // degenerate model keeps scale 1.
            float s = span > 0.0001f ? 1f / span : 1f;
            pivotTr.localScale = Vector3.one * s;
            // Centres the model on X and Z and puts its lowest point at y = 0, in scaled units.
            pivotTr.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z) * s;
            return root;
        }

        // No disabled object between t and top: parts that the prefab keeps
        // on inactive objects are not copied.
        private static bool ActiveUpTo(Transform t, Transform top)
        {
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                    return false;
                if (t == top)
                    return true;
            }
            // Reaching the root without meeting top counts as active.
            return true;
        }
    }
}
