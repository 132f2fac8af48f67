/*
 * Classifies wild gatherable resources from a prefab name or an item, names them for display and
 * localisation, and maps each one to the biome tiers it grows in and to its home tier. Parts and
 * VeteranParts take a resource, the tier it was gathered in and one defeated flag per tier, and
 * turn them into per-boss bonus portions; Total sums those portions. Both return an empty list
 * when the resource has no home tier, does not grow in the source tier, or the flags are missing
 * or the wrong length.
 */
using System;

namespace MellaTor
{
    /// <summary>Wild gatherable resources, classified by prefab or item
    /// name (see <see cref="ForageRules.Name"/> and
    /// <see cref="ForageRules.Token"/>).</summary>
    internal enum WildResource
    {
        /// <summary>
        /// None is returned for anything unrecognised, and HomeTier maps it to -1, so it never
        /// earns a bonus.
        /// </summary>
        None,
        Raspberry, Mushroom, Dandelion,
        Blueberry, Thistle, CarrotSeeds, YellowMushroom,
        TurnipSeeds,
        OnionSeeds,
        Cloudberry, Barley, Flax,
        JotunPuffs, Magecap,
        Fiddlehead, Smokepuff,
        Lingonberry
    }

    /// <summary>Express each drop in units of its own biome's stage before
    /// multiplying. Which biomes a resource exists in is vanilla data.</summary>
    internal static class ForageRules
    {
        /// <summary>
        /// Indexed by biome tier: row t lists what grows in tier t. Mushroom appears in tiers 0 and
        /// 1, and Thistle in tiers 1 and 2. This is what lets Parts pay a second-source premium for
        /// them outside their home tier.
        /// </summary>
        static readonly WildResource[][] BiomeResources =
        {
            new[] { WildResource.Raspberry, WildResource.Mushroom, WildResource.Dandelion },
            new[] { WildResource.Mushroom, WildResource.Blueberry, WildResource.Thistle, WildResource.CarrotSeeds, WildResource.YellowMushroom },
            new[] { WildResource.Thistle, WildResource.TurnipSeeds },
            new[] { WildResource.OnionSeeds },
            new[] { WildResource.Cloudberry, WildResource.Barley, WildResource.Flax },
            new[] { WildResource.JotunPuffs, WildResource.Magecap },
            new[] { WildResource.Fiddlehead, WildResource.Smokepuff },
            new[] { WildResource.Lingonberry }
        };
        /// <summary>Prefab name to source. A "(Clone)" suffix, case,
        /// underscores and dashes are ignored ("Thistle(Clone)").</summary>
        internal static WildResource FromPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return WildResource.None;
            // The suffix is cut wherever it appears, ignoring case, so anything after it is
            // dropped too.
            int clone = name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (clone >= 0) name = name.Substring(0, clone);
            // After trimming and lower-casing, underscores and dashes are removed, so
            // "Mushroom_Yellow" becomes "mushroomyellow" and maps to YellowMushroom. A name with
            // any other prefix or suffix falls through to None.
            switch (name.Trim().ToLowerInvariant().Replace("_", "").Replace("-", ""))
            {
                case "raspberry":
                    return WildResource.Raspberry;
                case "mushroom": case "mushroomred": return WildResource.Mushroom;
                case "dandelion":
                    return WildResource.Dandelion;
                case "blueberry": case "blueberries":
                    return WildResource.Blueberry;
                case "thistle":
                    return WildResource.Thistle;
                case "carrotseeds": return WildResource.CarrotSeeds;
                case "turnipseeds":
                    return WildResource.TurnipSeeds;
                case "mushroomyellow": return WildResource.YellowMushroom;
                case "cloudberry": case "cloudberries": return WildResource.Cloudberry;
                case "jotunpuffs": case "mushroomjotunpuffs": return WildResource.JotunPuffs;
                case "magecap": case "mushroommagecap":
                    return WildResource.Magecap;
                case "fiddlehead":
                    return WildResource.Fiddlehead;
				case "smokepuff":
                    return WildResource.Smokepuff;
                case "lingonberry":
                case "lingonberries":
                    return WildResource.Lingonberry;
                case "onionseeds": return WildResource.OnionSeeds;
                case "barley": return WildResource.Barley;
                case "flax": return WildResource.Flax;
                default:
                    return WildResource.None;
            }
        }
        /// <summary>Prefab-first classifier, falling back to the item's shared
        /// name compared against each resource's token.</summary>
        internal static WildResource FromItem(UnityEngine.GameObject itemPrefab)
        {
            // A null prefab yields None rather than throwing.
            if (itemPrefab == null) return WildResource.None;
            WildResource resource = FromPrefab(itemPrefab.name);
            if (resource != WildResource.None) return resource;
            // This is the fallback for prefabs whose object name is not one of the known
            // spellings. Any missing link in ItemDrop, item data or shared data gives None.
            ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
            string name = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_name : null;
            if (string.IsNullOrEmpty(name)) return WildResource.None;
            // Enum.GetValues lists members in ascending value order, so the first resource whose
            // token equals the shared name exactly (ordinal and case-sensitive) wins. None is
            // skipped, and its token is null anyway.
            foreach (WildResource r in (WildResource[])Enum.GetValues(typeof(WildResource)))
                if (r != WildResource.None && Token(r) == name) return r;
            return WildResource.None;
        }
        /// <summary>Display wording: "Raspberries", "Wild barley".</summary>
        internal static string Name(WildResource id)
        {
            switch (id)
            {
                case WildResource.Raspberry: return "Raspberries";
                case WildResource.Mushroom: return "Mushrooms";
                case WildResource.Dandelion: return "Dandelions";
                case WildResource.Blueberry: return "Blueberries";
                case WildResource.Thistle: return "Thistle";
                case WildResource.CarrotSeeds: return "Wild carrot seeds";
                case WildResource.TurnipSeeds: return "Wild turnip seeds";
                case WildResource.YellowMushroom: return "Yellow mushrooms";
                case WildResource.Cloudberry: return "Cloudberries";
                case WildResource.JotunPuffs: return "Jotun puffs";
                case WildResource.Magecap: return "Magecaps";
                case WildResource.Fiddlehead: return "Fiddleheads";
                case WildResource.Smokepuff: return "Smokepuffs";
                case WildResource.Lingonberry: return null;
                case WildResource.OnionSeeds: return "Wild onion seeds";
                case WildResource.Barley: return "Wild barley";
                case WildResource.Flax: return "Wild flax";
                default: return "";
            }
        }

