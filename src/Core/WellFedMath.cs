using System;

namespace FeedingTroughs.Core
{
    // The numbers behind the well fed bonuses, as the settings texts state them.
    public static class WellFedMath
    {
        // Health per second: vanilla regains all of it in regenAllHPTime, a bonus of p % regains p % faster.
        public static float HealPerSecond(float maxHealth, float regenAllHPTime, int bonusPercent) =>
            regenAllHPTime <= 0f ? 0f : maxHealth / regenAllHPTime * (1f + bonusPercent / 100f);

        // The pregnancy chance that skips a love point: love comes p % more often, at most every time.
        public static float LoveSkipChance(float chance, int bonusPercent) =>
            1f - Math.Min(1f, (1f - chance) * (1f + bonusPercent / 100f));

        // What a lucky roll is multiplied by: 25 % makes 1 in 30 into 1 in 24.
        public static float LuckRollScale(int bonusPercent) => 100f / (100f + Math.Max(0, bonusPercent));

        public static int LuckierOneIn(int oneIn, int bonusPercent) =>
            Math.Max(1, (int)Math.Round(oneIn * LuckRollScale(bonusPercent), MidpointRounding.AwayFromZero));
    }
}
