/*
 * Adds bonus labels to the skills dialog after its Setup runs: a percent beside each skill row and
 * a global XP percent in the top-right corner. Row values come from the larger of the catch-up and
 * weapon-transfer multipliers, and the global value comes from biome XP plus the expedition bonus.
 * The labels are cloned from the dialog's own text the first time, found again by name on later
 * openings, and hidden when the feature is off or a value rounds below 1%.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace MellaTor;

[HarmonyPatch(typeof(SkillsDialog), "Setup")]
internal static class SkillsPage
{
    /// <summary>
    /// Names given to the cloned labels so that later Setup calls find and reuse them instead of
    /// adding duplicates.
    /// </summary>
    private const string BonusName = "SellaRexXpBonus";
    private const string GlobalName = "SellaRexXpGlobal";
    private static readonly AccessTools.FieldRef<SkillsDialog, List<GameObject>> Elements = AccessTools.FieldRefAccess<SkillsDialog, List<GameObject>>("m_elements");

    /// <summary>
    /// Only ShowSkillBonuses is null-checked, so the other options must already be bound when this
    /// is read.
    /// </summary>
    private static bool Active =>
        Plugin.ShowSkillBonuses != null &&
        Plugin.ShowSkillBonuses.Value &&
        Plugin.Enabled.Value &&
        Plugin.XpEnabled.Value;

    // Biome XP at the player's position plus the active expedition bonus.
    internal static double GlobalPercent(Player p)
    {
        DynamicExperience.BiomeXpHere(p, out double location, out double history);

        // Location and history are scaled by 100, while Expedition.ActivePercent is added as it
        // is.
        return (location + history) * 100d + Expedition.ActivePercent;
    }

    // Percent bonus to show for a skill: the larger of the catch-up and
    // weapon-transfer multipliers.
    internal static double SkillPercent(Player p, Skills.SkillType skill)
    {
        // Stays 1, meaning no catch-up bonus, when catch-up is configured off or the tier is 1 or
        // lower.
        float catchUp = 1f;
        int tier = DynamicExperience.CatchUpTierOf(p);

        if (Plugin.XpCatchUpBonus.Value > 0f && tier > 1)
        {
            catchUp = (float)ExperienceMath.CatchUp(
                tier,
                DynamicExperience.RawLevel(p.GetSkills(), skill),
                Plugin.XpCatchUpBonus.Value,
                Plugin.XpCatchUpBase.Value,
                Plugin.XpCatchUpPerTier.Value);
        }

        float transfer = DynamicExperience.WeaponTransfer(p.GetSkills(), skill);

        // With catch-up 1.25 and transfer 1.10 this shows 25. A result below 1 gives a negative
        // value, which Fill hides.
        return (Mathf.Max(catchUp, transfer) - 1f) * 100d;
    }

    private static string Percent(double value) =>
        "<color=orange>+" + Math.Round(value).ToString("0") + "%</color>";

    [HarmonyPostfix]
    private static void Postfix(SkillsDialog __instance, Player player)
    {
        // Cosmetic only. A failure here must never break the dialog.
        try { Fill(__instance, player); }
        catch (Exception e) { Debug.LogWarning($"[Aldr] Skills page bonus unavailable: {e.Message}"); }
    }

    private static void Fill(SkillsDialog dialog, Player player)
    {
        if (dialog == null || player == null) return;

        var active = Active;
        // Element i is paired with skill i of GetSkillList, so the dialog rows must follow that
        // list's order.
        var skills = player.GetSkills().GetSkillList();
        var elements = Elements.Invoke(dialog);

        if (elements != null)
        {
            for (int i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                if (element == null) continue;

                var existing = element.transform.Find(BonusName);
                var text = existing != null ? existing.GetComponent<TMP_Text>() : null;

                // Inactive rows, rows past the skill list, and an inactive feature all get 0,
                // which hides an existing label.
                double value = active && i < skills.Count && element.activeSelf
                    ? SkillPercent(player, skills[i].m_info.m_skill)
                    : 0d;

                // The negated comparison also hides NaN, because every comparison with NaN is
                // false.
                if (!(Math.Round(value) >= 1d))
                {
                    if (text != null) text.gameObject.SetActive(false);
                    continue;
                }

                // A label is created only when a row first has something to show.
                if (text == null) text = MakeSkillLabel(element);
                if (text == null) continue;

                text.text = Percent(value);
                text.gameObject.SetActive(true);
            }
        }

        var label = GlobalLabel(dialog);
        double global = active ? GlobalPercent(player) : 0d;

        if (label != null)
        {
            bool show = Math.Round(global) >= 1d;
            label.gameObject.SetActive(show);
            if (show) label.text = Percent(global) + " XP";
        }
    }

    // Clone the row's name label as a smaller right-aligned value
    private static TMP_Text MakeSkillLabel(GameObject element)
    {
        var name = Utils.FindChild(element.transform, "name");
        if (name == null) return null;

        // Cloned under the same parent with worldPositionStays false, so it keeps the original's
        // local layout.
        var go = UnityEngine.Object.Instantiate(name.gameObject, name.parent, false);
        go.name = BonusName;

        var label = go.GetComponent<TMP_Text>();
        if (label == null) { UnityEngine.Object.Destroy(go); return null; }

        label.alignment = TextAlignmentOptions.MidlineRight;
        label.raycastTarget = false;
        label.enableAutoSizing = false;
        // Three quarters of the name's size, but never below 10.
        label.fontSize = Mathf.Max(10f, label.fontSize * 0.75f);

        return label;
    }

    // Clone the dialog's "topic" label, without localization, into the
    // top-right corner at the topic's own height
    private static TMP_Text GlobalLabel(SkillsDialog dialog)
    {
        var topic = Utils.FindChild(dialog.transform, "topic");
        if (topic == null) return null;

        var existing = topic.parent.Find(GlobalName);
        // Reuses the label made on an earlier opening.
        if (existing != null) return existing.GetComponent<TMP_Text>();

        var go = UnityEngine.Object.Instantiate(topic.gameObject, topic.parent, false);
        go.name = GlobalName;

        var label = go.GetComponent<TMP_Text>();
        if (label == null) { UnityEngine.Object.Destroy(go); return null; }

        // The Localize component is matched by type name and removed, so the text set here is the
        // one shown.
        foreach (var component in go.GetComponents<Component>())
            if (component != null && component.GetType().Name == "Localize")
                UnityEngine.Object.Destroy(component);

        var rt = (RectTransform)go.transform;
        var anchor = (RectTransform)topic;

        label.fontSize = Mathf.Max(12f, label.fontSize * 0.5f);
        label.enableAutoSizing = false;
        label.alignment = TextAlignmentOptions.MidlineRight;
        label.raycastTarget = false;

        // Pinned to the parent's top-right corner with a right-middle pivot, 24 units in from the
        // right edge, 160 wide, and at the topic's height and vertical position.
        rt.anchorMax = rt.anchorMin = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 0.5f);
        rt.sizeDelta = new Vector2(160f, anchor.sizeDelta.y);
        rt.anchoredPosition = new Vector2(-24f, anchor.anchoredPosition.y);

        return label;
    }
}
