using System;
using System.Text;
using HarmonyLib;
using UnityEngine;
using FeedingTroughs.Core;

namespace FeedingTroughs.Gameplay
{
    // Feeding at a trough marks the animal as well fed: the mark records
    // the last-fed time of that trough meal, and the effects compare the
    // mark against last-fed so any later meal clears it.
    public static class WellFed
    {
        /// <summary>
        /// A stable hash keeps the key the same across sessions and peers that read the ZDO.
        /// </summary>
        public static readonly int ZKey = "ft_wellfed".GetStableHashCode();

        // Mark a trough's meal. Call after the base Eat; it writes a ZDO var.
        public static void Mark(ZNetView nview)
        {
            var z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (z == null)
            {
                return;
            }

            // An unfed animal's last-fed is 0.
            long t = z.GetLong(ZDOVars.s_tameLastFeeding, 0);
            // 0 means unfed and is also the "no mark" value, so writing it would add nothing.
            if (t != 0)
            {
                z.Set(ZKey, t);
            }
        }

        // True while the last meal is the one the trough marked.
        public static bool LastMealAtLarge(ZDO zdo)
        {
            if (zdo == null)
            {
                return false;
            }

            long m = zdo.GetLong(ZKey, 0);
            // Without m != 0, an unfed animal (both values 0) would count as well fed.
            return m != 0 && m == zdo.GetLong(ZDOVars.s_tameLastFeeding, 0);
        }

        public static bool Is(Tameable t)
        {
            // The mark only counts while the animal is tamed and not hungry, so it lapses when
            // hunger returns.
            return t != null && t.m_nview != null && t.m_nview.IsValid()
                && t.IsTamed() && LastMealAtLarge(t.m_nview.GetZDO()) && !t.IsHungry();
        }

        // Fill for the station's sheet ("Healing +10%, Love +20%");
        // empty while every bonus is off.
        public static string StationLine()
        {
            var parts = new System.Collections.Generic.List<string>();
            if (Cfg.HealingBonus.Value > 0)
            {
                parts.Add(Lang.T("ft_bonus_heal", Cfg.HealingBonus.Value));
            }
            if (Cfg.LoveBonus.Value > 0)
            {
                parts.Add(Lang.T("ft_bonus_love", Cfg.LoveBonus.Value));
            }
            if (Compat.Starborn && Cfg.LuckyBirthBonus.Value > 0)
            {
                parts.Add(Lang.T("ft_bonus_luck", Cfg.LuckyBirthBonus.Value));
            }

            return parts.Count == 0 ? "" : string.Join(", ", parts);
        }

        // Faster healing for a trough-fed animal: each regeneration tick
        // heals by the boosted rate, through the same Character.Heal the
        // vanilla one uses.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateRegeneration))]
        private static class FasterHealing
        {
            private static bool Prefix(BaseAI __instance, float dt)
            {
                // Until the timer would pass 2 seconds, the original method runs and accumulates
                // the timer itself.
                if (__instance.m_regenTimer + dt <= 2f || Cfg.HealingBonus.Value <= 0)
                {
                    return true;
                }

                var character = __instance.m_character;
                if (character == null || !WellFed.Is(__instance.m_tamable))
                {
                    return true;
                }

                // The timer is reset here because returning false skips the original, which would
                // otherwise reset it and heal a second time.
                __instance.m_regenTimer = 0f;
                // The heal is the boosted per-second rate times the world time elapsed.
                character.Heal(
                    WellFedMath.HealPerSecond(character.GetMaxHealth(), character.m_regenAllHPTime, Cfg.HealingBonus.Value)
                        * __instance.GetWorldTimeDelta(),
                    true);
                return false;
            }
        }

        // A trough-fed adult is more likely to get pregnant.
        [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
        private static class MoreLove
        {
            // Lower the chance before Procreate and restore it afterwards;
            // the Finalizer owns the restore and clears Compat.Parent.
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Procreation __instance, out float __state)
            {
                // -1 means nothing was changed, so the Finalizer leaves m_pregnancyChance alone.
                __state = -1f;
                // This is set before any early return, so the Finalizer clears it on every path.
                Compat.Parent = __instance;
                if (Cfg.LoveBonus.Value <= 0
                    || __instance.m_nview == null || !__instance.m_nview.IsValid()
                    || !__instance.m_nview.IsOwner()
                    || __instance.IsPregnant() || !WellFed.Is(__instance.m_tameable))
                {
                    return;
                }

                // The original value is kept in __state for the Finalizer to restore.
                __state = __instance.m_pregnancyChance;
                __instance.m_pregnancyChance = WellFedMath.LoveSkipChance(__state, Cfg.LoveBonus.Value);
            }

            private static Exception Finalizer(Procreation __instance, float __state, Exception __exception)
            {
                // A Finalizer runs even when Procreate throws, so the chance is restored either
                // way.
                if (__state >= 0f)
                {
                    __instance.m_pregnancyChance = __state;
                }

                Compat.Parent = null;
                // Returning the caught exception passes it on unchanged, and null stays null.
                return __exception;
            }
        }

        // The animal's own sheet line when a trough has fed it. Errors are
        // logged and the base hover text is kept.
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class HoverLine
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                try
                {
                    // Empty base text means there is no sheet to add to.
                    if (string.IsNullOrEmpty(__result) || !WellFed.Is(__instance))
                    {
                        return;
                    }

                    string line = AnimalLine(__instance);
                    if (line.Length == 0)
                    {
                        return;
                    }

                    // The name/tame header sits before the first newline.
                    int i = __result.IndexOf('\n');
                    // With no newline, the line goes at the end; otherwise it goes right after the
                    // header.
                    __result = i < 0 ? __result + "\n" + line : __result.Insert(i, "\n" + line);
                }
                catch (Exception e)
                {
                    FeedingTroughsPlugin.Log.LogWarning("Well fed hover: " + e.Message);
                }
            }
        }

        private static string AnimalLine(Tameable t)
        {
            // Having a Procreation component counts as adult, and only adults list the love and
            // luck bonuses.
            bool adult = t.GetComponent<Procreation>() != null;
            var b = new StringBuilder();
            if (Cfg.HealingBonus.Value > 0)
            {
                b.Append(Lang.T("ft_an_heal"));
            }

            if (adult && Cfg.LoveBonus.Value > 0)
            {
                // The comma is only added when an earlier bonus was written.
                b.Append(b.Length > 0 ? ", " : "");
                b.Append(Lang.T("ft_an_love"));
            }

            if (adult && Compat.Starborn && Cfg.LuckyBirthBonus.Value > 0)
            {
                b.Append(b.Length > 0 ? ", " : "");
                b.Append(Lang.T("ft_an_luck"));
            }

            if (b.Length == 0)
            {
                return "";
            }

            return "<color=#9be08c>" + Lang.T("ft_wellfed") + "</color> <color=#b0b0b0>(" + b + ")</color>";
        }
    }
}
