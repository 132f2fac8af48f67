/*
 * Widens star-level limits for creatures spawned in their native biome and promotes one member of
 * each natural spawn group. The SpawnArea and CreatureSpawner prefixes add the amount returned by
 * MaxStars.Raise to max levels before spawning and pass it to finalizers through Harmony state.
 * The finalizers take it back afterwards, even when spawning throws. Leaders gathers the
 * characters created for one SpawnSystem entry across its Before and After calls and, when a group
 * closes, raises one member by a level. A group closes when a different entry arrives, when
 * FindBaseSpawnPoint starts a new search, or when UpdateSpawnList finishes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SpawnOne))]
    static class MaxStarsSpawnArea
    {
        [HarmonyPrefix]
        static void Prefix(SpawnArea __instance, out int __state)
        {
            // Zero state tells the finalizer nothing was added, which covers every early return
            // below.
            __state = 0;
            if (!StarRules.Enabled || __instance == null || __instance.m_prefabs == null || __instance.m_prefabs.Count == 0) { return; }
            int biome = BiomeCatalog.FromBiome(Heightmap.FindBiome(__instance.transform.position));
            if (biome < 0) { return; }
            foreach (SpawnArea.SpawnData data in __instance.m_prefabs)
            {
                // A single null entry or prefab from another biome leaves the whole area
                // unchanged.
                if (data == null || data.m_prefab == null || BiomeCatalog.NativeCreature(data.m_prefab) != biome) { return; }
            }
            __state = MaxStars.Raise(biome, false, __instance.transform.position);
            if (__state == 0) { return; }
            foreach (SpawnArea.SpawnData data in __instance.m_prefabs)
            {
                // Entries capped at one level stay capped; for example, a max of 3 with a raise of
                // 2 becomes 5 for this spawn.
                if (data.m_maxLevel > 1) { data.m_maxLevel += __state; }
            }
        }

        [HarmonyFinalizer]
        static Exception Finalizer(SpawnArea __instance, int __state, Exception __exception)
        {
            if (__state > 0 && __instance != null && __instance.m_prefabs != null)
            {
                foreach (SpawnArea.SpawnData data in __instance.m_prefabs)
                {
                    // Reverses the prefix: 5 is above 1 + 2, so it drops back to 3, while an
                    // unraised entry at 1 fails the test and is left alone.
                    if (data != null && data.m_maxLevel > 1 + __state) { data.m_maxLevel -= __state; }
                }
            }
            // Returning the caught exception lets Harmony rethrow it after the limits are
            // restored.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
    static class MaxStarsCreatureSpawner
    {
        [HarmonyPrefix]
        static void Prefix(CreatureSpawner __instance, out int __state)
        {
            __state = 0;
            // Single-level spawners are never raised.
            if (__instance == null || __instance.m_creaturePrefab == null || __instance.m_maxLevel <= 1) { return; }
            int biome = BiomeCatalog.NativeCreature(__instance.m_creaturePrefab);
            // The prefab must be native to the biome the spawner stands in.
            if (biome < 0 || BiomeCatalog.FromBiome(Heightmap.FindBiome(__instance.transform.position)) != biome) { return; }
            // The flag passed is whether the spawner sits above height 3000.
            __state = MaxStars.Raise(biome, __instance.transform.position.y > 3000f, __instance.transform.position);
            __instance.m_maxLevel += __state;
        }

        [HarmonyFinalizer]
        static Exception Finalizer(CreatureSpawner __instance, int __state, Exception __exception)
        {
            // Adding zero in the prefix is harmless, so only a positive state needs undoing.
            if (__instance != null && __state > 0) { __instance.m_maxLevel -= __state; }
            return __exception;
        }
    }

    static class Leaders
    {
        /// <summary>
        /// Entry whose spawns are being gathered; a different entry closes the current group first.
        /// </summary>
        static SpawnSystem.SpawnData s_group;
        static readonly List<Character> s_members = new List<Character>();
        static bool s_counts;
        /// <summary>
        /// Character count taken in Before, used to pick out the one newly spawned character.
        /// </summary>
        static int s_characterCountBeforeSpawn;
        /// <summary>
        /// Set on the first lookup, so a missing scoring method is not searched for again.
        /// </summary>
        static bool s_looked;
        static Func<Character, float> s_score;

        static Func<Character, float> Score
        {
            get
            {
                if (s_looked) { return s_score; }
                s_looked = true;
                // The optional scorer is bound by reflection to a public static method; without it
                // the first gathered member is promoted.
                MethodInfo method = AccessTools.TypeByName("WiresAI.WiresAIPlugin")?.GetMethod(
                    "PackLeaderScore", BindingFlags.Public | BindingFlags.Static);
                if (method != null) { s_score = (Func<Character, float>)Delegate.CreateDelegate(typeof(Func<Character, float>), method); }
                return s_score;
            }
        }

        internal static void Skip() { s_counts = false; }

        internal static void Before(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            // Counts only spawns beyond the entry's level-up distance from the origin; a distance
            // of zero or less means anywhere.
            s_counts = StarRules.Enabled
                && (critter.m_levelUpMinCenterDistance <= 0f || spawnPoint.magnitude > critter.m_levelUpMinCenterDistance);
            if (s_counts) { s_characterCountBeforeSpawn = Character.GetAllCharacters().Count; }
        }

        internal static void After(SpawnSystem.SpawnData critter)
        {
            if (!s_counts || critter == null || critter.m_prefab == null) { return; }
            if (s_group != critter)
            {
                End();
                s_group = critter;
            }
            List<Character> characters = Character.GetAllCharacters();
            // Accepted only when exactly one character was added; the entry at the old count is
            // taken as it, and the name check against the prefab guards the pick.
            Character spawned = characters.Count == s_characterCountBeforeSpawn + 1 ? characters[s_characterCountBeforeSpawn] : null;
            if (spawned != null && Utils.GetPrefabName(spawned.gameObject) == critter.m_prefab.name) { s_members.Add(spawned); }
        }

        internal static void End()
        {
            // A group needs two or more members before anyone is promoted.
            if (StarRules.Enabled && s_members.Count >= 2)
            {
                Character mixed = s_members[0];
                Func<Character, float> score = Score;
                if (score != null)
                {
                    float best = float.NegativeInfinity;
                    foreach (Character candidate in s_members)
                    {
                        if (candidate == null) { continue; }
                        float value = score(candidate);
                        // NaN scores are ignored; if no score beats negative infinity, the first
                        // member keeps the promotion.
                        if (!float.IsNaN(value) && value > best) { best = value; mixed = candidate; }
                    }
                }
                if (mixed != null) { mixed.SetLevel(mixed.GetLevel() + 1); }
            }
            // Cleared on every call, so members never carry into the next group.
            s_members.Clear();
            s_group = null;
        }
    }

    // The complete group list can contain several spawner entries. Boundaries
    // preserve their member identities instead of granting one random survivor.
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.FindBaseSpawnPoint))]
    static class LeadersGroupStart
    {
        /// <summary>
        /// A new base point search closes the group left from the previous one.
        /// </summary>
        static void Prefix() { Leaders.End(); }
    }

    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    static class LeadersListDone
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        {
            // Closes the last group when the list ends, even if updating threw.
            Leaders.End();
            return __exception;
        }
    }
}
