/*
 * Reshapes the local player's skill experience by hooking game methods with Harmony. Attack,
 * projectile and area hits open an ActionScope in the static field current. The Character.Damage
 * prefix fills that scope with the highest-tier target struck and its stars, danger, precision and
 * per-hit bonus. The Skills.RaiseSkill prefix, which runs while that scope is still open, turns
 * the scope, fishing scope, biome, world progress, catch-up and weapon transfer into one
 * multiplier on the factor. Block and dodge patches build their own scopes and grant extra
 * Blocking or Dodge rewards. Every patch saves the static state it replaces in __state and puts it
 * back in a Finalizer, so nested or throwing calls leave the shared fields as they were.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    internal static class DynamicExperience
    {
        /// <summary>
        /// Record of one action by the local player, created by ScopeFor, BlockPatch or
        /// DodgeSuccessPatch, filled by DamageContextPatch and the swing patches, and read by
        /// SkillXpPatch when the game raises a skill inside the same call.
        /// </summary>
        private sealed class ActionScope
        {
            internal Player Player;
            internal Character Target;
            internal int TargetTier;
            /// <summary>
            /// Starts at 1 so the star bonus, which uses Stars minus 1, adds nothing until a hit or
            /// block sets a real level.
            /// </summary>
            internal int Stars = 1;
            internal bool Boss;
            internal bool Dangerous;
            internal float Precision;
            internal bool Raid;
            /// <summary>
            /// Player stagger percentage taken before a block; SkillXpPatch subtracts it from the
            /// later value to measure how far that block pushed the player.
            /// </summary>
            internal float StaggerBefore;
            /// <summary>
            /// Sum over every creature damaged by this action; SkillXpPatch multiplies the factor
            /// by it only when it is above zero.
            /// </summary>
            internal float HitXp;
            /// <summary>
            /// LastRandom is the swing's random skill roll and LastFactor the damage factor of the
            /// latest ModifyDamage; HasSplit says LastFactor is waiting to be used by the next
            /// damage call.
            /// </summary>
            internal float LastRandom;
            internal float LastFactor;
            internal bool HasSplit;
        }

        private sealed class FishingScope
        {
            internal Player Player;
            internal int Tier;
            internal int Quality;
            /// <summary>
            /// True only for scopes made by WithFishCompletion, which turns off the quality bonus.
            /// </summary>
            internal bool Completion;
        }

        /// <summary>
        /// Private members reached by reflection; HitDamageBonus checks the three lookups for null
        /// before using them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Aoe, Character> AoeOwner = AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
        private static readonly MethodInfo FindWeakSpot = AccessTools.Method(typeof(Character), "FindWeakSpotIndex");
        private static readonly MethodInfo WeakSpotAt = AccessTools.Method(typeof(Character), "GetWeakSpot");
        private static readonly FieldInfo HitCollider = AccessTools.Field(typeof(HitData), "m_hitCollider");
        /// <summary>
        /// Multiplier of at least 1 for one hit: 2 if the target is staggering, times the rise in
        /// damage after the target's modifiers. It is then scaled by HitXpStrength. Example: a
        /// staggering target whose 100 damage becomes 150 gives status 3, and with strength 50 the
        /// result is 1 + 2 × 0.5 = 2.
        /// </summary>
        private static float HitDamageBonus(Character target, HitData hit)
        {
            float status = target.IsStaggering() ? 2f : 1f;
            try
            {
                WeakSpot weak = null;
                // Weak spot found from the struck collider; when any lookup or the collider is
                // missing, weak stays null.
                var collider = HitCollider?.GetValue(hit); if (FindWeakSpot != null && WeakSpotAt != null && collider != null) weak = (WeakSpot)WeakSpotAt.Invoke(target, new object[] { FindWeakSpot.Invoke(target, new[] { collider }) });
                // Resistance is applied to the result of Clone, not to hit itself, so only before
                // and after totals are compared.
                var resisted = hit.Clone(); float before = resisted.GetTotalDamage();
                resisted.ApplyResistance(target.GetDamageModifiers(weak), out var _);
                // Only a rise counts; resistances that lower damage leave status unchanged, and
                // before > 0 keeps the ratio from dividing by zero.
                float after = resisted.GetTotalDamage(); if (before > 0f && after > before) status *= after / before;
            }
            catch { }
            return 1f + (status - 1f) * Plugin.HitXpStrength.Value / 100f;
        }
        /// <summary>
        /// 2.25 is 1.5 squared, so a creature counts as moving above 1.5 units per second; errors
        /// count as not moving.
        /// </summary>
        private static bool IsMoving(Character c) { try { return c.GetVelocity().sqrMagnitude > 2.25f; } catch { return false; } }
        /// <summary>
        /// Time of the local player's last successful attack or block; the -999 start keeps
        /// RecentlyActive false until one happens.
        /// </summary>
        internal static float LastOwnAction = -999f;
        internal static bool RecentlyActive => Time.time - LastOwnAction <= ActiveWindow;
        /// <summary>
        /// Scope read by the damage and skill prefixes; null outside any patched action and for
        /// other players' actions.
        /// </summary>
        private static ActionScope current;
        private static FishingScope currentFish;
        /// <summary>
        /// Owner of the projectile or area hit now resolving, read by DodgeHitSource to credit a
        /// dodge.
        /// </summary>
        private static Character dodgeAttackOwner;
        /// <summary>
        /// True while the parry bonus is granted, so the nested RaiseSkill adds neither combat
        /// extras nor HitXp to it.
        /// </summary>
        private static bool addingParryXp;
        /// <summary>
        /// Nesting depth of Skills.RaiseSkill; only the outermost call reports to
        /// Expedition.ObserveXp.
        /// </summary>
        private static int xpDepth;
        /// <summary>
        /// Count of Character.RaiseSkill calls on tamed non-player characters now running; gains
        /// inside them are kept from Expedition.ObserveXp.
        /// </summary>
        private static int summonXpDepth;
        internal const float ActiveWindow = 20f;
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData = AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        private static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"), null, true);
        private static readonly AccessTools.FieldRef<Player, bool> BeenHitWhileDodging = AccessTools.FieldRefAccess<Player, bool>("m_beenHitWhileDodging");
        /// <summary>
        /// Which player a block is watching, whether the game's stagger check ran during it, and
        /// whether it staggered; set in BlockPatch and updated by ObserveBlockStagger.
        /// </summary>
        private static Character observedBlockPlayer;
        private static bool observedBlockStaggered;
        private static bool observedBlockStaggerChecked;
        /// <summary>
        /// Dodge progress keyed by player ID; cleared with the tier cache in ResetWorld.
        /// </summary>
        private static readonly Dictionary<long, DodgeState> dodges = new Dictionary<long, DodgeState>();
        private struct DodgeState
        {
            /// <summary>
            /// Pending marks a started dodge not yet confirmed, Succeeded marks one already
            /// rewarded, Streak runs from 0 to 6, and Last is the time of the latest start or
            /// success.
            /// </summary>
            internal bool Pending; internal bool Succeeded; internal bool BossHit; internal bool Threatening;
            internal int Streak; internal float Last; internal bool SourceKnown; internal Character Source;
        }
        private static ActionScope ScopeFor(Character owner)
        {
            // Returns null for anyone but the local player, so DamageContextPatch records nothing
            // for their hits.
            if (!(owner is Player p) || p != Player.m_localPlayer) return null;
            return new ActionScope { Player = p };
        }
        /// <summary>
        /// Weapon skills that weapon transfer compares with each other.
        /// </summary>
        private static bool IsTransferSkill(Skills.SkillType t)
        {
            switch (t)
            {
                case Skills.SkillType.Swords: case Skills.SkillType.Knives: case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms: case Skills.SkillType.Spears: case Skills.SkillType.Axes:
                case Skills.SkillType.Bows: case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic:
                case Skills.SkillType.Unarmed: case Skills.SkillType.Crossbows:
                    return true;
                default:
                    return false;
            }
        }
        internal static float RawLevel(Skills skills, Skills.SkillType skill)
        {
            var skillData = skills != null ? SkillData(skills) : null;
            // Reads m_level directly, giving 0 when the skill has no entry yet.
            return skillData != null && skillData.TryGetValue(skill, out var s) && s != null ? s.m_level : 0f;
        }
        /// <summary>
        /// Catch-up multiplier for a weapon skill lagging behind the best other weapon skill.
        /// Threshold is the best other level × XpTransferShare / 100, and the bonus shrinks
        /// linearly to 0 as own level reaches it. Example: maximum 50, best other 60, share 50
        /// gives threshold 30; own level 10 returns 1 + 0.5 × 20/30 ≈ 1.33. Returns 1 when
        /// disabled, the best other level is below XpTransferMinimum, or own level is already at
        /// the threshold.
        /// </summary>
        internal static float WeaponTransfer(Skills skills, Skills.SkillType skill)
        {
            float maximum = Plugin.XpWeaponTransfer.Value;
            if (maximum <= 0f || !IsTransferSkill(skill) || skills == null) return 1f;
            var data = SkillData(skills); if (data == null) return 1f;
            float other = 0f, own = 0f;
            foreach (var pair in data) if (IsTransferSkill(pair.Key) && pair.Value != null) { if (pair.Key == skill) own = pair.Value.m_level; else if (pair.Value.m_level > other) other = pair.Value.m_level; }
            float threshold = other * Plugin.XpTransferShare.Value / 100f;
            if (other < Plugin.XpTransferMinimum.Value || threshold <= 0f || own >= threshold) return 1f;
            return 1f + maximum / 100f * Mathf.Clamp01((threshold - own) / threshold);
        }
        private static bool IsRaidCreature(Character c)
        { return c != null && c.GetBaseAI() is MonsterAI m && m.IsEventCreature() && RandEventSystem.InEvent(); }
        internal static int ProgressTierOf(Player p) => p ? ProgressTier(p) : 1;
        /// <summary>
        /// Fixed tier per biome, with Ocean matched to Swamp; any other biome value counts as 1.
        /// </summary>
        internal static int BiomeTier(Heightmap.Biome biome)
        {
            switch (biome)
            {
            case Heightmap.Biome.BlackForest: return 2;
            case Heightmap.Biome.Swamp: return 3;
            case Heightmap.Biome.Mountain: return 4;
            case Heightmap.Biome.Plains: return 5;
            case Heightmap.Biome.Mistlands: return 6;
            case Heightmap.Biome.AshLands: return 7;
            case Heightmap.Biome.DeepNorth: return 8;
            case Heightmap.Biome.Ocean: return 3;
            default: return 1;
            }
        }
        internal static void BiomeXpHere(Player p, out double location, out double history)
        {
            // Both outputs stay 0 when there is no player.
            location = history = 0;
            if (!p) return;
            ExperienceMath.BiomeParts(BiomeTier(p.GetCurrentBiome()), ProgressTier(p),
                Plugin.XpProgressionStrength.Value, Plugin.XpProgressShare.Value / 100d, out location, out history);
        }
        private static int cachedTier = 1, cachedPlayerId = -1;
        private static float lastCheck = -999f;
        /// <summary>
        /// World tier is 2 + the highest set index in the progress flags, at least 1. Example:
        /// flags 0 and 3 set gives 5. It is cached for 2 seconds per player instance; a null player
        /// always recomputes and stores -1 as the ID.
        /// </summary>
        private static int ProgressTier(Player player)
        {
            if (player != null && Time.time - lastCheck < 2f && cachedPlayerId == player.GetInstanceID()) return cachedTier;
            bool[] bits = WorldProgress.ReadKeys(null); int t = 1;
            for (int i = 0; i < bits.Length; i++) if (bits[i]) t = Math.Max(t, i + 2);
            cachedTier = t; cachedPlayerId = player == null ? -1 : player.GetInstanceID(); lastCheck = Time.time; return t;
        }
        /// <summary>
        /// Higher of world tier and current biome tier, capped at 9; used for catch-up and the
        /// skill multiplier.
        /// </summary>
        private static int PlayerTier(Player player) => Math.Min(9, Math.Max(ProgressTier(player), BiomeTier(player.GetCurrentBiome())));
        /// <summary>
        /// One below world tier, never under 1; targets at least one tier below this count as
        /// threatening.
        /// </summary>
        private static int ChallengeTier(Player player) => Math.Max(1, ProgressTier(player) - 1);
        /// <summary>
        /// ChallengeTier and, for catch-up, PlayerTier, with 1 when there is no player.
        /// </summary>
        internal static int ChallengeTierOf(Player player) { return player ? ChallengeTier(player) : 1; }
        internal static int CatchUpTierOf(Player player) { return player ? PlayerTier(player) : 1; }
        /// <summary>
        /// Highest weapon skill; on ties the first one met wins, and with no level above 0 the
        /// skill stays None. True only when that level reaches XpTransferMinimum.
        /// </summary>
        internal static bool BestWeapon(Player p, out Skills.SkillType skill, out float level)
        {
            skill = Skills.SkillType.None; level = 0f;
            var data = p ? SkillData(p.GetSkills()) : null;
            if (data == null) return false;
            foreach (var pair in data)
                if (IsTransferSkill(pair.Key) && pair.Value != null && pair.Value.m_level > level) { skill = pair.Key; level = pair.Value.m_level; }
            return level >= Plugin.XpTransferMinimum.Value;
        }
        /// <summary>
        /// Tier per creature instance ID; 0 means the creature is unknown and the biome is looked
        /// up again on each call.
        /// </summary>
        private static readonly Dictionary<int, int> entityTiers = new Dictionary<int, int>();
        internal static void ResetWorld()
        {
            entityTiers.Clear();
            dodges.Clear();
        }
        /// <summary>
        /// Tier from CreatureTiers.Native plus 1, else TierData.Enemies; bosses skip Native.
        /// Unknown creatures fall back to the biome at their position. While CreatureTiers is not
        /// loaded, unknown creatures are not cached, so a later call can still find them. The cache
        /// is emptied once it passes 512 entries.
        /// </summary>
        internal static int GetEntityTier(Character target)
        {
            if (!target) return 1;
            int id = target.GetInstanceID();
            if (entityTiers.TryGetValue(id, out int cachedTier)) return cachedTier <= 0 ? BiomeTier(Heightmap.FindBiome(target.transform.position)) : cachedTier;
            // Drops the "(Clone)" suffix Unity adds to spawned objects so names match the tier
            // tables.
            string name = target.gameObject.name.Replace("(Clone)", "").Trim();
            int native = target.IsBoss() ? -1 : CreatureTiers.Native(name);
            bool known = true;
            if (native >= 0) cachedTier = native + 1; else if (!TierData.Enemies.TryGetValue(name, out cachedTier)) known = false;
            if (!known && !CreatureTiers.Loaded) return BiomeTier(Heightmap.FindBiome(target.transform.position));
            if (entityTiers.Count > 512) entityTiers.Clear();
            entityTiers[id] = known ? cachedTier : 0;
            return known ? cachedTier : BiomeTier(Heightmap.FindBiome(target.transform.position));
        }
        private static bool IsCombatSkill(Skills.SkillType t)
        { return (t >= Skills.SkillType.Swords && t <= Skills.SkillType.Unarmed) || t == Skills.SkillType.Crossbows; }
        /// <summary>
        /// Extra gain for a weapon hit on a dangerous non-boss target. It starts from Threat
        /// between target tier and ChallengeTier. For targets no more than one tier below that, it
        /// rises up to 40% as skill level goes from 40 to 90; level 65 gives +20%. Precision is
        /// then added, capped at 0.25 for bows and crossbows and 0.12 otherwise, and scaled by
        /// XpCombatStrength / 100.
        /// </summary>
        private static float CombatChallenge(ActionScope c, Player player, Skills.SkillType skill)
        {
            if (c == null || !c.Target || c.Boss || !c.Dangerous || !Plugin.XpChallenge.Value || !IsCombatSkill(skill)) return 0f;
            float gap = (float)ExperienceMath.Threat(c.TargetTier, ChallengeTier(player), Plugin.XpCombatStrength.Value);
            if (c.TargetTier >= ChallengeTier(player) - 1)
                gap *= 1f + 0.40f * Mathf.Clamp01((RawLevel(player.GetSkills(), skill) - 40f) / 50f);
            bool ranged = skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
            float precision = Mathf.Clamp(c.Precision, 0f, ranged ? 0.25f : 0.12f);
            return gap + precision * (Plugin.XpCombatStrength.Value / 100f);
        }
        internal static int GetFishTier(Fish fish)
        {
            string name = fish.gameObject.name.Replace("(Clone)", "").Trim();
            int native = CreatureTiers.Native(name);
            // Unknown fish count as tier 1.
            return native >= 0 ? native + 1 : (TierData.Enemies.TryGetValue(name, out int t) ? t : 1);
        }
        /// <summary>
        /// Runs award with a completion fishing scope; the tier is raised to at least 1, and the
        /// previous scope comes back even if award throws.
        /// </summary>
        internal static void WithFishCompletion(Player player, int fishTier, Action award)
        {
            var previousFish = currentFish;
            currentFish = new FishingScope { Player = player, Tier = Math.Max(1, fishTier), Quality = 1, Completion = true };
            try { award(); } finally { currentFish = previousFish; }
        }
        private static class AttackMethods
        {
            internal static IEnumerable<MethodBase> Of(params string[] names) { foreach (var name in names) yield return AccessTools.Method(typeof(Attack), name); }
        }
        [HarmonyPatch]
        private static class AttackPatch
        {
            /// <summary>
            /// Melee and area attacks; the prefix opens a scope for the local player and the
            /// finalizer restores the previous one, returning the exception so it still propagates.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() => AttackMethods.Of("DoMeleeAttack", "DoAreaAttack");
            private static void Prefix(Attack __instance, out ActionScope __state)
            { __state = current; current = ScopeFor(AttackOwner(__instance)); }
            private static Exception Finalizer(Exception __exception, ActionScope __state)
            { current = __state; return __exception; }
        }
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class ProjectilePatch
        {
            /// <summary>
            /// Same scope handling for projectile hits, credited to the projectile's owner.
            /// </summary>
            private static void Prefix(Projectile __instance, out ActionScope __state)
            { __state = current; current = ScopeFor(ProjectileOwner(__instance)); }
            private static Exception Finalizer(Exception __exception, ActionScope __state)
            { current = __state; return __exception; }
        }
        private struct AoeState { internal ActionScope Scope; internal Character DodgeOwner; }
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static class AoePatch
        {
            private static void Prefix(Aoe __instance, out AoeState __state)
            { __state = new AoeState { Scope = current, DodgeOwner = dodgeAttackOwner };
              // Area hits also set dodgeAttackOwner, so a dodge through the area credits its
              // owner.
              Character owner = AoeOwner(__instance); current = ScopeFor(owner); dodgeAttackOwner = owner; }
            private static Exception Finalizer(Exception __exception, AoeState __state)
            { current = __state.Scope; dodgeAttackOwner = __state.DodgeOwner; return __exception; }
        }
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class DamageContextPatch
        {
            /// <summary>
            /// Runs for each creature the scoped player damages. It adds to HitXp for every hit,
            /// but keeps Target and its details only when the new creature's tier is at least the
            /// one already held.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                ActionScope c = current;
                if (c == null || !__instance || __instance.IsPlayer() || hit == null) return;
                // Damage from anyone but the scope's player is ignored.
                if (hit.GetAttacker() != c.Player) return;
                // Share of the swing this hit carries: ModifyDamage's factor over the swing's
                // random roll, capped at 1. Example: roll 1.2 and factor 0.6 give 0.5. Clearing
                // HasSplit makes a later hit without a new ModifyDamage count fully.
                float weaponShare = c.HasSplit && c.LastRandom > 0f ? Mathf.Min(1f, c.LastFactor / c.LastRandom) : 1f;
                c.HasSplit = false;
                var ai = __instance.GetBaseAI();
                bool dangerous = ai != null && ai.IsEnemy(c.Player) && !__instance.IsTamed();
                if (Plugin.HitXp.Value) c.HitXp += weaponShare * (dangerous ? HitDamageBonus(__instance, hit) : 1f);
                int tier = GetEntityTier(__instance);
                // A lower-tier creature never replaces a higher-tier target already recorded.
                if (c.Target != null && c.TargetTier > tier) return;
                c.Target = __instance; c.TargetTier = tier; bool moving = IsMoving(__instance);
                c.Stars = Mathf.Clamp(__instance.GetLevel(), 1, 4); c.Boss = __instance.IsBoss(); c.Dangerous = dangerous; c.Raid = c.Dangerous && IsRaidCreature(__instance);
                float distance = Vector3.Distance(c.Player.transform.position, __instance.transform.position);
                // Ranged precision is 0.08 against a moving target or 0.03 otherwise, plus 0.003
                // per metre up to 0.12. A bow shot at 20 m on a moving target gives 0.14. Melee
                // gets precision only beyond 12 m against a moving target, 0.002 per metre past
                // 12, at most 0.07.
                if (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows)
                    c.Precision = (moving ? 0.08f : 0.03f) + Mathf.Min(0.12f, distance * 0.003f);
                else
                    c.Precision = distance > 12f && moving ? Mathf.Min(0.07f, (distance - 12f) * 0.002f) : 0f;
                // A backstab needs an unalerted creature and a backstab bonus above 1.01; it adds
                // 0.07 precision.
                bool backstab = ai != null && !ai.IsAlerted() && hit.m_backstabBonus > 1.01f;
                if (backstab) c.Precision += 0.07f;
                if (c.Dangerous) SkillSpecific.NoteConnectedHit();
                if (c.Dangerous && !c.Boss) Accomplishments.RecordHit(__instance, c.Player, hit, c.TargetTier, c.Stars, backstab);
            }
        }
        // Dynamic Combat Experience divides one swing across multiple hits. The
        // game's own 1.1-1.25 random factor is a bounded skill outcome shared by
        // that swing, so it must not be scaled again when it reaches each hit.
        [HarmonyPatch(typeof(Player), "GetRandomSkillFactor")]
        private static class SwingRoll
        {
            /// <summary>
            /// Keeps the swing's random factor for the weapon share in DamageContextPatch.
            /// </summary>
            private static void Postfix(Player __instance, float __result)
            { ActionScope c = current; if (c != null && c.Player == __instance) c.LastRandom = __result; }
        }
        [HarmonyPatch(typeof(Attack), "ModifyDamage")]
        private static class SwingShare
        {
            /// <summary>
            /// Marks that the next damage call belongs to a split swing.
            /// </summary>
            private static void Prefix(float damageFactor)
            { ActionScope c = current; if (c == null) return; c.LastFactor = damageFactor; c.HasSplit = true; }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class OwnAttack
        {
            /// <summary>
            /// Only successful attacks by the local player update LastOwnAction.
            /// </summary>
            private static void Postfix(Humanoid __instance, bool __result)
            { if (__result && __instance == Player.m_localPlayer) LastOwnAction = Time.time; }
        }
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class OwnBlock
        {
            private static void Postfix(Humanoid __instance, bool __result)
            { if (__result && __instance == Player.m_localPlayer) LastOwnAction = Time.time; }
        }
        [HarmonyPatch(typeof(Character), "RaiseSkill")]
        private static class SummonXp
        {
            private static void Prefix(Character __instance, out bool __state)
            {
                // __state remembers whether the count went up, so the finalizer only undoes its
                // own increment.
                __state = __instance != null && !(__instance is Player) && __instance.IsTamed();
                if (__state) summonXpDepth++;
            }
            private static Exception Finalizer(Exception __exception, bool __state)
            { if (__state && summonXpDepth > 0) summonXpDepth--; return __exception; }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static class SkillXpPatch
        {
            /// <summary>
            /// Rescales every skill gain of the local player. The result is progress, a sum of
            /// bonuses above a base multiplier, applied to factor and then multiplied by HitXp for
            /// weapon gains.
            /// </summary>
            private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor, out bool __state)
            {
                // The depth rises before any early return; __state is always true so the finalizer
                // always lowers it.
                __state = true; xpDepth++;
                // On these exits the factor passes through unchanged.
                if (!Plugin.XpOn || SleepBonus.Granting || factor <= 0f || skillType == Skills.SkillType.None || skillType == Skills.SkillType.All) return;
                var p = Player.m_localPlayer; if (!p || p.GetSkills() != __instance) return;

                // Tier for catch-up: the player tier, raised by the target's tier for weapon gains
                // and the fish tier for fishing.
                int catchUpTier = PlayerTier(p);
                var c = current;
                if (c != null && c.Player == p && c.Target != null && IsCombatSkill(skillType))
                    catchUpTier = Math.Max(catchUpTier, c.TargetTier);
                var fishing = currentFish;
                if (skillType == Skills.SkillType.Fishing && fishing != null && fishing.Player == p)
                    catchUpTier = Math.Max(catchUpTier, fishing.Tier);

                // Location tier: current biome, raised only by dangerous non-boss targets or the
                // fish; it feeds Expedition and BiomeAndProgress.
                int locationTier = BiomeTier(p.GetCurrentBiome());
                if (c != null && c.Player == p && c.Target && c.Dangerous && !c.Boss && IsCombatSkill(skillType))
                    locationTier = Math.Max(locationTier, c.TargetTier);
                if (skillType == Skills.SkillType.Fishing && fishing != null && fishing.Player == p)
                    locationTier = Math.Max(locationTier, fishing.Tier);

                // Unchanged factor kept for the diagnostics call at the end.
                float originalFactor = factor;
                // Gains granted through SkillReward get no weapon transfer.
                float weaponTransfer = SkillReward.Granting ? 1f : WeaponTransfer(__instance, skillType);
                if (xpDepth == 1 && summonXpDepth == 0) Expedition.ObserveXp(locationTier);
                float catchUp = Plugin.XpCatchUpBonus.Value <= 0f || catchUpTier <= 1 ? 1f
                    : (float)ExperienceMath.CatchUp(catchUpTier, RawLevel(__instance, skillType),
                        Plugin.XpCatchUpBonus.Value, Plugin.XpCatchUpBase.Value, Plugin.XpCatchUpPerTier.Value);
                // Catch-up and weapon transfer do not stack; only the larger one's part above 1 is
                // added. Catch-up 1.3 and transfer 1.2 add 0.3.
                float bestParallel = Math.Max(catchUp, weaponTransfer) - 1f;
                float progressAndBiome = (float)ExperienceMath.BiomeAndProgress(locationTier, ProgressTier(p),
                    Plugin.XpProgressionStrength.Value, Plugin.XpProgressShare.Value / 100d);
                // Reward grants keep only XpRewardLocationShare percent of the location bonus; 1.6
                // with share 50 becomes 1.3.
                if (SkillReward.Granting) progressAndBiome = 1f + (progressAndBiome - 1f) * Plugin.XpRewardLocationShare.Value / 100f;
                float progress = progressAndBiome + (Expedition.Multiplier() - 1f) + bestParallel;

                float extra = 0f;
                bool ranged = skillType == Skills.SkillType.Bows || skillType == Skills.SkillType.Crossbows;
                // Dodge gains against a dangerous non-boss target add the star bonus, Threat at
                // full strength, and up to 0.25 for target health relative to four times player
                // health. A 200-health target against a 100-health player adds 0.125.
                if (c != null && c.Player == p && c.Target && skillType == Skills.SkillType.Dodge
                    && c.Dangerous && !c.Boss && Plugin.XpChallenge.Value)
                {
                    progress += Plugin.XpStarBonus.Value / 100f * (Mathf.Clamp(c.Stars, 1, 4) - 1);
                    extra += ((float)ExperienceMath.Threat(c.TargetTier, ChallengeTier(p), 100d)
                        + 0.25f * Mathf.Clamp01(c.Target.GetMaxHealth() / Mathf.Max(1f, p.GetMaxHealth() * 4f)))
                        * (Plugin.XpCombatStrength.Value / 100f);
                }
                // Weapon gains with a target get the star bonus. Blocking gains, outside a parry
                // grant, get Threat plus XpBlockStagger percent of the stagger gained during the
                // block; other weapon skills get CombatChallenge.
                if (c != null && c.Player == p && c.Target && IsCombatSkill(skillType))
                {
                    if (Plugin.XpChallenge.Value) progress += Plugin.XpStarBonus.Value / 100f * (Mathf.Clamp(c.Stars, 1, 4) - 1);
                    if (skillType != Skills.SkillType.Blocking && !addingParryXp)
                        extra += CombatChallenge(c, p, skillType);
                    else if (skillType == Skills.SkillType.Blocking && !addingParryXp && c.Dangerous && !c.Boss && Plugin.XpChallenge.Value)
                        extra += ((float)ExperienceMath.Threat(c.TargetTier, ChallengeTier(p), 100d)
                            + Plugin.XpBlockStagger.Value / 100f * Mathf.Clamp01(p.GetStaggerPercentage() - c.StaggerBefore))
                            * (Plugin.XpCombatStrength.Value / 100f);
                }
                // Each quality level above 1 adds 0.25, so quality 5 adds 1.0; completion scopes
                // get nothing.
                if (skillType == Skills.SkillType.Fishing && fishing != null && fishing.Player == p && !fishing.Completion)
                    progress += 0.25f * (Mathf.Clamp(fishing.Quality, 1, 5) - 1);

                // Execution, positioning, preparation, alternative routes
                // and local monster specialisation.
                if (Plugin.XpChallenge.Value)
                {
                    float specific = SkillSpecific.Multiplier(p, skillType);
                    if (skillType == Skills.SkillType.Sneak) specific += SkillSpecific.SneakBonus();
                    specific += SkillSpecific.ConsumeBuildBonus(skillType);
                    // Capped at 0.45 and dropped for boss scopes, though the SkillSpecific calls
                    // above still run.
                    if (c == null || !c.Boss) extra += Mathf.Clamp(specific, 0f, 0.45f);
                }

                // All extras are capped by XpExtrasCapRanged for bows and crossbows or XpExtrasCap
                // otherwise, then scaled by ChallengeStrength. Extras 0.5 with cap 30 and strength
                // 100 add 0.3.
                progress += Mathf.Clamp(extra, 0f, (ranged ? Plugin.XpExtrasCapRanged.Value : Plugin.XpExtrasCap.Value) / 100f)
                    * Plugin.ChallengeStrength.Value / 100f;

                // A raid multiplies the whole progress sum, not only the extras.
                if (c != null && c.Player == p && c.Raid && !c.Boss && IsCombatSkill(skillType) && Plugin.RaidBonus.Value > 0f)
                {
                    progress *= 1f + Plugin.RaidBonus.Value / 100f;
                    if (AldrDiagnostics.Active) AldrDiagnostics.Sample("RAID_XP", "skill=" + skillType + " target=" + c.Target.name + " bonus_percent=" + Plugin.RaidBonus.Value.ToString("0"));
                }
                factor *= progress;
                // The hit already gave its translated damage reward inside
                // Character.Damage. Boss guards, punishments and the Parry
                // perfection therefore do not inherit it through RaiseSkill.
                bool guaranteedReward = c != null && c.Player == p && c.Target && IsCombatSkill(skillType)
                    && skillType != Skills.SkillType.Blocking && !addingParryXp;
                // HitXp sums over the swing's hits, so a swing striking two creatures roughly
                // doubles the weapon gain.
                if (guaranteedReward && c.HitXp > 0f) factor *= c.HitXp;
                AldrDiagnostics.Skill(skillType, originalFactor, factor, p);
            }
            private static Exception Finalizer(Exception __exception, bool __state)
            { if (__state && xpDepth > 0) xpDepth--; return __exception; }
        }

        [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
        private static class FishingPatch
        {
            /// <summary>
            /// Replaces each call to Character.RaiseSkill(SkillType, float) with RaiseWithFish.
            /// Owner, skill and factor are already on the stack, and Ldarg_0 pushes the
            /// FishingFloat as the fourth argument. The call's labels and blocks move to the
            /// Ldarg_0 so jumps to the call land on the new sequence.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
            {
                MethodInfo original = AccessTools.Method(typeof(Character), "RaiseSkill", new[] { typeof(Skills.SkillType), typeof(float) });
                MethodInfo wrapper = AccessTools.Method(typeof(FishingPatch), "RaiseWithFish");
                foreach (CodeInstruction instruction in input)
                {
                    if (!instruction.Calls(original)) { yield return instruction; continue; }
                    var call = new CodeInstruction(OpCodes.Ldarg_0); call.labels.AddRange(instruction.labels); call.blocks.AddRange(instruction.blocks);
                    yield return call; yield return new CodeInstruction(OpCodes.Call, wrapper);
                }
            }
            /// <summary>
            /// Clears the fishing scope first, so a non-local owner or an empty catch gets none.
            /// The scope takes the catch's tier and its ItemDrop quality, or 1 without one, and the
            /// previous scope comes back after the raise.
            /// </summary>
            private static void RaiseWithFish(Character owner, Skills.SkillType skill, float factor, FishingFloat ff)
            {
                var previous = currentFish; currentFish = null;
                try
                {
                    if (owner is Player p && p == Player.m_localPlayer)
                    {
                        var fish = ff.GetCatch(); if (fish)
                        {
                            var drop = fish.GetComponent<ItemDrop>();
                            currentFish = new FishingScope { Player = p, Tier = GetFishTier(fish),
                                Quality = drop != null ? drop.m_itemData.m_quality : 1 };
                        }
                    }
                    // Raises the skill inside the fishing scope set above.
                    owner.RaiseSkill(skill, factor);
                }
                finally { currentFish = previous; }
            }
        }

        // Read game state immediately around the source's own proven stagger
        // check; different attacks can express stagger through different rolls.
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class ObserveBlockStagger
        {
            /// <summary>
            /// Only marks the player the current block is watching; Checked shows the game's
            /// stagger roll ran during the block.
            /// </summary>
            [HarmonyPostfix] private static void Postfix(Character __instance, bool __result)
            {
                if (__instance != null && __instance == observedBlockPlayer)
                {
                    observedBlockStaggerChecked = true;
                    if (__result) observedBlockStaggered = true;
                }
            }
        }
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class BlockPatch
        {
            private struct BlockInfo
            {
                /// <summary>
                /// Holds the watched-stagger fields replaced by the prefix, so the finalizer can
                /// restore them across nested blocks.
                /// </summary>
                internal ActionScope Previous;
                internal bool Timed;
                internal Character Attacker;
                internal float AttackRisk;
                internal Character PriorObservedPlayer;
                internal bool PriorStaggered;
                internal bool PriorStaggerChecked;
            }
            /// <summary>
            /// Saves the state it replaces. A block is timed when the blocker's timed bonus is
            /// above 1 and the block timer is in [0, 0.25). AttackRisk is blockable damage over 35%
            /// of max health, clamped to 1: 20 damage against 100 health gives about 0.57.
            /// </summary>
            private static void Prefix(Humanoid __instance, Character attacker, HitData hit, ref BlockInfo __state)
            {
                __state = new BlockInfo { Previous = current, Attacker = attacker, PriorObservedPlayer = observedBlockPlayer,
                    PriorStaggered = observedBlockStaggered, PriorStaggerChecked = observedBlockStaggerChecked };
                if (!(__instance is Player player) || player != Player.m_localPlayer) return;
                observedBlockPlayer = player; observedBlockStaggered = false; observedBlockStaggerChecked = false;
                float timer = BlockTimer(__instance);
                var blocker = CurrentBlocker(__instance);
                __state.Timed = blocker != null && blocker.m_shared.m_timedBlockBonus > 1f && timer >= 0f && timer < 0.25f;
                float totalRisk = hit == null ? 0f : hit.GetTotalBlockableDamage();
                __state.AttackRisk = Mathf.Clamp01(totalRisk / Mathf.Max(1f, player.GetMaxHealth() * 0.35f));
                // Without an attacker no scope is open; otherwise a scope targets the attacker so
                // Blocking gains inside the block read its tier and danger.
                current = null;
                if (attacker)
                {
                    var ai = attacker.GetBaseAI();
                    current = new ActionScope { Player = player, Target = attacker, TargetTier = GetEntityTier(attacker),
                        Stars = Mathf.Clamp(attacker.GetLevel(), 1, 4), Boss = attacker.IsBoss(),
                        Dangerous = ai != null && ai.IsEnemy(player) && !attacker.IsTamed() };
                    current.Raid = current.Dangerous && IsRaidCreature(attacker);
                    current.StaggerBefore = player.GetStaggerPercentage();
                }
            }
            /// <summary>
            /// Extra Blocking reward only for a successful timed block against a dangerous non-boss
            /// attacker no more than one tier below ChallengeTier, and only after the stagger roll
            /// was seen.
            /// </summary>
            private static void Postfix(Humanoid __instance, bool __result, BlockInfo __state)
            {
                try
                {
                    if (!(__instance is Player player) || player != Player.m_localPlayer || !__result || !__state.Timed
                        || !__state.Attacker || __state.Attacker.IsBoss() || current == null || !current.Dangerous
                        || !Plugin.RewardsOn || !observedBlockStaggerChecked) return;
                    if (addingParryXp || GetEntityTier(__state.Attacker) < ChallengeTier(player) - 1) return;
                    // A broken guard counts fully; otherwise the player's stagger percentage sets
                    // the bonus.
                    bool broken = observedBlockStaggered || player.IsStaggering() || !player.HaveStamina(0f);
                    float breakPotential = broken ? 1f : Mathf.Clamp01(player.GetStaggerPercentage());
                    float bonus = (float)ExperienceMath.Parry(breakPotential, Plugin.XpParryStrength.Value);
                    // Risk scales the bonus from 20% to 100%; risk 0.5 keeps 60%.
                    bonus *= 0.2f + 0.8f * __state.AttackRisk;
                    if (bonus <= 0f) return;
                    if (!broken) SkillSpecific.DefenseSucceeded(player);
                    if (AldrDiagnostics.Active) AldrDiagnostics.Sample("PARRY_BONUS", "stagger_fraction=" + breakPotential.ToString("0.###") + " additional_bonus_factor=" + bonus.ToString("0.###"));
                    // The flag keeps the nested RaiseSkill from adding combat extras and HitXp;
                    // finally clears it even if Grant throws.
                    addingParryXp = true;
                    SkillReward.Grant(player, Skills.SkillType.Blocking, 3f * bonus, "risky_parry");
                }
                finally { addingParryXp = false; }
            }
            private static Exception Finalizer(Exception __exception, BlockInfo __state)
            { current = __state.Previous; addingParryXp = false; observedBlockPlayer = __state.PriorObservedPlayer;
              observedBlockStaggered = __state.PriorStaggered; observedBlockStaggerChecked = __state.PriorStaggerChecked; return __exception; }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class DodgeAttackerScope
        {
            /// <summary>
            /// Separate from ProjectilePatch on the same method; sets only dodgeAttackOwner.
            /// </summary>
            private static void Prefix(Projectile __instance, out Character __state)
            { __state = dodgeAttackOwner; dodgeAttackOwner = ProjectileOwner(__instance); }
            private static Exception Finalizer(Exception __exception, Character __state)
            { dodgeAttackOwner = __state; return __exception; }
        }

        [HarmonyPatch(typeof(Player), "HitWhileDodging")]
        private static class DodgeHitSource
        {
            /// <summary>
            /// Records which creature the dodge avoided: the projectile or area owner, else
            /// SkillSpecific.DodgeAttacker. BossHit, which blocks the reward, is also set when no
            /// source is found, it has no AI, or it is not hostile.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                long id = __instance.GetPlayerID();
                dodges.TryGetValue(id, out DodgeState s);
                Character c = dodgeAttackOwner != null ? dodgeAttackOwner : SkillSpecific.DodgeAttacker;
                s.BossHit = c == null || c.IsBoss() || c.GetBaseAI() == null || !c.GetBaseAI().IsEnemy(__instance);
                s.Threatening = c != null && GetEntityTier(c) >= ChallengeTier(__instance) - 1;
                s.SourceKnown = c != null;
                s.Source = c;
                dodges[id] = s;
            }
        }
        [HarmonyPatch(typeof(Player), "Dodge")]
        private static class DodgeStartPatch
        {
            /// <summary>
            /// The streak resets when the last dodge went unconfirmed or more than 8 seconds have
            /// passed; each dodge then starts a fresh pending state.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                long id = __instance.GetPlayerID();
                dodges.TryGetValue(id, out DodgeState s);
                if (s.Pending && !s.Succeeded) s.Streak = 0;
                if (Time.time - s.Last > 8f) s.Streak = 0;
                s.Pending = true; s.Succeeded = false; s.BossHit = false; s.Threatening = false;
                s.SourceKnown = false; s.Last = Time.time;
                dodges[id] = s;
            }
        }
        [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging")]
        private static class DodgeSuccessPatch
        {
            private struct State
            {
                internal bool Before;
                internal ActionScope Previous;
            }
            private static void Prefix(Player __instance, ref State __state)
            {
                // Before is the game's been-hit flag on entry; when already set, this dodge was
                // handled and nothing is recorded.
                __state = new State { Before = BeenHitWhileDodging(__instance), Previous = current };
                if (__state.Before || __instance != Player.m_localPlayer) return;
                long id = __instance.GetPlayerID();
                dodges.TryGetValue(id, out DodgeState s);
                if (!s.SourceKnown) InferDodgeSource(__instance, ref s);
                dodges[id] = s;
                Character source = s.Source;
                // Opens a Dodge scope on a non-boss source so RaiseSkill inside the RPC sees a
                // dangerous target; Boss stays false.
                if (!s.BossHit && source)
                    current = new ActionScope { Player = __instance, Target = source, TargetTier = GetEntityTier(source),
                        Stars = Mathf.Clamp(source.GetLevel(), 1, 4), Dangerous = true };
            }
            private static Exception Finalizer(Exception __exception, State __state)
            { current = __state.Previous; return __exception; }
            private static void Postfix(Player __instance, State __state)
            {
                // The dodge scope is closed before the reward, so the granted Dodge gain has no
                // target scope.
                current = __state.Previous;
                if (__instance != Player.m_localPlayer || !Plugin.RewardsOn || Plugin.XpDodgeStrength.Value <= 0f || __state.Before) return;
                if (!BeenHitWhileDodging(__instance)) return;
                long id = __instance.GetPlayerID();
                dodges.TryGetValue(id, out DodgeState s);
                if (s.Succeeded) return;
                if (!s.SourceKnown) InferDodgeSource(__instance, ref s);
                // A boss or non-threatening source ends the streak without a reward.
                if (s.BossHit || !s.Threatening) { s.Pending = false; s.Streak = 0; dodges[id] = s; return; }
                // The streak is capped at 6; Succeeded stops a second reward until the next dodge.
                s.Streak = Mathf.Min(s.Streak + 1, 6);
                s.Succeeded = true; s.Pending = false; s.Last = Time.time; dodges[id] = s;
                float reward = (float)ExperienceMath.Dodge(s.Streak, Plugin.XpDodgeStrength.Value);
                SkillSpecific.DefenseSucceeded(__instance);
                if (AldrDiagnostics.Active) AldrDiagnostics.Sample("DODGE_BONUS", "confirmed_streak=" + s.Streak + " added_skill_gain=" + reward.ToString("0.###"));
                SkillReward.Grant(__instance, Skills.SkillType.Dodge, reward, "dodge_streak_" + s.Streak);
            }
        }
        /// <summary>
        /// Picks the nearest living, untamed, hostile non-player creature within 10 m (squared
        /// distance 100). Any boss within 30 m (squared 900) stops the search and marks the dodge
        /// as a boss hit. With no creature found, BossHit is also true, so Threatening and Source
        /// need no null check.
        /// </summary>
        private static void InferDodgeSource(Player p, ref DodgeState s)
        {
            Character best = null; float bestDistance = 100f; bool boss = false; Vector3 playerPosition = p.transform.position;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!c || c == p || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                float d = (c.transform.position - playerPosition).sqrMagnitude;
                if (c.IsBoss() && d < 900f) { boss = true; break; }
                if (d >= bestDistance) continue;
                var ai = c.GetBaseAI();
                if (ai == null || !ai.IsEnemy(p)) continue;
                best = c; bestDistance = d;
            }
            s.BossHit = boss || best == null;
            s.Threatening = !s.BossHit && GetEntityTier(best) >= ChallengeTier(p) - 1;
            s.Source = s.BossHit ? null : best;
            s.SourceKnown = true;
        }
    }
}
