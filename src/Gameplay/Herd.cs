/*
 * Holds a fixed table of eight animal herds, each carrying three-slot arrays of default recipes,
 * visual styles and scales, plus default portions, a dark flag and icon foods. Per-tier values are
 * read by casting the tier to an int index into those arrays, so a tier value outside 0–2 would
 * throw. Prefab names and trough shapes are derived from the herd id and tier. A lazily built id
 * lookup serves Get, and Rules folds every herd's configured or default animal list into one
 * HerdRules.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FeedingTroughs.Core;
using FeedingTroughs.Visual;

namespace FeedingTroughs.Gameplay
{
    // A family of animals that shares one set of troughs.
    public sealed class Herd
    {
        // Recipes, styles and scales are given per tier: Small, Medium, Large.
        public static readonly Herd[] All = {
            new Herd("hen", 1, R("Wood:6,Resin:2", "Wood:10,Resin:4", "FineWood:10,Wood:10,BronzeNails:8"),
                S(Style.Bowl, Style.WideBowl, Style.Silo), F(0.6f, 0.6f, 0.72f), false, new[] { "Barley", "BeechSeeds", "Dandelion" }),
            new Herd("boar", 1, R("Wood:8,Resin:2", "Wood:12,Resin:4", "FineWood:12,Wood:12,BronzeNails:10"),
                S(Style.Bowl, Style.WideBowl, Style.Silo), F(0.8f, 0.8f, 0.95f), false, new[] { "Carrot", "Turnip", "Mushroom" }),
            new Herd("wolf", 2, R("FineWood:6,IronNails:4", "FineWood:10,IronNails:6", "FineWood:14,Wood:10,IronNails:10"),
                S(Style.Bowl, Style.WideBowl, Style.Trough), F(0.85f, 0.85f, 1f), false, new[] { "RawMeat", "DeerMeat", "NeckTail" }),
            new Herd("bear", 2, R("Wood:10,Resin:4", "FineWood:10,BronzeNails:6", "FineWood:14,Wood:10,BronzeNails:10"),
                S(Style.Bowl, Style.WideBowl, Style.Trough), F(1f, 1f, 1.15f), false, new[] { "Blueberries" }),
            new Herd("asksvin", 2, R("Blackwood:6,IronNails:4", "Blackwood:10,IronNails:6", "Blackwood:16,IronNails:10,Iron:2"),
                S(Style.Bowl, Style.WideBowl, Style.Trough), F(1f, 1f, 1.1f), true, new[] { "Vineberry", "Fiddleheadfern", "MushroomSmokePuff" }),
            new Herd("lox", 3, R("FineWood:8,IronNails:4", "FineWood:14,IronNails:8", "FineWood:16,RoundLog:8,IronNails:12"),
                S(Style.Bowl, Style.Trough, Style.Manger), F(1.25f, 1.25f, 1f), false, new[] { "Cloudberry", "Barley", "Flax" }),
            new Herd("moose", 3, R("FineWood:8,BronzeNails:4", "FineWood:14,BronzeNails:8", "FineWood:16,RoundLog:8,BronzeNails:12"),
                S(Style.Bowl, Style.Trough, Style.Manger), F(1.15f, 1.15f, 1f), false, new[] { "Lingonberry" }),
            new Herd("dragon", 3, R("FineWood:10,Iron:2", "FineWood:16,Iron:4", "FineWood:24,RoundLog:10,Iron:8"),
                S(Style.Bowl, Style.Trough, Style.DragonTrough), F(1.4f, 1.4f, 1.2f), true, new[] { "SerpentMeat", "LoxMeat" })
        };

        public readonly string Id;
        public readonly string DefaultAnimals;
        public readonly int DefaultPortions;
        public readonly string[] DefaultRecipes;
        internal readonly Style[] Styles;
        public readonly float[] Scales;
        public readonly bool Dark;
        public readonly string[] IconFood;

        public ConfigEntry<string> Animals;
        public ConfigEntry<int> Portions;
        /// <summary>
        /// One config slot per tier, in the same index order as DefaultRecipes; the entries start
        /// null.
        /// </summary>
        public readonly ConfigEntry<string>[] Recipes = new ConfigEntry<string>[3];

        private Herd(string id, int portions, string[] recipes, Style[] styles, float[] scales, bool dark, string[] iconFood)
        {
            Id = id;
            // The default animal list is looked up from HerdRules by id rather than passed in.
            DefaultAnimals = HerdRules.DefaultAnimals(id);
            DefaultPortions = portions;
            DefaultRecipes = recipes;
            Styles = styles;
            Scales = scales;
            Dark = dark;
            IconFood = iconFood;
        }

        /// <summary>
        /// Builds the name from the id and the lowercased tier name, so the wolf herd at a tier
        /// named Large gives "piece_ft_wolf_large".
        /// </summary>
        public string Prefab(Tier t)
        {
            return "piece_ft_" + Id + "_" + t.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// The token is the prefab name itself.
        /// </summary>
        public string Token(Tier t)
        {
            return Prefab(t);
        }

        internal Style StyleOf(Tier t)
        {
            return Styles[(int)t];
        }

        /// <summary>
        /// Takes the base shape for this tier's style and scales it, so the lox herd's third tier
        /// is a Manger at scale 1.
        /// </summary>
        internal TroughShape Shape(Tier t)
        {
            return TroughShape.For(Styles[(int)t]).Scaled(Scales[(int)t]);
        }

        private static Style[] S(Style a, Style b, Style c)
        {
            return new[] { a, b, c };
        }

        private static float[] F(float a, float b, float c)
        {
            return new[] { a, b, c };
        }

        private static string[] R(string a, string b, string c)
        {
            return new[] { a, b, c };
        }

        /// <summary>
        /// Filled on the first Get call, not at type load.
        /// </summary>
        private static readonly Dictionary<string, Herd> ById = new Dictionary<string, Herd>();

        public static Herd Get(string id)
        {
            // Since All is never empty, this fill runs once; an entry with a repeated id would
            // overwrite the earlier one.
            if (ById.Count == 0)
            {
                foreach (var h in All)
                {
                    ById[h.Id] = h;
                }
            }

            Herd h2;
            // A null or unknown id yields null.
            return id != null && ById.TryGetValue(id, out h2) ? h2 : null;
        }

        public static HerdRules Rules()
        {
            var r = new HerdRules();
            foreach (var h in All)
            {
                // Animals stays null until a config entry is assigned, so the herd's default list
                // is used until then.
                r.Add(h.Id, h.Animals != null ? h.Animals.Value : h.DefaultAnimals);
            }

            return r;
        }
    }
}
