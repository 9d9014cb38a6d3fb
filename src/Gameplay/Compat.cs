/*
 * Hooks into the Starborn Breeding plugin, when it is loaded, so that a parent whose last meal was
 * at a large trough gets better odds of a lucky birth. Look finds the plugin through the BepInEx
 * chainloader and resolves its luck type and two methods by reflection; RollMethod, OneInForMethod
 * and Starborn all go through it. At most one of the two Harmony patches applies: the ExtraStars
 * prefix when that method exists, or else the OneInFor postfix. Both read Parent, which has to be
 * set before the roll for any bonus to apply, and both record the old and new odds in LastLuck.
 */
using System;

using System.Reflection;



using BepInEx.Bootstrap;



using HarmonyLib;



namespace FeedingTroughs.Gameplay;



/// <summary>

///   Starborn Breeding: we borrow its own rolls, so a well fed parent is luckier, with no second copy of

///   that randomness.

/// </summary>

public static class Compat

{

  public const string StarbornGuid = "zap.starbornbreeding";



  internal static Procreation Parent;

  internal static (float Normal, float Lucky) LastLuck;



  private static Type _luck;

  private static MethodBase _roll, _oneInFor;

  private static bool _looked, _told;



  private static void Look()

  {

    // The flag is set before the search, so a missing plugin, type or method is looked for only
    // once; later calls just return the cached nulls.
    if (_looked) return;

    _looked = true;

    if (Chainloader.PluginInfos.TryGetValue(StarbornGuid, out var info) && info.Instance != null)

    {

      _luck = info.Instance.GetType().Assembly.GetType("StarbornBreeding.Core.Luck");

      if (_luck != null)

      {

        // The four parameter types select one overload; if the signature differs, _roll stays null
        // and the OneInFor patch can take over.
        _roll = AccessTools.Method(_luck, "ExtraStars", new[] { typeof(int), typeof(bool), typeof(int), typeof(Func<double>) });

        _oneInFor = AccessTools.Method(_luck, "OneInFor");

      }

    }

  }



  internal static MethodBase RollMethod() { Look(); return _roll; }

  internal static MethodBase OneInForMethod() { Look(); return _oneInFor; }

  public static bool Starborn { get { Look(); return _roll != null || _oneInFor != null; } }



  /// <summary>The luck a newborn gets right now – only while the parent carries a meal eaten at a large trough.</summary>

  private static int BonusNow()

  {

    var p = Parent;

    var bonus = Cfg.LuckyBirthBonus.Value;

    // Returns zero when there is no parent, the bonus is switched off, or the parent's network
    // view is gone, so both patches then leave the roll untouched.
    if (p == null || bonus <= 0 || p.m_nview == null || !p.m_nview.IsValid()) return 0;

    return WellFed.LastMealAtLarge(p.m_nview.GetZDO()) ? bonus : 0;

  }



  private static void Told()

  {

    if (!_told) FeedingTroughsPlugin.Log.LogInfo("Starborn Breeding found: well fed parents have luckier births.");

    _told = true;

  }



  /// <summary>ExtraStars rolls.</summary>

  [HarmonyPatch]

  private static class LuckierBirths

  {

    private static bool Prepare() { var found = RollMethod() != null; if (found) Told(); return found; }

    private static MethodBase TargetMethod() => RollMethod();



    /// <summary>
    /// Running last means this prefix wraps whatever random source the other prefixes left in next.
    /// </summary>
    [HarmonyPriority(Priority.Last)]

    private static void Prefix(int oneIn, ref Func<double> next)

    {

      var bonus = BonusNow();

      var inner = next;

      // The original delegate is captured before next is replaced, so the new lambda calls the old
      // source rather than itself.
      if (bonus <= 0 || inner == null || oneIn <= 0) return;

      var scale = Core.WellFedMath.LuckRollScale(bonus);

      next = () => inner() * scale;

      LastLuck = (oneIn, oneIn * scale);

      FeedingTroughsPlugin.Log.LogInfo($"Well fed {Utils.GetPrefabName(Parent.gameObject)} gives birth: lucky chance 1 in {oneIn} → 1 in {oneIn * scale:0.#}");

    }

  }



  /// <summary>The same thing on the answer side, when only OneInFor is there.</summary>

  [HarmonyPatch]

  private static class LuckierBirthsByTable

  {

    private static bool Prepare()

    {

      Look();

      // Only applies when ExtraStars was not found, so the same birth is never scaled by both
      // patches.
      var found = _roll == null && _oneInFor != null;

      if (found) Told();

      return found;

    }

    private static MethodBase TargetMethod() => _oneInFor;



    [HarmonyPriority(Priority.Last)]

    private static void Postfix(ref int __result)

    {

      var bonus = BonusNow();

      // Odds of 1 in 1 or less are left alone, since there is no better chance to give.
      if (bonus <= 0 || __result <= 1) return;

      var before = __result;

      __result = Core.WellFedMath.LuckierOneIn(before, bonus);

      LastLuck = (before, __result);

      FeedingTroughsPlugin.Log.LogInfo($"Well fed {Utils.GetPrefabName(Parent.gameObject)} gives birth: lucky chance 1 in {before} → 1 in {__result}");

    }

  }

}
