// Stand-in for Jötunn, the Valheim library mod: its plug-in (Main) hooks the game with Harmony; PrefabManager
// announces the vanilla prefabs and clones them; CustomPiece and PieceManager add pieces to the game and the
// Hammer; LocalizationManager feeds the game's Localization; SynchronizationManager delivers a server's
// admin-only settings; RenderManager gives a blank sprite (nothing is drawn here); GUIManager tells headless.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private void Awake()
        {
            var harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(PrefabManager), nameof(PrefabManager.OnSceneAwake)));
            harmony.Patch(AccessTools.Method(typeof(Localization), nameof(Localization.SetLanguage)),
                postfix: new HarmonyMethod(typeof(LocalizationManager), nameof(LocalizationManager.OnLanguageSet)));
        }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public void AddRequirement(RequirementConfig r) => Requirements.Add(r);
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        // A clone of a vanilla piece, set up from the config.
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            Config = config;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece == null) return;
            Piece.m_name = config.Name ?? Piece.m_name;
            Piece.m_description = config.Description ?? Piece.m_description;
            // The stub overwrites the cloned piece's icon with null when the config has no Icon,
            // whereas Jötunn's PieceConfig sets the icon only when one is given.
            Piece.m_icon = config.Icon;
            Piece.m_category = PieceManager.Instance.AddPieceCategory(config.Category);
            var db = ObjectDB.instance;
            // The stub does not copy AmountPerLevel onto the requirement, whereas Jötunn maps it
            // onto the requirement's per-level amount.
            Piece.m_resources = config.Requirements
                .Select(r => new Piece.Requirement { m_resItem = db?.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount, m_recover = r.Recover })
                .Where(r => r.m_resItem != null).ToArray();
            var station = string.IsNullOrEmpty(config.CraftingStation) ? null : PrefabManager.Instance.GetPrefab(config.CraftingStation);
            Piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private static bool _announced;
        private readonly Dictionary<string, GameObject> _custom = new Dictionary<string, GameObject>();
        private GameObject _container;

        // Clones are kept under an inactive object, so that they do not wake up as prefabs.
        private Transform Container
        {
            get
            {
                if (_container == null) { _container = new GameObject("Jotunn_Prefabs"); _container.SetActive(false); }
                return _container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (_custom.TryGetValue(name, out var p) && p != null) return p;
            var fromScene = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return fromScene != null ? fromScene : ObjectDB.instance?.GetItemPrefab(name);
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (source == null) return null;
            var clone = UnityEngine.Object.Instantiate(source, Container);
            clone.name = name;
            _custom[name] = clone;
            return clone;
        }

        // The vanilla prefabs are there once the scene has woken up; announced once.
        internal static void OnSceneAwake()
        {
            if (!_announced)
            {
                _announced = true;
                OnVanillaPrefabsAvailable?.Invoke();
            }
            PieceManager.Instance.Register();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public readonly List<CustomPiece> Pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();

        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) return Piece.PieceCategory.Misc;
            if (Enum.TryParse(name, out Piece.PieceCategory known)) return known;
            if (!_categories.TryGetValue(name, out var c))
                _categories[name] = c = (Piece.PieceCategory)((int)Piece.PieceCategory.Max + _categories.Count);
            return c;
        }

        public void AddPiece(CustomPiece piece)
        {
            Pieces.Add(piece);
            Register();
        }

        // Puts the pieces into the scene's prefabs and their piece tables.
        internal void Register()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (var cp in Pieces)
            {
                var prefab = cp.PiecePrefab;
                if (!scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                    scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
                }
                var table = GetPieceTable(cp.Config.PieceTable);
                if (table != null && !table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            }
        }

        public PieceTable GetPieceTable(string name)
        {
            var item = ObjectDB.instance?.GetItemPrefab(name);
            return item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Words = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (!Words.TryGetValue(language, out var all)) Words[language] = all = new Dictionary<string, string>();
            foreach (var kv in words) all[kv.Key] = kv.Value;
            LocalizationManager.Apply();
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;

        // The words of the game's language go into the game's Localization; English stands in for missing ones.
        internal static void Apply()
        {
            var game = Localization.instance;
            var words = Instance._localization.Words;
            foreach (var lang in new[] { "English", game.GetSelectedLanguage() })
                if (words.TryGetValue(lang, out var w))
                    foreach (var kv in w) game.AddWord(kv.Key, kv.Value);
        }

        internal static void OnLanguageSet() => Apply();
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // The host's call, as a server's message: its admin-only values are set, then the event is raised.
        public static void ReceiveServerConfig(string pluginGuid, IDictionary<ConfigDefinition, string> values)
        {
            var plugin = BepInEx.Bootstrap.Chainloader.PluginInfos[pluginGuid].Instance;
            foreach (var kv in values)
            {
                var entry = plugin.Config.Keys.Contains(kv.Key) ? plugin.Config[kv.Key] : null;
                if (entry != null && entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true))
                    entry.SetSerializedValue(kv.Value);
            }
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { UpdatedPluginGUIDs = { pluginGuid } });
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public GameObject Target;
            public Quaternion Rotation;
            public int Width = 128, Height = 128;
            public float ParticleSimulationTime;
            public bool UseCache;
            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>
        /// The stub ignores Target, Rotation, ParticleSimulationTime and UseCache and returns a
        /// blank sprite of the requested size, whereas Jötunn renders the target object into the
        /// sprite.
        /// </summary>
        public Sprite Render(RenderRequest request) =>
            Sprite.Create(new Texture2D(request.Width, request.Height), new Rect(0f, 0f, request.Width, request.Height), new Vector2(0.5f, 0.5f));
    }

    public static class GUIManager
    {
        // Stand-in only: the host says whether it runs without graphics.
        public static bool Headless;
        /// <summary>
        /// The stub just returns the flag the host set, whereas Jötunn answers this from the
        /// graphics device type, giving true when there is none.
        /// </summary>
        public static bool IsHeadless() => Headless;
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        {
            EnforceModOnClients = level;
            EnforceSameVersion = strictness;
        }
    }
}
