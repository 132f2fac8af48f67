/*
 * Five behaviours hook Valheim through Harmony patches and share static state that each patch sets
 * before the hooked call and clears after it. For knockback, a prefix on Character.RPC_Damage
 * records the strike, a transpiler sends the vanilla pushback call to Hold and adds a call to Push
 * after ApplyDamage, and a finalizer restores the outer strike. The three spawner patches raise
 * m_maxLevel in a prefix and take the same amount back in a finalizer, so the raise lasts for one
 * spawn call. Leaders gathers the characters each SpawnSystem.Spawn call adds and promotes one
 * when the group ends. Material yields apply only to drop lists built while NaturalDropSourceScope
 * counts a natural source as running.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    // Knockback follows the share of the target's health that the strike takes.
    internal static class Knockback
    {
        /// <summary>
        /// An open delegate: the target character is passed as its first argument. Once the
        /// transpiler has replaced the call site, this is how Hold still reaches the real pushback.
        /// </summary>
        private static readonly Action<Character, HitData> Vanilla =
            AccessTools.MethodDelegate<Action<Character, HitData>>(AccessTools.Method(typeof(Character),
                "ApplyPushback", new[] { typeof(HitData) }), null, true);

        // The strike of the call being handled, on this one thread.
        private static HitData current;

        /// <summary>
        /// A strike counts only when the mod and knockback are on, the setting for players or for
        /// creatures allows this target, the strike pushes at all, and it deals positive total
        /// damage. Strikes that fail this keep the vanilla pushback.
        /// </summary>
        private static bool Counts(Character target, HitData hit)
        {
            return Plugin.On && Plugin.KnockbackOn.Value && hit != null && hit.m_pushForce != 0f
                && (target.IsPlayer() ? Plugin.KnockbackPlayers.Value : Plugin.KnockbackCreatures.Value)
                && hit.GetTotalDamage() > 0f;
        }

        // Stands in for the vanilla pushback: strikes handled here skip it, all others keep it.
        private static void Hold(Character target, HitData hit)
        {
            // Compared by reference, so the call is diverted only for the very strike object the
            // prefix chose.
            if (hit != current)
            {
                Vanilla(target, hit);
            }
        }

        // The pushback from here instead: the strike's vanilla force scaled by the share of
        // the target's health it takes.
        private static void Push(Character target, HitData hit)
        {
            // Push also runs after ApplyDamage for strikes that don't count; it returns here so
            // that vanilla pushback, already done in Hold, is not doubled.
            if (hit != current)
            {
                return;
            }

            // Max(1, ...) keeps the division away from zero, and Clamp01 caps overkill at the full
            // share. Example: 30 damage against 200 max health gives a share of 0.15.
            float share = Mathf.Clamp01(hit.GetTotalDamage() / Mathf.Max(1f, target.GetMaxHealth()));
            // KnockbackVanillaPoint is the health share, in percent, that yields exactly vanilla
            // force. With a point of 15 and a strength of 100, a share of 0.15 gives
            // 0.15*100/15*100/100 = 1, and a share of 0.3 gives 2.
            float factor = share * 100f / Plugin.KnockbackVanillaPoint.Value
                * Plugin.KnockbackStrength.Value / 100f;
            // This is the (direction, force) overload, not the HitData one the transpiler
            // reroutes, so it is not sent back through Hold.
            target.ApplyPushback(hit.m_dir, hit.m_pushForce * factor);
            if (AldrDiagnostics.Active)
            {
                AldrDiagnostics.Sample("KNOCKBACK",
                    "target=" + target.name + " health_share=" + share.ToString("0.###") + " push_factor="
                    + factor.ToString("0.###"));
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Damage
        {
            /// <summary>
            /// The previous strike goes to __state so that a nested RPC_Damage call cannot leave
            /// the outer call looking at the wrong strike.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit, out HitData __state)
            {
                __state = current;
                current = Counts(__instance, hit) ? hit : null;
            }

            // Restores the outer strike, also when the call throws.
            private static Exception Finalizer(Exception __exception, HitData __state)
            {
                // The finalizer runs after a normal return and after an exception alike. Returning
                // __exception unchanged lets any error propagate as before.
                current = __state;
                return __exception;
            }

            // The vanilla pushback call becomes Hold, and Push runs once the damage is applied.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                var push = AccessTools.Method(typeof(Character), "ApplyPushback", new[] { typeof(HitData) });
                var damage = AccessTools.Method(typeof(Character), "ApplyDamage");
                var lines = new List<CodeInstruction>(input);
                // Only the first call of each kind is used.
                int pushCall = push == null ? -1
                    : lines.FindIndex(line => line.Calls(push));
                int damageCall = damage == null ? -1
                    : lines.FindIndex(line => line.Calls(damage));
                // Both calls must exist, with ApplyDamage after the pushback. A missing
                // ApplyDamage gives -1, which this comparison also rejects. When the code is
                // returned unchanged, Hold and Push never run and the setting of current has no
                // effect.
                if (pushCall < 0 || damageCall < pushCall)
                {
                    Debug.LogWarning("[Aldr] Knockback: hit code not found, knockback stays as in vanilla.");
                    return lines;
                }

                // Target and strike, then the call to Push.
                lines.InsertRange(damageCall + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldarg_2),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Knockback), "Push")),
                });
                // The insertion point lies after pushCall, so this index is still valid. Keeping
                // the same instruction object keeps any labels on it. The stack still holds the
                // target and the strike, which match Hold's two parameters.
                lines[pushCall].opcode = OpCodes.Call;
                lines[pushCall].operand = AccessTools.Method(typeof(Knockback), "Hold");
                return lines;
            }
        }
    }

    // Creatures may rise by extra stars as the world's progress passes their biome, and by
    // one more at night outside of interiors.
    internal static class MaxStars
    {
        /// <summary>
        /// Tiers run from 0 to 7. The bonus counts the set progress keys from this tier upward.
        /// Example: tier 2 with keys set at indices 2 and 4 gives own = 2, and a strength of 50
        /// gives floor(2*50/100 + 0.001) = 1.
        /// </summary>
        internal static int Extra(int tier, Vector3? location = null)
        {
            if (!StarRules.Enabled || !Plugin.StarLimits.Value || tier < 0 || tier >= ProgressionMath.BiomeCount)
            {
                return 0;
            }

            var keys = WorldProgress.ReadKeys(location);
            int own = 0;
            for (int i = tier; i < keys.Length; i++)
            {
                if (keys[i])
                {
                    own++;
                }
            }

            // The 0.001 lets a product that should be a whole number, but comes out a hair below
            // it, still round up to that number.
            return Mathf.FloorToInt(own * Plugin.StarLimitStrength.Value / 100f + 0.001f);
        }

        internal static int Raise(int tier, bool interior = false, Vector3? location = null)
        {
            if (!StarRules.Enabled || tier < 0)
            {
                return 0;
            }

            // The night star does not depend on StarLimits, so it still applies when Extra returns
            // 0.
            bool night = Plugin.NightStar.Value && !interior && EnvMan.IsNight();
            return Extra(tier, location) + (night ? 1 : 0);
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class MaxStarsSpawnSystem
    {
        /// <summary>
        /// __state holds exactly what was added, so the finalizer can undo it. ActiveSpawnPoint and
        /// Leaders.Skip are set before any early return, so every call starts from a known state.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint,
            bool eventSpawner, out int __state)
        {
            __state = 0;
            StarRules.ActiveSpawnPoint = spawnPoint;
            Leaders.Skip();
            // Event spawns and entries that cannot exceed one level are left as they are.
            if (eventSpawner || critter == null || critter.m_prefab == null || critter.m_maxLevel <= 1)
            {
                return;
            }

            if (FishProgression.IsFish(critter.m_prefab))
            {
                return;
            }

            // Progress is read at the spawn point's position.
            int tier = BiomeCatalog.NaturalBiome(critter.m_prefab, critter.m_biome);
            if (!StarRules.HasNativeBiome(tier, critter.m_biome))
            {
                return;
            }

            // Leaders.Before runs after the raise and even when the raise is 0, so group leaders
            // do not depend on extra stars.
            __state = MaxStars.Raise(tier, location: spawnPoint);
            critter.m_maxLevel += __state;
            Leaders.Before(critter, spawnPoint);
        }

        [HarmonyPostfix]
        private static void Postfix(SpawnSystem.SpawnData critter)
        {
            Leaders.After(critter);
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(SpawnSystem.SpawnData critter, int __state, Exception __exception)
        {
            if (critter != null && __state > 0)
            {
                // The SpawnData is shared across calls. Without this subtraction, m_maxLevel would
                // grow with every spawn.
                critter.m_maxLevel -= __state;
            }

            StarRules.ActiveSpawnPoint = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
    internal static class MaxStarsSpawnArea
    {
        [HarmonyPrefix]
        private static void Prefix(SpawnArea __instance, out int __state)
        {
            __state = 0;
            // A null or empty prefab list leaves the area untouched.
            if (!StarRules.Enabled || __instance == null || __instance.m_prefabs == null || __instance.m_prefabs.Count == 0)
            {
                return;
            }

            // Only areas whose creatures all belong to the biome the area stands in.
            int tier = BiomeCatalog.FromBiome(Heightmap.FindBiome(__instance.transform.position));
            if (tier < 0)
            {
                return;
            }

            // A single foreign, null or prefab-less entry returns with __state 0, so nothing is
            // raised and nothing is undone.
            foreach (SpawnArea.SpawnData data in __instance.m_prefabs)
            {
                if (data == null || data.m_prefab == null
                    || BiomeCatalog.NativeCreature(data.m_prefab) != tier)
                {
                    return;
                }
            }

            __state = MaxStars.Raise(tier, location: __instance.transform.position);
            if (__state == 0)
            {
                return;
            }

            foreach (SpawnArea.SpawnData data in __instance.m_prefabs)
            {
                // Only entries that can already gain stars are raised.
                if (data.m_maxLevel > 1)
                {
                    data.m_maxLevel += __state;
                }
            }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(SpawnArea __instance, int __state, Exception __exception)
        {
            if (__state > 0 && __instance != null && __instance.m_prefabs != null)
            {
                foreach (SpawnArea.SpawnData data in __instance.m_prefabs)
                {
                    // Raised entries sit at least at 2 + __state, while unraised ones stay at 1 or
                    // below. Example: an entry at 3 raised by 2 to 5 passes 5 > 3 and returns to
                    // 3, and an entry at 1 fails 1 > 3.
                    if (data != null && data.m_maxLevel > 1 + __state)
                    {
                        data.m_maxLevel -= __state;
                    }
                }
            }

            return __exception;
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    internal static class MaxStarsCreatureSpawner
    {
        [HarmonyPrefix]
        private static void Prefix(CreatureSpawner __instance, out int __state)
        {
            __state = 0;
            // A spawner that cannot give more than one level, or has no prefab, is left alone.
            if (__instance == null || __instance.m_creaturePrefab == null || __instance.m_maxLevel <= 1)
            {
                return;
            }

            int tier = BiomeCatalog.NativeCreature(__instance.m_creaturePrefab);
            // The creature's native tier must match the biome under the spawner.
            if (tier < 0
                || BiomeCatalog.FromBiome(Heightmap.FindBiome(__instance.transform.position)) != tier)
            {
                return;
            }

            // Spawners high above the world stand in interiors.
            __state = MaxStars.Raise(tier, __instance.transform.position.y > 3000f,
                __instance.transform.position);
            __instance.m_maxLevel += __state;
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(CreatureSpawner __instance, int __state, Exception __exception)
        {
            // The subtraction restores the spawner's own m_maxLevel after every call, even one
            // that throws.
            if (__instance != null && __state > 0)
            {
                __instance.m_maxLevel -= __state;
            }

            return __exception;
        }
    }

    // One creature of each spawned group gains a star: the external AI mod's leader score
    // picks it when that mod is present, else the first member.
    internal static class Leaders
    {
        /// <summary>
        /// Members collected so far for the group in s_group.
        /// </summary>
        private static readonly List<Character> s_members = new List<Character>();
        private static SpawnSystem.SpawnData s_group;
        /// <summary>
        /// Whether the current Spawn call is one whose new character should be collected.
        /// </summary>
        private static bool s_counts;
        private static int s_characterCountBeforeSpawn;
        /// <summary>
        /// s_looked caches the lookup, so a missing mod is searched for only once and s_score stays
        /// null.
        /// </summary>
        private static bool s_looked;
        private static Func<Character, float> s_score;

        private static Func<Character, float> Score
        {
            get
            {
                if (s_looked)
                {
                    return s_score;
                }

                s_looked = true;
                // The external mod is looked up by name: no reference, nothing without it.
                var method = AccessTools.TypeByName("WiresAI.WiresAIPlugin")
                    ?.GetMethod("PackLeaderScore", System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.Static);
                if (method != null)
                {
                    s_score = (Func<Character, float>)Delegate.CreateDelegate(
                        typeof(Func<Character, float>), method);
                }

                return s_score;
            }
        }

        // Every spawn call starts uncounted until Before decides.
        internal static void Skip()
        {
            s_counts = false;
        }

        internal static void Before(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            // A positive m_levelUpMinCenterDistance requires the spawn point to lie farther than
            // that from the world origin.
            s_counts = StarRules.Enabled && Plugin.GroupLeaders.Value
                && (critter.m_levelUpMinCenterDistance <= 0f
                    || spawnPoint.magnitude > critter.m_levelUpMinCenterDistance);
            if (s_counts)
            {
                s_characterCountBeforeSpawn = Character.GetAllCharacters().Count;
            }
        }

        // Collects the one character a single spawn call added, if it is of the spawned prefab.
        internal static void After(SpawnSystem.SpawnData critter)
        {
            if (!s_counts || critter == null || critter.m_prefab == null)
            {
                return;
            }

            // A different SpawnData means a new group, so the previous group is settled first.
            if (s_group != critter)
            {
                End();
                s_group = critter;
            }

            var all = Character.GetAllCharacters();
            // The new character is taken from the index equal to the old count, and only when
            // exactly one character was added during the call. The prefab name must also match, so
            // unrelated characters are not collected.
            var next = all.Count == s_characterCountBeforeSpawn + 1
                ? all[s_characterCountBeforeSpawn] : null;
            if (next != null && Utils.GetPrefabName(next.gameObject) == critter.m_prefab.name)
            {
                s_members.Add(next);
            }
        }

        internal static void End()
        {
            // A lone creature is never promoted. Two or more members are needed.
            if (StarRules.Enabled && s_members.Count >= 2)
            {
                // The first member is the default, and it stays chosen when no score is available.
                Character best = s_members[0];
                var score = Score;
                if (score != null)
                {
                    float bestScore = float.NegativeInfinity;
                    foreach (Character member in s_members)
                    {
                        if (member == null)
                        {
                            continue;
                        }
                        float value = score(member);
                        // NaN scores are ignored. Ties keep the earlier member.
                        if (!float.IsNaN(value) && value > bestScore)
                        {
                            bestScore = value;
                            best = member;
                        }
                    }
                }

                // The Unity null check also skips a member already destroyed.
                if (best != null)
                {
                    best.SetLevel(best.GetLevel() + 1);
                }
            }

            // The list and group are cleared on every path, so End may be called any number of
            // times.
            s_members.Clear();
            s_group = null;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "FindBaseSpawnPoint")]
    internal static class LeadersGroupStart
    {
        /// <summary>
        /// A search for a new base point marks the start of a new group, so the previous group is
        /// settled here.
        /// </summary>
        private static void Prefix()
        {
            Leaders.End();
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class LeadersListDone
    {
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            // The spawn pass ends, so its last group is settled, even when the pass throws.
            Leaders.End();
            return __exception;
        }
    }

    // Drops rolled by a recognized natural source gain extra copies of shared and regional
    // materials, by the world's progress.
    [HarmonyPatch(typeof(DropTable), "GetDropList", new System.Type[0])]
    internal static class NaturalMaterialYields
    {
        [HarmonyPostfix]
        private static void Postfix(ref List<GameObject> __result)
        {
            // Drop lists built outside a recognized natural source, or before world progress is
            // ready, pass through unchanged.
            if (!NaturalDropSourceScope.IsNaturalSource || __result == null || __result.Count == 0
                || !Plugin.On || !Plugin.Materials.Value || !WorldProgress.Ready)
            {
                return;
            }

            bool[] keys = WorldProgress.ReadKeys(null);
            GlobalYieldSettings settings = GlobalMaterialProgress.Settings();
            List<GameObject> extras = null;
            int originalCount = __result.Count;
            // Only the original entries are read. Copies are kept apart and added afterwards, so
            // they are never scaled again.
            for (int index = 0; index < originalCount; index++)
            {
                GameObject drop = __result[index];
                if (drop == null)
                {
                    continue;
                }
                double points;
                GlobalResource shared = BiomeCatalog.SharedMaterial(drop);
                // Shared materials use the global settings. Other drops count only when they have
                // a regional tier, otherwise they are skipped.
                if (shared != GlobalResource.None)
                {
                    points = GlobalYieldRules.Total(GlobalYieldRules.Parts(shared, keys, settings));
                }
                else
                {
                    int tier = BiomeCatalog.RegionalMaterialTier(drop);
                    if (tier < 0)
                    {
                        continue;
                    }
                    points = GlobalYieldRules.Total(BonusBreakdown.Veteran(tier, keys,
                        Plugin.MaterialBonus.Value, Plugin.VeteranMaterials.Value,
                        Plugin.SkippedFactor.Value / 100.0, Plugin.LaterFactor.Value / 100.0));
                }

                // The roll from ExtraCount is capped by MaterialMaxExtra.
                int extra = Mathf.Min(Mathf.RoundToInt(Plugin.MaterialMaxExtra.Value),
                    ProgressionMath.ExtraCount(1, points, UnityEngine.Random.value));
                if (extra > 0)
                {
                    if (extras == null)
                    {
                        extras = new List<GameObject>(extra);
                    }
                    for (int i = 0; i < extra; i++)
                    {
                        // The same prefab is added again, so each copy becomes one more drop of
                        // that material.
                        extras.Add(drop);
                    }
                }
            }

            if (AldrDiagnostics.Active)
            {
                AldrDiagnostics.Sample("NATURAL_DROPS", "original_drop_count=" + originalCount
                    + " extra_native_copies=" + (extras == null ? 0 : extras.Count)
                    + " [only recognized natural loot sources]");
            }

            if (extras != null && extras.Count > 0)
            {
                __result.AddRange(extras);
            }
        }
    }

    // A prefix/finalizer scope: while a recognized natural source runs, its nested drop
    // lookup is eligible for material scaling. Rocks, trees and logs count; objects that
    // drop on destruction count only when they are no piece, character or container and
    // their name starts like a natural resource. Missing target methods are skipped.
    [HarmonyPatch]
    internal static class NaturalDropSourceScope
    {
        /// <summary>
        /// Matched against the lowercased object name with an ordinal starts-with test.
        /// </summary>
        private static readonly string[] NaturalPrefixes =
        {
            "rock", "stone", "tree", "log", "mine", "ore", "boulder", "copper", "tin", "silver",
            "obsidian", "marble", "tar", "swamptree", "ancienttree", "yggdrasil", "grausten",
            "flametal", "petrified", "ashlandtree", "deeptree"
        };

        /// <summary>
        /// A counter rather than a flag, so nested natural sources stay in scope until the
        /// outermost one ends.
        /// </summary>
        private static int _depth;

        internal static bool IsNaturalSource
        {
            get { return _depth > 0; }
        }

        [HarmonyTargetMethods]
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // A method that is not found is skipped, so the remaining methods are still patched.
            System.Reflection.MethodBase damageArea = AccessTools.Method(typeof(MineRock5), "DamageArea");
            if (damageArea != null)
            {
                yield return damageArea;
            }

            System.Reflection.MethodBase rockHit = AccessTools.Method(typeof(MineRock), "RPC_Hit");
            if (rockHit != null)
            {
                yield return rockHit;
            }

            System.Reflection.MethodBase treeDamage = AccessTools.Method(typeof(TreeBase), "RPC_Damage");
            if (treeDamage != null)
            {
                yield return treeDamage;
            }

            System.Reflection.MethodBase logDestroy = AccessTools.Method(typeof(TreeLog), "Destroy");
            if (logDestroy != null)
            {
                yield return logDestroy;
            }

            System.Reflection.MethodBase onDestroyed = AccessTools.Method(typeof(DropOnDestroyed), "OnDestroyed");
            if (onDestroyed != null)
            {
                yield return onDestroyed;
            }
        }

        [HarmonyPrefix]
        private static void Prefix(object __instance, out bool __state)
        {
            // __state records whether this call raised the depth, so the finalizer lowers it only
            // in that case.
            __state = IsNaturalObject(__instance);
            if (__state) _depth++;
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // The decrement runs even when the method throws, and the check keeps the depth from
            // dropping below zero.
            if (__state && _depth > 0) _depth--;
            return __exception;
        }

        private static bool IsNaturalObject(object value)
        {
            // Rocks, mine rocks, trees and logs always count.
            if (value is MineRock5 || value is MineRock || value is TreeBase || value is TreeLog)
            {
                return true;
            }

            DropOnDestroyed drops = value as DropOnDestroyed;
            if (drops == null)
            {
                return false;
            }

            GameObject gameObject = drops.gameObject;
            // Building pieces, characters and containers never count, whatever their name.
            if (gameObject == null || gameObject.GetComponent<Piece>() != null
                || gameObject.GetComponent<Character>() != null
                || gameObject.GetComponent<Container>() != null)
            {
                return false;
            }

            string name = gameObject.name.ToLowerInvariant();
            foreach (string prefix in NaturalPrefixes)
            {
                if (name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
