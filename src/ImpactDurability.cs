using System;

using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    /// <summary>Player equipment wear sized by the hits involved.
    /// <para>
    /// Hits taken are read at DamageArmorDurability: the worn chest, legs
    /// and helmet share a pool proportional to the hit's share of max
    /// health, and the cape takes a small part of it.
    /// </para>
    /// <para>A blocking item that lost durability is charged a capped amount
    /// based on the blockable damage instead. A player's weapon keeps its
    /// vanilla wear, scaled slightly by the largest hit of the attack.</para></summary>
    internal static class ImpactDurability
    {
        internal static bool On
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value && Plugin.DurabilityOn.Value; }
        }

        internal static float Jitter()
        {
            return UnityEngine.Random.Range(0.88f, 1.12f);
        }
        static float UseJitter() { return UnityEngine.Random.Range(0.98f, 1.02f); }
        // Durability strength scales armour and block wear, not their caps.
        static float Strength() { return Plugin.DurabilityStrength.Value / 100f; }

        internal static bool Wears(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null
                && item.m_shared.m_useDurability && item.m_durability > 0;
        }

        /// <summary>What a hit's size costs worn equipment: the more of the
        /// body's health one blow is worth, the harder it hits the kit,
        /// capped and scaled by the game's durability rate.</summary>
        internal static float WearFromHit(float damage, float maxHealth, float points, float cap)
        {
            // Example: at 100 points a 30 damage hit at 100 max health costs 30 × jitter × rate,
            // while a 200 hit is held to 65 by the armour cap. Max health is floored at 1 and
            // negative damage counts as 0.
            return Mathf.Min(cap, points * Mathf.Max(0f, damage) / Mathf.Max(1f, maxHealth)) * Jitter() * Game.m_durabilityRate;
        }

        // Set between Begin and Finish of one player attack; the largest hit
        // seen in between scales the weapon's wear.
        [ThreadStatic] static bool s_inAction;
        /// <summary>
        /// Begin seeds this with the weapon's own total damage, so the scale never reads below it.
        /// </summary>
        [ThreadStatic] static float s_largestHit;
        static void Begin(Attack attack, out AttackState state)
        {
            state = default(AttackState);
            // Reset first so an attack that returns early leaves no stale flag from a previous
            // one.
            s_inAction = false; s_largestHit = 0f;
            if (!On || attack == null || !(Attacker(attack) is Player)) return;
            ItemDrop.ItemData weapon = attack.GetWeapon();
            if (!Wears(weapon)) return;
            state.Weapon = weapon; state.Before = weapon.m_durability;
            s_largestHit = weapon.GetDamage().GetTotalDamage(); s_inAction = true;
        }
        static void Finish(AttackState state)
        {
            s_inAction = false;
            ItemDrop.ItemData weapon = state.Weapon;
            // Only acts when vanilla wear took durability during the attack. Weapons left
            // unchanged or repaired are untouched.
            if (weapon == null || weapon.m_durability >= state.Before) return;
            float vanilla = state.Before - weapon.m_durability;
            // Example: a largest hit of 75 gives wornFraction 0.5 and scale 1.0, so vanilla loss
            // is kept. A hit of 0 gives 0.97 and 150 or more gives 1.03, each times 0.98-1.02
            // jitter.
            float wornFraction = Mathf.Clamp01(s_largestHit / 150f);
            float scale = (0.970f + 0.060f * wornFraction) * UseJitter();
            weapon.m_durability = Mathf.Max(0f, state.Before - vanilla * scale);
        }
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Chest =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Legs =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Helmet =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Cape =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
        static readonly AccessTools.FieldRef<Attack, Humanoid> Attacker =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
        static class Armor
        {
            static bool Prefix(Player __instance, HitData hit)
            {
                if (!On) return true;
                // Returning false skips vanilla armour wear whenever the mod is on, including null
                // or zero-damage hits.
                if (__instance == null || hit == null) return false;
                float damage = hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage();
                if (damage <= 0f) return false;
                float basePool = WearFromHit(damage, __instance.GetMaxHealth(), Plugin.ArmorWear.Value * Strength(), Plugin.ArmorWearCap.Value);
                ItemDrop.ItemData chest = Chest(__instance);
                ItemDrop.ItemData leg = Legs(__instance);
                ItemDrop.ItemData helmet = Helmet(__instance);
                ItemDrop.ItemData cape = Cape(__instance);
                // Each wearing piece gets a random 0.75-1.25 weight and a matching share of the
                // pool.
                float chestW = Wears(chest) ? UnityEngine.Random.Range(0.75f, 1.25f) : 0f;
                float legW = Wears(leg) ? UnityEngine.Random.Range(0.75f, 1.25f) : 0f;
                float helmetW = Wears(helmet) ? UnityEngine.Random.Range(0.75f, 1.25f) : 0f;
                float weight = chestW + legW + helmetW;
                bool worn = weight > 0f;
                // With armour worn, the cape takes its share (2%) of the pool. Alone it takes
                // min(3 × rate, 10% of the pool), e.g. pool 40 at rate 1 gives 3, and the rest of
                // the pool is charged to nothing.
                float capeLoss = Wears(cape) ? (worn ? basePool * Plugin.CapeShare.Value / 100f : Mathf.Min(3f * Game.m_durabilityRate, basePool * 0.1f)) : 0f;
                float armor = basePool - capeLoss;
                if (weight > 0f)
                {
                    if (chestW > 0f) chest.m_durability = Mathf.Max(0f, chest.m_durability - armor * chestW / weight);
                    if (legW > 0f) leg.m_durability = Mathf.Max(0f, leg.m_durability - armor * legW / weight);
                    if (helmetW > 0f) helmet.m_durability = Mathf.Max(0f, helmet.m_durability - armor * helmetW / weight);
                }
                if (capeLoss > 0f) cape.m_durability = Mathf.Max(0f, cape.m_durability - capeLoss);
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        static class Block
        {
            /// <summary>
            /// Captures durability and blockable damage before vanilla block wear runs.
            /// </summary>
            static void Prefix(Humanoid __instance, HitData hit, out BlockState __state)
            {
                __state = default(BlockState);
                if (!On || !(__instance is Player) || hit == null || CurrentBlocker == null) return;
                ItemDrop.ItemData item = CurrentBlocker(__instance);
                if (!Wears(item)) return;
                __state.Item = item; __state.Before = item.m_durability;
                __state.Incoming = hit.GetTotalBlockableDamage();
                __state.MaxHealth = __instance.GetMaxHealth();
            }
            static void Postfix(BlockState __state)
            {
                ItemDrop.ItemData item = __state.Item;
                if (item == null || item.m_durability >= __state.Before) return;
                // Replaces vanilla's loss. Example at rate 1 and max health 100 with block wear 45:
                // 50 blockable damage costs about 50 × 0.45 = 22.5, while 200 is capped at 100,
                // scaled to 45, then held to the block wear cap of 35.
                float planned = Mathf.Min(Plugin.BlockWearCap.Value * Game.m_durabilityRate, ImpactDurability.WearFromHit(__state.Incoming, __state.MaxHealth, 100f, 100f) * Plugin.BlockWear.Value / 100f * Strength());
                item.m_durability = Mathf.Max(0f, __state.Before - planned);
            }
        }

        [HarmonyPatch(typeof(Attack), "ModifyDamage")]
        static class Output
        {
            static void Postfix(HitData hitData)
            {
                // Hits are recorded only between Begin and Finish of a player attack.
                if (s_inAction && hitData != null)
                    s_largestHit = Mathf.Max(s_largestHit, hitData.GetTotalDamage());
            }
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        static class Melee
        {
            static void Prefix(Attack __instance, out AttackState __state)
            { ImpactDurability.Begin(__instance, out __state); }
            static void Postfix(AttackState __state) { ImpactDurability.Finish(__state); }
            /// <summary>
            /// Harmony skips the postfix when the attack throws, so the weapon keeps vanilla wear
            /// and only the flag is cleared here.
            /// </summary>
            static Exception Finalizer(Exception __exception) { s_inAction = false; return __exception; }
        }

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        static class Area
        {
            static void Prefix(Attack __instance, out AttackState __state)
            { ImpactDurability.Begin(__instance, out __state); }
            static void Postfix(AttackState __state) { ImpactDurability.Finish(__state); }
            static Exception Finalizer(Exception __exception) { s_inAction = false; return __exception; }
        }

        [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered")]
        static class Projectile
        {
            static void Prefix(Attack __instance, out AttackState __state)
            { ImpactDurability.Begin(__instance, out __state); }
            static void Postfix(AttackState __state) { ImpactDurability.Finish(__state); }
            static Exception Finalizer(Exception __exception) { s_inAction = false; return __exception; }
        }

        [HarmonyPatch(typeof(Attack), "DoNonAttack")]
        static class NonAttack
        {
            static void Prefix(Attack __instance, out AttackState __state)
            { ImpactDurability.Begin(__instance, out __state); }
            static void Postfix(AttackState __state) { ImpactDurability.Finish(__state); }
            static Exception Finalizer(Exception __exception) { s_inAction = false; return __exception; }
        }

        struct AttackState { internal ItemDrop.ItemData Weapon; internal float Before; }

        struct BlockState { internal ItemDrop.ItemData Item; internal float Before, Incoming, MaxHealth; }
    }
}
