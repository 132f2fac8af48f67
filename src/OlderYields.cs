/*
 * Raises yields and spawns according to which of eight boss tiers a world has defeated. Defeats
 * are read as an eight-entry bool array indexed by tier. Fish spawn entries get a higher chance, a
 * shorter interval and a larger cap for the length of one UpdateSpawnList call, and are then
 * restored; fish quality chance is raised separately. Forage rules map pickups and items to a
 * resource, its home tier and per-boss bonus portions. Natural rock, tree and log drop lists gain
 * extra copies, but only while a patched source method is running, which NaturalDropSourceScope
 * tracks with a depth counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace MellaTor
{
    internal static class FishProgression
    {
        /// <summary>
        /// Caches whether a prefab carries a Fish component, so the component lookup runs once per
        /// prefab rather than on every spawn check.
        /// </summary>
        static readonly Dictionary<GameObject, bool> isFish = new Dictionary<GameObject, bool>();

        internal static bool IsFish(GameObject prefab)
        {
            if (prefab == null) return false;
            if (!isFish.TryGetValue(prefab, out bool result))
            {
                // Bounds the cache: once it holds more than 1024 entries, it is emptied and
                // refilled lazily by later calls.
                if (isFish.Count > 1024) isFish.Clear();
                // The chained assignment stores the lookup and also sets the value that is
                // returned.
                isFish[prefab] = result = prefab.GetComponent<Fish>() != null;
            }
            return result;
        }

        /// <summary>
        /// The null check covers the time before config entries are bound. WorldProgress.Ready
        /// keeps bonuses off until progress can be read.
        /// </summary>
        internal static bool Enabled =>
            Plugin.Enabled != null && Plugin.Enabled.Value && Plugin.FishYields.Value && WorldProgress.Ready;

        // Fish tables are single-biome; anything outside the eight known masks is conservatively ignored.
        internal static int SingleBiome(Heightmap.Biome mask)
        {
            // found holds the tier index of the first matching biome. A second matching tier
            // returns -1 at once, so a mask covering tiers 2 and 3 yields -1.
            int found = -1;
            var known = Heightmap.Biome.None;
            for (int i = 0; i < 8; i++)
            {
                var biome = BiomeCatalog.TierBiome(i);
                known |= biome;
                if ((mask & biome) != 0) { if (found >= 0) return -1; found = i; }
            }
            // A mask with any bit outside the eight tier biomes yields -1. So does a mask with no
            // tier bit at all, because found stays -1.
            return ((int)mask & ~(int)known) == 0 ? found : -1;
        }

        /// <summary>
        /// Growth is a percent clamped to 0..FishBonusCap. A negative biome (mixed or unknown mask)
        /// or disabled progression gives 0, which callers treat as no change.
        /// </summary>
        internal static float Growth(int biome) =>
            !Enabled || biome < 0 ? 0f : Mathf.Clamp(WorldProgress.GetBonus(biome, Plugin.FishYieldBonus.Value), 0f, Plugin.FishBonusCap.Value);

        internal static float QualityChance(SpawnSystem.SpawnData spawn, float vanillaChance)
        {
            // Entries whose m_maxLevel is 1 or less have no higher level to roll, so their chance
            // is passed through unchanged.
            if (!Enabled || !Plugin.FishQualityBoost.Value || spawn == null || !IsFish(spawn.m_prefab) || spawn.m_maxLevel <= 1)
                return vanillaChance;
            float growth = Growth(SingleBiome(spawn.m_biome));
            if (growth <= 0f) return vanillaChance;
            // For example, a vanilla chance of 10, growth of 30 and a factor of 50 give 10 +
            // 30*50/100 = 25. The result is never below vanilla and never above 100.
            return Mathf.Max(vanillaChance, Mathf.Min(100f, vanillaChance + growth * Plugin.FishQualityFactor.Value / 100f));
        }

        /// <summary>
        /// Holds the values of one spawn entry from before Prefix changed them, so Restore can put
        /// them back.
        /// </summary>
        internal struct Original { internal SpawnSystem.SpawnData Spawn; internal float Chance, Interval; internal int Maximum; }

        /// <summary>
        /// Changes the shared SpawnData objects only for the duration of the patched call. The
        /// postfix or finalizer restores them, so the boosts never build up across calls.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
        static class NativeFishAbundance
        {
            [HarmonyPrefix]
            static void Prefix(List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out List<Original> __state)
            {
                // __state must be null whenever nothing was changed, so that Restore does nothing.
                __state = null;
                // The method's second argument is eventSpawners; native spawns only when it is false.
                if (eventSpawners || spawners == null || !Enabled || !Plugin.FishSpawnBoost.Value) return;
                foreach (var spawn in spawners)
                {
                    // Disabled entries, non-fish, and entries with no interval or cap are left
                    // alone. The interval is divided below, and the cap of a zero entry would
                    // otherwise grow.
                    if (spawn == null || !spawn.m_enabled || !IsFish(spawn.m_prefab) || spawn.m_spawnInterval <= 0f || spawn.m_maxSpawned <= 0) continue;
                    float growth = Growth(SingleBiome(spawn.m_biome));
                    if (growth <= 0f) continue;
                    // The list is created only when an entry actually changes, so the usual case
                    // allocates nothing.
                    if (__state == null) __state = new List<Original>(4);
                    // The snapshot is taken before any field is changed; Restore depends on it
                    // holding the original values.
                    __state.Add(new Original { Spawn = spawn, Chance = spawn.m_spawnChance, Maximum = spawn.m_maxSpawned, Interval = spawn.m_spawnInterval });
                    // With growth 20, a chance of 50 becomes 60 and an interval of 100 becomes
                    // about 83.3. A cap of 3 becomes 3 + max(1, round(0.6)) = 4, so the cap rises
                    // by at least one, and it stops at 100.
                    spawn.m_spawnChance = Mathf.Min(100f, spawn.m_spawnChance * (1f + growth / 100f));
                    spawn.m_spawnInterval /= 1f + growth / 100f;
                    spawn.m_maxSpawned = Mathf.Min(100, spawn.m_maxSpawned + Mathf.Max(1, Mathf.RoundToInt(spawn.m_maxSpawned * growth / 100f)));
                }
            }
            /// <summary>
            /// Writes each snapshot back onto its entry. An entry that was never changed has no
            /// snapshot and is not touched.
            /// </summary>
            static void Restore(List<Original> old)
            {
                if (old == null) return;
                foreach (var value in old) if (value.Spawn != null)
                {
                    value.Spawn.m_spawnChance = value.Chance;
                    value.Spawn.m_spawnInterval = value.Interval;
                    value.Spawn.m_maxSpawned = value.Maximum;
                }
            }
            /// <summary>
            /// Restores after a normal return. If the finalizer also runs, it writes the same
            /// snapshot values a second time.
            /// </summary>
            [HarmonyPostfix] static void Postfix(List<Original> __state) => Restore(__state);
            /// <summary>
            /// Restores even when the patched method throws, and returns the exception unchanged so
            /// it still propagates.
            /// </summary>
            [HarmonyFinalizer] static Exception Finalizer(Exception __exception, List<Original> __state) { Restore(__state); return __exception; }
        }
    }

    // ==============================================================================================
    // Pure calculations for resources Aldr places on biomes as ordinary pickups. The `name` is always
    // the non-localized prefab name; `m_name` is only a defensive fallback for older/modded prefabs.
    // ==============================================================================================
    internal static class ForageRules
    {
        /// <summary>
        /// The row index is the biome tier 0..7, the same index used by HomeTier and the defeated
        /// arrays. Thistle is listed in rows 1 and 2 but its home tier is 1.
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

        /// <summary>
        /// Removes a "(Clone)" suffix, trims, lowercases, and drops underscores and hyphens before
        /// matching. For example, "Mushroom_Red(Clone)" becomes "mushroomred" and maps to Mushroom.
        /// </summary>
        internal static WildResource FromPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return WildResource.None;
            int clone = name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (clone >= 0) name = name.Substring(0, clone);
            switch (name.Trim().ToLowerInvariant().Replace("_", "").Replace("-", ""))
            {
                case "raspberry": return WildResource.Raspberry;
                case "mushroom": case "mushroomred": return WildResource.Mushroom;
                case "dandelion": return WildResource.Dandelion;
                case "blueberry": case "blueberries": return WildResource.Blueberry;
                case "thistle": return WildResource.Thistle;
                case "carrotseeds": return WildResource.CarrotSeeds;
                case "turnipseeds": return WildResource.TurnipSeeds;
                case "mushroomyellow": return WildResource.YellowMushroom;
                case "cloudberry": case "cloudberries": return WildResource.Cloudberry;
                case "jotunpuffs": case "mushroomjotunpuffs": return WildResource.JotunPuffs;
                case "magecap": case "mushroommagecap": return WildResource.Magecap;
                case "fiddlehead": return WildResource.Fiddlehead;
                case "smokepuff": return WildResource.Smokepuff;
                case "lingonberry": case "lingonberries": return WildResource.Lingonberry;
                case "onionseeds": return WildResource.OnionSeeds;
                case "barley": return WildResource.Barley;
                case "flax": return WildResource.Flax;
                default: return WildResource.None;
            }
        }

        /// <summary>
        /// Tries the prefab name first. Failing that, it compares the item's shared m_name against
        /// each resource's Token, so a renamed prefab can still match by its localization key.
        /// </summary>
        internal static WildResource FromItem(GameObject itemPrefab)
        {
            if (itemPrefab == null) return WildResource.None;
            var byName = FromPrefab(itemPrefab.name);
            if (byName != WildResource.None) return byName;
            var drop = itemPrefab.GetComponent<ItemDrop>();
            string localizationKey = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_name
                : null;
            if (string.IsNullOrEmpty(localizationKey)) return WildResource.None;
            // None is skipped because its Token is null and is never a valid key.
            foreach (WildResource candidate in (WildResource[])Enum.GetValues(typeof(WildResource)))
                if (candidate != WildResource.None && Token(candidate) == localizationKey)
                    return candidate;
            return WildResource.None;
        }

        /// <summary>
        /// A tier out of range gives an empty array, so ExistsIn is false and both Parts methods
        /// return an empty list.
        /// </summary>
        internal static WildResource[] ResourcesInBiome(int tier) =>
            tier >= 0 && tier < BiomeResources.Length ? BiomeResources[tier] : Array.Empty<WildResource>();

        /// <summary>
        /// Maps a resource to its display text. Values not listed return an empty string.
        /// </summary>
        internal static string Name(WildResource resource)
        {
            switch (resource)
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
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Localization keys that FromItem compares against the item's shared name. None and
        /// unlisted values return null, which never equals a non-empty key.
        /// </summary>
        internal static string Token(WildResource resource)
        {
            switch (resource)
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

        /// <summary>
        /// Maps a resource to the tier whose boss counts as its own boss. -1 marks an unknown
        /// resource, and both Parts methods reject it.
        /// </summary>
        internal static int HomeTier(WildResource resource)
        {
            switch (resource)
            {
                case WildResource.Raspberry: case WildResource.Mushroom: case WildResource.Dandelion: return 0;
                case WildResource.Blueberry: case WildResource.Thistle: case WildResource.CarrotSeeds: case WildResource.YellowMushroom: return 1;
                case WildResource.TurnipSeeds: return 2;
                case WildResource.OnionSeeds: return 3;
                case WildResource.Cloudberry: case WildResource.Barley: case WildResource.Flax: return 4;
                case WildResource.JotunPuffs: case WildResource.Magecap: return 5;
                case WildResource.Fiddlehead: case WildResource.Smokepuff: return 6;
                case WildResource.Lingonberry: return 7;
                default: return -1;
            }
        }

        internal static bool ExistsIn(WildResource resource, int biome)
        {
            foreach (WildResource value in ResourcesInBiome(biome)) if (value == resource) return true;
            return false;
        }

        /// <summary>
        /// Builds the per-boss percent portions for a resource picked in sourceBiome. It returns an
        /// empty list for an unknown resource, for a resource not found in that biome, or for a
        /// defeated array that is not of length 8. The base portions come from
        /// BonusBreakdown.ForBiome for the home tier, not for the source biome.
        /// </summary>
        internal static List<BonusBreakdown.Portion> Parts(
            WildResource resource, int sourceBiome, bool[] defeated, double ownBase,
            double laterFraction, double skippedFraction,
            double blackForestMushroomPremium, double swampThistleElderPremium, double swampThistleBonemassPremium)
        {
            var parts = new List<BonusBreakdown.Portion>();
            int home = HomeTier(resource);
            if (home < 0 || !ExistsIn(resource, sourceBiome) || defeated == null || defeated.Length != 8) return parts;
            parts.AddRange(BonusBreakdown.ForBiome(home, defeated, ownBase, laterFraction, skippedFraction));

            // Additional challenge perks remain separate from the ordinary world-rule bonus.  The percentages
            // continue to pass through the same tier-specific later-boss attenuation once Bonemass is defeated.
            if (resource == WildResource.Thistle && sourceBiome == 2)
            {
                // Thistle picked in tier 2 gets the Elder premium at tier 1, then the Bonemass
                // premium from tier 2 upward. That premium is reduced by laterFraction for each
                // tier after 2. With a premium of 10 and a fraction of 0.5, tiers 2, 3 and 4 give
                // 10, 5 and 2.5, each only if that boss is defeated.
                AddPremium(parts, defeated, 1, swampThistleElderPremium);
                for (int tier = 2; tier < 8; tier++)
                    AddPremium(parts, defeated, tier, swampThistleBonemassPremium * Math.Pow(Math.Max(0.0, Math.Min(1.0, laterFraction)), tier - 2));
            }
            else if (resource == WildResource.Mushroom && sourceBiome == 1)
            {
                // Mushroom picked in tier 1 gets the full premium at tier 1, decaying by
                // laterFraction per tier after that. The exponent follows the tier index, so an
                // undefeated boss in between still counts toward the decay.
                for (int tier = 1; tier < 8; tier++)
                    AddPremium(parts, defeated, tier, blackForestMushroomPremium * Math.Pow(Math.Max(0.0, Math.Min(1.0, laterFraction)), tier - 1));
            }
            // Premium portions may share a tier with base portions, so they are combined into one
            // entry per tier.
            return Merge(parts);
        }

        /// <summary>
        /// Adds a portion only for a defeated boss and a positive percent.
        /// </summary>
        static void AddPremium(List<BonusBreakdown.Portion> parts, bool[] defeated, int tier, double percent)
        {
            if (defeated[tier] && percent > 0) parts.Add(new BonusBreakdown.Portion(tier, percent));
        }

        /// <summary>
        /// Sorts the given list in place by tier, then sums neighbouring entries of the same tier.
        /// Entries 1:5, 1:3 and 2:4 become 1:8 and 2:4.
        /// </summary>
        static List<BonusBreakdown.Portion> Merge(List<BonusBreakdown.Portion> parts)
        {
            parts.Sort((a, b) => a.BossTier.CompareTo(b.BossTier));
            var merged = new List<BonusBreakdown.Portion>();
            foreach (var part in parts)
            {
                if (merged.Count > 0 && merged[merged.Count - 1].BossTier == part.BossTier)
                {
                    int last = merged.Count - 1;
                    merged[last] = new BonusBreakdown.Portion(part.BossTier, merged[last].Percent + part.Percent);
                }
                else merged.Add(part);
            }
            return merged;
        }

        /// <summary>
        /// The carry is full when the home boss is defeated and skippedFraction otherwise. Each
        /// later defeated boss then gets a portion that shrinks by laterFraction. Undefeated later
        /// bosses are skipped and do not shrink it.
        /// </summary>
        internal static List<BonusBreakdown.Portion> VeteranParts(
            WildResource resource, int sourceBiome, bool[] defeated, double perLaterBoss,
            double skippedFraction, double laterFraction)
        {
            var parts = new List<BonusBreakdown.Portion>();
            int home = HomeTier(resource);
            if (home < 0 || perLaterBoss <= 0 || !ExistsIn(resource, sourceBiome) || defeated == null || defeated.Length != 8)
                return parts;

            double carry = defeated[home] ? 1.0 : Math.Max(0.0, Math.Min(1.0, skippedFraction));
            double next = perLaterBoss * carry;
            double fraction = Math.Max(0.0, Math.Min(1.0, laterFraction));
            for (int later = home + 1; later < defeated.Length; later++)
            {
                // For example, with home 1, a perLaterBoss of 10, a fraction of 0.5 and only
                // bosses 3 and 5 defeated, tier 3 gets 10 and tier 5 gets 5. Amounts of 0.0001 or
                // less are dropped.
                if (!defeated[later] || next <= 0.0001) continue;
                parts.Add(new BonusBreakdown.Portion(later, next));
                next *= fraction;
            }
            return parts;
        }

        /// <summary>
        /// Sums the portion percents; an empty list gives 0.
        /// </summary>
        internal static double Total(List<BonusBreakdown.Portion> parts)
        {
            double total = 0;
            foreach (var part in parts) total += part.Percent;
            return total;
        }
    }

    // ==============================================================================================
    // A bounded per-boss bonus for the shared materials. Exposed raw drops and received
    // input are deliberately unchanged; only the existing native ore-vein/tree/log drop list grows.
    // ==============================================================================================
    internal static class GlobalMaterialProgress
    {
        /// <summary>
        /// Reads the config entries into a new settings object on each call, so a changed value
        /// applies to the next drop.
        /// </summary>
        internal static GlobalYieldSettings Settings() => new GlobalYieldSettings
        {
            EikthyrWood = Plugin.WoodEikthyr.Value,
            ElderWood = Plugin.WoodElder.Value,
            LaterWood = Plugin.WoodLater.Value,
            ElderStone = Plugin.StoneBonus.Value,
            LaterStone = Plugin.StoneLater.Value,
            ElderCoreWood = Plugin.CoreWoodElder.Value,
            ElderFineWood = Plugin.FineWoodElder.Value,
            YagluthFineWood = Plugin.FineWoodYagluth.Value,
            FaderAshwood = Plugin.AshwoodFader.Value
        };

        /// <summary>
        /// Returns 0 before the config is bound or when either switch is off. Otherwise it sums the
        /// portions for the defeated bosses.
        /// </summary>
        internal static double Bonus(GlobalResource resource, bool[] defeated)
        {
            if (Plugin.Enabled == null || !Plugin.Enabled.Value || !Plugin.Materials.Value) return 0;
            return GlobalYieldRules.Total(GlobalYieldRules.Parts(resource, defeated, Settings()));
        }
    }
    /// <summary>
    /// Default percents per boss. Settings() replaces every field with its config value.
    /// </summary>
    internal sealed class GlobalYieldSettings
    {
        internal double EikthyrWood = 10.0, ElderWood = 10.0, LaterWood = 5.0;
        internal double ElderStone = 20.0, LaterStone = 5.0;
        internal double ElderCoreWood = 20.0, ElderFineWood = 10.0, YagluthFineWood = 20.0;
        internal double FaderAshwood = 10.0;
    }
    internal static class GlobalYieldRules
    {
        /// <summary>
        /// Maps each shared resource to the bosses that raise it. With the defaults, wood with
        /// tiers 0, 1 and 2 defeated gives 10 + 10 + 5 = 25. Any other resource, or an array that
        /// is not of length 8, gives an empty list.
        /// </summary>
        internal static List<BonusBreakdown.Portion> Parts(GlobalResource resource, bool[] killed, GlobalYieldSettings s)
        {
            var parts = new List<BonusBreakdown.Portion>();
            if (killed == null || killed.Length != 8 || s == null) return parts;

            switch (resource)
            {
                case GlobalResource.Wood:
                    Add(parts, killed, 0, s.EikthyrWood);
                    Add(parts, killed, 1, s.ElderWood);
                    for (int boss = 2; boss < 8; boss++) Add(parts, killed, boss, s.LaterWood);
                    break;
                case GlobalResource.Stone:
                    Add(parts, killed, 1, s.ElderStone);
                    for (int boss = 2; boss < 8; boss++) Add(parts, killed, boss, s.LaterStone);
                    break;
                case GlobalResource.CoreWood:
                    Add(parts, killed, 1, s.ElderCoreWood);
                    break;
                case GlobalResource.FineWood:
                    Add(parts, killed, 1, s.ElderFineWood);
                    Add(parts, killed, 4, s.YagluthFineWood);
                    break;
                case GlobalResource.Ashwood:
                    Add(parts, killed, 6, s.FaderAshwood);
                    break;
            }
            return parts;
        }

        internal static double Total(List<BonusBreakdown.Portion> parts)
        {
            double total = 0.0;
            foreach (var part in parts) total += part.Percent;
            return total;
        }

        /// <summary>
        /// Adds a portion only when that boss is defeated and the percent is positive.
        /// </summary>
        static void Add(List<BonusBreakdown.Portion> parts, bool[] killed, int boss, double percent)
        {
            if (killed[boss] && percent > 0.0) parts.Add(new BonusBreakdown.Portion(boss, percent));
        }
    }

    // A scope flag prevents an unrelated drop-table read elsewhere from being interpreted as loot.
    [HarmonyPatch]
    internal static class NaturalDropSourceScope
    {
        /// <summary>
        /// A counter rather than a flag, so nested calls among the patched methods keep the scope
        /// open until the outermost one exits.
        /// </summary>
        static int _depth;
        internal static bool IsNaturalSource => _depth > 0;

        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase method = AccessTools.Method(typeof(MineRock5), "DamageArea");
            if (method != null) yield return method;
            method = AccessTools.Method(typeof(MineRock), "RPC_Hit");
            if (method != null) yield return method;
            method = AccessTools.Method(typeof(TreeBase), "RPC_Damage");
            if (method != null) yield return method;
            method = AccessTools.Method(typeof(TreeLog), "Destroy");
            if (method != null) yield return method;
            method = AccessTools.Method(typeof(DropOnDestroyed), "OnDestroyed");
            if (method != null) yield return method;
        }

        [HarmonyPrefix]
        static void Prefix(object __instance, out bool __state)
        {
            // __state records whether this call raised the depth, so the finalizer lowers it only
            // for calls that raised it.
            __state = IsNaturalObject(__instance);
            if (__state) _depth++;
        }

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, bool __state)
        {
            // A finalizer runs on both normal and exceptional exit, so a throwing source cannot
            // leave the scope open. The exception is returned unchanged.
            if (__state && _depth > 0) _depth--;
            return __exception;
        }

        static bool IsNaturalObject(object value)
        {
            // Rock and tree component types count as natural outright. A DropOnDestroyed counts
            // only when its object is not a piece, a character or a container, and its lowercased
            // name starts with one of the prefixes.
            if (value is MineRock5 || value is MineRock || value is TreeBase || value is TreeLog) return true;
            var destroyed = value as DropOnDestroyed;
            if (destroyed == null) return false;
            var owner = destroyed.gameObject;
            if (owner == null || owner.GetComponent<Piece>() != null || owner.GetComponent<Character>() != null || owner.GetComponent<Container>() != null)
                return false;
            string name = owner.name.ToLowerInvariant();
            foreach (string natural in NaturalPrefixes) if (name.StartsWith(natural, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Compared with an ordinal StartsWith against the lowercased object name, so every entry
        /// must be lowercase.
        /// </summary>
        static readonly string[] NaturalPrefixes =
        {
            "rock", "stone", "tree", "log", "mine", "ore", "boulder", "copper", "tin", "silver", "obsidian", "marble",
            "tar", "swamptree", "ancienttree", "yggdrasil", "grausten", "flametal", "petrified", "ashlandtree", "deeptree"
        };
    }

    /// <summary>
    /// Patches the parameterless GetDropList overload and adds extra copies only while
    /// NaturalDropSourceScope reports a natural source.
    /// </summary>
    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[0])]
    internal static class NaturalMaterialYields
    {
        [HarmonyPostfix]
        static void Postfix(ref List<GameObject> __result)
        {
            if (!NaturalDropSourceScope.IsNaturalSource || __result == null || __result.Count == 0 || Plugin.Enabled == null || !Plugin.Enabled.Value || !Plugin.Materials.Value || !WorldProgress.Ready)
                return;

            // Defeats and settings are read once for the whole list, not once per item.
            bool[] killed = WorldProgress.ReadKeys();
            var settings = GlobalMaterialProgress.Settings();
            List<GameObject> extras = null;
            // The count is fixed before the loop and extras are appended only afterwards, so added
            // copies are never rolled again.
            int originalCount = __result.Count;
            for (int index = 0; index < originalCount; index++)
            {
                GameObject item = __result[index];
                if (item == null) continue;
                double percent;
                // Shared materials use the fixed per-boss rules. Otherwise, a regional material
                // uses the veteran breakdown for its own tier, and an item matching neither is
                // skipped.
                GlobalResource shared = BiomeCatalog.SharedMaterial(item);
                if (shared != GlobalResource.None)
                    percent = GlobalYieldRules.Total(GlobalYieldRules.Parts(shared, killed, settings));
                else
                {
                    int regionalTier = BiomeCatalog.RegionalMaterialTier(item);
                    if (regionalTier < 0) continue;
                    percent = GlobalYieldRules.Total(BonusBreakdown.Veteran(
                        regionalTier, killed, Plugin.MaterialBonus.Value, Plugin.VeteranMaterials.Value,
                        Plugin.SkippedFactor.Value / 100.0, Plugin.LaterFactor.Value / 100.0));
                }
                // The rolled count of extra copies is capped by MaterialMaxExtra, rounded to an
                // integer.
                int extra = Mathf.Min(Mathf.RoundToInt(Plugin.MaterialMaxExtra.Value),
                    ProgressionMath.ExtraCount(1, percent, UnityEngine.Random.value));
                if (extra <= 0) continue;
                if (extras == null) extras = new List<GameObject>(extra);
                for (int copy = 0; copy < extra; copy++) extras.Add(item);
            }

            // Logs only counts, for comparing the original list with the added copies.
            if (AldrDiagnostics.Active)
                AldrDiagnostics.Sample("NATURAL_DROPS", "original_drop_count=" + originalCount.ToString()
                    + " extra_native_copies=" + (extras == null ? 0 : extras.Count).ToString()
                    + " [only recognized natural loot sources]");
            // Appends the copies to the same list object, so the caller receives the original
            // drops followed by the extras.
            if (extras != null && extras.Count > 0) __result.AddRange(extras);
        }
    }
}
