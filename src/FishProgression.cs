using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    /// <summary>Boss-progress bonuses applied to natural fish spawns.
    /// <para>
    /// Quality chance, spawn chance, spawn interval and spawn maximum all
    /// read one per-biome bonus, and only for spawns confined to a single
    /// biome.
    /// </para></summary>
    internal static class FishProgression
    {
        // Classification is per prefab, so GetComponent runs once per prefab.
        private static readonly Dictionary<GameObject, bool> isFish = new Dictionary<GameObject, bool>();

        internal static bool IsFish(GameObject prefab)
        {
            if (prefab == null) return false;
            bool fish;
            if (!isFish.TryGetValue(prefab, out fish))
            {
                // Bounded so the cache cannot grow without limit.
                if (isFish.Count > 1024) isFish.Clear();
                isFish[prefab] = fish = prefab.GetComponent<Fish>() != null;
            }
            return fish;
        }

        /// <summary>Local feature gates.</summary>
        internal static bool Enabled
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value && Plugin.FishYields.Value && WorldProgress.Ready; }
        }

        /// <summary>The single biome a spawn is allowed anywhere in, or -1.
        /// Only a spawn confined to one biome can be boosted: one whose biome
        /// names several is meant to yield elsewhere too.</summary>
        internal static int SingleBiome(Heightmap.Biome mask)
        {
            // Tiers 0-7 are scanned in full so seen holds every mapped biome. An empty mask
            // matches no tier and gives -1.
            int single = -1;
            Heightmap.Biome seen = 0;
            for (int tier = 0; tier < ProgressionMath.BiomeCount; tier++)
            {
                Heightmap.Biome b = BiomeCatalog.TierBiome(tier);
                seen |= b;
                if ((mask & b) == 0) continue;
                // A second matching tier means the spawn spans biomes, so it is not boosted.
                if (single >= 0) return -1;
                single = tier;
            }
            // A biome bit no known boss maps to - spawnable, but not ours to boost.
            return (mask & ~seen) != 0 ? -1 : single;
        }

        /// <summary>The spawn bonus for a biome, clamped to the configured
        /// cap. Zero when the feature is off or the biome is unknown.</summary>
        internal static float Growth(int biome)
        {
            if (!Enabled || biome < 0) return 0f;
            return Mathf.Clamp(WorldProgress.GetBonus(biome, Plugin.FishYieldBonus.Value), 0f, Plugin.FishBonusCap.Value);
        }

        /// <summary>The star-quality chance for a fish spawn, raised by its
        /// biome's bonus. A spawn that cannot gain stars is untouched.</summary>
        internal static float QualityChance(SpawnSystem.SpawnData spawn, float vanillaChance)
        {
            if (!Enabled || !Plugin.FishQualityBoost.Value || spawn == null) return vanillaChance;
            if (!IsFish(spawn.m_prefab) || spawn.m_maxLevel <= 1) return vanillaChance;
            float growth = Growth(SingleBiome(spawn.m_biome));
            if (growth <= 0f) return vanillaChance;
            // Example: vanilla 10, growth 20, factor 50 gives 10 + 20 × 50 / 100 = 20. The result
            // is capped at 100 and never falls below vanilla.
            return Mathf.Max(vanillaChance, Mathf.Min(100f, vanillaChance + growth * Plugin.FishQualityFactor.Value / 100f));
        }

        /// <summary>Raises the spawn chance, shortens the interval and raises
        /// the maximum of boosted fish spawners for one UpdateSpawnList pass,
        /// then restores the original values.</summary>
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
        private static class NativeFishAbundance
        {
            [HarmonyPrefix]
            static void Prefix(List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out List<Original> __state)
            {
                __state = null;
                if (eventSpawners || spawners == null || !Enabled || !Plugin.FishSpawnBoost.Value) return;

                foreach (SpawnSystem.SpawnData spawner in spawners)
                {
                    if (spawner == null || !spawner.m_enabled || !IsFish(spawner.m_prefab)) continue;
                    // Only spawners with a positive interval and maximum are boosted.
                    if (spawner.m_spawnInterval <= 0f || spawner.m_maxSpawned <= 0) continue;

                    int tier = SingleBiome(spawner.m_biome);
                    float growth = Growth(tier);
                    if (growth <= 0f) continue;

                    // Allocated on the first boost. A null state tells Restore there is nothing to
                    // undo.
                    if (__state == null) __state = new List<Original>(4);
                    // Saved before any field changes, so Restore puts back the exact pre-pass
                    // values.
                    __state.Add(new Original { Spawn = spawner, Chance = spawner.m_spawnChance, Maximum = spawner.m_maxSpawned, Interval = spawner.m_spawnInterval });

                    // Example, growth 25: chance 40 becomes 50, interval 100 becomes 80, and
                    // maximum 3 becomes 3 + max(1, round(0.75)) = 4. The maximum always gains at
                    // least one.
                    spawner.m_spawnChance = Mathf.Min(100f, spawner.m_spawnChance * (1f + growth / 100f));
                    spawner.m_spawnInterval /= 1f + growth / 100f;
                    spawner.m_maxSpawned = Mathf.Min(100, spawner.m_maxSpawned + Mathf.Max(1, Mathf.RoundToInt(spawner.m_maxSpawned * growth / 100f)));
                }
            }

            static void Restore(List<Original> old)
            {
                if (old == null) return;
                foreach (Original item in old)
                {
                    if (item.Spawn == null) continue;
                    item.Spawn.m_spawnChance = item.Chance;
                    item.Spawn.m_spawnInterval = item.Interval;
                    item.Spawn.m_maxSpawned = item.Maximum;
                }
            }

            [HarmonyPostfix]
            static void Postfix(List<Original> __state) { Restore(__state); }

            /// <summary>
            /// Runs even if UpdateSpawnList throws, so boosted values never outlive the pass. After
            /// a normal Postfix, this second Restore rewrites the same saved values.
            /// </summary>
            [HarmonyFinalizer]
            static Exception Finalizer(Exception __exception, List<Original> __state)
            {
                Restore(__state);
                return __exception;
            }
        }

        internal struct Original { internal SpawnSystem.SpawnData Spawn; internal float Chance, Interval; internal int Maximum; }
    }
}
