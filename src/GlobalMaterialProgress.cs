/*
 * Works out world-wide material yield bonuses from defeated bosses. Bonus reads the nine
 * percentages from config into a settings object, GlobalYieldRules.Parts turns them into per-boss
 * portions for one resource, and Total sums them. The result is 0 when the plugin or the materials
 * option is off.
 */
using System.Collections.Generic;

namespace MellaTor
{
    internal sealed class GlobalYieldSettings
    {
        /// <summary>
        /// These are defaults in percent, used only when a settings object is built without config;
        /// Settings overwrites every field.
        /// </summary>
        internal double EikthyrWood = 10, ElderWood = 10, LaterWood = 5, ElderStone = 20, LaterStone = 5;
        internal double ElderCoreWood = 20, ElderFineWood = 10, YagluthFineWood = 20, FaderAshwood = 10;
    }

    /// <summary>Global defeated-boss material yields. Unlike biome resources
    /// these apply anywhere in the world.</summary>
    internal static class GlobalMaterialProgress
    {
        internal static GlobalYieldSettings Settings()
        {
            return new GlobalYieldSettings { EikthyrWood = Plugin.WoodEikthyr.Value, ElderWood = Plugin.WoodElder.Value, LaterWood = Plugin.WoodLater.Value, ElderStone = Plugin.StoneBonus.Value, LaterStone = Plugin.StoneLater.Value, ElderCoreWood = Plugin.CoreWoodElder.Value, ElderFineWood = Plugin.FineWoodElder.Value, YagluthFineWood = Plugin.FineWoodYagluth.Value, FaderAshwood = Plugin.AshwoodFader.Value };
        }

        /// <summary>
        /// Config is read on every call, so changed values take effect at once.
        /// </summary>
        internal static double Bonus(GlobalResource resource, bool[] defeated)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || !Plugin.Materials.Value) return 0;
            return GlobalYieldRules.Total(GlobalYieldRules.Parts(resource, defeated, Settings()));
        }
    }

    internal static class GlobalYieldRules
    {
        /// <summary>
        /// Returns an empty list when the flags are missing, not one per tier, or the settings are
        /// null. A resource with no case here also gets an empty list.
        /// </summary>
        internal static List<BonusBreakdown.Portion> Parts(GlobalResource resource, bool[] killed, GlobalYieldSettings s)
        {
            List<BonusBreakdown.Portion> parts = new List<BonusBreakdown.Portion>();
            if (killed == null || killed.Length != ProgressionMath.BiomeCount || s == null) return parts;
            switch (resource)
            {
                // Example with the defaults and bosses 0, 1 and 2 defeated: 10 + 10 + 5 gives a
                // wood total of 25.
                case GlobalResource.Wood:
                    Add(parts, killed, 0, s.EikthyrWood); Add(parts, killed, 1, s.ElderWood);
                    for (int i = 2; i < ProgressionMath.BiomeCount; i++) Add(parts, killed, i, s.LaterWood); break;
                case GlobalResource.Stone:
                    Add(parts, killed, 1, s.ElderStone);
                    for (int i = 2; i < ProgressionMath.BiomeCount; i++) Add(parts, killed, i, s.LaterStone); break;
                case GlobalResource.CoreWood: Add(parts, killed, 1, s.ElderCoreWood); break;
                case GlobalResource.FineWood: Add(parts, killed, 1, s.ElderFineWood); Add(parts, killed, 4, s.YagluthFineWood); break;
                case GlobalResource.Ashwood: Add(parts, killed, 6, s.FaderAshwood); break;
            }
            return parts;
        }
        internal static double Total(List<BonusBreakdown.Portion> parts) { double t = 0; foreach (BonusBreakdown.Portion p in parts) t += p.Percent; return t; }
        /// <summary>
        /// Skips undefeated bosses and non-positive percents.
        /// </summary>
        private static void Add(List<BonusBreakdown.Portion> parts, bool[] killed, int boss, double percent)
        { if (killed[boss] && percent > 0) parts.Add(new BonusBreakdown.Portion(boss, percent)); }
    }
}
