/*
 * Pure numeric helpers that turn defeated biomes and percentage-point settings into bonuses,
 * chances and item counts, keeping no state between calls.
 */
using System;

namespace MellaTor;

internal static class ProgressionMath
{
    internal const int BiomeCount = 8;

    /// <summary>
    /// Example: tier 2, ownBonus 10, laterFraction 0.5, tiers 2 and 4 defeated gives 10 + 10·0.5² =
    /// 12.5; if tier 2 were undefeated, each later term would also be scaled by skippedFraction.
    /// </summary>
    internal static double Bonus(int tier, bool[] defeated, double ownBonus, double laterFraction, double skippedFraction)
    {
        if (tier < 0 || tier >= BiomeCount || defeated == null || defeated.Length != BiomeCount || ownBonus <= 0)
        {
            return 0;
        }

        laterFraction = Clamp(laterFraction, 0, 1);
        skippedFraction = Clamp(skippedFraction, 0, 1);
        bool own = defeated[tier];
        double total = own ? ownBonus : 0;

        for (int i = tier + 1; i < BiomeCount; i++)
        {
            if (defeated[i])
            {
                total += ownBonus
                         * Math.Pow(laterFraction, i - tier)
                         * (own ? 1 : skippedFraction);
            }
        }

        return total;
    }

    internal static double HarvestChance(double nativeChance, double extraPP, double capPP)
    {
        nativeChance = Clamp(nativeChance, 0, 1);
        // Percentage points are added to the native chance, and the sum is capped at capPP;
        // negative extras add nothing.
        return Math.Min(Clamp(capPP / 100, 0, 1), nativeChance + Math.Max(0, extraPP / 100));
    }

    internal static int ExtraCount(int baseCount, double percent, double random)
    {
        if (baseCount <= 0 || percent <= 0)
        {
            return 0;
        }

        double expected = baseCount * Math.Max(0, percent) / 100;
        int whole = (int)Math.Floor(expected);
        // The fractional remainder is won by chance: 3 at 50% expects 1.5, giving 2 when random is
        // below 0.5.
        return whole + (random < expected - whole ? 1 : 0);
    }

    internal static double StarChance(double vanillaChance, double vanillaBase, double extraPP,
        double cap = 95)
    {
        if (vanillaChance <= 0 || vanillaBase <= 0 || extraPP <= 0)
        {
            return vanillaChance;
        }

        // Extra points scale with the ratio of vanillaChance to vanillaBase, and the cap never
        // drops below the vanilla chance.
        return Clamp(vanillaChance + extraPP * (vanillaChance / vanillaBase), 0,
            Math.Max(vanillaChance, cap));
    }

    private static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));
}
