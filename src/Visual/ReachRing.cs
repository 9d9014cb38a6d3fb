/*
 * Clones the workbench's area marker onto other station prefabs as a reach circle sized per
 * station. Init must run first: it caches the marker as a template with the workbench's build
 * range and segment count. Attach parents a copy under a prefab and calls Fit to size it. Without
 * a marker, Attach returns null.
 */
using Jotunn.Managers;
using UnityEngine;

namespace FeedingTroughs.Visual
{
    /// <summary>
    /// Reach indicator borrowed from the workbench (same CircleProjector, same line art),
    /// resized per station.
    /// </summary>
    internal static class ReachRing
    {
        public const string Name = "ReachRing";

        private static GameObject _template;
        /// <summary>
        /// These defaults remain in effect for Fit when Init finds no marker.
        /// </summary>
        private static float _templateRadius = 20f;
        private static int _templateSegments = 20;

        public static void Init()
        {
            GameObject wb = PrefabManager.Instance.GetPrefab("piece_workbench");
            CraftingStation cs = wb != null ? wb.GetComponent<CraftingStation>() : null;
            _template = cs != null ? cs.m_areaMarker : null;
            CircleProjector tcp = _template != null ? _template.GetComponent<CircleProjector>() : null;
            if (tcp == null)
            {
                _template = null;
                FeedingTroughsPlugin.Log.LogWarning("No workbench area marker found; stations show no reach circle.");
                return;
            }
            // The floor of 1 keeps Fit's divisor from being zero or tiny.
            _templateRadius = Mathf.Max(1f, cs.m_rangeBuild);
            // Fit() keeps the workbench's segments-per-radius ratio for other radii.
            _templateSegments = Mathf.Max(8, tcp.m_nrOfSegments);
        }

        public static CircleProjector Attach(GameObject prefab, float radius)
        {
            if (_template == null) return null;
            GameObject go = Object.Instantiate(_template, prefab.transform, false);
            go.name = Name;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.SetActive(true);
            CircleProjector cp = go.GetComponent<CircleProjector>();
            Fit(cp, radius);
            return cp;
        }

        public static void Fit(CircleProjector cp, float radius)
        {
            if (cp == null) return;
            cp.m_radius = radius;
            // Segments scale with radius. With the defaults of 20 segments at radius 20, a radius
            // of 5 gives 5, which is raised to 12, and a radius of 200 gives 200, which is capped
            // at 96.
            cp.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(_templateSegments * radius / _templateRadius), 12, 96);
        }
    }
}
