/*
 * Gives extra fish and fishing XP for catches made by the local player. The OnHooked prefix
 * records the biome of each hooked fish. The FishingFloat.Catch prefix calls Register, which
 * prices the extra-catch chance and stores a Pending reward keyed by the fish's instance ID for 30
 * seconds. A successful pickup completes the reward, either through Humanoid.Pickup or through
 * PickupPrefab while Fish.RPC_Pickup runs. Complete removes the reward, grants XP and rolls for
 * extra copies.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaTor
{
    internal static class FishingYields
    {
        internal sealed class Pending { internal Player Player; internal float Expires; internal double Percent; internal ItemDrop.ItemData Item; internal int FishQuality; internal int FishBiomeTier; internal int FishXpTier; }
        private static readonly Dictionary<int, Pending> pending = new Dictionary<int, Pending>();
        /// <summary>
        /// Holds the biome index per hooked fish instance; once 128 entries exist the whole map is
        /// cleared before adding.
        /// </summary>
        private static readonly Dictionary<int, int> hookedBiomes = new Dictionary<int, int>();

        internal static double PercentForBiome(int tier, bool[] keys, double ownBonus, double later, double skipped) { return ProgressionMath.Bonus(tier, keys, ownBonus, later, skipped); }

        [HarmonyPatch(typeof(Fish), "OnHooked")]
        private static class HookLocation
        {
            [HarmonyPrefix]
            private static void Prefix(Fish __instance, FishingFloat ff)
            {
                if (!__instance) return;
                int id = __instance.GetInstanceID();
                // A null float means the fish is no longer hooked, so its recorded biome is
                // forgotten.
                if (ff == null) hookedBiomes.Remove(id);
                else { if (hookedBiomes.Count >= 128) hookedBiomes.Clear(); hookedBiomes[id] = BiomeCatalog.FromBiome(Heightmap.FindBiome(__instance.transform.position)); }
            }
        }

        internal static int CatchBiome(Fish fish)
        {
            if (!fish) return -1;
            int caught;
            // Falls back to the biome at the fish's current position. If that is unknown, the
            // prefab name without "(Clone)" is looked up in TierData.Enemies and shifted to the
            // zero-based index used here, limited to 0..7.
            if (!hookedBiomes.TryGetValue(fish.GetInstanceID(), out caught)) caught = BiomeCatalog.FromBiome(Heightmap.FindBiome(fish.transform.position));
            if (caught >= 0) return caught;
            string name = fish.gameObject.name.Replace("(Clone)", "").Trim();
            int tier;
            return TierData.Enemies.TryGetValue(name, out tier) ? Mathf.Clamp(tier - 1, 0, 7) : -1;
        }

        internal static void Register(Fish fish, Character catcher)
        {
            if (!fish || !fish.IsHooked() || Plugin.Enabled == null || !Plugin.Enabled.Value || !WorldProgress.Ready) return;
            // With yields off, a catch still registers when XP rewards are on, because completion
            // grants fishing XP.
            if (!Plugin.FishYields.Value) { if (!Plugin.XpEnabled.Value || !Plugin.Rewards.Value) return; }
            Player p = catcher as Player;
            if (!p || p != Player.m_localPlayer) return; // only the local player creates rewards
            int biome = CatchBiome(fish);
            if (biome < 0) return;
            // The extra chance is 0 unless yields and extra catch are both enabled; otherwise it
            // comes from world keys and the later and skipped factors, and it is capped below.
            double percent = !Plugin.FishYields.Value || !Plugin.FishExtraCatch.Value ? 0.0 : PercentForBiome(biome, WorldProgress.ReadKeys(), Plugin.FishYieldBonus.Value,
                Plugin.LaterFactor.Value / 100.0, Plugin.SkippedFactor.Value / 100.0);
            percent = Math.Min(percent, Plugin.FishBonusCap.Value);
            ItemDrop itemDrop = fish.GetComponent<ItemDrop>();
            ItemDrop.ItemData item = null;
            // A copy of the fish's own item, or of its pickup prefab's item, becomes the template
            // for extra fish; with neither there is no reward.
            if (itemDrop != null) item = itemDrop.m_itemData.Clone();
            else if (fish.m_pickupItem != null) { ItemDrop pickup = fish.m_pickupItem.GetComponent<ItemDrop>(); if (pickup != null) item = pickup.m_itemData.Clone(); }
            if (item == null) return;
            item.m_stack = 1;
            if (AldrDiagnostics.Active) AldrDiagnostics.Sample("FISH_ELIGIBLE", "fish=" + fish.gameObject.name + " biome_tier=" + (biome + 1)
                + " expected_extra_chance_percent=" + percent.ToString("0.##") + " (pending successful pickup)");
            // A second catch of the same fish replaces the earlier entry; the XP tier is at least
            // the one-based biome tier.
            pending[fish.GetInstanceID()] = new Pending { Player = p, Expires = Time.time + 30f, Percent = percent, Item = item, FishQuality = Mathf.Max(1, item.m_quality), FishBiomeTier = biome, FishXpTier = Mathf.Max(biome + 1, DynamicExperience.GetFishTier(fish)) };
            // Pruning runs only past 128 entries and removes only expired ones.
            if (pending.Count > 128) // drop expired rewards that were never picked up
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, Pending> entry in pending) if (entry.Value.Expires < Time.time) stale.Add(entry.Key);
                foreach (int key in stale) pending.Remove(key);
            }
        }

        internal static Pending Find(Fish fish)
        {
            if (!fish) return null;
            Pending reward;
            if (!pending.TryGetValue(fish.GetInstanceID(), out reward)) return null;
            // Expired rewards, or ones whose player is gone, are removed on lookup.
            if (Time.time > reward.Expires || !reward.Player) { pending.Remove(fish.GetInstanceID()); return null; }
            return reward;
        }

        internal static void Complete(Pending reward, Player player)
        {
            if (reward == null || player != reward.Player) return;
            int key = 0; bool found = false;
            // The caller holds only the reward, so its key is found by reference. A reward already
            // completed or pruned is missing and is not granted twice.
            foreach (KeyValuePair<int, Pending> item in pending) if (item.Value == reward) { key = item.Key; found = true; break; }
            if (!found) return;
            pending.Remove(key);
            float quality = Mathf.Clamp(reward.FishQuality, 1, 5);
            // Quality is clamped to 1..5; e.g. base 2, 1 per quality, quality 3 grants 4 XP.
            DynamicExperience.WithFishCompletion(player, reward.FishXpTier, delegate { SkillReward.Grant(player, Skills.SkillType.Fishing, Plugin.FishXp.Value + Plugin.FishXpPerQuality.Value * (quality - 1f), "fish_caught_quality_" + reward.FishQuality); });
            int extra = ProgressionMath.ExtraCount(1, reward.Percent, UnityEngine.Random.value);
            if (AldrDiagnostics.Active) AldrDiagnostics.Sample("FISH_CAUGHT", "rod pickup confirmed, extra_fish=" + extra + " expected_chance_percent=" + reward.Percent.ToString("0.##"));
            if (extra <= 0) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;
            for (int i = 0; i < extra; i++)
            {
                ItemDrop.ItemData clone = reward.Item.Clone();
                clone.m_stack = 1;
                // Each extra fish goes to the inventory or, when it does not fit, is dropped in
                // front of the player; a failure is logged and the loop goes on.
                try { if (!inventory.AddItem(clone)) ItemDrop.DropItem(clone, 1, player.transform.position + player.transform.forward, Quaternion.identity); }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[Aldr] Could not award extra fish: " + ex.Message); }
            }
        }

        /// <summary>
        /// Set only while Fish.RPC_Pickup runs, so a PickupPrefab postfix during that call can
        /// match the reward.
        /// </summary>
        private static Pending pendingRpc;

        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        private static class RodCatch
        {
            [HarmonyPrefix]
            private static void Prefix(Fish fish, Character owner) { Register(fish, owner); }
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup", new System.Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        private static class WorldFishPickup
        {
            [HarmonyPrefix]
            private static void Prefix(GameObject go, out Pending __state)
            {
                Fish fish = go ? go.GetComponent<Fish>() : null;
                // The reward is looked up before the original pickup runs and handed to the
                // postfix through __state.
                __state = Find(fish);
            }
            [HarmonyPostfix]
            private static void Postfix(Humanoid __instance, bool __result, Pending __state)
            { if (__result) { Player p = __instance as Player; if (p != null) Complete(__state, p); } }
        }

        [HarmonyPatch(typeof(Fish), "RPC_Pickup")]
        private static class FishRpcPickup
        {
            [HarmonyPrefix]
            private static void Prefix(Fish __instance) { pendingRpc = Find(__instance); }
            [HarmonyPostfix]
            private static void Postfix() { pendingRpc = null; }
            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception) { pendingRpc = null; return __exception; }
        }

        [HarmonyPatch(typeof(Humanoid), "PickupPrefab", new System.Type[] { typeof(GameObject), typeof(int), typeof(bool) })]
        private static class FishPrefabPickup
        {
            [HarmonyPostfix]
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData __result)
            { if (__result != null && pendingRpc != null) { Player p = __instance as Player; if (p != null) Complete(pendingRpc, p); } }
        }
    }
}
