using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MellaTor;

// Adds one compendium entry of our own.
[HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
internal static class AldrCompendium
{
    // Shown in place of items and biomes this world does not know yet.
    private const string Unknown = "???";

    // TextEntries is the list behind the compendium; the entry is inserted first so it
    // comes out on top.
    private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> TextEntries =
        AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

    [HarmonyPostfix]
    private static void Postfix(TextsDialog __instance)
    {
        // Without the config entries bound, BuildText would dereference them, so the entry is left
        // out until the plugin has loaded.
        if (__instance == null || Plugin.Enabled == null) return;
        try
        {
            var list = TextEntries(__instance);
            if (list == null) return;
            list.Insert(0, new TextsDialog.TextInfo("Aldr", BuildText()));
        }
        catch (Exception e)
        {
            // Any failure costs only this entry, never the vanilla compendium list, which is
            // already filled before the postfix runs.
            Debug.LogWarning("[Aldr] Compendium unavailable: " + e);
        }
    }

    // Built when the dialog opens, so what the player has defeated counts this session.
    private static string BuildText()
    {
        var sb = new StringBuilder(3000);
        // The defeat flags are indexed by biome tier, and the loop below reads one for each of the
        // eight biomes.
        bool[] defeated = WorldProgress.ReadKeys();

        // A global switch plus per-feature switches, each reporting whether the
        // effect is actually on rather than only whether it is configured on.
        bool master = Plugin.Enabled.Value;
        bool stars = master && Plugin.Stars.Value;
        bool forage = master && Plugin.Forage.Value;
        bool materials = master && Plugin.Materials.Value;
        bool fishY = master && Plugin.FishYields.Value;
        bool xp = master && Plugin.XpEnabled.Value;

        Header(sb, "Mod Status");
        Status(sb, "Mod", master);
        Status(sb, "Creature stars", stars);
        Status(sb, "Wild foraging", forage);
        Status(sb, "Natural material yields", materials);
        Status(sb, "Wild fishing", fishY);
        Status(sb, "Dynamic experience", xp);
        if (materials)
        {
            var global = new StringBuilder();
            var rates = GlobalMaterialProgress.Settings();
            Add(global, ItemName("Wood", "$item_wood"), GlobalYieldRules.Parts(GlobalResource.Wood, defeated, rates));
            Add(global, ItemName("Stone", "$item_stone"), GlobalYieldRules.Parts(GlobalResource.Stone, defeated, rates));
            Section(sb, "Worldwide", global);
        }

        for (int t = 0; t < Biomes.Length; t++)
        {
            var chances = new StringBuilder();
            // The star chance is shown only once the biome's own boss is down, and the percent
            // settings are turned into fractions, so 50 becomes 0.5.
            if (defeated[t] && stars) Add(chances, "Creature star chance", BonusBreakdown.ForBiome(t, defeated, Plugin.StarBonus.Value, Plugin.LaterFactor.Value / 100.0, Plugin.SkippedFactor.Value / 100.0));

            if (forage) foreach (var resource in ForageRules.ResourcesInBiome(t))
            {
                string resourceName = ItemName(ForageRules.Name(resource), ForageRules.Token(resource));
                Add(chances, resourceName, ForageRules.Parts(resource, t, defeated, Plugin.ForageBonus.Value, Plugin.LaterFactor.Value / 100.0, Plugin.SkippedFactor.Value / 100.0, Plugin.MushroomBlackForestPremium.Value, Plugin.ThistleSwampElderPremium.Value, Plugin.ThistleSwampBonemassPremium.Value));
                // The extra yield line adds nothing when its breakdown totals zero, because Add
                // drops empty or non-positive totals.
                Add(chances, resourceName + " (extra yield)", ForageRules.VeteranParts(resource, t, defeated, Plugin.VeteranForage.Value, Plugin.SkippedFactor.Value / 100.0, Plugin.LaterFactor.Value / 100.0));
            }

            if (fishY && defeated[t]) Add(chances, "Wild fish catch yield", BonusBreakdown.ForBiome(t, defeated, Plugin.FishYieldBonus.Value, Plugin.LaterFactor.Value / 100.0, Plugin.SkippedFactor.Value / 100.0));

            if (materials)
            {
                var regionalRates = GlobalMaterialProgress.Settings();
                // Tier 1 is Black Forest in Biomes, so its two woods are listed there whatever has
                // been defeated.
                if (t == 1)
                {
                    Add(chances, ItemName("Core wood", "$item_roundlog"), GlobalYieldRules.Parts(GlobalResource.CoreWood, defeated, regionalRates));
                    Add(chances, ItemName("Fine wood", "$item_finewood"), GlobalYieldRules.Parts(GlobalResource.FineWood, defeated, regionalRates));
                }
                // Tier 6 is Ashlands, which takes the Ashwood line.
                if (t == 6) Add(chances, ItemName("Ashwood", "$item_blackwood"), GlobalYieldRules.Parts(GlobalResource.Ashwood, defeated, regionalRates));
                // Regional materials share one breakdown per biome, gated on that biome's boss
                // like the star chance.
                if (defeated[t])
                {
                    var materialParts = BonusBreakdown.Veteran(t, defeated, Plugin.MaterialBonus.Value, Plugin.VeteranMaterials.Value, Plugin.SkippedFactor.Value / 100.0, Plugin.LaterFactor.Value / 100.0);
                    foreach (var material in RegionalMaterials[t]) Add(chances, ItemName(material.Name, material.Token), materialParts);
                }
            }
            // A section with no lines prints nothing, and an unknown biome keeps its rows but
            // hides its name behind ???.
            Section(sb, KnownBiome(t, defeated) ? Biomes[t] : Unknown, chances);
        }

        // Where the player is standing and what it is worth, printed as a section of its
        // own at the end.
        if (xp && Player.m_localPlayer != null) Section(sb, "Experience", ExperienceInfo(Player.m_localPlayer, defeated));

        return sb.ToString();
    }

    private static string Value(string v) => "<color=orange>" + v + "</color>";
    private static string Sub(string v) => "  <color=#99A6AD><size=80%><i>" + v + "</i></size></color>";

    private static StringBuilder ExperienceInfo(Player p, bool[] defeated)
    {
        var sb = new StringBuilder();
        DynamicExperience.BiomeXpHere(p, out double biomeBonus, out double forsakenBonus);

        var biome = p.GetCurrentBiome();
        int biomeTier = BiomeCatalog.FromBiome(biome);
        // Ocean has no tier of its own, so it is named directly before the tier lookup.
        string biomeName = biome == Heightmap.Biome.Ocean ? "Ocean" : biomeTier >= 0 ? Biomes[biomeTier] : Unknown;

        sb.Append("Location XP bonus: ").Append(Value("+" + Num((biomeBonus + forsakenBonus) * 100, 0) + "%"));
        // A sum under 0.0005 rounds to +0%, so the breakdown is skipped; for example 0.0004 prints
        // as +0% with no parts.
        if (biomeBonus + forsakenBonus > 0.0005)
        {
            string parts = "+" + Num(biomeBonus * 100, 0) + "% " + biomeName;
            if (forsakenBonus > 0.0005) parts += ", +" + Num(forsakenBonus * 100, 0) + "% Forsaken";
            sb.Append(Sub(parts));
        }
        sb.AppendLine();

        if (Plugin.XpCatchUpBonus.Value > 0f)
        {
            int tier = DynamicExperience.CatchUpTierOf(p);
            // Tier 1 and below get no catch-up line.
            if (tier > 1)
            {
                // The threshold is rounded for display only, so a threshold of 37.6 prints as 38.
                int threshold = (int)Math.Round(ExperienceMath.CatchUpThreshold(tier, Plugin.XpCatchUpBase.Value, Plugin.XpCatchUpPerTier.Value));
                string top = Num(Plugin.XpCatchUpBonus.Value, 0);
                sb.Append("XP bonus for skills below ").Append(threshold).Append(": ").Append(Value("<" + top + "%"))
                  .AppendLine(Sub(top + "% x (" + threshold + " - skill) / " + threshold));
            }
        }

        // The weapon bonus depends on the player's best weapon, so it is computed and
        // named rather than filed under the fixed breakdown above.
        if (Plugin.XpWeaponTransfer.Value > 0f && DynamicExperience.BestWeapon(p, out var weapon, out float level))
        {
            // Skill names are localized from the enum name, so Swords becomes $skill_swords, and
            // the raw enum name is used before Localization exists.
            string name = Localization.instance != null ? Localization.instance.Localize("$skill_" + weapon.ToString().ToLowerInvariant()) : weapon.ToString();
            // The threshold is floored, so level 45.9 at a 50% share gives 22.
            string threshold = Num(Math.Floor(level * Plugin.XpTransferShare.Value / 100f), 0);
            string top = Num(Plugin.XpWeaponTransfer.Value, 0);
            sb.Append("XP bonus for combat skills below ").Append(threshold).Append(": ").Append(Value("<" + top + "%"))
              .AppendLine(Sub(top + "% x (" + threshold + " - skill) / " + threshold + "; " + Num(Plugin.XpTransferShare.Value, 0) + "% of " + name + " " + Num(Math.Floor(level), 0) + "; the larger of these two applies"));
        }

        // The raid bonus scales every other XP bonus instead of adding a term to the multiplier.
        if (Plugin.XpChallenge.Value)
        {
            sb.AppendLine();
            sb.Append("Starred enemy bonus: ").Append(Value("+" + Num(Plugin.XpStarBonus.Value, 1) + "% per star")).AppendLine(Sub("combat XP"));
            if (Plugin.RaidBonus.Value > 0f) sb.Append("Combat XP bonus during raids: ").Append(Value("x" + Num(1f + Plugin.RaidBonus.Value / 100f, 2))).AppendLine(Sub("against raiders, multiplies all other XP bonuses"));
        }

        // Listed separately rather than folded into the total line above, because the
        // total is the multiplier applied to skills earned while awake, and this is a
        // flat addition after the fact that applies only when the player wakes up.
        if (SleepBonus.Enabled)
        {
            sb.AppendLine();
            sb.Append("Sleep bonus: ").Append(Value("+" + Num(Plugin.SleepXpShare.Value, 1) + "%")).AppendLine(Sub("of the XP each skill earned in the last day, added when you wake up; older XP counts for less"));
        }

        // The expedition's running tally, which multiplies XP like the other bonuses do;
        // this is the number that decays and rebuilds.
        if (Expedition.Enabled)
        {
            sb.AppendLine();
            // The 0.05 floor keeps a residue that would print as 0.0% from being shown as a held
            // bonus.
            bool held = Expedition.AtBase && Expedition.StoredPercent > 0.05f;
            sb.Append("Expedition bonus: ").Append(Value("+" + Num(Expedition.ActivePercent, 1, true) + "%"));
            if (Expedition.Frozen) sb.Append(Sub(Num(Expedition.StoredPercent, 1, true) + "% after death, frozen until you recover your gravestone"));
            else if (held) sb.Append(Sub(Num(Expedition.StoredPercent, 1, true) + "% kept while you're at a base; fades slowly at first, then faster the longer you stay"));
            else { int minutes = Mathf.FloorToInt(Expedition.Minutes); sb.Append(Sub(minutes + (minutes == 1 ? " minute" : " minutes") + " out, increases with XP gain and time spent adventuring")); }
            sb.AppendLine();
        }
        return sb;
    }

    // Whether the local player knows the material named by the token; true when there
    // is no player or no token.
    private static bool KnownItem(string token)
    {
        var player = Player.m_localPlayer;
        // With no player or no token everything counts as known, so outside a world nothing is
        // hidden.
        return player == null || string.IsNullOrEmpty(token) || player.IsMaterialKnown(token);
    }

    // The supplied name when there is one, otherwise the item's in-game name, and
    // ??? for an item this world knows nothing of yet.
    private static string ItemName(string fallback, string token)
    {
        if (!KnownItem(token)) return Unknown;
        if (!string.IsNullOrEmpty(fallback)) return fallback;
        string real = Localization.instance != null ? Localization.instance.Localize(token) : token;
        // Localization wraps unresolved tokens in brackets, so a result starting with [ is treated
        // as unknown.
        return string.IsNullOrEmpty(real) || real.StartsWith("[") ? Unknown : real;
    }

    // Whether the player knows a biome: its boss is defeated, the player stands in it,
    // or the native known-biome set holds its localized name.
    private static bool KnownBiome(int tier, bool[] defeated)
    {
        var player = Player.m_localPlayer;
        // A defeated boss implies the biome is known, even when the player has not set foot in it.
        if (player == null || defeated[tier]) return true;
        if (BiomeCatalog.FromBiome(player.GetCurrentBiome()) == tier) return true;
        // KnownBiomes: the biomes the player has been through.
        var known = KnownBiomes(player);
        if (known == null || Localization.instance == null) return false;
        string name = Localization.instance.Localize(BiomeSector.GetBiomeName(BiomeCatalog.TierBiome(tier)));
        foreach (var entry in known)
            if (!string.IsNullOrEmpty(entry) && entry.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    private static readonly string[] Biomes = { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North" };
    /// <summary>
    /// Indexed by BossTier in Add, so it must keep the same order and length as Biomes.
    /// </summary>
    private static readonly string[] Contributors = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "Deep North" };
    // The natural materials listed under each biome.
    private static readonly Material[][] RegionalMaterials = {
        Array.Empty<Material>(),
        new[] { new Material("Copper", 1, "$item_copperore"), new Material("Tin", 1, "$item_tinore") },
        new[] {
            new Material("Ancient bark", 2, "$item_elderbark"),
            new Material("Iron scrap", 2, "$item_ironscrap"), new Material("Iron ore", 2, "$item_ironore"),
        },
        new[] { new Material("Silver", 3, "$item_silverore"), new Material("Obsidian", 3, "$item_obsidian") },
        new[] { new Material("Tar", 4, "$item_tar") },
        new[] { new Material("Yggdrasil wood", 5, "$item_yggdrasilwood"), new Material("Black marble", 5, "$item_blackmarble"), new Material("Soft tissue", 5, "$item_softtissue") },
        new[] { new Material("Grausten", 6, "$item_grausten"), new Material("Flametal ore", 6, "$item_flametalore") },
        // Names resolved at runtime from the token.
        new[] { new Material(null, 7, "$item_frostwood"), new Material(null, 7, "$item_goldore") },
    };

    // The player's known-biome set, which Valheim keeps private.
    private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownBiomes =
        AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownBiome");

    private sealed class Material
    {
        internal string Name;
        internal int Tier;
        internal string Token;
        /// <summary>
        /// Tier is stored but not read by the compendium code.
        /// </summary>
        internal Material(string name, int tier, string token) { Name = name; Tier = tier; Token = token; }
    }

    private static void Header(StringBuilder sb, string heading) => sb.Append("<color=orange>").Append(heading).AppendLine("</color>");
    private static void Status(StringBuilder sb, string label, bool on) => sb.Append(label).Append(": ").AppendLine(Value(on ? "Enabled" : "Disabled"));

    private static void Section(StringBuilder sb, string heading, StringBuilder content)
    {
        if (content.Length == 0) return;
        sb.AppendLine();
        Header(sb, heading);
        sb.Append(content);
    }

    // Only the parts that are necessary to understand the total: each band named
    // and what it contributes, dropped entirely when there is only one band.
    private static void Add(StringBuilder sb, string resource, List<BonusBreakdown.Portion> parts)
    {
        if (parts == null || parts.Count == 0) return;
        double total = 0;
        foreach (var p in parts) total += p.Percent;
        if (total <= 0) return;
        // One precision for the total and all of its parts keeps them visibly adding up.
        int precision = BonusBreakdown.Precision(total, parts);
        sb.Append(resource).Append(": <color=orange>+").Append(Num(total, precision)).Append("%</color>");
        // A single band needs no breakdown because it equals the total.
        if (parts.Count < 2) { sb.AppendLine(); return; }
        if (parts.Count <= 2) sb.Append("  "); // a little gap between an entry and its breakdown
        else sb.AppendLine(); // short entries stay on one line, longer ones drop below the name
        sb.Append("<color=#99A6AD><size=80%><i>");
        for (int i = 0; i < parts.Count; i++)
        {
            if (i != 0) sb.Append(" + ");
            sb.Append(Num(parts[i].Percent, precision)).Append("% ").Append(Contributors[parts[i].BossTier]);
        }
        sb.AppendLine("</i></size></color>");
    }

    private static string Num(double n, int precision, bool fixedDecimals)
        => n.ToString("0." + new string(fixedDecimals ? '0' : '#', precision), CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant culture keeps the decimal point a dot in every locale.
    /// </summary>
    private static string Num(double n, int precision) => n.ToString("0." + new string('#', precision), CultureInfo.InvariantCulture);
}
