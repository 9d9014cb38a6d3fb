using System;

using System.Text;

using HarmonyLib;

using TMPro;

using UnityEngine;

using UnityEngine.Rendering;



namespace FeedingTroughs.Gameplay;



/// <summary>Vanilla has nowhere for a station to say who it feeds, what it holds, or how far it reaches.</summary>

public static class BuildInfo

{

  public static string Details(FeedingStation s)

  {

    var sb = new StringBuilder();

    // A max of 0 lists every food, with no "more" tail.
    var foods = Diet.FoodNames(s.Herd, 0);

    sb.Append("<size=85%><color=#d8c9a3>");

    if (foods.Length > 0) sb.Append(Lang.T("ft_eats", foods)).Append('\n');

    sb.Append(Lang.T("ft_reach", Mathf.RoundToInt(s.Reach))).Append(" · ").Append(Lang.T("ft_holds", s.Capacity)).Append(" · ").Append(Lang.T("ft_portions", s.Portions));

    // Only large stations show the well-fed line; other tiers get an empty string, which skips the
    // next step.
    var wf = s.Tier == Core.Tier.Large ? WellFed.StationLine() : "";

    if (wf.Length > 0) sb.Append('\n').Append(Lang.T("ft_wellfed")).Append(": ").Append(wf);

    return sb.Append("</color></size>").ToString();

  }



  /// <summary>Hovering a build ghost shows what the station there would serve and how far it reaches.</summary>

  [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]

  private static class PieceDescription

  {

    private static void Postfix(Hud __instance, Piece piece)

    {

      // A throw here would escape into the game's Hud.SetupPieceInfo; it is logged as a warning
      // instead.
      try

      {

        var s = piece != null ? piece.GetComponent<FeedingStation>() : null;

        if (s == null || __instance.m_pieceDescription == null) return;

        // Appended, so the game's own description stays above it.
        __instance.m_pieceDescription.text += "\n" + Details(s);

      }

      catch (Exception e) { FeedingTroughsPlugin.Log.LogWarning("Station description: " + e.Message); }

    }

  }



  /// <summary>Placing a station, every existing station that would feed from there shows its radius.</summary>

  [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]

  private static class NeighbourRings

  {

    private static void Postfix(Player __instance)

    {

      var ghost = __instance.m_placementGhost;

      if (ghost == null || !ghost.activeSelf || !Cfg.ShowReach.Value) return;

      var placing = ghost.GetComponent<FeedingStation>();

      if (placing == null) return;

      var at = ghost.transform.position;

      // Only stations of the same herd light up, and only when the two rings come within 10 m of
      // touching: reaches of 8 and 6 light up within 24 m.
      foreach (var s in FeedingStation.All)

        if (s != null && s.HerdId == placing.HerdId &&

            Utils.DistanceXZ(s.transform.position, at) < s.Reach + placing.Reach + 10f) s.ShowReach(0.3f);

    }

  }

}
