/*
 * Pure formulas that turn tiers, skill levels and a strength percent into XP multipliers or
 * chances. The multipliers read one shared TierSteps table, clamp tiers to 1..9 and let strength
 * scale only the part above 1, so 0 percent strength gives exactly 1.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    internal static class ExperienceMath
    {
        /// <summary>
        /// Example: tier 5 (1.70) at 50 percent strength gives 1 + 0.7·0.5 = 1.35.
        /// </summary>
        internal static double Progression(int tier, double strengthPercent) { tier = Math.Max(1, Math.Min(tier, TierSteps.Length - 1)); return 1.0 + (TierSteps[tier] - 1.0) * Math.Max(0.0, strengthPercent) / 100.0; }
        internal static double BiomeAndProgress(int biomeTier, int defeatedTier, double strengthPercent, double progressShare)
        {
            biomeTier = Math.Max(1, Math.Min(biomeTier, TierSteps.Length - 1));
            defeatedTier = Math.Max(1, Math.Min(defeatedTier, TierSteps.Length - 1));
            // Example: biome 3 (0.25) and defeated 6 (1.0) with share 0.5 at 100 percent give 1 +
            // 0.25 + 0.5 = 1.75.
            double location = TierSteps[biomeTier] - 1.0;
            double history = (TierSteps[defeatedTier] - 1.0) * progressShare;
            return 1.0 + (location + history) * Math.Max(0.0, strengthPercent) / 100.0;
        }
        /// <summary>
        /// Gives the same two parts without the leading 1, so 1 + location + history equals
        /// BiomeAndProgress.
        /// </summary>
        internal static void BiomeParts(int biomeTier, int defeatedTier, double strengthPercent, double progressShare, out double location, out double history)
        {
            biomeTier = Math.Max(1, Math.Min(biomeTier, TierSteps.Length - 1));
            defeatedTier = Math.Max(1, Math.Min(defeatedTier, TierSteps.Length - 1));
            double scale = Math.Max(0.0, strengthPercent) / 100.0;
            location = (TierSteps[biomeTier] - 1.0) * scale;
            history = (TierSteps[defeatedTier] - 1.0) * progressShare * scale;
        }
        internal static double CatchUpThreshold(int tier, double basis, double perTier) { return basis + (tier * perTier); }
        internal static double CatchUp(int tier, double skillLevel, double strengthPercent, double basis, double perTier)
        {
            if (tier <= 1 || strengthPercent <= 0.0) return 1.0;
            double threshold = CatchUpThreshold(tier, basis, perTier);
            if (threshold <= 0.0) return 1.0;
            // Debt is the missing share of the threshold, clamped to 0..1. Example: basis 10, per
            // tier 5, tier 4 gives threshold 30; skill 15 gives debt 0.5, and at 40 percent
            // strength 1.2.
            double debt = Math.Max(0.0, Math.Min(1.0, (threshold - skillLevel) / threshold));
            return 1.0 + debt * strengthPercent / 100.0;
        }
        internal static double Threat(int enemyTier, int playerTier, double strengthPercent)
        {
            int delta = enemyTier - playerTier;
            // Expected chance by tier gap: 0.10 when equal, plus 0.04 per tier above capped at
            // 0.18, 0.045 one below, and 0.012 further below; strength then scales it.
            double expected = delta >= 0 ? (delta == 0 ? 0.10 : Math.Min(0.18, 0.10 + delta * 0.04)) : (delta == -1 ? 0.045 : 0.012);
            return Math.Max(0.0, strengthPercent / 100.0) * expected;
        }
        internal static double Parry(double staggerFraction, double strengthPercent)
        {
            if (staggerFraction < 0.0 || strengthPercent <= 0.0) return 0.0;
            double f = Math.Max(0.0, Math.Min(1.0, staggerFraction));
            // The fourth power keeps weak staggers near 5 percent. A fraction of 0.5 gives about
            // 7.8 percent and a full stagger 50 percent, both at 100 percent strength.
            return 0.05 * (1.0 + 9.0 * Math.Pow(f, 4.0)) * strengthPercent / 100.0;
        }
        internal static double Dodge(int confirmedStreak, double strengthPercent)
        {
            if (confirmedStreak <= 0 || strengthPercent <= 0.0) return 0.0;
            // Each confirmed dodge adds 5 percent, capped at 30 from the sixth on, before strength
            // scaling.
            return Math.Min(0.30, 0.05 * confirmedStreak) * strengthPercent / 100.0;
        }
        private static readonly double[] TierSteps = { 1.0, 1.0, 1.10, 1.25, 1.45, 1.70, 2.00, 2.35, 2.70, 3.00 };
    }
}
