// Stand-in for Starborn Breeding, another mod (optional): its plug-in and its luck rolls. Each birth that
// Procreate gives rolls ExtraStars(OneInFor(), ...) once, and the stars raise the newborn's level.
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace StarbornBreeding
{
    [BepInPlugin("zap.starbornbreeding", "Starborn Breeding", "1.0.0")]
    public class StarbornBreedingPlugin : BaseUnityPlugin
    {
        private static readonly Random Dice = new Random();

        private void Awake()
        {
            new Harmony("zap.starbornbreeding").Patch(AccessTools.Method(typeof(Procreation), nameof(Procreation.Procreate)),
                prefix: new HarmonyMethod(typeof(StarbornBreedingPlugin), nameof(BeforeProcreate)),
                postfix: new HarmonyMethod(typeof(StarbornBreedingPlugin), nameof(AfterProcreate)));
        }

        private static void BeforeProcreate(Procreation __instance, out bool __state) => __state = __instance.IsDue();

        // A due pregnancy that ended gave birth: the newest of the offspring gets its stars.
        private static void AfterProcreate(Procreation __instance, bool __state)
        {
            if (!__state || __instance.IsPregnant() || __instance.m_offspring == null) return;
            var child = Character.GetAllCharacters().LastOrDefault(c => c != null && Utils.GetPrefabName(c.gameObject) == __instance.m_offspring.name);
            if (child == null) return;
            int stars = Core.Luck.ExtraStars(Core.Luck.OneInFor(), false, 2, Dice.NextDouble);
            child.SetLevel(child.GetLevel() + stars);
        }
    }
}

namespace StarbornBreeding.Core
{
    public static class Luck
    {
        public static int BaseOneIn = 30;

        // The chance of a lucky birth, as 1 in this many.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int OneInFor() => BaseOneIn;

        // Extra stars: each roll below 1/oneIn gives one, up to maxStars; without chain it stops after the first.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int ExtraStars(int oneIn, bool chain, int maxStars, Func<double> next)
        {
            int stars = 0;
            while (oneIn > 0 && stars < maxStars && next() < 1.0 / oneIn)
            {
                stars++;
                if (!chain) break;
            }
            return stars;
        }
    }
}
