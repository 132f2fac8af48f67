/*
 * Harmony patch around InventoryGui.DoCrafting that grants crafting-skill progress to the local
 * player for two events: raising an item's quality, and the first craft of a recipe with at least
 * two ingredient types. The prefix snapshots the recipe, station skill, upgrade quality and
 * profile craft count, plus the inventory's item set for upgrades, and hands this to the postfix
 * through Harmony's __state. The postfix compares that snapshot with the state after crafting, so
 * a reward follows only a craft that actually changed something. A default state, with no Player,
 * makes the postfix do nothing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftingProgression
    {
        /// <summary>
        /// Carries the pre-craft snapshot from Prefix to Postfix; only meaningful when Player and
        /// ItemName are set.
        /// </summary>
        private struct CraftState
        {
            internal Player Player;
            internal string ItemName;
            internal int IngredientTypes;
            internal float PreviousCraftCount;
            internal Skills.SkillType Skill;
            internal int PreviousQuality;
            internal bool Upgrade;
            internal HashSet<ItemDrop.ItemData> PreviousItems;
        }

        /// <summary>
        /// Field accessors for the private recipe and upgrade-target fields that DoCrafting reads.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> RecipeField =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeField =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        /// <summary>
        /// Any failed gate (plugin, XP or reward settings off, non-local player, recipe without an
        /// item or skilled station, missing stats) returns with the default state, which the
        /// postfix ignores.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(InventoryGui __instance, Player player, out CraftState __state)
        {
            __state = new CraftState();
            if (player == null || player != Player.m_localPlayer || __instance == null
                || Game.instance == null || Plugin.Enabled == null || !Plugin.Enabled.Value
                || !Plugin.XpEnabled.Value || !Plugin.Rewards.Value)
            { return; }
            Recipe recipe = RecipeField(__instance);
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null
                || recipe.m_item.m_itemData.m_shared == null || recipe.m_craftingStation == null
                || recipe.m_craftingStation.m_craftingSkill == Skills.SkillType.None) { return; }
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null || profile.m_playerStats == null || profile.m_playerStats.Length == 0
                || profile.m_playerStats[0] == null) { return; }
            __state.Player = player;
            __state.ItemName = recipe.m_item.m_itemData.m_shared.m_name;
            __state.Skill = recipe.m_craftingStation.m_craftingSkill;
            // A non-null upgrade target marks this as an upgrade; its quality before crafting is
            // the baseline for counting crossed levels.
            ItemDrop.ItemData upgrade = UpgradeField(__instance);
            __state.Upgrade = upgrade != null;
            __state.PreviousQuality = upgrade == null ? 0 : upgrade.m_quality;
            // Counts requirement entries that name an item; this is the ingredient-type count used
            // by the first-craft rule.
            if (recipe.m_resources != null)
            {
                foreach (Piece.Requirement r in recipe.m_resources)
                    if (r != null && r.m_resItem != null) { __state.IngredientTypes++; }
            }
            // Stays 0 when the recipe has never been crafted.
            profile.m_playerStats[0].m_itemCraftStats.TryGetValue(__state.ItemName, out __state.PreviousCraftCount);
            if (__state.Upgrade)
            {
                Inventory inventory = player.GetInventory();
                // Only items absent from this snapshot are treated as the upgrade result in the
                // postfix.
                if (inventory != null) { __state.PreviousItems = new HashSet<ItemDrop.ItemData>(inventory.GetAllItems()); }
            }
        }

        [HarmonyPostfix]
        private static void Postfix(CraftState __state)
        {
            Player player = __state.Player;
            if (!player || Game.instance == null || string.IsNullOrEmpty(__state.ItemName)) { return; }
            // Upgrades return here whether or not a reward was granted, so they never also earn
            // the first-craft reward.
            if (__state.Upgrade)
            {
                if (__state.PreviousItems == null) { return; }
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (item == null || __state.PreviousItems.Contains(item) || item.m_shared == null
                        || item.m_shared.m_name != __state.ItemName || item.m_quality <= __state.PreviousQuality)
                        continue;
                    // Crossed levels are clamped to 1 to 5, and each new quality q adds 1 + 0.5q.
                    // Example: quality 1 to 3 adds 2.0 + 2.5 = 4.5. Only the first matching new
                    // item is rewarded.
                    int crossedLevels = Mathf.Clamp(item.m_quality - __state.PreviousQuality, 1, 5);
                    float progress = 0f;
                    for (int quality = __state.PreviousQuality + 1; quality <= __state.PreviousQuality + crossedLevels; quality++)
                        progress += 1.0f + 0.5f * quality;
                    SkillReward.Grant(player, __state.Skill, progress,
                        "successful_upgrade_quality_" + item.m_quality);
                    break;
                }
                return;
            }
            // Only a first craft (previous count below 1) of a recipe with two or more ingredient
            // types qualifies.
            if (__state.PreviousCraftCount >= 1f || __state.IngredientTypes < 2) { return; }
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null || profile.m_playerStats == null || profile.m_playerStats.Length == 0
                || profile.m_playerStats[0] == null) { return; }
            float count;
            profile.m_playerStats[0].m_itemCraftStats.TryGetValue(__state.ItemName, out count);
            // The craft count must have risen, which shows that DoCrafting really produced the
            // item.
            if (count <= __state.PreviousCraftCount) { return; }
            // Amount is 1.5 + 0.5 per ingredient type, capped at 5: two types give 2.5, seven or
            // more give 5.
            SkillReward.Grant(player, __state.Skill, Mathf.Min(5f, 1.5f + 0.5f * __state.IngredientTypes),
                "first_complex_craft");
        }
    }
}
