// Stand-in for Valheim's items: ObjectDB, ItemDrop with its ItemData, stacks on the ground, Recipe, Inventory,
// PieceTable.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
        foreach (var go in m_items)
        {
            var drop = go.GetComponent<ItemDrop>();
            if (drop != null) drop.m_itemData.m_dropPrefab = go;
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g != null && g.name == name);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
    [NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid())
            m_itemData.m_stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = stack;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stack, stack);
    }

    // Takes one off the stack; the last one removes the item from the world.
    public bool RemoveOne()
    {
        if (m_itemData.m_stack > 1)
        {
            SetStack(m_itemData.m_stack - 1);
            return true;
        }
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
        return true;
    }

    public static void OnCreateNew(GameObject go, bool save) { }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// There is no capacity limit in this stub, so any prefab with an ItemDrop is accepted, while
    /// the game's inventory has a grid and returns false when it is full.
    /// </summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        int max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        foreach (var slot in m_inventory.Where(i => i.m_dropPrefab == prefab && i.m_stack < max))
        {
            int n = Math.Min(max - slot.m_stack, amount);
            slot.m_stack += n;
            amount -= n;
        }
        while (amount > 0)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(max, amount);
            amount -= item.m_stack;
            m_inventory.Add(item);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveAll() => m_inventory.Clear();

    /// <summary>
    /// quality and matchWorldLevel are ignored here, while the game's version filters by quality
    /// when one is given.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    [NonSerialized] public Piece.PieceCategory m_selectedCategory;
    [NonSerialized] public Vector2Int m_selectedPiece;

    private List<Piece> InCategory(Piece.PieceCategory category) =>
        m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p != null && p.m_category == category).ToList();

    public bool GetPieceIndex(Piece piece, out Vector2Int index, out Piece.PieceCategory category)
    {
        category = piece.m_category;
        int i = InCategory(category).FindIndex(p => p.name == piece.name);
        index = new Vector2Int(Math.Max(i, 0), 0);
        return i >= 0;
    }

    public Piece GetSelectedPiece()
    {
        var list = InCategory(m_selectedCategory);
        return m_selectedPiece.x >= 0 && m_selectedPiece.x < list.Count ? list[m_selectedPiece.x] : null;
    }
}
