/*
 * Binds the mod's settings, registers its English and German texts, and builds and updates the
 * hammer pieces for each herd and tier. Cfg.Bind has to run first: Lang.Register and Pieces read
 * the bound entries, and Pieces.Init subscribes to their SettingChanged events. Pieces.Add runs
 * once, when Jotunn reports that the vanilla prefabs are available. For every herd and tier it
 * clones wood_beam, swaps in the station model, colliders and FeedingStation component, renders an
 * icon and registers the piece. ApplyConfig later rebuilds the recipes and crafting station of the
 * registered pieces from the settings, at world start, after a config sync and on each change.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FeedingTroughs
{
    /// <summary>
    /// Values of the TameAnimalsEatFromGround setting; the setting's description text explains each
    /// one.
    /// </summary>
    public enum GroundFood { Always, WhenFollowing, Never }

    /// <summary>
    /// Static holders for every setting; all of them stay null until Bind has run, so any reader
    /// must run after it.
    /// </summary>
    public static class Cfg
    {
        /// <summary>
        /// The size settings of one tier: capacity and reach.
        /// </summary>
        public sealed class PerTier
        {
            /// <summary>
            /// Bound by BindTier under "02 - Sizes" with keys such as SmallCapacity, range 1 to
            /// 1000.
            /// </summary>
            public ConfigEntry<int> Capacity;
            /// <summary>
            /// Range 2 to 60 m; Reskin reads the value once, at registration, to size the reach
            /// ring on the prefab.
            /// </summary>
            public ConfigEntry<float> Reach;
        }

        /// <summary>
        /// Prefab name of the crafting station; AddOne and ApplyConfig trim it, and empty or
        /// whitespace means no station is required.
        /// </summary>
        public static ConfigEntry<string> Station;
        public static ConfigEntry<GroundFood> GroundFeeding;
        public static ConfigEntry<bool> WildEatFromTroughs;
        /// <summary>
        /// Indexed by the integer value of Core.Tier; Bind puts Small in slot 0, Medium in 1 and
        /// Large in 2.
        /// </summary>
        public static readonly PerTier[] Tiers = new PerTier[3];
        public static ConfigEntry<int> HealingBonus;
        public static ConfigEntry<int> LoveBonus;
        public static ConfigEntry<int> LuckyBirthBonus;
        public static ConfigEntry<bool> ShowFoodInTrough;
        public static ConfigEntry<bool> ShowReach;
        public static ConfigEntry<float> ReachAfterFilling;

        /// <summary>
        /// Returns null for every tier until Bind has filled the array.
        /// </summary>
        public static PerTier For(Core.Tier t) => Tiers[(int)t];

        /// <summary>
        /// Matched to herds by position: herd h of Gameplay.Herd.All gets HerdSections[h] as its
        /// section title.
        /// </summary>
        private static readonly string[] HerdSections =
            { "Hens", "Boars", "Wolves", "Bears", "Asksvin", "Lox", "Moose", "Dragons" };

        /// <summary>
        /// The order of the Bind calls also sets the section numbering: 01 General, 02 Sizes, 03 to
        /// 10 for the herds, 11 Client, 12 Well Fed.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // One shared attributes object marks the gameplay settings as admin-only; the "11 -
            // Client" entries are bound without it, so each player sets those locally.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            Station = c.Bind("01 - General", "Station", "piece_workbench",
                new ConfigDescription("Crafting station that has to be near to build the feeding stations (prefab name, empty for none).",
                    null, admin));
            GroundFeeding = c.Bind("01 - General", "TameAnimalsEatFromGround", GroundFood.Always,
                new ConfigDescription("Where tame animals still eat food lying on the ground. Always: like vanilla, as well as at their filled feeding stations. " +
                    "WhenFollowing: only companions that follow you, animals at home eat at their stations only. Never: only at their feeding stations. Wild animals are always tamed with food on the ground.",
                    null, admin));
            WildEatFromTroughs = c.Bind("01 - General", "WildAnimalsEatFromStations", false,
                new ConfigDescription("Wild animals being tamed also eat at feeding stations. Off: taming needs food thrown on the ground, stations are for your herd.",
                    null, admin));

            // The defaults grow with the tier: 20, 40 and 80 food items, with a reach of 12, 16
            // and 22 m.
            Tiers[0] = BindTier(c, "Small", "the bowls (lox, moose and dragons: the tubs)", 20, 12f, admin);
            Tiers[1] = BindTier(c, "Medium", "the large bowls (lox, moose and dragons: the troughs)", 40, 16f, admin);
            Tiers[2] = BindTier(c, "Large", "troughs, silos and mangers", 80, 22f, admin);

            for (var h = 0; h < Gameplay.Herd.All.Length; h++)
            {
                var herd = Gameplay.Herd.All[h];
                // Two-digit number plus title: h = 0 gives "03 - Hens" and h = 7 gives "10 -
                // Dragons", so the herd sections sort between Sizes and Client.
                var section = (3 + h).ToString("00") + " - " + HerdSections[h];
                herd.Animals = c.Bind(section, "Animals", herd.DefaultAnimals,
                    new ConfigDescription("Prefab names of the animals that eat at these stations, comma separated, '*' as wildcard. " +
                        "Herds are checked in the order of this file; animals of no herd eat at any station that holds food they like.",
                        null, admin));
                // Each change to an animal list calls Gameplay.Diet.Invalidate, as the config sync
                // handler in Pieces.Init also does.
                herd.Animals.SettingChanged += (_, _) => Gameplay.Diet.Invalidate();
                herd.Portions = c.Bind(section, "PortionsPerMeal", herd.DefaultPortions,
                    new ConfigDescription("Food items one meal takes.", new AcceptableValueRange<int>(1, 20), admin));
                // Stored at the tier's integer index, the same index DefaultRecipes uses; the key
                // is "Recipe" plus the tier name, e.g. RecipeLarge, and the description uses the
                // lowercase name.
                foreach (var tier in new[] { Core.Tier.Small, Core.Tier.Medium, Core.Tier.Large })
                    herd.Recipes[(int)tier] = c.Bind(section, "Recipe" + tier, herd.DefaultRecipes[(int)tier],
                        new ConfigDescription("Build cost of the " + tier.ToString().ToLowerInvariant() +
                            " station, \"Item:amount,Item:amount\".", null, admin));
            }

            ShowFoodInTrough = c.Bind("11 - Client", "ShowFoodInStation", true,
                "Show the stored food lying in the station (off: only the straw bed rises and falls).");
            ShowReach = c.Bind("11 - Client", "ShowReach", true,
                "Show how far a station calls its animals as a circle on the ground: while you place it, while you look at it, " +
                "and around the stations of the same herd while you place another one.");
            // Range 0 to 60 seconds; no admin attribute, so it is a per-player setting.
            ReachAfterFilling = c.Bind("11 - Client", "ReachAfterFilling", 8f,
                new ConfigDescription("Seconds the circle stays after you filled a station.", new AcceptableValueRange<float>(0f, 60f)));

            // The three Well Fed percentages all treat 0 as off, each with its own upper bound:
            // 500, 100 and 200.
            HealingBonus = c.Bind("12 - Well Fed", "HealingBonusPercent", 50,
                new ConfigDescription("Animals whose last meal came from a large station (trough, silo, manger) are well fed: " +
                    "they regain health this many percent faster than vanilla. 0 turns it off.", new AcceptableValueRange<int>(0, 500), admin));
            LoveBonus = c.Bind("12 - Well Fed", "LoveBonusPercent", 25,
                new ConfigDescription("Well fed animals fall in love this many percent more often (vanilla gives a love point on about every second check). " +
                    "0 turns it off.", new AcceptableValueRange<int>(0, 100), admin));
            LuckyBirthBonus = c.Bind("12 - Well Fed", "LuckyBirthBonusPercent", 25,
                new ConfigDescription("Only with the mod Starborn Breeding: a well fed parent's chance of a lucky birth is this many percent higher (1 in 30 becomes 1 in 24). " +
                    "0 turns it off. Without Starborn Breeding this does nothing.", new AcceptableValueRange<int>(0, 200), admin));
        }

        /// <summary>
        /// Both keys come from the tier name, e.g. "Medium" gives MediumCapacity and MediumReach;
        /// the "what" text is inserted into both descriptions.
        /// </summary>
        private static PerTier BindTier(ConfigFile c, string tier, string what, int capacity, float reach, ConfigurationManagerAttributes admin) =>
            new PerTier
            {
                Capacity = c.Bind("02 - Sizes", tier + "Capacity", capacity,
                    new ConfigDescription("How many food items fit in " + what + ".", new AcceptableValueRange<int>(1, 1000), admin)),
                Reach = c.Bind("02 - Sizes", tier + "Reach", reach,
                    new ConfigDescription("Hungry animals within this distance (m) come to eat at " + what + ".", new AcceptableValueRange<float>(2f, 60f), admin)),
            };
    }

    /// <summary>
    /// Holds the English and German texts and looks them up through the game's Localization.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// One row per herd, keyed by the prefab id passed to Gameplay.Herd.Get; names and namesDe
        /// list the three station names in tier order Small, Medium, Large.
        /// </summary>
        private static readonly (string prefab, string en, string de, string stations, string stationsDe, string[] names, string[] namesDe)[] Herds = {
            ("hen", "hens", "Hühner", "hen stations", "Hühner-Futterstellen",
                new[] { "Hen Bowl", "Large Hen Bowl", "Grain Silo" }, new[] { "Hühnernapf", "Großer Hühnernapf", "Körnersilo" }),
            ("boar", "boars", "Eber", "boar stations", "Eber-Futterstellen",
                new[] { "Boar Bowl", "Large Boar Bowl", "Boar Feed Silo" }, new[] { "Ebernapf", "Großer Ebernapf", "Eber-Futtersilo" }),
            ("wolf", "wolves and Wolfborn", "Wölfe und Wolfborn", "wolf stations", "Wolfs-Futterstellen",
                new[] { "Wolf Bowl", "Large Wolf Bowl", "Wolf Trough" }, new[] { "Wolfsnapf", "Großer Wolfsnapf", "Wolfstrog" }),
            ("bear", "bears", "Bären", "bear stations", "Bären-Futterstellen",
                new[] { "Bear Bowl", "Large Bear Bowl", "Bear Trough" }, new[] { "Bärennapf", "Großer Bärennapf", "Bärentrog" }),
            ("asksvin", "asksvin", "Asksvin", "asksvin stations", "Asksvin-Futterstellen",
                new[] { "Asksvin Bowl", "Large Asksvin Bowl", "Asksvin Trough" }, new[] { "Asksvin-Napf", "Großer Asksvin-Napf", "Asksvin-Trog" }),
            ("lox", "lox", "Lox", "lox stations", "Lox-Futterstellen",
                new[] { "Lox Tub", "Lox Trough", "Lox Manger" }, new[] { "Lox-Zuber", "Lox-Trog", "Lox-Krippe" }),
            ("moose", "moose", "Elche", "moose stations", "Elch-Futterstellen",
                new[] { "Moose Tub", "Moose Trough", "Moose Manger" }, new[] { "Elch-Zuber", "Elchtrog", "Elchkrippe" }),
            ("dragon", "dragons", "Drachen", "dragon stations", "Drachen-Futterstellen",
                new[] { "Dragon Tub", "Dragon Trough", "Great Dragon Trough" }, new[] { "Drachenzuber", "Drachentrog", "Großer Drachentrog" }),
        };

        /// <summary>
        /// Fixed HUD and message texts; their {0}, {1} and {2} placeholders are filled in by T
        /// through string.Format.
        /// </summary>
        private static readonly (string token, string en, string de)[] Texts = {
            ("jotunn_cat_feeding", "Feeding", "Fütterung"),
            ("ft_for", "for {0}", "für {0}"),
            ("ft_eats_at", "eats at {0}", "frisst an {0}"),
            ("ft_empty", "Empty", "Leer"),
            ("ft_stock", "Food {0}/{1}", "Futter {0}/{1}"),
            ("ft_portions", "{0} per meal", "{0} pro Mahlzeit"),
            ("ft_eats", "Eats: {0}", "Frisst: {0}"),
            ("ft_more", "+{0} more", "+{0} weitere"),
            ("ft_reach", "reach {0} m", "Reichweite {0} m"),
            ("ft_holds", "holds {0}", "fasst {0}"),
            ("ft_wellfed", "Well fed", "Wohlgenährt"),
            ("ft_bonus_heal", "heals {0}% faster", "heilt {0} % schneller"),
            ("ft_bonus_love", "in love {0}% more often", "{0} % öfter verliebt"),
            ("ft_bonus_luck", "lucky births +{0}%", "Glücksgeburt +{0} %"),
            ("ft_an_heal", "heals faster", "heilt schneller"),
            ("ft_an_love", "in love more often", "öfter verliebt"),
            ("ft_an_luck", "luckier births", "mehr Geburtsglück"),
            ("ft_nearby", "Nearby", "In der Nähe"),
            ("ft_hungry", "{0} hungry", "{0} hungrig"),
            ("ft_fed", "fed", "satt"),
            ("ft_nothing_for", "nothing they eat", "nichts, was sie fressen"),
            ("ft_fill", "Fill with fodder", "Futter einfüllen"),
            ("ft_fill_all", "also cooked food", "auch Gekochtes"),
            ("ft_msg_added", "Put in: {0} ({1}/{2})", "Eingefüllt: {0} ({1}/{2})"),
            ("ft_msg_full", "The {0} is full.", "{0}: voll."),
            ("ft_msg_nofodder", "You only carry cooked food for this – it goes in with {0}.", "Du trägst dafür nur Gekochtes – das füllst du mit {0} ein."),
            ("ft_msg_nofood", "You carry nothing {0} eat.", "Du trägst nichts, was {0} fressen."),
            ("ft_msg_wrongfood", "No animal that eats here likes {0}.", "Kein Tier, das hier frisst, mag {0}."),
        };

        /// <summary>
        /// Registers the English and German texts: the HUD strings, the herd names and the station names
        /// and descriptions.
        /// </summary>
        public static void Register()
        {
            // Keys are stored without the "$" prefix; T and the PieceConfig names add it when they
            // look a text up.
            var en = new System.Collections.Generic.Dictionary<string, string>();
            var de = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var (token, e, d) in Texts) { en[token] = e; de[token] = d; }
            foreach (var h in Herds)
            {
                var herd = Gameplay.Herd.Get(h.prefab);
                // Per-herd keys are ft_herd_<prefab> and ft_stations_<prefab>, e.g. ft_herd_wolf
                // holds "wolves and Wolfborn".
                en["ft_herd_" + h.prefab] = h.en; de["ft_herd_" + h.prefab] = h.de;
                en["ft_stations_" + h.prefab] = h.stations; de["ft_stations_" + h.prefab] = h.stationsDe;
                for (var t = 0; t < 3; t++)
                {
                    // The station name goes under the herd's token for the tier, the same token
                    // AddOne uses with a "$" as the piece Name, and its description goes under
                    // that token plus "_desc".
                    var token = herd.Token((Core.Tier)t);
                    en[token] = h.names[t]; de[token] = h.namesDe[t];
                    // The description template follows the model style of the tier; only a name
                    // ending in "Tub" turns the Bowl text into the tub wording, so "Lox Tub" gets
                    // it and "Hen Bowl" does not.
                    var style = StyleText(herd.StyleOf((Core.Tier)t), h.names[t].EndsWith("Tub"));
                    // The template's {0} takes the herd's plural name: the Trough template with
                    // "bears" gives "A plank trough on trestles for bears."
                    en[token + "_desc"] = string.Format(style.Item1, h.en);
                    de[token + "_desc"] = string.Format(style.Item2, h.de);
                }
            }
            // Both tables are added to Jotunn's localization under the language names English and
            // German.
            var localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("English", en);
            localization.AddTranslation("German", de);
        }

        /// <summary>
        /// Returns an English and a German template for a model style; any style that no case
        /// matches gets the meat trough text.
        /// </summary>
        private static (string, string) StyleText(Visual.Style style, bool tub) {
            switch (style) {
                case Visual.Style.Bowl: return tub ? ("A staved wooden tub for {0}.", "Ein Holzzuber aus Dauben für {0}.")
                                                   : ("A small staved bowl for {0}.", "Ein kleiner Napf aus Dauben für {0}.");
                case Visual.Style.WideBowl: return ("A wide bowl with iron handles for {0}.", "Ein breiter Napf mit Eisengriffen für {0}.");
                case Visual.Style.Trough: return ("A plank trough on trestles for {0}.", "Ein Bohlentrog auf Böcken für {0}.");
                case Visual.Style.Silo: return ("A feed silo for {0}: the feed trickles out into the tray at its foot.", "Ein Futtersilo für {0}: Das Futter rieselt unten in die Schale nach.");
                case Visual.Style.Manger: return ("A heavy double-sided manger with a hay rack for {0}.", "Eine schwere, beidseitige Krippe mit Heuraufe für {0}.");
                default: return ("A heavy iron-bound meat trough for {0}.", "Ein schwerer, eisenbeschlagener Fleischtrog für {0}.");
            }
        }

        /// <summary>
        /// Localizes "$" + token when the game's Localization exists, otherwise returns the bare
        /// token. Args are then formatted in, e.g. T("ft_stock", 3, 20) gives "Food 3/20" in
        /// English. A text whose placeholders string.Format rejects is returned unformatted instead
        /// of throwing.
        /// </summary>
        public static string T(string token, params object[] args)
        {
            var text = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            if (args == null || args.Length == 0) return text;
            try { return string.Format(text, args); }
            catch (System.FormatException) { return text; }
        }

        /// <summary>
        /// A translation the mod does not own, looked up under exactly the given name; what is not there
        /// stays what it says.
        /// </summary>
        public static string L(string token)
            => Localization.instance != null ? Localization.instance.Localize(token) : token;
    }

    /// <summary>
    /// Builds, registers and updates the hammer pieces: one per herd and tier.
    /// </summary>
    public static class Pieces
    {
        /// <summary>
        /// The order in which Add builds the three pieces of each herd.
        /// </summary>
        public static readonly Core.Tier[] Tiers = { Core.Tier.Small, Core.Tier.Medium, Core.Tier.Large };

        /// <summary>
        /// Every station piece is cloned from this vanilla prefab; Reskin then removes its children
        /// and colliders.
        /// </summary>
        private const string BasePrefab = "wood_beam";
        /// <summary>
        /// Lang registers a jotunn_cat_feeding text whose English value is this same word.
        /// </summary>
        public const string Category = "Feeding";

        /// <summary>
        /// The recipe the settings demand, or the built-in one if they demand garbage.
        /// </summary>
        private static System.Collections.Generic.List<Jotunn.Configs.RequirementConfig> RecipeOf(Gameplay.Herd herd, Core.Tier tier)
        {
            // A setting that parses to nothing, e.g. "" or "Wood:0", falls back to the herd's
            // default recipe. A partly valid one such as "Wood:10,Stone:x" keeps only Wood 10 and
            // logs the bad part.
            var token = herd.Token(tier);
            var r = ParseRecipe(herd.Recipes[(int)tier].Value, token);
            if (r.Count > 0) return r;
            FeedingTroughsPlugin.Log.LogWarning("No valid entry in the recipe of " + token + "; using the default.");
            return ParseRecipe(herd.DefaultRecipes[(int)tier], token);
        }

        /// <summary>
        /// Keyed by piece prefab name and filled by AddOne; a value is null when RenderIcon is
        /// skipped or fails.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, Sprite> Icons = new System.Collections.Generic.Dictionary<string, Sprite>();
        /// <summary>
        /// Each piece AddOne cloned successfully, with its herd and tier, so ApplyConfig can
        /// rebuild its requirements later.
        /// </summary>
        private static readonly System.Collections.Generic.List<(GameObject prefab, Gameplay.Herd herd, Core.Tier tier)> Registered = new System.Collections.Generic.List<(GameObject, Gameplay.Herd, Core.Tier)>();

        /// <summary>
        /// Harmony postfix on Game.Start that reapplies the settings once a world starts.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class ApplyOnWorldStart
        {
            private static void Postfix() => ApplyConfig();
        }

        /// <summary>
        /// Must run after Cfg.Bind, because it subscribes to the bound entries' events; the pieces
        /// themselves are created later, in Add.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            // After a config sync both the pieces and the diet data are refreshed, since the
            // synced recipes and animal lists may differ from the local ones.
            SynchronizationManager.OnConfigurationSynchronized += (_, _) => { ApplyConfig(); Gameplay.Diet.Invalidate(); };
            Cfg.Station.SettingChanged += (_, _) => ApplyConfig();
            foreach (var herd in Gameplay.Herd.All)
                foreach (var entry in herd.Recipes) entry.SettingChanged += (_, _) => ApplyConfig();
        }

        /// <summary>
        /// Applies the recipe and crafting station settings to the registered pieces. It runs on world start,
        /// after a config sync and on change. Everything is skipped until the item database is there.
        /// </summary>
        public static void ApplyConfig()
        {
            // Item lookups need a filled ObjectDB; until then, e.g. at the main menu, the call
            // does nothing and a later trigger such as Game.Start applies the settings.
            var db = ObjectDB.instance;
            if (db == null || db.m_items.Count == 0) return;

            foreach (var (prefab, herd, tier) in Registered)
            {
                try
                {
                    // A prefab that Unity has destroyed compares equal to null and is skipped.
                    var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null) continue;

                    // The list is built from scratch each time, so a changed setting replaces the
                    // old recipe instead of adding to it.
                    var resources = new System.Collections.Generic.List<Piece.Requirement>();
                    foreach (var req in RecipeOf(herd, tier))
                    {
                        // An item name that ObjectDB doesn't know is logged and left out; the
                        // other items still count.
                        var item = db.GetItemPrefab(req.Item)?.GetComponent<ItemDrop>();
                        if (item == null) FeedingTroughsPlugin.Log.LogWarning(prefab.name + " recipe: unknown item '" + req.Item + "'.");
                        else resources.Add(new Piece.Requirement { m_resItem = item, m_amount = req.Amount, m_recover = true });
                    }
                    // If no item resolved at all, the piece keeps its current resources instead of
                    // becoming free to build.
                    if (resources.Count > 0) piece.m_resources = resources.ToArray();

                    // A null setting is treated as empty, and empty removes the station
                    // requirement.
                    var station = (Cfg.Station.Value ?? "").Trim();
                    if (station.Length == 0)
                        piece.m_craftingStation = null;
                    else
                    {
                        // A station name that ZNetScene can't resolve to a CraftingStation leaves
                        // the previous station in place and logs a warning.
                        var sprefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(station) : null;
                        var cs = sprefab != null ? sprefab.GetComponent<CraftingStation>() : null;
                        if (cs != null) piece.m_craftingStation = cs;
                        else FeedingTroughsPlugin.Log.LogWarning(prefab.name + ": unknown crafting station '" + station + "'.");
                    }
                }
                catch (System.Exception e) { FeedingTroughsPlugin.Log.LogWarning("Could not apply the recipe of " + prefab?.name + ": " + e.Message); }
            }

            // Refreshes the local player's list of available pieces so the new costs and station
            // rules show at once.
            if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateAvailablePiecesList();
        }

        /// <summary>
        /// Registers the station pieces as custom pieces cloned from wood_beam, once PrefabManager
        /// announces that the vanilla prefabs are available.
        /// </summary>
        private static void Add()
        {
            // The finally block unsubscribes Add even after an error, so the pieces are registered
            // at most once, even if the event fires again.
            try
            {
                // These shared Init calls run ahead of every AddOne.
                Visual.Mats.Init();
                Gameplay.Effects.Init();
                Visual.ReachRing.Init();
                // An exception stops the remaining herds and tiers; pieces added before it stay
                // registered.
                foreach (var herd in Gameplay.Herd.All)
                    foreach (var tier in Tiers)
                        AddOne(herd, tier);
            }
            catch (System.Exception e) { FeedingTroughsPlugin.Log.LogError("Could not register the feeding stations: " + e); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= Add; }
        }

        /// <summary>
        /// Creates a new model from the herd's style, scale and dark flag for this tier; AddOne
        /// makes one per piece.
        /// </summary>
        internal static Visual.TroughModel Model(Gameplay.Herd herd, Core.Tier tier) =>
            Visual.TroughModel.Create(herd.StyleOf(tier), herd.Scales[(int)tier], herd.Dark);

        private static void AddOne(Gameplay.Herd herd, Core.Tier tier)
        {
            var token = herd.Token(tier);
            var visual = Model(herd, tier);
            // The icon is rendered from the model before Reskin moves the model into the prefab;
            // on a headless server it is null.
            Icons[herd.Prefab(tier)] = RenderIcon(visual, herd, 128);
            // Name and Description are "$" tokens that resolve to the texts Lang.Register adds.
            var cfg = new PieceConfig
            {
                Name = "$" + token,
                Description = "$" + token + "_desc",
                PieceTable = "Hammer",
                Category = Category,
                CraftingStation = (Cfg.Station.Value ?? "").Trim(),
                Icon = Icons[herd.Prefab(tier)],
            };
            // Requirements come from the current setting, or from the default if that parses
            // empty; ApplyConfig later resolves them to item prefabs.
            foreach (var req in RecipeOf(herd, tier)) cfg.AddRequirement(req);
            // Clones BasePrefab under the herd's prefab name for this tier.
            var maker = new CustomPiece(herd.Prefab(tier), BasePrefab, cfg);
            // If cloning failed, the model is destroyed because no piece will hold it, and nothing
            // is registered.
            if (maker.PiecePrefab == null)
            {
                FeedingTroughsPlugin.Log.LogError("Cloning " + BasePrefab + " failed; no " + token + ".");
                Object.Destroy(visual.gameObject);
                return;
            }
            Reskin(maker.PiecePrefab, visual, herd, tier);
            // With an empty or whitespace setting the piece needs no crafting station, the same
            // rule ApplyConfig applies.
            if (string.IsNullOrWhiteSpace(Cfg.Station.Value)) maker.Piece.m_craftingStation = null;
            PieceManager.Instance.AddPiece(maker);
            // Only pieces that were built and handed to PieceManager are added, so ApplyConfig
            // never sees a failed clone.
            Registered.Add((maker.PiecePrefab, herd, tier));
        }

        /// <summary>
        /// Replaces the inherited post model with the filling model, adds a collider and the station component.
        /// </summary>
        private static void Reskin(GameObject prefab, Visual.TroughModel visual, Gameplay.Herd herd, Core.Tier tier)
        {
            // Children are destroyed from the last index down so that each removal leaves the
            // indices still to visit unchanged; DestroyImmediate removes them, and the colliders
            // below, at once.
            var root = prefab.transform;
            for (var i = root.childCount - 1; i >= 0; i--) Object.DestroyImmediate(root.GetChild(i).gameObject);
            foreach (var col in prefab.GetComponents<Collider>()) Object.DestroyImmediate(col);

            // With worldPositionStays false, the model is attached in local space; its position
            // and rotation are then reset so it sits exactly on the piece's origin.
            visual.transform.SetParent(root, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // Recursively gives the model and all its children the prefab's layer.
            SetLayer(visual.gameObject, prefab.layer);
            Visual.ReachRing.Attach(prefab, Cfg.For(tier).Reach.Value);

            // One box collider per box of the herd's shape for this tier, replacing the inherited
            // colliders removed above.
            var shape = herd.Shape(tier);
            foreach (var b in shape.Colliders)
            {
                var box = prefab.AddComponent<BoxCollider>();
                box.center = b.center;
                box.size = b.size;
            }

            // m_new, m_worn and m_broken all reference the same model object, so each wear state
            // shows it; health comes from the herd's shape for this tier.
            var wnt = prefab.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_new = visual.gameObject;
                wnt.m_worn = visual.gameObject;
                wnt.m_broken = visual.gameObject;
                wnt.m_health = shape.Health;
                wnt.m_noRoofWear = true;
                wnt.m_fragmentRoots = null;
            }

            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                // The piece may stand on built floors as well as the ground, but not in water or
                // in dungeons.
                piece.m_groundOnly = false;
                piece.m_noInWater = true;
                piece.m_allowedInDungeons = false;
            }

            // The station component learns its herd id and tier here, on the prefab, so every
            // placed copy carries them.
            var station = prefab.AddComponent<Gameplay.FeedingStation>();
            station.HerdId = herd.Id;
            station.Tier = tier;
        }

        /// <summary>
        /// Sets the layer on the object and, recursively, on all its descendants.
        /// </summary>
        private static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform c in go.transform) SetLayer(c.gameObject, layer);
        }

        /// <summary>
        /// Renders a copy of the station model, filled with the herd's icon food, as a build menu icon of
        /// px by px pixels. None when headless or when rendering fails.
        /// </summary>
        internal static Sprite RenderIcon(Visual.TroughModel visual, Gameplay.Herd herd, int px)
        {
            // Nothing is rendered without graphics, so headless servers get no icon.
            if (GUIManager.IsHeadless()) return null;
            GameObject holder = null;
            try
            {
                // Works on a copy placed at the origin with unit scale, so the model that goes
                // into the prefab is neither moved nor filled.
                holder = Object.Instantiate(visual.gameObject);
                holder.transform.position = Vector3.zero;
                holder.transform.rotation = Quaternion.identity;
                holder.transform.localScale = Vector3.one;
                var model = holder.GetComponent<Visual.TroughModel>();
                // Bind runs before ShowFill; the copy is then shown 70% full, with 5 of each of
                // the herd's icon foods.
                model.Bind();
                var food = new System.Collections.Generic.List<Core.Larder.Entry>();
                foreach (var name in herd.IconFood) food.Add(new Core.Larder.Entry(name, 5));
                model.ShowFill(0.7f, food);
                // The rotation first turns the copy 150 degrees about the vertical axis and then
                // tilts it 28 degrees about the x axis; the render is not cached.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(holder)
                {
                    Rotation = Quaternion.Euler(28f, 0f, 0f) * Quaternion.Euler(0f, 150f, 0f),
                    Width = px,
                    Height = px,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
            }
            catch (System.Exception e)
            {
                FeedingTroughsPlugin.Log.LogWarning("Icon rendering failed: " + e.Message);
                return null;
            }
            finally { if (holder != null) Object.DestroyImmediate(holder); }
        }

        /// <summary>
        /// Splits the text at commas or semicolons into "Item:amount" pairs, e.g. "Wood:10;
        /// Stone:4" gives Wood 10 and Stone 4 after trimming. A part with more or fewer than one
        /// colon, a non-numeric or non-positive amount, or an empty item name is logged and
        /// skipped. Each valid pair is recoverable and has no per-level amount.
        /// </summary>
        public static System.Collections.Generic.List<Jotunn.Configs.RequirementConfig> ParseRecipe(string recipe, string what)
        {
            var result = new System.Collections.Generic.List<Jotunn.Configs.RequirementConfig>();
            if (string.IsNullOrWhiteSpace(recipe)) return result;
            foreach (var part in recipe.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var seg = part.Split(':');
                if (seg.Length == 2 && int.TryParse(seg[1].Trim(), out var amount) && amount > 0 && seg[0].Trim().Length > 0)
                    result.Add(new Jotunn.Configs.RequirementConfig(seg[0].Trim(), amount, 0, true));
                else
                    FeedingTroughsPlugin.Log.LogWarning("Ignoring invalid recipe entry '" + part + "' for " + what + ".");
            }
            // Empty when the input is blank or no part was valid; RecipeOf then falls back to the
            // default recipe.
            return result;
        }
    }
}