        /// <summary>The localisation token of the resource's item.</summary>
        internal static string Token(WildResource id)
        {
            // These tokens must match the item's shared name character for character, because
            // FromItem compares them with ==.
            switch (id)
            {
                case WildResource.Raspberry: return "$item_raspberries";
                case WildResource.Mushroom: return "$item_mushroomcommon";
                case WildResource.Dandelion: return "$item_dandelion";
                case WildResource.Blueberry: return "$item_blueberries";
                case WildResource.Thistle: return "$item_thistle";
                case WildResource.CarrotSeeds: return "$item_carrotseeds";
                case WildResource.TurnipSeeds: return "$item_turnipseeds";
                case WildResource.YellowMushroom: return "$item_mushroomyellow";
                case WildResource.Cloudberry: return "$item_cloudberries";
                case WildResource.JotunPuffs: return "$item_jotunpuffs";
                case WildResource.Magecap: return "$item_magecap";
                case WildResource.Fiddlehead: return "$item_fiddleheadfern";
                case WildResource.Smokepuff: return "$item_smokepuff";
                case WildResource.Lingonberry: return "$item_lingonberries";
                case WildResource.OnionSeeds: return "$item_onionseeds";
                case WildResource.Barley: return "$item_barley";
                case WildResource.Flax: return "$item_flax";
                default: return null;
            }
        }

