using Jotunn.Managers;

using UnityEngine;



namespace FeedingTroughs.Gameplay;



/// <summary>

///   The effect of putting one more portion in a trough – borrowed from vanilla rather than shipped: the

///   cooking station's, or else the fermenter's.

/// </summary>

internal static class Effects

{

  private static EffectList _add;

  public static void Init()

  {

    var cooking = PrefabManager.Instance.GetPrefab("piece_cookingstation");

    var brewery = PrefabManager.Instance.GetPrefab("fermenter");

    _add = cooking != null ? cooking.GetComponent<CookingStation>()?.m_addEffect : null;

    // Falls back to the fermenter when the cooking station is missing or has no effect prefabs.
    if (_add == null || _add.m_effectPrefabs.Length == 0) _add = brewery != null ? brewery.GetComponent<Fermenter>()?.m_addedEffects : null;

  }

  /// <summary>
  /// Does nothing if neither effect was found or Init has not run.
  /// </summary>
  public static void Add(Vector3 at) => _add?.Create(at, Quaternion.identity);

}
