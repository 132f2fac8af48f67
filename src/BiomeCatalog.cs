/*
 * Maps game biomes and prefabs onto progression tiers 0 to 7. A creature's tier comes first from
 * the spawn-table lookup in CreatureTiers, then from name prefixes. NaturalBiome falls back to the
 * spawn's biome mask when that mask names exactly one tier. Item prefabs are split into shared
 * building materials and regional materials tied to a tier; each is read from the item's shared
 * name token first and the normalized prefab name second. Results of both material classifiers are
 * memoized per prefab in dictionaries that are emptied once they pass 512 entries.
 */
using System;
using System.Collections.Generic;

namespace MellaTor
{
    internal static class BiomeCatalog
    {
        /// <summary>
        /// FromBiome and TierBiome are inverses over the eight tier biomes. Any other value,
        /// including a mask with several bits set, gives -1 here and None from TierBiome.
        /// </summary>
        internal static int FromBiome(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 0;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                default: return -1;
            }
        }

        /// <summary>
        /// Cuts at the first "(Clone)" found in any case, then trims, lowercases and drops
        /// underscores and hyphens, so "Greydwarf_Elite(Clone)" becomes "greydwarfelite"; null or
        /// empty input gives "".
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            int c = s.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (c >= 0) { s = s.Substring(0, c); }
            return s.Trim().ToLowerInvariant().Replace("_", "").Replace("-", "");
        }
        /// <summary>
        /// The spawn-table tier wins, and the name fallback runs only when that lookup gives -1
        /// (table not built yet, or prefab absent from it). The groups are tested in order and
        /// match by prefix, so an earlier group takes precedence over a later one.
        /// </summary>
        internal static int NativeCreature(UnityEngine.GameObject prefab)
        {
            if (prefab == null) { return -1; }
            int mapped = CreatureTiers.Native(prefab.name);
            if (mapped >= 0) { return mapped; }
            string name = Normalize(prefab.name);
            // Boss names give -1 before any tier group is tried, so "goblinking" never reaches the
            // tier 4 "goblin" prefix.
            if (Has(name, "eikthyr", "gdking", "bonemass", "dragon", "goblinking", "thequeen", "fader", "frozenking")) { return -1; }
            if (Has(name, "boar", "deer", "neck", "greyling")) { return 0; }
            if (Has(name, "greydwarf", "troll", "ghost", "skeleton", "rancidremains")) { return 1; }
            if (Has(name, "draugr", "blob", "oozer", "leech", "wraith", "abomination", "surtling")) { return 2; }
            if (Has(name, "wolf", "fenring", "ulv", "stonegolem", "hatchling", "bat", "cultist")) { return 3; }
            if (Has(name, "goblin", "lox", "deathsquito", "growth", "tarblob")) { return 4; }
            if (Has(name, "seeker", "gjall", "tick", "dverger", "hare")) { return 5; }
            if (Has(name, "charred", "asksvin", "morgen", "fallenvalkyrie", "volture", "bonemaw", "lavaeye")) { return 6; }
            return -1;
        }

        /// <summary>
        /// Ordinal prefix test against an already normalized lowercase name; stops at the first hit
        /// and returns false for an empty prefix list.
        /// </summary>
        private static bool Has(string n, params string[] prefixes)
        {
            foreach (string p in prefixes)
                if (n.StartsWith(p, StringComparison.Ordinal)) { return true; }
            return false;
        }
        /// <summary>
        /// A known native tier wins. Otherwise only prefabs with both a Character and a BaseAI
        /// component qualify, and only if the spawn mask holds exactly one tier biome bit: Swamp
        /// alone gives 2, Meadows|BlackForest counts two bits and gives -1.
        /// </summary>
        internal static int NaturalBiome(UnityEngine.GameObject prefab, Heightmap.Biome spawnBiome)
        {
            int native = NativeCreature(prefab);
            if (native >= 0) { return native; }
            if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<BaseAI>() == null) { return -1; }
            int count = 0, found = -1;
            for (int tier = 0; tier < ProgressionMath.BiomeCount; tier++)
            {
                Heightmap.Biome bit = TierBiome(tier);
                if ((spawnBiome & bit) != 0) { count++; found = tier; }
            }
            return count == 1 ? found : -1;
        }

        internal static Heightmap.Biome TierBiome(int tier)
        {
            switch (tier)
            {
                case 0: return Heightmap.Biome.Meadows;
                case 1: return Heightmap.Biome.BlackForest;
                case 2: return Heightmap.Biome.Swamp;
                case 3: return Heightmap.Biome.Mountain;
                case 4: return Heightmap.Biome.Plains;
                case 5: return Heightmap.Biome.Mistlands;
                case 6: return Heightmap.Biome.AshLands;
                case 7: return Heightmap.Biome.DeepNorth;
                default: return Heightmap.Biome.None;
            }
        }

        /// <summary>
        /// Returns null when the prefab has no ItemDrop or any link down to the shared data is
        /// null; a null token matches no case in the callers' switches, so they fall through to the
        /// name checks.
        /// </summary>
        private static string Token(UnityEngine.GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// Keyed by GameObject reference. The cache is cleared before inserting once it holds more
        /// than 512 entries, so it never exceeds 513.
        /// </summary>
        internal static GlobalResource SharedMaterial(UnityEngine.GameObject prefab)
        {
            if (prefab == null) { return GlobalResource.None; }
            GlobalResource cached;
            if (sharedCache.TryGetValue(prefab, out cached)) { return cached; }
            if (sharedCache.Count > 512) { sharedCache.Clear(); }
            return sharedCache[prefab] = ClassifyShared(prefab);
        }

        /// <summary>
        /// The token decides first; the name prefixes are only a fallback for prefabs whose token
        /// matches none of the five cases.
        /// </summary>
        private static GlobalResource ClassifyShared(UnityEngine.GameObject prefab)
        {
            switch (Token(prefab))
            {
                case "$item_wood": return GlobalResource.Wood;
                case "$item_stone": return GlobalResource.Stone;
                case "$item_roundlog": return GlobalResource.CoreWood;
                case "$item_finewood": return GlobalResource.FineWood;
                case "$item_blackwood": return GlobalResource.Ashwood;
            }
            string n = Normalize(prefab.name);
            if (Has(n, "wood", "wooditem")) { return GlobalResource.Wood; }
            if (Has(n, "stone", "rock")) { return GlobalResource.Stone; }
            if (Has(n, "roundlog", "corewood")) { return GlobalResource.CoreWood; }
            if (Has(n, "finewood")) { return GlobalResource.FineWood; }
            if (Has(n, "ashwood")) { return GlobalResource.Ashwood; }
            return GlobalResource.None;
        }

        /// <summary>
        /// Same memoize-and-clear pattern as SharedMaterial, on a separate dictionary.
        /// </summary>
        internal static int RegionalMaterialTier(UnityEngine.GameObject prefab)
        {
            if (prefab == null) { return -1; }
            int cached;
            if (regionalCache.TryGetValue(prefab, out cached)) { return cached; }
            if (regionalCache.Count > 512) { regionalCache.Clear(); }
            return regionalCache[prefab] = ClassifyRegional(prefab);
        }

        /// <summary>
        /// Anything already classed as a shared material returns -1 first, so a prefab never gets
        /// both classifications. Tokens cover tiers 1 to 7; the name fallback covers only 1 to 6,
        /// and tar needs the exact name "tar". Tier 0 is never returned.
        /// </summary>
        private static int ClassifyRegional(UnityEngine.GameObject prefab)
        {
            if (SharedMaterial(prefab) != GlobalResource.None) { return -1; }
            switch (Token(prefab))
            {
                case "$item_copperore":
                case "$item_tinore": return 1;
                case "$item_elderbark":
                case "$item_ironscrap":
                case "$item_ironore": return 2;
                case "$item_silverore":
                case "$item_obsidian": return 3;
                case "$item_tar": return 4;
                case "$item_yggdrasilwood":
                case "$item_blackmarble":
                case "$item_softtissue": return 5;
                case "$item_grausten":
                case "$item_flametalore": return 6;
                case "$item_frostwood":
                case "$item_goldore": return 7;
            }
            string n = Normalize(prefab.name);
            if (Has(n, "copperore", "tinore")) { return 1; }
            if (Has(n, "elderbark", "ancientbark", "ironscrap", "ironore")) { return 2; }
            if (Has(n, "silverore", "obsidian")) { return 3; }
            if (n == "tar") { return 4; }
            if (Has(n, "yggdrasilwood", "blackmarble", "softtissue")) { return 5; }
            if (Has(n, "grausten", "flametalore")) { return 6; }
            return -1;
        }

        /// <summary>
        /// Both caches are static and live for the whole process; nothing outside the two lookup
        /// methods clears them.
        /// </summary>
        private static readonly Dictionary<UnityEngine.GameObject, GlobalResource> sharedCache =
            new Dictionary<UnityEngine.GameObject, GlobalResource>();
        private static readonly Dictionary<UnityEngine.GameObject, int> regionalCache =
            new Dictionary<UnityEngine.GameObject, int>();
    }
}
