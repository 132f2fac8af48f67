/*
 * Adds extra copies of material drops when they come from rocks, trees, logs and similar world
 * objects. NaturalDropSourceScope wraps several mining, tree and drop methods with a depth
 * counter. IsNaturalSource is therefore true while any of them runs on a recognised object. The
 * DropTable postfix reads that flag and handles each dropped prefab with a shared or regional
 * material tier. For each, it rolls extra copies from world progress keys and plugin settings,
 * capped by the configured maximum.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    // Limits yield amplification to actual resource sources. Beasts and other
    // creature DropOnDestroyed receivers therefore get no extra material.
    [HarmonyPatch]
    static class NaturalDropSourceScope
    {
        /// <summary>
        /// A counter rather than a flag, so nested wrapped calls stay in scope until the outermost
        /// one exits.
        /// </summary>
        static int _depth;
        internal static bool IsNaturalSource => _depth > 0;

        static readonly string[] NaturalPrefixes =
        {
            "rock","stone","tree","log","mine","ore","boulder","copper","tin","silver",
            "obsidian","marble","tar","swamptree","ancienttree","yggdrasil","grausten",
            "flametal","petrified","ashlandtree","deeptree"
        };

        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase m = AccessTools.Method(typeof(MineRock5), "DamageArea");
            // Methods that can't be found are simply not patched.
            if (m != null) { yield return m; }
            m = AccessTools.Method(typeof(MineRock), "RPC_Hit");
            if (m != null) { yield return m; }
            m = AccessTools.Method(typeof(TreeBase), "RPC_Damage");
            if (m != null) { yield return m; }
            m = AccessTools.Method(typeof(TreeLog), "Destroy");
            if (m != null) { yield return m; }
            m = AccessTools.Method(typeof(DropOnDestroyed), "OnDestroyed");
            if (m != null) { yield return m; }
        }

        [HarmonyPrefix]
        static void Prefix(object __instance, out bool __state)
        {
            __state = IsNaturalObject(__instance);
            if (__state) { _depth++; }
        }

        [HarmonyFinalizer]
        static System.Exception Finalizer(System.Exception __exception, bool __state)
        {
            // Decrements only when this call's prefix incremented, keeping the count balanced
            // across non-natural calls and exceptions.
            if (__state && _depth > 0) { _depth--; }
            return __exception;
        }

        static bool IsNaturalObject(object value)
        {
            // The four mining and tree types always count.
            if (value is MineRock5 || value is MineRock || value is TreeBase || value is TreeLog) { return true; }
            DropOnDestroyed drops = value as DropOnDestroyed;
            if (drops == null) { return false; }
            GameObject go = drops.gameObject;
            // Build pieces, characters and containers never count, whatever their name.
            if (go == null || go.GetComponent<Piece>() != null || go.GetComponent<Character>() != null || go.GetComponent<Container>() != null) { return false; }
            string name = go.name.ToLowerInvariant();
            // For example, an object named Rock_3(Clone) lowers to rock_3(clone) and matches the
            // rock prefix.
            for (int i = 0; i < NaturalPrefixes.Length; i++) { if (name.StartsWith(NaturalPrefixes[i], System.StringComparison.Ordinal)) { return true; } }
            return false;
        }
    }

    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new System.Type[] { })]
    static class NaturalMaterialYields
    {
        [HarmonyPostfix]
        static void Postfix(ref List<GameObject> __result)
        {
            if (!NaturalDropSourceScope.IsNaturalSource || __result == null || __result.Count == 0 ||
                Plugin.Enabled == null || !Plugin.Enabled.Value || !Plugin.Materials.Value || !WorldProgress.Ready)
            {
                return;
            }
            bool[] keys = WorldProgress.ReadKeys(null);
            GlobalYieldSettings settings = GlobalMaterialProgress.Settings();
            List<GameObject> extras = null;
            // Only the original entries are scanned; copies go into extras and are appended after
            // the loop, so they are never rolled again.
            int originalCount = __result.Count;
            for (int i = 0; i < originalCount; i++)
            {
                GameObject prefab = __result[i];
                if (prefab == null) { continue; }
                double total;
                GlobalResource globalMaterial = BiomeCatalog.SharedMaterial(prefab);
                if (globalMaterial != GlobalResource.None)
                {
                    // Shared materials take their bonus from the global settings.
                    total = GlobalYieldRules.Total(GlobalYieldRules.Parts(globalMaterial, keys, settings));
                }
                else
                {
                    int material = BiomeCatalog.RegionalMaterialTier(prefab);
                    // Prefabs with neither kind of material get no extras.
                    if (material < 0) { continue; }
                    total = GlobalYieldRules.Total(BonusBreakdown.Veteran(material, keys,
                        Plugin.MaterialBonus.Value, Plugin.VeteranMaterials.Value,
                        Plugin.SkippedFactor.Value / 100d, Plugin.LaterFactor.Value / 100d));
                }
                // The roll is capped by the rounded MaterialMaxExtra setting; a max of 2.4 rounds
                // to 2, so a roll of 3 yields 2 copies.
                int count = Mathf.Min(Mathf.RoundToInt(Plugin.MaterialMaxExtra.Value),
                    ProgressionMath.ExtraCount(1, total, Random.value));
                if (count <= 0) { continue; }
                // Created only when a first extra is needed, so drops without extras allocate
                // nothing.
                if (extras == null) { extras = new List<GameObject>(count); }
                for (int n = 0; n < count; n++) { extras.Add(prefab); }
            }
            if (AldrDiagnostics.Active)
            {
                AldrDiagnostics.Sample("NATURAL_DROPS", "original_drop_count=" + originalCount + " extra_native_copies=" + (extras == null ? 0 : extras.Count) + " [only recognized natural loot sources]");
            }
            // Appended in one step after the diagnostic sample, which reports the count before
            // extras.
            if (extras != null && extras.Count > 0) { __result.AddRange(extras); }
        }
    }
}
