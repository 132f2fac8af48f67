using System;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    /// <summary>Raises the maximum star level of ordinary spawns with boss
    /// progress: one level per defeated boss at or above the spawn's biome
    /// tier, and one more at night outdoors.</summary>
    internal static class MaxStars
    {
        /// <summary>The extra levels a spawn of this biome tier is granted:
        /// one per boss defeated at or above its tier. Zero outside the known
        /// tiers.</summary>
        internal static int Extra(int tier, Vector3? location = null)
        {
            if (!StarRules.Enabled || tier < 0 || tier >= 8) return 0;
            bool[] defeated = WorldProgress.ReadKeys(location);
            int extra = 0;
            // Only bosses at or above the tier count. Example: tier 2 with bosses 0-4 defeated
            // gives 3.
            for (int boss = tier; boss < defeated.Length; boss++) if (defeated[boss]) extra++;
            return extra;
        }

        /// <summary>The raise applied to a spawn's maxLevel: Extra, plus one
        /// at night unless the spawn is interior.</summary>
        internal static int Raise(int tier, bool interior = false, Vector3? location = null)
        {
            if (!StarRules.Enabled || tier < 0) return 0;
            int extra = Extra(tier, location);
            // Night adds one more level. The Spawn patch always passes interior as false.
            int night = !interior && EnvMan.IsNight() ? 1 : 0;
            return extra + night;
        }
    }

    /// <summary>Raises an ordinary spawn's max level for one Spawn call and
    /// restores it afterwards.</summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    static class MaxStarsSpawnSystem
    {
        [HarmonyPrefix]
        static void Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint, bool eventSpawner, out int __state)
        {
            __state = 0;
            // Set before any early return so every Spawn call sees its point. Postfix and
            // Finalizer clear it.
            StarRules.ActiveSpawnPoint = spawnPoint;
            Leaders.Skip();
            if (eventSpawner || critter == null || critter.m_prefab == null || critter.m_maxLevel <= 1) return;
            if (FishProgression.IsFish(critter.m_prefab)) return; // Fish-only ownership.
            int biome = BiomeCatalog.NaturalBiome(critter.m_prefab, critter.m_biome);
            if (!StarRules.HasNativeBiome(biome, critter.m_biome)) return;
            __state = MaxStars.Raise(biome, false, spawnPoint);
            // The raise is kept in __state so the Finalizer subtracts exactly what was added.
            critter.m_maxLevel += __state;
            Leaders.Before(critter, spawnPoint);
        }

        [HarmonyPostfix]
        static void Postfix(SpawnSystem.SpawnData critter)
        {
            Leaders.After(critter);
            StarRules.ActiveSpawnPoint = null;
        }

        [HarmonyFinalizer]
        static Exception Finalizer(SpawnSystem.SpawnData critter, int __state, Exception __exception)
        {
            // Finalizers run on success and on exceptions, so the level is always restored here
            // rather than in Postfix. A __state of 0 means nothing was added.
            if (critter != null && __state > 0) critter.m_maxLevel -= __state;
            StarRules.ActiveSpawnPoint = null;
            return __exception;
        }
    }
}