        /// <summary>The tier a source's drop scales at - the first biome it
        /// grows in. Negative for a resource we map no boss to.</summary>
        internal static int HomeTier(WildResource r)
        {
            // Each resource's home tier is the first row of BiomeResources it appears in. So
            // Mushroom scales at tier 0 and Thistle at tier 1, even when they are gathered in
            // their second tier.
            switch (r)
            {
                case WildResource.Raspberry: case WildResource.Mushroom: case WildResource.Dandelion:
                    return 0; // The meadows
                case WildResource.Blueberry: case WildResource.Thistle: case WildResource.CarrotSeeds: case WildResource.YellowMushroom:
                    return 1; // Black forest
                case WildResource.TurnipSeeds:
                    return 2;
                case WildResource.OnionSeeds:
                    return 3;
                case WildResource.Cloudberry: case WildResource.Barley: case WildResource.Flax:
                    return 4;
                case WildResource.JotunPuffs: case WildResource.Magecap:
                    return 5;
                case WildResource.Fiddlehead: case WildResource.Smokepuff:
                    return 6;
                case WildResource.Lingonberry:
                    return 7;
                default:
                    return -1;
            }
        }

        /// <summary>The resources that grow in a biome tier; empty outside
        /// the known tiers.</summary>
        internal static WildResource[] ResourcesInBiome(int tier)
        {
            // Out-of-range tiers, including the -1 from HomeTier, give an empty array, so callers
            // can loop over the result without a bounds check.
            if (tier < 0 || tier >= BiomeResources.Length) return Array.Empty<WildResource>();
            return BiomeResources[tier];
        }

        /// <summary>
        /// True only when r is listed in that tier's row. An unknown tier gives false, which makes
        /// Parts and VeteranParts return nothing.
        /// </summary>
        internal static bool ExistsIn(WildResource r, int biome)
        {
            foreach (WildResource x in ResourcesInBiome(biome)) if (x == r) return true;
            return false;
        }

        /// <summary>The source's breakdown: the parts from its home tier,
        /// plus the premiums for swamp thistle and black forest mushrooms,
        /// merged into one portion per boss.</summary>
        internal static System.Collections.Generic.List<BonusBreakdown.Portion> Parts(
            WildResource resource,
            int sourceBiome,
            bool[] defeated,
            double ownBase,
            double laterFraction,
            double skippedFraction,
            double blackForestMushroomPremium,
            double swampThistleElderPremium,
            double swampThistleBonemassPremium)
        {
            System.Collections.Generic.List<BonusBreakdown.Portion> parts = new System.Collections.Generic.List<BonusBreakdown.Portion>();
            int home = HomeTier(resource);
            // Besides rejecting an unknown resource or a tier it does not grow in, this guard
            // requires exactly one defeated flag per tier. That is what makes the defeated[tier]
            // lookups in AddPremium stay in range.
            if (home < 0 || !ExistsIn(resource, sourceBiome) || defeated == null || defeated.Length != ProgressionMath.BiomeCount) return parts;

            // The home-tier portions come first; the premiums below only add to them.
            parts.AddRange(BonusBreakdown.ForBiome(home, defeated, ownBase, laterFraction, skippedFraction));
            // Second-source premiums.
            if (resource == WildResource.Thistle && sourceBiome == 2)
            {
                // Thistle gathered in tier 2 gets a flat premium from boss 1, then a premium from
                // tier 2 onward that decays by laterFraction per tier.
                AddPremium(parts, defeated, 1, swampThistleElderPremium);
                // The exponent follows the tier index, not the count of defeated bosses, so an
                // undefeated tier still uses up a step. Example: premium 10 and laterFraction 0.5
                // give 10 at tier 2, 5 at tier 3 and 2.5 at tier 4, each paid only if that boss is
                // defeated.
                for (int tier = 2; tier < ProgressionMath.BiomeCount; tier++)
                    AddPremium(parts, defeated, tier, swampThistleBonemassPremium * Math.Pow(Math.Max(0, Math.Min(1, laterFraction)), tier-2));
            }
            else if (resource == WildResource.Mushroom && sourceBiome == 1)
            {
                // Mushrooms gathered in tier 1 follow the same decay starting at boss 1: premium ×
                // laterFraction^(tier - 1), with laterFraction clamped to [0, 1].
                for (int tier = 1; tier < ProgressionMath.BiomeCount; tier++)
                    AddPremium(parts, defeated, tier, blackForestMushroomPremium * Math.Pow(Math.Max(0, Math.Min(1, laterFraction)), tier - 1));
            }
            // Merging collapses a home portion and a premium from the same boss into one entry.
            return Merge(parts);
        }
        /// <summary>
        /// Adds nothing for an undefeated boss or for a zero or negative percent, so those tiers
        /// never appear in the breakdown.
        /// </summary>
        static void AddPremium(System.Collections.Generic.List<BonusBreakdown.Portion> parts, bool[] defeated, int tier, double percent)
        { if (defeated[tier] && percent > 0) parts.Add(new BonusBreakdown.Portion(tier, percent)); }
        /// <summary>
        /// Sorts the list in place by boss tier, then folds each run of equal tiers into one
        /// portion whose Percent is their sum. Example: a tier-1 portion of 10 and a tier-1 portion
        /// of 4 become one tier-1 portion of 14.
        /// </summary>
        static System.Collections.Generic.List<BonusBreakdown.Portion> Merge(System.Collections.Generic.List<BonusBreakdown.Portion> parts)
        {
            parts.Sort((a, b) => a.BossTier.CompareTo(b.BossTier));
            System.Collections.Generic.List<BonusBreakdown.Portion> result = new System.Collections.Generic.List<BonusBreakdown.Portion>();
            foreach (BonusBreakdown.Portion p in parts)
            {
                if (result.Count > 0 && result[result.Count - 1].BossTier == p.BossTier)
                { int i=result.Count-1; result[i]=new BonusBreakdown.Portion(p.BossTier,result[i].Percent+p.Percent); }
                else result.Add(p);
            }
            return result;
        }

