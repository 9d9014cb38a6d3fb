// Stand-in for Valheim's building pieces: Piece with its requirements, WearNTear with Remove and m_onDestroyed,
// the crafting, cooking and brewing stations, the area marker (CircleProjector), effects, wards (PrivateArea) and
// the Hoverable/Interactable interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_groundOnly;
    public bool m_noInWater;
    public bool m_allowedInDungeons;
    public int m_comfort;
    public EffectList m_placeEffect = new EffectList();
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public GameObject m_new, m_worn, m_broken;
    public float m_health = 100f;
    public bool m_noRoofWear;
    public GameObject[] m_fragmentRoots;
    public MaterialType m_materialType;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public Action m_onDestroyed;
    [NonSerialized] public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // The piece torn down by its owner: m_onDestroyed runs, then the object leaves the world.
    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        m_nview.Destroy();
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public GameObject m_areaMarker;
    public float m_rangeBuild = 10f;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public EffectList m_addEffect = new EffectList();
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    public EffectList m_addedEffects = new EffectList();
}

public class Smelter : MonoBehaviour
{
    public EffectList m_oreAddedEffects = new EffectList();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Only the enabled prefabs are spawned, at the given position and rotation. This stub ignores
    /// parent, scale and variant, whereas Valheim uses them to parent, scale and choose the variant
    /// of each effect.
    /// </summary>
    public GameObject[] Create(Vector3 position, Quaternion rotation, Transform parent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null)
            .Select(e => UnityEngine.Object.Instantiate(e.m_prefab, position, rotation)).ToArray();
}

// A ward: inside its radius only permitted players may use things.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> All = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    private void Awake() => All.Add(this);
    private void OnDestroy() => All.Remove(this);

    /// <summary>
    /// This stub ignores flash and wardCheck, so a denied point only gives false; in Valheim, a
    /// denied check with flash set also flashes the ward's shield.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = ZDOMan.GetSessionID();
        return !All.Any(a => a != null && a.m_enabled && Utils.DistanceXZ(a.transform.position, point) < a.m_radius + radius
                             && !a.m_permitted.Contains(me));
    }
}
