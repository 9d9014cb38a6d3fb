using System;
using System.Collections.Generic;
using System.Linq;

namespace FeedingTroughs.Core
{
    // The food a station holds, kept in the ZDO as "Item:count;Item:count".
    public sealed class Larder
    {
        public readonly struct Entry
        {
            public readonly string Item;
            public readonly int Count;

            public Entry(string item, int count)
            {
                Item = item;
                Count = count;
            }
        }

        private readonly List<Entry> _entries = new List<Entry>();

        public IReadOnlyList<Entry> Entries => _entries;
        public int Total => _entries.Sum(e => e.Count);
        public bool IsEmpty => Total == 0;

        public int Space(int capacity) => Math.Max(0, capacity - Total);

        public static Larder Parse(string text)
        {
            var l = new Larder();
            foreach (var e in ParseMeal(text)) l.Put(e.Item, e.Count);
            return l;
        }

        public string Serialize() => FormatMeal(_entries);

        // Parts that are not "Item:count" with a positive count are skipped.
        public static List<Entry> ParseMeal(string text)
        {
            var list = new List<Entry>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var part in text.Split(';'))
            {
                int colon = part.LastIndexOf(':');
                if (colon <= 0) continue;
                var item = part.Substring(0, colon).Trim();
                if (item.Length > 0 && int.TryParse(part.Substring(colon + 1), out int n) && n > 0)
                    list.Add(new Entry(item, n));
            }
            return list;
        }

        public static string FormatMeal(IEnumerable<Entry> entries) =>
            string.Join(";", entries.Select(e => e.Item + ":" + e.Count));

        // Adds up to the free space and returns how many went in.
        public int Add(string item, int n, int capacity)
        {
            n = Math.Min(n, Space(capacity));
            if (n <= 0) return 0;
            Put(item, n);
            return n;
        }

        private void Put(string item, int n)
        {
            int i = _entries.FindIndex(e => e.Item == item);
            if (i >= 0) _entries[i] = new Entry(item, _entries[i].Count + n);
            else _entries.Add(new Entry(item, n));
        }

        public void Remove(string item, int n)
        {
            int i = _entries.FindIndex(e => e.Item == item);
            if (i < 0) return;
            int left = _entries[i].Count - n;
            if (left > 0) _entries[i] = new Entry(item, left);
            else _entries.RemoveAt(i);
        }

        // Removes every entry whose item matches, returning what was removed.
        public List<Entry> RemoveWhere(Func<string, bool> match)
        {
            var removed = _entries.Where(e => match(e.Item)).ToList();
            _entries.RemoveAll(e => match(e.Item));
            return removed;
        }

        // The entries, largest first; equal counts keep their stored order.
        public List<Entry> Summary() => _entries.OrderByDescending(e => e.Count).ToList();

        public int Available(Func<string, bool> eats) => _entries.Where(e => eats(e.Item)).Sum(e => e.Count);

        // One meal of the given number of portions from what the animal eats, largest stock first; null when short.
        public List<Entry> PlanMeal(Func<string, bool> eats, int portions)
        {
            if (Available(eats) < portions) return null;
            var meal = new List<Entry>();
            foreach (var e in Summary().Where(e => eats(e.Item)))
            {
                if (portions <= 0) break;
                int n = Math.Min(e.Count, portions);
                meal.Add(new Entry(e.Item, n));
                portions -= n;
            }
            return meal;
        }
    }
}
