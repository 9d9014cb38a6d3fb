/*
 * Reads every prefab in the scene that has Tameable, MonsterAI and Character with a non-empty
 * consume list, and keeps one entry per animal, the combined foods of each herd, and the set of
 * items any animal eats. Every public lookup calls EnsureBuilt, which rebuilds only when
 * ZNetScene.instance is a different object from the scene last built for, or after Invalidate.
 * FoodNames turns a herd's food prefabs into sorted, localized display names, cached by herd and
 * limit and tied to the build counter. IsPrepared keeps its own cache per ObjectDB of every item
 * produced by a recipe or a cooking station.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using FeedingTroughs.Core;

using Jotunn.Managers;

using UnityEngine;



namespace FeedingTroughs.Gameplay;



/// <summary>

///   Builds, once the scene is up, a table of every animal in the game: which herd it belongs to and which

///   ingredients it will eat. The data already exists in the prefabs (Tameable + MonsterAI consume list); this

///   just reads it instead of copying it.

/// </summary>

public static class Diet

{

  public sealed class Animal

  {

    public string Prefab;

    public string Name;

    public Herd Herd;

    public HashSet<string> Foods;

    /// <summary>
    /// Collider radius times the prefab's X scale, or 0.5 when the prefab has no capsule collider.
    /// </summary>
    public float Radius;

    public float FedSeconds;



    public bool Eats(string item) => Foods.Contains(item);

  }



  private static readonly Dictionary<string, Animal> Animals = new();

  private static readonly Dictionary<Herd, HashSet<string>> FoodsByHerd = new();

  private static readonly HashSet<string> EatenByAny = new();

  /// <summary>
  /// A shared empty set handed out for null or unknown herds; callers must not add to it.
  /// </summary>
  private static readonly HashSet<string> None = new();

  private static ZNetScene _builtFor;



  public static IEnumerable<Animal> All { get { EnsureBuilt(); return Animals.Values; } }

  public static Animal Get(string prefab)

  {

    EnsureBuilt();

    return prefab == null || !Animals.TryGetValue(prefab, out var a) ? null : a;

  }

  public static HashSet<string> FoodsFor(Herd herd)

  {

    EnsureBuilt();

    return herd == null || !FoodsByHerd.TryGetValue(herd, out var f) ? None : f;

  }

  public static bool Accepts(Herd herd, string item) => item != null && FoodsFor(herd).Contains(item);

  public static bool IsFodder(string item) { EnsureBuilt(); return item != null && EatenByAny.Contains(item); }



  public static IEnumerable<Animal> Members(Herd herd) => All.Where(a => a.Herd == herd);



  /// <summary>A prepared dish, as opposed to a raw ingredient – drawn differently.</summary>

  private static HashSet<string> _prepared;

  private static ObjectDB _preparedFor;

  public static bool IsPrepared(string item)

  {

    var db = ObjectDB.instance;

    if (db == null || item == null) return false;

    // The set is rebuilt whenever ObjectDB.instance is a different object from the one it was
    // built for.
    if (_prepared == null || _preparedFor != db)

    {

      _preparedFor = db;

      _prepared = new HashSet<string>();

      foreach (var r in db.m_recipes) if (r != null && r.m_item != null) _prepared.Add(r.m_item.gameObject.name);

      // modded stations too, which the vanilla recipe list doesn't cover

      foreach (var go in ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : Enumerable.Empty<GameObject>())

      {

        var cs = go != null ? go.GetComponent<CookingStation>() : null;

        if (cs == null) continue;

        foreach (var c in cs.m_conversion) if (c?.m_to != null) _prepared.Add(c.m_to.gameObject.name);

      }

    }

    return _prepared.Contains(item);

  }



  /// <summary>Forces a rebuild, so prefabs added by other mods are counted.</summary>

  public static void Invalidate() => _builtFor = null;



  private static void EnsureBuilt()

  {

    var scene = ZNetScene.instance;

    // With no scene nothing is built and lookups see whatever the tables last held, which is empty
    // before the first build.
    if (scene == null || _builtFor == scene) return;

    _builtFor = scene;

    Build(scene, Herd.Rules());

  }



  private static int _builds;



  private static void Build(ZNetScene scene, HerdRules rules)

  {

    // Bumping the counter makes FoodNames ignore every cached entry from the previous build.
    _builds++;

    Animals.Clear();

    FoodsByHerd.Clear();

    EatenByAny.Clear();

    // Every known herd is seeded with an empty set, so herds without animals still have an entry.
    foreach (var h in Herd.All) FoodsByHerd[h] = new HashSet<string>();



    // Distinct drops a prefab that is in both lists; two different prefabs with the same name
    // still collide, and the later one overwrites the earlier.
    foreach (var prefab in scene.m_prefabs.Concat(scene.m_namedPrefabs.Values).Distinct())

    {

      if (prefab == null) continue;

      var tame = prefab.GetComponent<Tameable>();

      var ai = prefab.GetComponent<MonsterAI>();

      var ch = prefab.GetComponent<Character>();

      if (tame == null || ai == null || ch == null || ai.m_consumeItems == null) continue;



      var foods = new HashSet<string>(ai.m_consumeItems.Where(i => i != null).Select(i => i.gameObject.name));

      // A consume list holding only null entries counts as empty and the prefab is skipped.
      if (foods.Count == 0) continue;

      var col = prefab.GetComponent<CapsuleCollider>();

      // The absolute value keeps a mirrored prefab, with negative X scale, from giving a negative
      // radius.
      var scale = Mathf.Abs(prefab.transform.localScale.x);

      var a = new Animal

      {

        Prefab = prefab.name,

        Name = ch.m_name,

        Herd = Herd.Get(rules.Match(prefab.name)),

        Foods = foods,

        Radius = col != null ? col.radius * scale : 0.5f,

        FedSeconds = tame.m_fedDuration

      };

      Animals[prefab.name] = a;

      EatenByAny.UnionWith(foods);

      // An animal matching no herd rule still goes into Animals and EatenByAny, but into no herd's
      // food set.
      if (a.Herd != null) FoodsByHerd[a.Herd].UnionWith(foods);

    }

    FeedingTroughsPlugin.Log.LogInfo("Diets: " + string.Join(", ", All.GroupBy(a => a.Herd?.Id ?? "no herd").OrderBy(g => g.Key).Select(g => g.Key + " [" + string.Join(" ", g.Select(a => a.Prefab)) + "]")));

  }



  /// <summary>All foods of a herd by name, cached per build.</summary>

  private static readonly Dictionary<(Herd, int), (int v, string s)> NamesCache = new();

  public static string FoodNames(Herd herd, int max)

  {

    EnsureBuilt();

    if (herd == null) return "";

    // A cached string is used only if it was stored during the current build.
    if (NamesCache.TryGetValue((herd, max), out var hit) && hit.v == _builds) return hit.s;

    var names = new List<string>();

    var prepared = new List<string>();

    foreach (var f in FoodsFor(herd))

    {

      var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(f) : null;

      var d = go != null ? go.GetComponent<ItemDrop>() : null;

      var n = d != null ? Lang.L(d.m_itemData.m_shared.m_name) : f;

      // Falls back to the prefab name when there is no name or localization leaves an unresolved
      // token starting with $.
      if (string.IsNullOrWhiteSpace(n) || n.StartsWith("$")) n = f;

      // Two prefabs sharing one display name appear only once, in whichever list was reached
      // first.
      if (names.Contains(n) || prepared.Contains(n)) continue;

      (IsPrepared(f) ? prepared : names).Add(n);

    }

    // each list alphabetically in its own right, raw ingredients first

    names.Sort(StringComparer.CurrentCulture);

    prepared.Sort(StringComparer.CurrentCulture);

    var all = names.Concat(prepared).ToList();

    // A max of zero or less means no limit; with seven foods and max 5, the first five names are
    // joined, then an ellipsis and ft_more given the count 2.
    var s = max <= 0 || all.Count <= max ? string.Join(", ", all) : string.Join(", ", all.Take(max)) + ", … (" + Lang.T("ft_more", all.Count - max) + ")";

    // Nothing is cached until ObjectDB has items, so names that fell back to prefab names too
    // early are resolved again on a later call.
    if (ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0) NamesCache[(herd, max)] = (_builds, s);

    return s;

  }

}