        /// <summary>The source's breakdown for a veteran: each later defeated
        /// boss adds a share that starts at perLaterBoss (scaled by
        /// skippedFraction when the home boss is not defeated) and shrinks
        /// by laterFraction for every boss that paid.</summary>
        internal static System.Collections.Generic.List<BonusBreakdown.Portion> VeteranParts(
            WildResource resource,
            int sourceBiome,
            bool[] defeated,
            double perLaterBoss,
            double skippedFraction,
            double laterFraction)
        {
            System.Collections.Generic.List<BonusBreakdown.Portion> parts = new System.Collections.Generic.List<BonusBreakdown.Portion>();
            int home = HomeTier(resource);
            // Besides the guards shared with Parts, a non-positive perLaterBoss also ends early
            // with an empty list.
            if (home < 0 || perLaterBoss <= 0 || !ExistsIn(resource, sourceBiome) || defeated == null || defeated.Length != ProgressionMath.BiomeCount) return parts;

            // If the home boss is not defeated, the starting share is scaled by skippedFraction,
            // clamped to [0, 1].
            double startScale = defeated[home] ? 1.0 : Math.Max(0, Math.Min(1, skippedFraction));
            double share = perLaterBoss * startScale;
            double stepped = Math.Max(0, Math.Min(1, laterFraction));
            // The loop starts after the home tier, so the home boss itself never pays a veteran
            // share.
            for (int t = home + 1; t < defeated.Length; t++)
            {
                // The share only steps down after a boss actually pays, so gaps between defeated
                // bosses cost nothing, unlike in Parts. Once the share falls to 0.0001 or below,
                // no further portion is added. Example: home tier 1 undefeated, perLaterBoss 8,
                // skippedFraction 0.5, laterFraction 0.5, bosses 3 and 5 defeated: tier 3 gets 4
                // and tier 5 gets 2.
                if (defeated[t] && share > 0.0001)
                {
                    parts.Add(new BonusBreakdown.Portion(t, share));
                    share *= stepped;
                }
            }
            return parts;
        }

        /// <summary>
        /// A plain sum of the portions' percents; an empty list gives 0.
        /// </summary>
        internal static double Total(System.Collections.Generic.List<BonusBreakdown.Portion> parts)
        {
            double t = 0;
            foreach (BonusBreakdown.Portion b in parts) t += b.Percent;
            return t;
        }
    }
}
