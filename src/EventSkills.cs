/*
 * Grants Blood Magic XP to the local player when a barrier shield absorbs a hit from a hostile
 * creature that is not a boss, tamed or a player. A Harmony prefix on SE_Shield.OnDamaged reads
 * the shield's private owner, damage taken and absorb total through field references before the
 * original method runs. The XP is scaled by the share of the shield's capacity this hit uses.
 */
using HarmonyLib;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace MellaTor
{
    internal static class EventSkills
    {
        /// <summary>
        /// The shield's owner is read from the base StatusEffect field.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, Character> ShieldCharacter = AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");
        private static readonly AccessTools.FieldRef<SE_Shield, float> ShieldDamage = AccessTools.FieldRefAccess<SE_Shield, float>("m_damage");
        private static readonly AccessTools.FieldRef<SE_Shield, float> ShieldTotal = AccessTools.FieldRefAccess<SE_Shield, float>("m_totalAbsorbDamage");
        [HarmonyPatch(typeof(SE_Shield), "OnDamaged")]
        private static class BarrierProtect
        {
            private static void Prefix(SE_Shield __instance, HitData hit, Character attacker)
            {
                if (__instance == null || hit == null || attacker == null || __instance.m_levelUpSkillOnBreak != Skills.SkillType.BloodMagic || Plugin.Enabled == null || !Plugin.Enabled.Value || !Plugin.XpEnabled.Value || !Plugin.Rewards.Value || attacker.IsBoss() || attacker.IsTamed() || attacker.IsPlayer()) return;
                var ai = attacker.GetBaseAI(); if (ai == null) return;
                var player = ShieldCharacter(__instance) as Player;
                if (!player || player != Player.m_localPlayer || !ai.IsEnemy(player)) return;
                // Capacity grows with world level, e.g. absorb 100, 20 per level, level 2 gives
                // 140.
                float capacity = __instance.m_absorbDamage + (Game.m_worldLevel > 0 ? __instance.m_absorbDamageWorldLevel * Game.m_worldLevel : 0f);
                if (capacity <= 0f) return;
                // As a prefix the fields still hold the state before this hit; e.g. total 140,
                // damage 100, hit 60 gives 40 absorbed.
                float absorbed = Mathf.Min(hit.GetTotalDamage(), Mathf.Max(0f, ShieldTotal(__instance) - ShieldDamage(__instance)));
                if (absorbed <= 0f) return;
                // With 40 of 140 absorbed the grant is BarrierXp times 0.286.
                SkillReward.Grant(player, Skills.SkillType.BloodMagic, Plugin.BarrierXp.Value * absorbed / capacity, "barrier_absorbed");
            }
        }
    }
}
