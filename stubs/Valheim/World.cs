// Stand-in for Valheim's game and world: Game (its Start spawns the local player), the HUD's piece description,
// Localization with the vanilla words and keys (English, German), input, Utils, and a flat meadow world with the
// menu, profile, server and environment classes that the self test names (plain bodies: no real world here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public Vector3 m_spawnPoint;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // The world has started: the local player spawns.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (Player.m_localPlayer == null && ZNetScene.instance != null)
            Instantiate(ZNetScene.instance.GetPrefab("Player"), m_spawnPoint, Quaternion.identity);
    }

    /// <summary>
    /// This stub has an empty body; in Valheim this selects the player profile that the game loads.
    /// </summary>
    public static void SetProfile(string name, FileHelpers.FileSource source) { }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_pieceDescription;
    public bool m_userHidden;

    private void Awake() => instance = this;

    // While building, the selected piece is described.
    private void Update()
    {
        var p = Player.m_localPlayer;
        if (p != null && p.InPlaceMode()) SetupPieceInfo(p.GetSelectedPiece());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        if (m_pieceDescription == null) return;
        m_pieceDescription.text = piece == null ? "" : Localization.instance.Localize(piece.m_description);
    }
}

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    private static readonly Dictionary<string, Dictionary<string, string>> Vanilla = new Dictionary<string, Dictionary<string, string>>
    {
        ["English"] = new Dictionary<string, string>
        {
            ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift", ["KEY_AltKeys"] = "LB",
            ["piece_noaccess"] = "No access", ["hud_tame"] = "Tame", ["hud_tamehungry"] = "Hungry", ["hud_tamehappy"] = "Happy",
            ["hud_pet"] = "Pet", ["enemy_wolf"] = "Wolf", ["enemy_boar"] = "Boar", ["enemy_hen"] = "Hen", ["enemy_lox"] = "Lox",
            ["item_meat_raw"] = "Boar meat", ["item_deer_meat"] = "Deer meat", ["item_necktailraw"] = "Neck tail",
            ["item_loxmeat"] = "Lox meat", ["item_serpentmeat"] = "Serpent meat", ["item_sausages"] = "Sausages",
            ["item_meat_cooked"] = "Cooked boar meat", ["item_barley"] = "Barley", ["item_beechseeds"] = "Beech seeds",
            ["item_dandelion"] = "Dandelion", ["item_carrot"] = "Carrot", ["item_turnip"] = "Turnip", ["item_mushroomcommon"] = "Mushroom",
            ["item_blueberries"] = "Blueberries", ["item_cloudberries"] = "Cloudberries", ["item_flax"] = "Flax",
            ["item_wood"] = "Wood", ["item_resin"] = "Resin", ["item_finewood"] = "Fine wood", ["item_bronzenails"] = "Bronze nails",
            ["item_ironnails"] = "Iron nails", ["item_stone"] = "Stone", ["item_flint"] = "Flint", ["item_iron"] = "Iron",
            ["item_roundlog"] = "Core wood", ["item_blackwood"] = "Ashwood", ["item_hammer"] = "Hammer", ["item_sword_iron"] = "Iron sword",
        },
        ["German"] = new Dictionary<string, string>
        {
            ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Umschalt", ["KEY_AltKeys"] = "LB",
            ["piece_noaccess"] = "Kein Zugriff", ["hud_tame"] = "Zahm", ["hud_tamehungry"] = "Hungrig", ["hud_tamehappy"] = "Zufrieden",
            ["hud_pet"] = "Streicheln", ["enemy_wolf"] = "Wolf", ["enemy_boar"] = "Eber", ["enemy_hen"] = "Henne", ["enemy_lox"] = "Lox",
            ["item_meat_raw"] = "Eberfleisch", ["item_deer_meat"] = "Hirschfleisch", ["item_necktailraw"] = "Nackenschwanz",
            ["item_loxmeat"] = "Loxfleisch", ["item_serpentmeat"] = "Seeschlangenfleisch", ["item_sausages"] = "Würste",
            ["item_meat_cooked"] = "Gebratenes Eberfleisch", ["item_barley"] = "Gerste", ["item_beechseeds"] = "Buchensamen",
            ["item_dandelion"] = "Löwenzahn", ["item_carrot"] = "Karotte", ["item_turnip"] = "Rübe", ["item_mushroomcommon"] = "Pilz",
            ["item_blueberries"] = "Blaubeeren", ["item_cloudberries"] = "Moltebeeren", ["item_flax"] = "Flachs",
            ["item_wood"] = "Holz", ["item_resin"] = "Harz", ["item_finewood"] = "Feines Holz", ["item_bronzenails"] = "Bronzenägel",
            ["item_ironnails"] = "Eisennägel", ["item_stone"] = "Stein", ["item_flint"] = "Feuerstein", ["item_iron"] = "Eisen",
            ["item_roundlog"] = "Kernholz", ["item_blackwood"] = "Eschenholz", ["item_hammer"] = "Hammer", ["item_sword_iron"] = "Eisenschwert",
        },
    };

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(Vanilla["English"]);

    public string GetSelectedLanguage() => m_language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        if (Vanilla.TryGetValue(language, out var words))
            foreach (var kv in words) m_translations[kv.Key] = kv.Value;
        return true;
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    // Every "$token" with a translation is replaced; the rest stays what it says.
    public string Localize(string text) =>
        text == null ? "" : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}

