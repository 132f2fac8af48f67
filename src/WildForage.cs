/*
 * Raises the chance of a bonus harvest on wild pickables and adds extra items, based on boss
 * defeats, biome and settings. The prefix computes the state for one Interact call and stores it
 * in static fields. The transpiler rewrites Interact so that its random rolls and bonus yield read
 * that state through AdjustRandom, BonusYield and FinalBonus. The finalizer clears the state when
 * the call ends, even when it throws.
 */
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
namespace MellaTor;
internal enum GlobalResource {
    None,
    Wood,
    Stone,
    CoreWood,
    FineWood,
    Ashwood
}
[HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
internal static class WildForage {
    /// <summary>
    /// State for the Interact call in progress, written by the prefix and read by the rewritten
    /// body. Because the fields are static, they assume one Interact runs at a time.
    /// </summary>
    static float _extraChance;
    static bool _active;
    static int _veteranExtra;
    static bool _veteranShown;
    static Pickable _pickable;
    static Player _player;
    static readonly AccessTools.FieldRef<Pickable, bool> Picked =
        AccessTools.FieldRefAccess<Pickable, bool>("m_picked");
    static readonly AccessTools.FieldRef<Pickable, bool> PickedLocal =
        AccessTools.FieldRefAccess<Pickable, bool>("m_pickedLocal");
    static readonly System.Func<Pickable, Vector3> SpawnOffset =
        AccessTools.MethodDelegate<System.Func<Pickable, Vector3>>(
            AccessTools.Method(typeof(Pickable), "GetSpawnOffset"));

    [HarmonyPrefix]
    static void Prefix(Pickable __instance, Humanoid character) {
        // The state is cleared first so nothing from an earlier call carries into this one,
        // including when the guards below return early.
        Cleanup();
        if (!Plugin.On || !Plugin.Forage.Value || __instance == null
            || character is not Player player || !WorldProgress.Ready
            || __instance.m_pickRaiseSkill == Skills.SkillType.None) return;
        // Pickables that carry a Piece component, and pickables with no item, are left alone.
        if (__instance.GetComponent<Piece>() != null || !__instance.m_itemPrefab) return;
        var resource = ForageRules.FromItem(__instance.m_itemPrefab);
        var biome = BiomeCatalog.FromBiome(Heightmap.FindBiome(__instance.transform.position));
        if (!ForageRules.ExistsIn(resource, biome)) return;
        // One snapshot of boss defeats feeds both the chance bonus and the veteran yield.
        bool[] defeated = WorldProgress.ReadKeys(null);
        var parts = ForageRules.Parts(resource, biome, defeated, Plugin.ForageBonus.Value,
            Plugin.LaterFactor.Value / 100d, Plugin.SkippedFactor.Value / 100d,
            Plugin.MushroomBlackForestPremium.Value, Plugin.ThistleSwampElderPremium.Value,
            Plugin.ThistleSwampBonemassPremium.Value);
        double total = ForageRules.Total(parts);
        // Zero contribution returns vanilla probability.
        float vanilla = Mathf.Clamp01(player.GetSkillFactor(__instance.m_pickRaiseSkill)
            * __instance.m_maxLevelBonusChance);
        // Example: vanilla 0.3 and a harvest chance of 0.5 give an extra 0.2. AdjustRandom then
        // lowers every Random.value read inside Interact by 0.2, so a roll of 0.45 becomes 0.25
        // and passes a check of the form roll < 0.3, just as it would pass against 0.5.
        if (total > 0) {
            _extraChance = Mathf.Clamp01((float)(ProgressionMath.HarvestChance(vanilla, total,
                Plugin.ForageCap.Value) - vanilla));
            _active = _extraChance > 0f;
        }
        // Only a pickable not yet picked rolls the veteran yield.
        if (!Picked(__instance) && !PickedLocal(__instance)) {
            double veteran = ForageRules.Total(ForageRules.VeteranParts(resource, biome, defeated,
                Plugin.VeteranForage.Value, Plugin.SkippedFactor.Value / 100d, Plugin.LaterFactor.Value / 100d));
            // The item count starts from at least 1 even when m_amount is zero, and the result is
            // capped by ForageMaxExtra rounded to whole items.
            if (veteran > 0) _veteranExtra = Mathf.Min(Mathf.RoundToInt(Plugin.ForageMaxExtra.Value),
                ProgressionMath.ExtraCount(Mathf.Max(1, __instance.m_amount), veteran, Random.value));
        }
        _pickable = __instance;
        _player = player;
        if (AldrDiagnostics.Active && (_active || _veteranExtra > 0)) AldrDiagnostics.Sample("FORAGE_ROLL",
            "resource=" + resource + " biome_tier=" + (biome + 1) + " vanilla=" + vanilla.ToString("0.###")
            + " bonus_chance=" + _extraChance.ToString("0.###") + " veteran_extra_items=" + _veteranExtra);
    }
    /// <summary>
    /// Runs after Interact whether it returned or threw. Returning __exception unchanged lets any
    /// exception propagate while the state is still cleared.
    /// </summary>
    [HarmonyFinalizer]
    static System.Exception Finalizer(System.Exception __exception) {
        Cleanup();
        return __exception;
    }

    static void Cleanup() {
        _extraChance = 0f; _active = false; _veteranExtra = 0; _veteranShown = false;
        _pickable = null; _player = null;
    }

    static float AdjustRandom() {
        float v = Random.value;
        if (!_active) return v;
        return v - _extraChance;
    }
    /// Adds the veteran extra to the bonus yield read for the pickable being picked.
    static int BonusYield(Pickable pickable) {
        int bonus = pickable.m_bonusYieldAmount;
        // Only the pickable that the prefix evaluated gets the extra, and setting _veteranShown
        // stops FinalBonus from adding it a second time.
        if (_veteranExtra > 0 && ReferenceEquals(pickable, _pickable)) {
            bonus += _veteranExtra;
            _veteranShown = true;
        }
        return bonus;
    }

    /// <summary>
    /// Receives the int about to be boxed for the RPC_Pick call. If BonusYield already added the
    /// extra, the value passes through unchanged; otherwise the extra is added once, feedback is
    /// shown, and the flag is set so later calls in the same Interact add nothing.
    /// </summary>
    static int FinalBonus(int vanillaBonus) {
        if (_veteranExtra <= 0 || _pickable == null) return vanillaBonus;
        if (_veteranShown) return vanillaBonus;
        _veteranShown = true;
        // Local feedback is purely cosmetic and guarded with try/catch; the item count never depends on it.
        try {
            // A floating +N at the pickable and its bonus effect, as vanilla shows its own bonus.
            var world = _pickable.transform.position + SpawnOffset(_pickable);
            if (DamageText.instance) DamageText.instance.ShowText(DamageText.TextType.Bonus, world,
                "+" + _veteranExtra, true);
            if (_pickable.m_bonusEffect != null && _player) _pickable.m_bonusEffect.Create(
                _pickable.transform.position, Quaternion.identity, null, 1f, -1, _player.GetZDOID());
        } catch (System.Exception e) {
            Debug.LogWarning("[Aldr] Veteran yield feedback skipped: " + e.Message);
        }
        return vanillaBonus + _veteranExtra;
    }
    [HarmonyTranspiler]
    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> source) {
        var vanillaRandom = AccessTools.PropertyGetter(typeof(UnityEngine.Random), nameof(UnityEngine.Random.value));
        var bonusAmount = AccessTools.Field(typeof(Pickable), nameof(Pickable.m_bonusYieldAmount));
        var random = AccessTools.Method(typeof(WildForage), nameof(AdjustRandom));
        var bonus = AccessTools.Method(typeof(WildForage), nameof(BonusYield));
        var final = AccessTools.Method(typeof(WildForage), nameof(FinalBonus));
        bool afterRpcName = false, finalPatched = false, bonusPatched = false;
        foreach (var inst in source) {
            // Each replacement keeps the original labels and exception blocks, so branches into
            // these instructions still land correctly.
            if (inst.Calls(vanillaRandom))
                yield return new CodeInstruction(OpCodes.Call, random) { labels = inst.labels, blocks = inst.blocks };
            else if (!bonusPatched && inst.LoadsField(bonusAmount)) {
                bonusPatched = true;
                yield return new CodeInstruction(OpCodes.Call, bonus) { labels = inst.labels, blocks = inst.blocks };
            } else {
                if (inst.opcode == OpCodes.Ldstr && inst.operand as string == "RPC_Pick") afterRpcName = true;
                // The first box of an int after the RPC_Pick name is treated as the yield
                // argument. The call is inserted before the box so that it rewrites the int being
                // boxed.
                if (afterRpcName && !finalPatched && inst.opcode == OpCodes.Box && inst.operand as System.Type == typeof(int)) {
                    finalPatched = true;
                    yield return new CodeInstruction(OpCodes.Call, final);
                }
                yield return inst;
            }
        }
        // Runs after the last instruction has been yielded; the Random.value replacement does not
        // depend on either hook.
        if (!finalPatched || !bonusPatched) Debug.LogWarning(
            "[Aldr] Wild foraging veteran yield hook not found; chance bonus still active.");
    }
}
