// Stand-in for the game's own content and start-up: a small vanilla set of prefabs (the pieces and stations the
// plug-in borrows from, the Hammer, the foods and recipe items of the herds, a few tame animals, the player),
// the menu's ObjectDB and ZNetScene, the HUD, and the world's Game object. The host calls Load, then StartWorld.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public static class VanillaContent
{
    private static Transform _prefabs;
    private static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>();

    private static readonly (string prefab, string token, int stack)[] Items =
    {
        ("RawMeat", "item_meat_raw", 50), ("DeerMeat", "item_deer_meat", 50), ("NeckTail", "item_necktailraw", 50),
        ("LoxMeat", "item_loxmeat", 50), ("SerpentMeat", "item_serpentmeat", 50), ("Sausages", "item_sausages", 20),
        ("CookedMeat", "item_meat_cooked", 20), ("Barley", "item_barley", 50), ("BeechSeeds", "item_beechseeds", 100),
        ("Dandelion", "item_dandelion", 50), ("Carrot", "item_carrot", 50), ("Turnip", "item_turnip", 50),
        ("Mushroom", "item_mushroomcommon", 50), ("Blueberries", "item_blueberries", 50), ("Cloudberry", "item_cloudberries", 50),
        ("Flax", "item_flax", 50), ("Wood", "item_wood", 50), ("Resin", "item_resin", 50), ("FineWood", "item_finewood", 50),
        ("BronzeNails", "item_bronzenails", 100), ("IronNails", "item_ironnails", 100), ("Stone", "item_stone", 50),
        ("Flint", "item_flint", 50), ("Iron", "item_iron", 30), ("RoundLog", "item_roundlog", 50), ("Blackwood", "item_blackwood", 50),
        ("SwordIron", "item_sword_iron", 1), ("Hammer", "item_hammer", 1),
    };

    // The main menu: the prefabs, then ObjectDB, then ZNetScene (whose waking up tells Jotunn they are there).
    public static void Load()
    {
        if (ZNetScene.instance != null) return;
        var root = new GameObject("_Prefabs");
        root.SetActive(false);
        _prefabs = root.transform;

        // Each item and piece gets a plain cube in place of the game's model, so only names,
        // tokens and stack sizes matter.
        foreach (var (prefab, token, stack) in Items) Item(prefab, token, stack);
        var table = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        Made["Hammer"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        BuildPiece("wood_beam", "$piece_woodbeam", "woodwall");
        BuildPiece("darkwood_beam", "$piece_darkwood_beam", "DarkWood_mat");
        BuildPiece("iron_grate", "$piece_irongrate", "metalwall");
        BuildPiece("wood_roof", "$piece_woodroof", "straw_roof");
        var bench = BuildPiece("piece_workbench", "$piece_workbench", "woodwall").AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench";
        bench.m_rangeBuild = 20f;
        var marker = new GameObject("AreaMarker");
        marker.transform.SetParent(bench.transform, false);
        var ring = marker.AddComponent<CircleProjector>();
        ring.m_radius = 20f;
        ring.m_nrOfSegments = 80;
        marker.SetActive(false);
        bench.m_areaMarker = marker;
        BuildPiece("piece_stonecutter", "$piece_stonecutter", "stone").AddComponent<CraftingStation>().m_name = "$piece_stonecutter";
        var effect = Prefab("sfx_cookingstation_add");
        var cooking = BuildPiece("piece_cookingstation", "$piece_cookingstation", "iron").AddComponent<CookingStation>();
        cooking.m_addEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect } };
        cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat") });
        BuildPiece("fermenter", "$piece_fermenter", "woodwall").AddComponent<Fermenter>().m_addedEffects.m_effectPrefabs =
            new[] { new EffectList.EffectData { m_prefab = effect } };

        // Boar, Hen and Lox breed copies of themselves here. In the game their offspring is a
        // piglet, an egg and a calf. Prefab has already entered each name into Made, so a
        // self-named offspring resolves to the animal itself.
        Animal("Wolf_cub", "$enemy_wolfcub", 0.3f, new[] { "RawMeat", "DeerMeat", "NeckTail", "LoxMeat", "Sausages" }, null);
        Animal("Wolf", "$enemy_wolf", 0.5f, new[] { "RawMeat", "DeerMeat", "NeckTail", "LoxMeat", "Sausages" }, "Wolf_cub");
        Animal("Boar", "$enemy_boar", 0.4f, new[] { "Carrot", "Turnip", "Mushroom", "Blueberries" }, "Boar");
        Animal("Hen", "$enemy_hen", 0.25f, new[] { "Barley", "BeechSeeds", "Dandelion" }, "Hen");
        Animal("Lox", "$enemy_lox", 1.5f, new[] { "Cloudberry", "Barley", "Flax" }, "Lox");
        Player();

        var db = new GameObject("ObjectDB");
        db.SetActive(false);
        var odb = db.AddComponent<ObjectDB>();
        odb.m_items = Items.Select(i => Made[i.prefab]).ToList();
        odb.m_recipes.Add(new Recipe { name = "Recipe_Sausages", m_item = Drop("Sausages") });
        odb.m_recipes.Add(new Recipe { name = "Recipe_SwordIron", m_item = Drop("SwordIron") });
        db.SetActive(true);

        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        var hud = new GameObject("Hud").AddComponent<Hud>();
        hud.m_pieceDescription = new GameObject("PieceDescription").AddComponent<TextMeshProUGUI>();
        hud.m_pieceDescription.transform.SetParent(hud.transform, false);

        var sceneObject = new GameObject("_NetScene");
        sceneObject.SetActive(false);
        var scene = sceneObject.AddComponent<ZNetScene>();
        scene.m_prefabs = Made.Values.Where(g => g.GetComponent<ZNetView>() != null).ToList();
        scene.m_nonNetViewPrefabs = Made.Values.Where(g => g.GetComponent<ZNetView>() == null).ToList();
        sceneObject.SetActive(true);
    }

    // The world: Game wakes up now, its Start runs with the next frame.
    public static Game StartWorld() => Game.instance != null ? Game.instance : new GameObject("_GameMain").AddComponent<Game>();

    private static ItemDrop Drop(string name) => Made[name].GetComponent<ItemDrop>();

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_prefabs, false);
        Made[name] = go;
        return go;
    }

    private static Mesh Cube()
    {
        var mesh = new Mesh { name = "cube" };
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
        foreach (var f in new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 }) t.Add(f);
        mesh.SetVertices(v);
        mesh.SetTriangles(t, 0);
        mesh.RecalculateNormals();
        return mesh;
    }

    private static void Look(GameObject go, string child, string material, Vector3 size)
    {
        var part = new GameObject(child);
        part.transform.SetParent(go.transform, false);
        part.transform.localScale = size;
        part.AddComponent<MeshFilter>().sharedMesh = Cube();
        part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = material };
    }

    private static void Item(string name, string token, int maxStack)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$" + token;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        Look(go, "model", name + "_mat", new Vector3(0.2f, 0.1f, 0.15f));
    }

    private static GameObject BuildPiece(string name, string token, string material)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = token;
        var wnt = go.AddComponent<WearNTear>();
        Look(go, "new", material, new Vector3(0.2f, 2f, 0.2f));
        wnt.m_new = go.transform.Find("new").gameObject;
        go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 2f, 0.2f);
        return go;
    }

    private static void Animal(string name, string token, float radius, string[] foods, string offspring)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>().radius = radius;
        go.AddComponent<Humanoid>().m_name = token;
        var ai = go.AddComponent<MonsterAI>();
        ai.m_consumeItems = foods.Select(Drop).ToList();
        go.AddComponent<Tameable>().m_fedDuration = 600f;
        if (offspring != null) go.AddComponent<Procreation>().m_offspring = Made.TryGetValue(offspring, out var o) ? o : go;
        Look(go, "Visual", name + "_mat", Vector3.one * radius * 2f);
    }

    private static void Player()
    {
        var go = Prefab("Player");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<Player>().m_name = "Herder";
    }
}
