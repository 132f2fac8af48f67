/*
 * Splits a biome's bonus into per-boss portions so each defeated boss's share can be shown. It
 * also finds how many decimals make the rounded portions add up to the rounded total. Both
 * builders take one defeated flag per tier and return an empty list when the array length is not
 * ProgressionMath.BiomeCount or the tier is out of range.
 */
using System;
using System.Collections.Generic;

namespace MellaTor
{
    internal static class BonusBreakdown
    {
        /// <summary>
        /// BossTier indexes the defeated array; Percent is that boss's share of the bonus.
        /// </summary>
        internal struct Portion
        {
            internal int BossTier;
            internal double Percent;

            internal Portion(int bossTier, double percent)
            {
                BossTier = bossTier;
                Percent = percent;
            }
        }

        /// <summary>
        /// The own boss adds baseBonus; each later defeated boss adds baseBonus *
        /// laterFraction^(distance), scaled by skippedFraction when the own boss is still alive.
        /// Example: base 10, laterFraction 0.5, boss two tiers later defeated gives 2.5, or 1.25
        /// with skippedFraction 0.5 and the own boss alive. Earlier bosses never contribute.
        /// </summary>
        internal static List<Portion> ForBiome(int tier, bool[] defeated, double baseBonus, double laterFraction, double skippedFraction)
        {
            List<Portion> parts = new List<Portion>();
            if (defeated == null || defeated.Length != ProgressionMath.BiomeCount || tier < 0 || tier >= defeated.Length || baseBonus <= 0.0)
                return parts;
            laterFraction = Math.Max(0.0, Math.Min(1.0, laterFraction));
            skippedFraction = Math.Max(0.0, Math.Min(1.0, skippedFraction));
            bool ownDefeated = defeated[tier];
            for (int boss = tier; boss < defeated.Length; boss++)
            {
                if (!defeated[boss]) { continue; }
                double percent = boss == tier
                    ? baseBonus
                    : baseBonus * Math.Pow(laterFraction, boss - tier) * (ownDefeated ? 1.0 : skippedFraction);
                if (percent > 0.0)
                    parts.Add(new Portion(boss, percent));
            }
            return parts;
        }

        /// <summary>
        /// The step decays only after a defeated later boss, so gaps between defeated bosses do not
        /// shrink it. Example: perLater 4, own boss alive, skippedFraction 0.5, laterFraction 0.5
        /// gives portions 2 then 1. Steps at or below 0.0001 are dropped; perLater itself is not
        /// clamped.
        /// </summary>
        internal static List<Portion> Veteran(int tier, bool[] defeated, double ownBonus,
            double perLater, double skippedFraction, double laterFraction)
        {
            List<Portion> parts = new List<Portion>();
            if (defeated == null || defeated.Length != ProgressionMath.BiomeCount || tier < 0 || tier >= defeated.Length)
                return parts;
            bool ownDefeated = defeated[tier];
            if (ownDefeated && ownBonus > 0.0)
                parts.Add(new Portion(tier, ownBonus));
            double current = ownDefeated ? 1.0 : Math.Max(0.0, Math.Min(1.0, skippedFraction));
            double step = perLater * current;
            double stepFraction = Math.Max(0.0, Math.Min(1.0, laterFraction));
            for (int boss = tier + 1; boss < defeated.Length; boss++)
            {
                if (defeated[boss] && step > 0.0001)
                {
                    parts.Add(new Portion(boss, step));
                    step *= stepFraction;
                }
            }
            return parts;
        }

        /// <summary>
        /// Tries 2 to 8 decimals and takes the first at which the summed rounded portions match the
        /// rounded total within 1e-8, else 8. Example: portions 0.125 and 0.125 with total 0.25
        /// round to 0.13 each at 2 decimals (sum 0.26), but match at 3.
        /// </summary>
        internal static int Precision(double total, List<Portion> parts)
        {
            for (int decimals = 2; decimals <= 8; decimals++)
            {
                double sum = 0.0;
                foreach (Portion p in parts)
                    sum += Math.Round(p.Percent, decimals, MidpointRounding.AwayFromZero);
                double rounded = Math.Round(total, decimals, MidpointRounding.AwayFromZero);
                if (Math.Abs(sum - rounded) < 0.00000001)
                    return decimals;
            }
            return 8;
        }
    }
}
