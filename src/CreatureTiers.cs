/*
 * Builds a lookup from creature prefab name to the lowest tier biome it spawns in, read from the
 * SpawnSystem on the zone controller prefab. A spawn gated by a global key or persistent event
 * counts only when the creature has no ungated entry. The table is built on the first Native call,
 * retried at most every 10 seconds of game time while it can't be built, and dropped by Reset on
 * each Game.Start.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    internal static class CreatureTiers
    {
        /// <summary>
        /// Null means not built; once built, lookups ignore case through the dictionary comparer.
        /// </summary>
        private static Dictionary<string, int> map;
        internal static bool Loaded { get { return map != null; } }

        /// <summary>
        /// Strips only a case-sensitive "(Clone)" and surrounding spaces; case differences are left
        /// to the dictionary comparer.
        /// </summary>
        private static string Key(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) { return ""; }
            int clone = prefabName.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) { prefabName = prefabName.Substring(0, clone); }
            return prefabName.Trim();
        }

        /// <summary>
        /// Returns the lowest tier whose bit is in the mask, e.g. BlackForest|Plains gives 1; -1
        /// when no tier bit is set.
        /// </summary>
        private static int LowestBiome(Heightmap.Biome mask)
        {
            for (int tier = 0; tier < ProgressionMath.BiomeCount; tier++)
                if ((mask & BiomeCatalog.TierBiome(tier)) != Heightmap.Biome.None) { return tier; }
            return -1;
        }

        private static bool Build()
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null || zone.m_zoneCtrlPrefab == null) { return false; }
            SpawnSystem spawnSystem = zone.m_zoneCtrlPrefab.GetComponent<SpawnSystem>();
            if (spawnSystem == null || spawnSystem.m_spawnLists == null) { return false; }
            Dictionary<string, int> always = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> conditional = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (SpawnSystemList list in spawnSystem.m_spawnLists)
            {
                if (list == null || list.m_spawners == null) { continue; }
                foreach (SpawnSystem.SpawnData d in list.m_spawners)
                {
                    // Skips dev-disabled entries and prefabs that have neither a Character nor a
                    // Fish component.
                    if (d == null || d.m_prefab == null || d.m_devDisabled ||
                        (d.m_prefab.GetComponent<Character>() == null && d.m_prefab.GetComponent<Fish>() == null)) { continue; }
                    int tier = LowestBiome(d.m_biome);
                    if (tier < 0) { continue; }
                    // An entry needing a global key or a persistent event goes to the conditional
                    // table.
                    Dictionary<string, int> target = !string.IsNullOrEmpty(d.m_requiredGlobalKey)
                        || !string.IsNullOrEmpty(d.m_requiredPersistentEvent) ? conditional : always;
                    string key = Key(d.m_prefab.name);
                    int existing;
                    // A name listed in several entries keeps its lowest tier.
                    if (!target.TryGetValue(key, out existing) || tier < existing)
                        target[key] = tier;
                }
            }
            // Conditional tiers fill in only names with no ungated entry, so an ungated tier
            // always wins.
            foreach (KeyValuePair<string, int> pair in conditional)
                if (!always.ContainsKey(pair.Key)) { always[pair.Key] = pair.Value; }
            // Leaves map null when nothing was found, so a later call retries.
            if (always.Count == 0) { return false; }
            map = always;
            if (AldrDiagnostics.Active) AldrDiagnostics.Log("CREATURE_TIERS", "native_spawn_entries=" + map.Count);
            return true;
        }

        /// <summary>
        /// While unbuilt, a failed Build blocks further attempts for 10 seconds and returns -1,
        /// which sends NativeCreature to its name fallback.
        /// </summary>
        internal static int Native(string prefabName)
        {
            if (map == null)
            {
                if (Time.time < nextAttempt) { return -1; }
                nextAttempt = Time.time + 10f;
                if (!Build()) { return -1; }
            }
            int tier;
            return map.TryGetValue(Key(prefabName), out tier) ? tier : -1;
        }

        /// <summary>
        /// Setting nextAttempt to -999 lets the next Native call build immediately.
        /// </summary>
        internal static void Reset()
        {
            map = null;
            nextAttempt = -999f;
        }
        private static float nextAttempt = -999f;
    }

    /// <summary>
    /// Runs after each Game.Start, clearing per-world creature tiers and DynamicExperience's world
    /// state.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class CreatureTiersReset
    {
        private static void Postfix()
        {
            CreatureTiers.Reset();
            DynamicExperience.ResetWorld();
        }
    }
}
