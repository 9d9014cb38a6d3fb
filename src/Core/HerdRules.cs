/*
 * Assigns animal prefab names to herds by case-insensitive name patterns: Add turns a comma list
 * into trimmed patterns, Match tests a name against each herd's patterns in turn, and
 * DefaultAnimals gives the built-in list for a herd id, in the form Add expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FeedingTroughs.Core
{
    // Which herd an animal belongs to: herds are checked in the order they were added, the first whose list
    // names the prefab wins; '*' matches any run of characters.
    public sealed class HerdRules
    {
        private readonly List<(string herd, string[] patterns)> _herds = new List<(string, string[])>();

        public void Add(string herdId, string animals)
        {
            var patterns = (animals ?? "").Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
            _herds.Add((herdId, patterns));
        }

        public string Match(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (var (herd, patterns) in _herds)
                if (patterns.Any(p => Matches(p, prefab))) return herd;
            return null;
        }

        private static bool Matches(string pattern, string name)
        {
            // Splitting on '*' gives the fixed pieces: "Wolfborn*" gives "Wolfborn" and "", so any
            // name starting with Wolfborn matches, and "*" alone gives two empty pieces, which
            // match every name.
            var parts = pattern.Split('*');
            if (parts.Length == 1) return string.Equals(pattern, name, StringComparison.OrdinalIgnoreCase);
            int at = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                if (i == 0)
                {
                    if (!name.StartsWith(part, StringComparison.OrdinalIgnoreCase)) return false;
                    // The first piece anchors the start. The last piece must end the name without
                    // overlapping text already consumed, so "ab*ba" rejects "aba": after "ab" only
                    // one character is left for "ba".
                    at = part.Length;
                }
                else if (i == parts.Length - 1)
                    return name.Length - at >= part.Length && name.EndsWith(part, StringComparison.OrdinalIgnoreCase);
                else
                {
                    // Middle pieces are searched left to right, each after the end of the previous
                    // one, and the earliest occurrence is taken.
                    int found = name.IndexOf(part, at, StringComparison.OrdinalIgnoreCase);
                    if (found < 0) return false;
                    at = found + part.Length;
                }
            }
            return true;
        }

        public static string DefaultAnimals(string herdId)
        {
            switch (herdId)
            {
                case "hen": return "Hen,Chicken";
                case "boar": return "Boar,Boar_piggy";
                case "wolf": return "Wolf,Wolf_cub,Wolfborn*";
                case "bear": return "Bjorn*,Unbjorn*";
                case "asksvin": return "Asksvin,Asksvin_hatchling";
                case "lox": return "Lox,Lox_Calf";
                case "moose": return "Moose*";
                case "dragon": return "Dragon_*";
                default: return "";
            }
        }
    }
}
