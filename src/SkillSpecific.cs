/*
 * Works out extra XP fractions for a skill from what the player is doing: crafting or cooking a
 * recipe, harvesting a farmed item, placing a build piece, landing consecutive combo hits,
 * striking soon after a successful defense, moving fast, or being inside an enemy's stealth range.
 * Harmony prefixes save the shared static fields into __state and set them for the duration of the
 * patched game method, and postfixes or finalizers put the saved values back, including when the
 * method throws. Multiplier, SneakBonus and ConsumeBuildBonus read this state. DefenseSucceeded
 * and NoteConnectedHit are called from outside to feed the combat part.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MellaTor;

internal static class SkillSpecific
{
    /// <summary>
    /// Reads the attack's current chain step, which is compared with lastComboIndex to tell whether
    /// hits follow each other in order.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, int> ChainIndex =
        AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");
    /// <summary>
    /// The attacking character, copied into DodgeAttacker while a patched attack runs.
    /// </summary>
    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
        AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
    /// <summary>
    /// A non-null upgrade item marks the craft as an upgrade, which earns the fixed extra in
    /// CraftingScope.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

    /// <summary>
    /// Non-null only between EnterAttack and LeaveAttack, so NoteConnectedHit and HitTechniqueBonus
    /// do nothing outside a patched attack.
    /// </summary>
    private static Attack activeAttack;
    private static Recipe activeRecipe;
    /// <summary>
    /// Set only during InventoryGui.DoCrafting and restored afterwards, so it is normally 0 outside
    /// a craft.
    /// </summary>
    private static float craftModifier;
    private static float forageModifier;
    /// <summary>
    /// Set by a successful piece placement and cleared by the first ConsumeBuildBonus call for
    /// Crafting or Farming.
    /// </summary>
    private static bool building;
    private static float buildModifier;
    /// <summary>
    /// The sentinels -1 and -999 keep the first hit from counting as a continuation and keep the
    /// counter window closed at start.
    /// </summary>
    private static int lastComboIndex = -1;
    private static float lastComboTime = -999f;
    private static float lastDefense = -999f;
    /// <summary>
    /// Frame in which InStealthRange last returned true for the local player.
    /// </summary>
    private static int stealthFrame = -1;
    /// <summary>
    /// Total food value of the item being cooked or crafted, fed to FoodBonus.
    /// </summary>
    private static float cookingFood;
    private static float buildTime;
    private static bool attackConnected;
    private static int comboStreak;
    internal static Character DodgeAttacker;
    /// <summary>
    /// Size of each travel ring buffer; it also scales the distance jump that resets a buffer.
    /// </summary>
    private const int TravelWindow = 6;
    /// <summary>
    /// Keys for the first eight cooking slots; further slots build the same pattern by
    /// concatenation.
    /// </summary>
    private static readonly string[] SlotKeys = { "slot0", "slot1", "slot2", "slot3", "slot4", "slot5", "slot6", "slot7" };
    /// <summary>
    /// One ring buffer of positions and times per travel state (0 run, 1 swim, 2 ride), allocated
    /// on first use.
    /// </summary>
    private static readonly Vector3[][] travelHistory = new Vector3[3][];
    private static readonly float[][] travelTimes = new float[3][];
    private static readonly int[] travelCount = new int[3];

    /// <summary>
    /// Counts requirement entries that name a resource item, so two entries for the same item count
    /// twice; a null array counts as 0.
    /// </summary>
    private static int IngredientTypes(Piece.Requirement[] ingredients)
    {
        if (ingredients == null) return 0;

        int types = 0;
        foreach (var requirement in ingredients)
            if (requirement != null && requirement.m_resItem != null) types++;

        return types;
    }

    internal static void DefenseSucceeded(Player player)
    {
        // Opens the counter window read by HitTechniqueBonus; only the local player's defenses
        // count.
        if (player != null && player == Player.m_localPlayer)
            lastDefense = Time.time;
    }

    internal static void NoteConnectedHit()
    {
        var attack = activeAttack;
        // attackConnected limits combo counting to one hit per attack execution, however many
        // targets it strikes.
        if (attack == null || attackConnected) return;

        attackConnected = true;

        // A single-hit weapon has no combo, so any streak starts over.
        if (attack.m_attackChainLevels <= 1)
        {
            comboStreak = 0;
            lastComboIndex = -1;
            return;
        }

        int index = ChainIndex.Invoke(attack);
        // The streak grows only when this step directly follows the last recorded one within 3 s.
        // For chain steps 0, 1, 2 the streak goes 1, 2, 3, while a skipped step or a long pause
        // restarts it at 1.
        if (index > 0 && lastComboIndex == index - 1 && Time.time - lastComboTime < 3f)
            comboStreak++;
        else
            comboStreak = 1;

        lastComboIndex = index;
        lastComboTime = Time.time;
    }

    private static float HitTechniqueBonus(Skills.SkillType skill)
    {
        // Only weapon skills, and only while an attack is active, can earn the combo or counter
        // bonus.
        if (!IsWeapon(skill) || activeAttack == null) return 0f;

        float bonus = 0f;
        if (attackConnected && comboStreak > 1)
            bonus += Mathf.Min(3, comboStreak - 1) * Plugin.XpComboStep.Value / 100f;

        // A defense in the last 2.25 s adds the counter bonus once. Resetting lastDefense means a
        // second XP award from the same window gets nothing.
        if (Time.time - lastDefense < 2.25f)
        {
            bonus += Plugin.XpCounterBonus.Value / 100f;
            lastDefense = -999f;
        }

        return bonus;
    }

    private static bool IsWeapon(Skills.SkillType s)
    {
        // The range test depends on the enum's numeric order from Swords to Axes.
        return (s >= Skills.SkillType.Swords && s <= Skills.SkillType.Axes) ||
               s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows ||
               s == Skills.SkillType.Unarmed || s == Skills.SkillType.ElementalMagic;
    }

    private static float ProductionModifier(Player player, Skills.SkillType skill)
    {
        // Cooking gets the craft modifier only while a recipe is being crafted, but the food bonus
        // whenever cookingFood is set, whether by the crafting or the cooking-station scope.
        if (skill == Skills.SkillType.Cooking)
            return (activeRecipe != null ? craftModifier : 0f) + FoodBonus(cookingFood);
        if (activeRecipe != null && skill == Skills.SkillType.Crafting) return craftModifier;
        if (skill == Skills.SkillType.Farming) return forageModifier;
        return 0f;
    }

    internal static float Multiplier(Player player, Skills.SkillType skill)
    {
        float production = ProductionModifier(player, skill);
        // Sneak leaves out the combat and travel terms.
        if (skill == Skills.SkillType.Sneak)
            return Mathf.Max(0f, production);

        // Sums the context fractions and floors the total at 0, so no combination lowers XP below
        // the base.
        return Mathf.Max(0f, production + HitTechniqueBonus(skill) +
                             TravelBonus(player, skill));
    }

    internal static float SneakBonus()
    {
        // Non-zero only within the same frame in which the stealth check succeeded, so it must be
        // read during that frame.
        return stealthFrame == Time.frameCount ? Plugin.XpSneakBonus.Value / 100f : 0f;
    }

    private static float FoodValue(ItemDrop.ItemData.SharedData shared)
    {
        return shared != null ? shared.m_food + shared.m_foodStamina + shared.m_foodEitr : 0f;
    }

    internal static float FoodBonus(float value)
    {
        // Linear ramp from a food value of 40 to 160: a value of 100 gives (100 - 40) / 120 = 0.5
        // of the configured percent, values up to 40 give 0, and values of 160 or more give the
        // full bonus.
        return Plugin.XpCookingFood.Value / 100f * Mathf.Clamp01((value - 40f) / 120f);
    }

    /// <summary>
    /// Each call records one position sample, so the measured speed spans however many calls fit in
    /// the buffer, not a fixed time.
    /// </summary>
    private static float TravelBonus(Player player,
        Skills.SkillType skill)
    {
        int state;
        float minSpeed;
        switch (skill)
        {
            case Skills.SkillType.Run: state = 0; minSpeed = 6f; break;
            case Skills.SkillType.Swim: state = 1; minSpeed = 1.8f; break;
            case Skills.SkillType.Ride: state = 2; minSpeed = 7f; break;
            default: return 0f;
        }

        // A swimmer without stamina gets no bonus, and no sample is recorded.
        if (player == null || (skill == Skills.SkillType.Swim &&
                               !player.HaveStamina())) return 0f;
        if (travelHistory[state] == null)
        {
            travelHistory[state] = new Vector3[TravelWindow];
            travelTimes[state] = new float[TravelWindow];
        }

        var points = travelHistory[state];
        var times = travelTimes[state];
        float now = Time.time;
        var position = player.transform.position;
        if (travelCount[state] > 0)
        {
            int lastIndex = (travelCount[state] - 1) % TravelWindow;
            // A gap of more than 4 s, or a jump of more than minSpeed * 6 (36 m when running),
            // starts a new history, so teleports and pauses don't count as fast travel.
            if (now - times[lastIndex] > 4f ||
                Vector3.Distance(position, points[lastIndex]) >
                    minSpeed * TravelWindow)
                travelCount[state] = 0;
        }

        int index = travelCount[state] % TravelWindow;
        points[index] = position;
        times[index] = now;
        travelCount[state]++;

        // At least three samples are needed before any bonus is paid.
        if (travelCount[state] < 3) return 0f;

        // Once the buffer has wrapped, count % window is the slot the next sample will overwrite,
        // which is the oldest. With count 7 the newest sample is in slot 0 and the oldest in slot
        // 1.
        int oldest = travelCount[state] >= TravelWindow
            ? travelCount[state] % TravelWindow : 0;
        // The 0.5 s floor keeps samples taken close together from producing huge speeds.
        float duration = Mathf.Max(0.5f, now - times[oldest]);
        var oldPoint = new Vector2(points[oldest].x, points[oldest].z);
        var currentPoint = new Vector2(position.x, position.z);
        // Horizontal speed as a fraction of minSpeed. Running 30 m in 10 s gives 3 / 6 = 0.5, and
        // (0.5 - 0.25) / 0.75 = 0.33 of the travel bonus. Full bonus starts at minSpeed.
        float speed = Vector2.Distance(oldPoint, currentPoint) /
                      (duration * minSpeed);
        return Plugin.XpTravelBonus.Value / 100f *
               Mathf.Clamp01((speed - 0.25f) / 0.75f);
    }

    private struct AttackState
    {
        internal Attack PreviousAttack;
        internal Character PreviousDodgeAttacker;
        internal bool PreviousConnected;
    }

    /// <summary>
    /// Saves the outer attack context before replacing it, so nested attacks get back the enclosing
    /// state when they leave.
    /// </summary>
    private static AttackState EnterAttack(Attack attack)
    {
        var state = new AttackState
        {
            PreviousAttack = activeAttack,
            PreviousDodgeAttacker = DodgeAttacker,
            PreviousConnected = attackConnected
        };
        activeAttack = attack;
        attackConnected = false;
        DodgeAttacker = AttackOwner.Invoke(attack);
        return state;
    }

    /// <summary>
    /// Runs after the attack body, so a chained attack that never called NoteConnectedHit resets
    /// the streak before the saved context returns.
    /// </summary>
    private static void LeaveAttack(AttackState state)
    {
        // A combo attack that hit nothing breaks the streak.
        if (activeAttack != null && !attackConnected && activeAttack.m_attackChainLevels > 1)
        {
            comboStreak = 0;
            lastComboIndex = -1;
        }
        attackConnected = state.PreviousConnected;
        activeAttack = state.PreviousAttack;
        DodgeAttacker = state.PreviousDodgeAttacker;
    }

    internal static float ConsumeBuildBonus(Skills.SkillType skill)
    {
        // Pays at most once per placement, and only within 0.25 s of it. A later call still clears
        // the flag but returns 0.
        if ((skill != Skills.SkillType.Crafting &&
             skill != Skills.SkillType.Farming) || !building) return 0f;

        building = false;
        float modifier = Time.time - buildTime > 0.25f ? 0f : buildModifier;
        buildModifier = 0f;
        return modifier;
    }

    [HarmonyPatch(typeof(BaseAI), "InStealthRange")]
    private static class StealthRangeResult
    {
        [HarmonyPostfix]
        private static void Postfix(Character me, bool __result)
        {
            // Records the frame rather than a flag, so the bonus lapses on its own by the next
            // frame.
            if (__result && me != null && me == Player.m_localPlayer)
                stealthFrame = Time.frameCount;
        }
    }

    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    private static class CookingStationScope
    {
        /// <summary>
        /// Holds the food value of the first finished item in the station's slots while OnInteract
        /// runs. A burnt item found first leaves it at 0.
        /// </summary>
        private static void Prefix(CookingStation __instance,
            out float __state)
        {
            __state = cookingFood;
            cookingFood = 0f;

            var nview = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || __instance.m_slots == null ||
                __instance.m_conversion == null || ObjectDB.instance == null)
                return;

            var zdo = nview.GetZDO();
            string burnt = __instance.m_overCookedItem != null
                ? __instance.m_overCookedItem.name : null;
            for (int i = 0; i < __instance.m_slots.Length; i++)
            {
                // Slot contents are read from the networked object data under the slot's key.
                string itemName = zdo.GetString(
                    i < SlotKeys.Length ? SlotKeys[i] : "slot" + i);
                if (string.IsNullOrEmpty(itemName)) continue;
                if (itemName == burnt) return;

                foreach (var conversion in __instance.m_conversion)
                {
                    // Matches the slot item against conversion outputs by name, so only cooked
                    // items, not raw inputs, set a food value.
                    if (conversion == null || conversion.m_to == null ||
                        conversion.m_to.name != itemName) continue;
                    cookingFood = FoodValue(conversion.m_to.m_itemData.m_shared);
                    return;
                }
            }
        }

        /// <summary>
        /// Both restore the saved value; the finalizer also runs when OnInteract throws, and it
        /// passes the exception on unchanged.
        /// </summary>
        private static void Postfix(float __state) => cookingFood = __state;
        private static Exception Finalizer(Exception __exception,
            float __state) { cookingFood = __state; return __exception; }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    private static class MeleeScope
    {
        [HarmonyPrefix]
        private static void Prefix(Attack __instance, out AttackState __state) =>
            __state = EnterAttack(__instance);

        [HarmonyPostfix]
        private static void Postfix(AttackState __state) => LeaveAttack(__state);

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, AttackState __state)
        {
            LeaveAttack(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    private static class AreaScope
    {
        [HarmonyPrefix]
        private static void Prefix(Attack __instance, out AttackState __state) =>
            __state = EnterAttack(__instance);

        [HarmonyPostfix]
        private static void Postfix(AttackState __state) => LeaveAttack(__state);

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, AttackState __state)
        {
            LeaveAttack(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class CraftingScope
    {
        private struct Prev { internal Recipe Recipe; internal float Modifier; internal float Food; }

        /// <summary>
        /// The recipe's output food value is set too, so cooking XP earned while crafting a food
        /// gets the food bonus.
        /// </summary>
        private static void Prefix(InventoryGui __instance, ref Prev __state)
        {
            __state = new Prev { Recipe = activeRecipe, Modifier = craftModifier, Food = cookingFood };
            activeRecipe = CraftRecipe.Invoke(__instance);
            cookingFood = activeRecipe != null && activeRecipe.m_item != null
                ? FoodValue(activeRecipe.m_item.m_itemData.m_shared) : 0f;
            // Ingredient bonus is capped at 0.12: with 3 percent per type, 3 types give 0.09 and 5
            // types reach the cap. An upgrade then adds 0.035, for at most 0.155.
            craftModifier = activeRecipe == null ? 0f : Mathf.Clamp(
                IngredientTypes(activeRecipe.m_resources) * Plugin.XpRecipeIngredient.Value / 100f, 0f, 0.12f);

            // Upgrades earn a small fixed extra on top of the ingredient bonus.
            if (activeRecipe != null && UpgradeItem.Invoke(__instance) != null)
                craftModifier += 0.035f;
        }

        private static void Postfix(Prev __state)
        {
            activeRecipe = __state.Recipe;
            craftModifier = __state.Modifier;
            cookingFood = __state.Food;
        }

        private static Exception Finalizer(Exception __exception, Prev __state)
        {
            activeRecipe = __state.Recipe;
            craftModifier = __state.Modifier;
            cookingFood = __state.Food;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    private static class FarmingHarvestScope
    {
        /// <summary>
        /// Harvest bonus applies only to Farming pickables, and only when the current biome tier is
        /// at least the item's home tier.
        /// </summary>
        private static void Prefix(Pickable __instance,
            ref float __state)
        {
            __state = forageModifier;
            forageModifier = 0f;
            if (__instance.m_pickRaiseSkill != Skills.SkillType.Farming ||
                __instance.m_itemPrefab == null) return;

            int biome = BiomeCatalog.FromBiome(Heightmap.FindBiome(
                __instance.transform.position));
            int home = ForageRules.HomeTier(ForageRules.FromItem(
                __instance.m_itemPrefab));
            // A negative home tier means no bonus. Home 2 in biome 3 gives 2 * 0.015 + 0.025 =
            // 0.055, and the total is capped at 0.10.
            if (home >= 0 && biome >= home)
                forageModifier = Math.Min(0.10f,
                    home * 0.015f + (biome > home ? 0.025f : 0f));
        }

        private static void Postfix(float __state) => forageModifier = __state;

        private static Exception Finalizer(Exception __exception,
            float __state) { forageModifier = __state; return __exception; }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static class BuildSuccess
    {
        private static void Postfix(Player __instance, Piece piece, bool __result)
        {
            // Only a successful placement by the local player counts, and only with the plugin, XP
            // and challenge options on.
            if (__instance != Player.m_localPlayer || !__result || piece == null ||
                Plugin.Enabled == null || !Plugin.Enabled.Value ||
                !Plugin.XpEnabled.Value || !Plugin.XpChallenge.Value) return;

            // The time is recorded so that ConsumeBuildBonus pays only right after placement.
            building = true;
            buildTime = Time.time;
            // The placed piece's ingredient types stand in for a recipe,
            // capped like the crafting bonus.
            buildModifier = Mathf.Min(0.12f,
                IngredientTypes(piece.m_resources) *
                    Plugin.XpRecipeIngredient.Value / 100f);
        }
    }
}
