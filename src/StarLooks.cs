/*
 * Extends creature level visuals past the game's authored level setups. The postfix on
 * SetupLevelVisualization builds a setup from the last authored ones, rescales the creature, swaps
 * in a cached recoloured clone of its main material and toggles the level objects. A second
 * postfix on GetColorChanges rebuilds the same setup, so the colour it reports matches what was
 * drawn. Both postfixes run only when the plugin and the feature are switched on.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MellaTor;

// For levels past the authored level setups, the last setup is extended: scale keeps growing by the
// notch between the last two setups, scaled by the strength setting, and the colour steps toward the
// mob's star colour (StarColours) or, lacking one, drifts in hue with each level past the table.
[HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
internal static class StarLooks {
    static readonly AccessTools.FieldRef<LevelEffects, Character> CharacterOf =
        AccessTools.FieldRefAccess<LevelEffects, Character>("m_character");
    // Cloned materials, keyed by prefab, level and strength, so mobs alike share one and a change
    // of strength builds fresh ones.
    static readonly Dictionary<string, Material> Materials = new();

    /// <summary>
    /// True only when the level has no authored setup: level L uses setup index L-2, so with two
    /// setups level 3 is still covered and level 4 is past. Level 1, a null list and an empty list
    /// never count.
    /// </summary>
    internal static bool Past(LevelEffects fx, int level) =>
        fx != null && level > 1 && fx.m_levelSetups is { Count: > 0 } && fx.m_levelSetups.Count < level - 1;

    internal static LevelEffects.LevelSetup Extend(LevelEffects fx, int level, string prefab) {
        var list = fx.m_levelSetups;
        var last = list[list.Count - 1];
        // With a single setup the notch is measured from scale 1, so a lone setup of 1.1 grows by
        // 0.1 per level at strength 100.
        var before = list.Count > 1 ? list[list.Count - 2] : new LevelEffects.LevelSetup { m_scale = 1 };
        // The notch between the last two, scaled by the setting.
        float step = (level - 1 - list.Count) * Plugin.StarLooksStrength.Value / 100f;
        var pull = Colour(last, prefab, level - 1, level - 1 - list.Count);
        // Example: setups with scales 1.1 and 1.2, level 5, strength 100 give past = 5-1-2 = 2,
        // step = 2 and scale = 1.2 + 0.1*2 = 1.4. Every level is derived straight from the last
        // setup, not from the previous extended one.
        return new LevelEffects.LevelSetup {
            m_scale = last.m_scale + (last.m_scale - before.m_scale) * step,
            m_hue = pull.x, m_saturation = pull.y, m_value = pull.z,
            m_setEmissiveColor = last.m_setEmissiveColor, m_emissiveColor = last.m_emissiveColor,
            m_enableObject = last.m_enableObject,
        };
    }

    static Vector3 Colour(LevelEffects.LevelSetup last, string prefab, int stars, int past) {
        var current = new Vector3(last.m_hue, last.m_saturation, last.m_value);
        // Without a star colour, the target hue drifts by a ninth of a turn for each level past
        // the table, and saturation and value stay as they were.
        var target = StarColours.TryGet(prefab, stars, out var bucket)
            ? bucket : new Vector3(last.m_hue + past / 9f, current.y, current.z);
        // Strength is clamped, so values past 100 cannot overshoot the target.
        float f = Mathf.Clamp01(Plugin.StarLooksStrength.Value / 100f);
        // Hue is circular: stepping toward it takes the short way, and the result stays in -0.5 to 0.5.
        float d = Mathf.Repeat(target.x - current.x + 0.5f, 1f) - 0.5f;
        // Example: with current hue -0.4, target 0.4 and strength 100, d = Repeat(1.3, 1) - 0.5 =
        // -0.2, so the hue moves down across the wrap to -0.6 and is folded back to 0.4.
        return new Vector3(Mathf.Repeat(current.x + d * f + 0.5f, 1f) - 0.5f,
            Mathf.Lerp(current.y, target.y, f), Mathf.Lerp(current.z, target.z, f));
    }

    static string PrefabOf(Character c) => c ? Utils.GetPrefabName(c.gameObject) : "";

    static void Postfix(LevelEffects __instance, int level) {
        if (!Plugin.On || !Plugin.StarLooksOn.Value || !Past(__instance, level)) return;
        var character = CharacterOf(__instance);
        var s = Extend(__instance, level, PrefabOf(character));
        __instance.transform.localScale = Vector3.one * s.m_scale;

        // Recolour a clone of the shared material rather than the shared one itself, so other mobs
        // using it keep their look.
        var rend = __instance.m_mainRender;
        if (rend != null && character != null) {
            string key = PrefabOf(character) + level + "|" + Plugin.StarLooksStrength.Value;
            var mats = rend.sharedMaterials;
            // A cached clone that Unity has since destroyed tests false, so it is rebuilt rather
            // than reused.
            if (!Materials.TryGetValue(key, out var m) || !m) {
                m = new Material(mats[0]);
                m.SetFloat("_Hue", s.m_hue);
                m.SetFloat("_Saturation", s.m_saturation);
                m.SetFloat("_Value", s.m_value);
                if (s.m_setEmissiveColor) m.SetColor("_EmissionColor", s.m_emissiveColor);
                Materials[key] = m;
            }
            mats[0] = m;
            // sharedMaterials returns a copy of the array, so the edited array has to be assigned
            // back.
            rend.sharedMaterials = mats;
        }
        // The base level object is switched off and the last setup's object is switched on, since
        // that setup's look now applies.
        if (__instance.m_baseEnableObject) __instance.m_baseEnableObject.SetActive(false);
        if (s.m_enableObject) s.m_enableObject.SetActive(true);
    }
}

// GetColorChanges is the same lookup a second time, for the colour read rather than the form.
[HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.GetColorChanges))]
internal static class StarLooksColour {
    static readonly AccessTools.FieldRef<LevelEffects, Character> CharacterOf =
        AccessTools.FieldRefAccess<LevelEffects, Character>("m_character");

    static void Postfix(LevelEffects __instance, ref float hue, ref float saturation, ref float value) {
        if (!Plugin.On || !Plugin.StarLooksOn.Value) return;
        var character = CharacterOf(__instance);
        // GetColorChanges receives no level, so the level is read from the character; without a
        // character, nothing is changed.
        if (character == null || !StarLooks.Past(__instance, character.GetLevel())) return;
        var s = StarLooks.Extend(__instance, character.GetLevel(), Utils.GetPrefabName(character.gameObject));
        hue = s.m_hue;
        saturation = s.m_saturation;
        value = s.m_value;
    }
}