public static class ZInput
{
    /// <summary>
    /// This stub fixes both answers at false, unlike Valheim, which reports the current input mode.
    /// </summary>
    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => false;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // The prefab's name: the object's name without "(Clone)".
    public static string GetPrefabName(GameObject go)
    {
        var name = go.name;
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }

    public static string SaveDataPath { get; private set; }
    public static void SetSaveDataPath(string path) => SaveDataPath = path;
    public static Camera GetMainCamera() => Camera.main;
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// This stub leaves all three bodies empty, so no scene loads and no server is joined, unlike
    /// Valheim's main menu.
    /// </summary>
    public void TransitionToMainScene() { }
    public void SetServerToJoin(ServerJoinData data) { }
    public void JoinServer() { }
}

public class PlayerProfile
{
    public bool m_firstSpawn = true;
    private string _name;
    public PlayerProfile(string filename, FileHelpers.FileSource source) { _name = filename; }
    public void SetName(string name) => _name = name;
    /// <summary>
    /// In this stub Save writes nothing; Valheim writes the profile to its save file.
    /// </summary>
    public void Save() { }
}

public class World
{
    public string m_name, m_seedName;
    public FileHelpers.FileSource m_fileSource;
    public World(string name, string seed) { m_name = name; m_seedName = seed; }
    /// <summary>
    /// This stub writes nothing here, unlike Valheim, which saves the world's metadata file.
    /// </summary>
    public void SaveWorldFWLData(DateTime now) { }
}

public class ServerJoinDataDedicated
{
    public readonly string m_host;
    public ServerJoinDataDedicated(string address) { m_host = address; }
}

public class ServerJoinData
{
    public readonly ServerJoinDataDedicated m_dedicated;
    public ServerJoinData(ServerJoinDataDedicated dedicated) { m_dedicated = dedicated; }
}

public class EnvMan
{
    public static EnvMan instance { get; } = new EnvMan();
    public bool m_debugTimeOfDay;
    public float m_debugTime;
    public string m_debugEnv = "";
}

public class ZoneSystem
{
    public static ZoneSystem instance { get; } = new ZoneSystem();
    public float m_waterLevel = -10f;
    /// <summary>
    /// This stub fixes the height at 0 for every point, unlike Valheim, which samples the terrain
    /// height.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => 0f;
}

public class Heightmap
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class WorldGenerator
{
    public static WorldGenerator instance { get; } = new WorldGenerator();
    /// <summary>
    /// This stub makes every point Meadows; Valheim derives the biome from the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 p) => Heightmap.Biome.Meadows;
}

public static class SpawnSystem
{
    /// <summary>
    /// This stub ignores eventCreaturesOnly and procreationOnly, so every character of the prefab
    /// within range is counted; Valheim can narrow the count with them.
    /// </summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false) =>
        Character.GetAllCharacters().Count(c => c != null && Utils.GetPrefabName(c.gameObject) == prefab.name
                                                && Vector3.Distance(c.transform.position, center) < maxRange);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
