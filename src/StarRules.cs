/*
 * Raises creature level-up (star) chances for creatures spawning in their own tier's biome,
 * hooking natural SpawnSystem spawns, SpawnArea spawners and CreatureSpawner. Static fields carry
 * context from an outer patched method to the GetLevelUpChance it calls. EventSpawn is set around
 * SpawnSystem.Spawn and ActivePrefab around CreatureSpawner.Spawn; each is reset in both postfix
 * and finalizer so an exception does not leave it set. Each path works out the native tier and
 * passes the chance to Adjust, which adds the world-progress bonus through
 * ProgressionMath.StarChance under the configured cap.
 */
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    internal static class StarRules
    {
        internal static bool EventSpawn;
        internal static GameObject ActivePrefab;
        internal static Vector3? ActiveSpawnPoint;
        /// <summary>
        /// Also needs WorldProgress.Ready, so no adjustment happens before world progress is
        /// available.
        /// </summary>
        internal static bool Enabled
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value && Plugin.Stars.Value && WorldProgress.Ready; }
        }

        /// <summary>
        /// Returns the chance unchanged when disabled or when the biome index is outside the tier
        /// range. The diagnostic line reports the tier one-based.
        /// </summary>
        internal static float Adjust(float chance, float originalBase, int biome)
        {
            if (!Enabled || biome < 0 || biome >= ProgressionMath.BiomeCount) return chance;
            float added = WorldProgress.GetBonus(biome, Plugin.StarBonus.Value, ActiveSpawnPoint);
            float adjusted = (float)ProgressionMath.StarChance(chance, originalBase, added, Plugin.StarCap.Value);
            if (AldrDiagnostics.Active)
                AldrDiagnostics.Sample("STAR_ROLL", "native_biome_tier=" + (biome + 1)
                    + " vanilla_chance=" + chance.ToString("0.##")
                    + " new_chance=" + adjusted.ToString("0.##")
                    + " added_points=" + added.ToString("0.##")
                    + " (probability, not actual resulting stars)");
            return adjusted;
        }

        /// <summary>
        /// True when the tier's biome bit is in the spawn mask; a negative tier is always false.
        /// </summary>
        internal static bool HasNativeBiome(int tier, Heightmap.Biome mask)
        {
            if (tier < 0) { return false; }
            Heightmap.Biome tierBiome = BiomeCatalog.TierBiome(tier);
            return (mask & tierBiome) != Heightmap.Biome.None;
        }
    }

    /// <summary>
    /// Lets the GetLevelUpChance postfix tell event spawns, which it leaves untouched, from natural
    /// ones.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class NaturalSpawnScope
    {
        [HarmonyPrefix]
        private static void Prefix(bool eventSpawner)
        {
            StarRules.EventSpawn = eventSpawner;
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            StarRules.EventSpawn = false;
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(System.Exception __exception)
        {
            StarRules.EventSpawn = false;
            return __exception;
        }
    }

    /// <summary>
    /// Entries with max level 1 or less, and event spawns, are skipped. Fish go to FishProgression
    /// even when star rules are disabled.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "GetLevelUpChance", new[] { typeof(Vector3), typeof(SpawnSystem.SpawnData) })]
    internal static class NormalSpawnStars
    {
        [HarmonyPostfix]
        private static void Postfix(SpawnSystem.SpawnData creature, ref float __result)
        {
            if (creature == null || creature.m_prefab == null || creature.m_maxLevel <= 1
                || StarRules.EventSpawn) { return; }
            if (FishProgression.IsFish(creature.m_prefab)) { __result = FishProgression.QualityChance(creature, __result); return; }
            if (!StarRules.Enabled) { return; }
            int native = BiomeCatalog.NaturalBiome(
                creature.m_prefab, creature.m_biome);
            // The natural tier must also be a biome of this spawn entry, so a creature spawning
            // outside its own biome keeps the game's chance.
            if (!StarRules.HasNativeBiome(native, creature.m_biome)) { return; }
            // The game's base chance of 10 applies unless the entry overrides it.
            float original = creature.m_overrideLevelupChance > 0f ? creature.m_overrideLevelupChance : 10f;
            __result = StarRules.Adjust(__result, original, native);
        }
    }

    /// <summary>
    /// Adjusts only when every prefab of the spawner is native to the biome at the spawner's
    /// position; a null entry or any mismatch leaves the chance unchanged.
    /// </summary>
    [HarmonyPatch(typeof(SpawnArea), "GetLevelUpChance")]
    internal static class SpawnAreaStars
    {
        [HarmonyPostfix]
        private static void Postfix(SpawnArea __instance, ref float __result)
        {
            if (!StarRules.Enabled || __instance == null) { return; }
            int native = BiomeCatalog.FromBiome(Heightmap.FindBiome(__instance.transform.position));
            if (native < 0 || __instance.m_prefabs == null || __instance.m_prefabs.Count == 0) { return; }
            foreach (SpawnArea.SpawnData spawn in __instance.m_prefabs)
                if (spawn == null || spawn.m_prefab == null || BiomeCatalog.NativeCreature(spawn.m_prefab) != native) { return; }
            __result = StarRules.Adjust(__result, __instance.m_levelupChance, native);
        }
    }

    /// <summary>
    /// Records the spawner's creature prefab for the duration of its Spawn call.
    /// </summary>
    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    internal static class CreatureSpawnerScope
    {
        [HarmonyPrefix]
        private static void Prefix(CreatureSpawner __instance)
        {
            StarRules.ActivePrefab = __instance != null ? __instance.m_creaturePrefab : null;
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            StarRules.ActivePrefab = null;
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(System.Exception __exception)
        {
            StarRules.ActivePrefab = null;
            return __exception;
        }
    }

    /// <summary>
    /// ActivePrefab is null outside CreatureSpawner.Spawn, so calls from other callers are left
    /// unchanged. The creature must be native to the biome at the spawn position, and the base
    /// chance is 10 unless overridden.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "GetLevelUpChance", new[] { typeof(Vector3), typeof(float) })]
    internal static class CreatureSpawnerStars
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 position, float levelUpChanceOverride, ref float __result)
        {
            GameObject prefab = StarRules.ActivePrefab;
            if (!StarRules.Enabled || prefab == null) { return; }
            int native = BiomeCatalog.NativeCreature(prefab);
            if (native < 0 || BiomeCatalog.FromBiome(Heightmap.FindBiome(position)) != native) { return; }
            float original = levelUpChanceOverride > 0f ? levelUpChanceOverride : 10f;
            __result = StarRules.Adjust(__result, original, native);
        }
    }
}
