using UnityEngine;

namespace FeedingTroughs.Visual
{
    // Shared materials for the handmade trough meshes. Picks Valheim's own
    // wood / iron / roof materials, looked up from the vanilla building
    // pieces, and falls back to its own material set when they can't be found.
    //
    // Straw and hay are copies of the roof material, tinted.
    internal static class Mats
    {
        public static Material Wood;
        public static Material DarkWood;
        public static Material Iron;
        public static Material Straw;
        public static Material Hay;
        public static Material Thatch;

        // Set once all vanilla materials were found; later calls then do
        // nothing.
        private static bool _vanilla;

        public static void Init()
        {
            // Init may be called again while vanilla prefabs are missing, and every call retries
            // the lookup.
            if (_vanilla)
                return;

            Material wood = FindMat("wood_beam", "woodwall");
            Material iron = FindMat("iron_grate", "metalwall");
            Material roof = FindMat("wood_roof", "straw_roof");
            Material darkWood = FindMat("darkwood_beam", "DarkWood_mat");

            // An existing material is kept when no vanilla one is found. This avoids creating
            // another fallback and keeps meshes already built on the same material.
            Wood     = wood     ?? Wood     ?? Std("Wood",     new Color(0.55f, 0.40f, 0.26f), 0f, 0.10f);
            DarkWood = darkWood ?? DarkWood ?? Std("DarkWood", new Color(0.30f, 0.22f, 0.16f), 0f, 0.10f);
            Iron     = iron     ?? Iron     ?? Std("Iron",     new Color(0.32f, 0.32f, 0.33f), 0.8f, 0.4f);
            Thatch   = roof     ?? Thatch   ?? Std("Thatch",   new Color(0.66f, 0.56f, 0.36f), 0f, 0.05f);

            if (roof != null)
            {
                // Straw may still be the plain fallback from an earlier call, so it is replaced by
                // a roof copy once the roof is found.
                if (Straw == null || Straw.name != "Troughs_Straw_v")
                    Straw = new Material(roof){ name = "Troughs_Straw_v", hideFlags = HideFlags.HideAndDontSave };
                // Tint the roof's colour toward straw, and hay toward a
                // lighter, more golden shade.
                Straw.color = roof.color * new Color(0.78f, 0.68f, 0.50f, 1f);

                // Hay may be an alias of Straw from an earlier call. The name check gives it its
                // own copy.
                if (Hay == null || Hay.name != "Troughs_Hay_v")
                    Hay = new Material(roof){ name = "Troughs_Hay_v", hideFlags = HideFlags.HideAndDontSave };
                Hay.color = roof.color * new Color(0.95f, 0.90f, 0.62f, 1f);
            }
            else if (Straw == null)
            {
                Straw = Std("Straw", new Color(0.70f, 0.58f, 0.32f), 0f, 0.05f);
            }
            // With no roof material, Hay and Straw share one material instance.
            if (Hay == null)
                Hay = Straw;

            // Only when all four are found do later calls stop retrying.
            _vanilla = wood != null && iron != null && roof != null && darkWood != null;
        }

        private static Material FindMat(string prefabName, string matName)
        {
            GameObject prefab = null;
            // A lookup that throws is treated the same as a missing prefab.
            try { prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName); }
            catch (System.Exception) { }
            if (prefab == null)
                return null;

            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so an effect material can never be picked.
                if (r == null || r is ParticleSystemRenderer)
                    continue;
                foreach (Material m in r.sharedMaterials)
                    if (m != null && (m.name == matName || m.name.StartsWith(matName + " ", System.StringComparison.Ordinal)))
                        return m;
            }
            return null;
        }

        // Metallic / glossiness properties only exist on Standard-like
        // shaders. Property IDs are global constants, so they are resolved
        // once across all materials instead of once per call.
        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int Glossiness = Shader.PropertyToID("_Glossiness");

        private static Material Std(string name, Color c, float metallic, float gloss)
        {
            // If the Standard shader is unavailable, the legacy diffuse shader is used instead.
            var m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
                { name = "Troughs_" + name, hideFlags = HideFlags.HideAndDontSave, color = c };
            // The legacy fallback shader lacks these properties, hence the checks.
            if (m.HasProperty(Metallic)) m.SetFloat(Metallic, metallic);
            if (m.HasProperty(Glossiness)) m.SetFloat(Glossiness, gloss);
            return m;
        }
    }
}
