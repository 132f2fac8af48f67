/*
 * Adds a live "Aldr" page to the top of the game's Compendium list each time the dialog rebuilds
 * its entries, using a Harmony postfix on TextsDialog.UpdateTextsList. BuildText reads the
 * boss-defeat flags from WorldProgress and the plugin's config toggles. It then builds a rich-text
 * report: feature status, worldwide wood and stone yields, one section per biome tier, and the
 * local player's experience bonuses. Undiscovered biomes and items appear as "???". Add renders
 * each bonus as a total split by the boss tier that contributed it. Any exception is logged as a
 * warning, so the Compendium itself still opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    /// <summary>
    /// Inserts an untranslated page into Valheim's own Compendium. It is deliberately an
    /// accurate runtime view rather than a flat wiki table: knowledge, world state, equipment
    /// and active challenge settings can all change the current bonuses.
    /// </summary>
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    internal static class AldrCompendium
    {
        /// <summary>
        /// Placeholder shown instead of the name of an undiscovered biome or item, and for a biome
        /// that BiomeCatalog cannot map.
        /// </summary>
        private const string Unknown = "???";
        /// <summary>
        /// Accessor for the dialog's private list of entries; Postfix inserts the Aldr page into
        /// this list.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> TextEntries =
            AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");
        /// <summary>
        /// Indexed by tier 0 to 7, the same index used for the defeated array and
        /// RegionalMaterials; BuildText reads defeated[tier] for every index here, so
        /// WorldProgress.ReadKeys must return at least this many flags.
        /// </summary>
        private static readonly string[] Biomes =
        {
            "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North"
        };
        /// <summary>
        /// Indexed by Portion.BossTier to label each part of a bonus breakdown in Add, so every
        /// BossTier must fall in 0 to 7.
        /// </summary>
        private static readonly string[] Contributors =
        {
            "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "Deep North"
        };
        /// <summary>
        /// A regional material line: Name is the display text used when set, and Token is checked
        /// against the player's known materials and localized when Name is null.
        /// </summary>
        private sealed class Material
        {
            internal string Name;
            internal int Tier;
            internal string Token;

            internal Material(string name, int tier, string token)
            {
                Name = name; Tier = tier; Token = token;
            }
        }

        /// <summary>
        /// Outer index is the biome tier. Tier 0 is empty, so Meadows lists no regional materials.
        /// Tier 7 entries have a null Name, so their label comes from the localized token.
        /// </summary>
        private static readonly Material[][] RegionalMaterials =
        {
            new Material[0],
            new[] { new Material("Copper", 1, "$item_copperore"), new Material("Tin", 1, "$item_tinore") },
            new[] { new Material("Ancient bark", 2, "$item_elderbark"), new Material("Iron scrap", 2, "$item_ironscrap"), new Material("Iron ore", 2, "$item_ironore") },
            new[] { new Material("Silver", 3, "$item_silverore"), new Material("Obsidian", 3, "$item_obsidian") },
            new[] { new Material("Tar", 4, "$item_tar") },
            new[] { new Material("Yggdrasil wood", 5, "$item_yggdrasilwood"), new Material("Black marble", 5, "$item_blackmarble"), new Material("Soft tissue", 5, "$item_softtissue") },
            new[] { new Material("Grausten", 6, "$item_grausten"), new Material("Flametal ore", 6, "$item_flametalore") },
            new[] { new Material(null, 7, "$item_frostwood"), new Material(null, 7, "$item_goldore") }
        };

        /// <summary>
        /// Runs after the game has filled its entry list, so inserting at index 0 puts the Aldr
        /// page first; it returns early while the Enabled config entry is still unbound.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(TextsDialog __instance)
        {
            if (__instance == null || Plugin.Enabled == null) return;
            try
            {
                List<TextsDialog.TextInfo> entries = TextEntries(__instance);
                // The text is rebuilt on each list update, so it reflects the current world,
                // knowledge and config at the moment the Compendium opens.
                if (entries != null) entries.Insert(0, new TextsDialog.TextInfo("Aldr", BuildText()));
            }
            catch (Exception ex) { Debug.LogWarning("[Aldr] Compendium unavailable: " + ex); }
        }

        // The player's known biomes have no public accessor.
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownBiomes =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownBiome");

        /// <summary>
        /// Every bonus line goes through Add, and every section through Section. A feature whose
        /// lines all come out empty or zero therefore leaves no trace beyond its status line.
        /// </summary>
        private static string BuildText()
        {
            StringBuilder text = new StringBuilder(3000);
            bool[] defeated = WorldProgress.ReadKeys();
            bool modEnabled = Plugin.Enabled.Value;
            // Each feature flag is ANDed with the master switch, so turning the mod off reports
            // every feature as Disabled and hides all of their sections.
            bool stars = modEnabled && Plugin.Stars.Value;
            bool forage = modEnabled && Plugin.Forage.Value;
            bool materials = modEnabled && Plugin.Materials.Value;
            bool fish = modEnabled && Plugin.FishYields.Value;
            bool experience = modEnabled && Plugin.XpEnabled.Value;

            Header(text, "Mod Status");
            Status(text, "Mod", modEnabled); Status(text, "Creature stars", stars);
            Status(text, "Wild foraging", forage); Status(text, "Natural material yields", materials);
            Status(text, "Wild fishing", fish); Status(text, "Dynamic experience", experience);

            if (materials)
            {
                StringBuilder global = new StringBuilder();
                GlobalYieldSettings globalSettings = GlobalMaterialProgress.Settings();
                Add(global, ItemName("Wood", "$item_wood"), GlobalYieldRules.Parts(GlobalResource.Wood, defeated, globalSettings));
                Add(global, ItemName("Stone", "$item_stone"), GlobalYieldRules.Parts(GlobalResource.Stone, defeated, globalSettings));
                Section(text, "Worldwide", global);
            }

            for (int tier = 0; tier < Biomes.Length; tier++)
            {
                StringBuilder biome = new StringBuilder();
                // The star cap line needs the biome to be known, unlike the other lines. Example:
                // MaxStars.Extra returning 1 gives "3 ★" with "4 ★ at night".
                if (stars && StarRules.Enabled && KnownBiome(tier, defeated))
                {
                    int maximum = 2 + MaxStars.Extra(tier);
                    biome.Append("Maximum creature stars: ").Append(Value(maximum + " ★")).Append(Sub(maximum + 1 + " ★ at night"));
                    biome.Append(Sub("group leaders +1 ★")).AppendLine();
                }
                // Star chance is listed only once the biome's own boss is defeated; the Later and
                // Skipped factors are config percentages turned into fractions, so 50 becomes 0.5.
                if (defeated[tier] && stars) Add(biome, "Creature star chance", BonusBreakdown.ForBiome(tier, defeated, Plugin.StarBonus.Value, Plugin.LaterFactor.Value / 100.0, Plugin.SkippedFactor.Value / 100.0));

                if (forage)
                {
                    // Each resource produces two lines, a base bonus and an extra-yield bonus; Add
                    // drops either one when its parts sum to zero or less.
                    foreach (WildResource resource in ForageRules.ResourcesInBiome(tier))
                    {
                        string resourceName = ItemName(ForageRules.Name(resource), ForageRules.Token(resource));
                        Add(biome, resourceName, ForageRules.Parts(resource, tier, defeated, Plugin.ForageBonus.Value,
                            Plugin.LaterFactor.Value / 100.0, Plugin.SkippedFactor.Value / 100.0,
                            Plugin.MushroomBlackForestPremium.Value, Plugin.ThistleSwampElderPremium.Value,
                            Plugin.ThistleSwampBonemassPremium.Value));
                        Add(biome, resourceName + " (extra yield)", ForageRules.VeteranParts(resource, tier, defeated,
                            Plugin.VeteranForage.Value, Plugin.SkippedFactor.Value / 100.0, Plugin.LaterFactor.Value / 100.0));
                    }
                }
                if (fish && defeated[tier]) Add(biome, "Wild fish catch yield", BonusBreakdown.ForBiome(tier, defeated, Plugin.FishYieldBonus.Value, Plugin.LaterFactor.Value / 100.0, Plugin.SkippedFactor.Value / 100.0));

                if (materials)
                {
                    // Core wood, fine wood and ashwood are tied to fixed tiers 1 and 6 and are
                    // listed regardless of whether that boss is defeated.
                    GlobalYieldSettings settings = GlobalMaterialProgress.Settings();
                    if (tier == 1)
                    {
                        Add(biome, ItemName("Core wood", "$item_roundlog"), GlobalYieldRules.Parts(GlobalResource.CoreWood, defeated, settings));
                        Add(biome, ItemName("Fine wood", "$item_finewood"), GlobalYieldRules.Parts(GlobalResource.FineWood, defeated, settings));
                    }
                    if (tier == 6) Add(biome, ItemName("Ashwood", "$item_blackwood"), GlobalYieldRules.Parts(GlobalResource.Ashwood, defeated, settings));
                    if (defeated[tier])
                    {
                        // One veteran breakdown is computed per defeated tier and shared by every
                        // regional material of that tier, so they all show the same numbers.
                        List<BonusBreakdown.Portion> parts = BonusBreakdown.Veteran(tier, defeated, Plugin.MaterialBonus.Value, Plugin.VeteranMaterials.Value, Plugin.SkippedFactor.Value / 100.0, Plugin.LaterFactor.Value / 100.0);
                        foreach (Material material in RegionalMaterials[tier])
                            Add(biome, ItemName(material.Name, material.Token), parts);
                    }
                }
                // A biome that is not yet known still gets its section if it has content, but
                // under the "???" heading.
                Section(text, KnownBiome(tier, defeated) ? Biomes[tier] : Unknown, biome);
            }

            // Shown only while a local player exists, because every line reads that player's
            // location, skills or expedition state.
            if (experience && Player.m_localPlayer != null) Section(text, "Experience", ExperienceInfo(Player.m_localPlayer, defeated));
            return text.ToString();
        }

        /// <summary>
        /// Orange highlight for headline values; Sub below adds two leading spaces and a smaller
        /// grey italic style for explanatory asides.
        /// </summary>
        private static string Value(string v) { return "<color=orange>" + v + "</color>"; }
        private static string Sub(string v) { return "  <color=#99A6AD><size=80%><i>" + v + "</i></size></color>"; }
        private static StringBuilder ExperienceInfo(Player p, bool[] defeated)
        {
            StringBuilder text = new StringBuilder();
            double biomeXp, forsaken;
            DynamicExperience.BiomeXpHere(p, out biomeXp, out forsaken);
            Heightmap.Biome current = p.GetCurrentBiome();
            int tier = BiomeCatalog.FromBiome(current);
            string place = current == Heightmap.Biome.Ocean ? "Ocean" : tier >= 0 ? Biomes[tier] : Unknown;
            // biomeXp and forsaken are fractions, so 0.25 and 0.10 produce "+35%" here and "+25%
            // Swamp, +10% Forsaken" in the aside.
            text.Append("Location XP bonus: ").Append(Value("+" + Num((biomeXp + forsaken) * 100.0, 0) + "%"));
            // Below 0.0005 (0.05%) the rounded percentages would read 0, so the breakdown aside is
            // skipped.
            if (biomeXp + forsaken > 0.0005)
            {
                string desc = "+" + Num(biomeXp * 100.0, 0) + "% " + place;
                if (forsaken > 0.0005) desc += ", +" + Num(forsaken * 100.0, 0) + "% Forsaken";
                text.Append(Sub(desc));
            }
            text.AppendLine();
            if (Plugin.XpCatchUpBonus.Value > 0f)
            {
                int progress = DynamicExperience.CatchUpTierOf(p);
                // The catch-up line appears only when the player's catch-up tier is above 1.
                if (progress > 1)
                {
                    int threshold = (int)Math.Round(ExperienceMath.CatchUpThreshold(progress, Plugin.XpCatchUpBase.Value, Plugin.XpCatchUpPerTier.Value));
                    string maxBonus = Num(Plugin.XpCatchUpBonus.Value, 0);
                    // The aside spells out the scaling. With a 50% maximum and a threshold of 30,
                    // a skill at 15 gets 50% x (30 - 15) / 30 = 25%.
                    text.Append("XP bonus for skills below ").Append(threshold).Append(": ").Append(Value("<" + maxBonus + "%")).AppendLine(Sub(maxBonus + "% x (" + threshold + " - skill) / " + threshold));
                }
            }
            Skills.SkillType weapon;
            float weaponLevel;
            if (Plugin.XpWeaponTransfer.Value > 0f && DynamicExperience.BestWeapon(p, out weapon, out weaponLevel))
            {
                string weaponName = Localization.instance != null ? Localization.instance.Localize("$skill_" + weapon.ToString().ToLowerInvariant()) : weapon.ToString();
                // The threshold is the floored share of the best weapon level: level 60 with a 50%
                // share gives 30.
                string threshold = Num(Math.Floor(weaponLevel * Plugin.XpTransferShare.Value / 100f), 0);
                string maxBonus = Num(Plugin.XpWeaponTransfer.Value, 0);
                text.Append("XP bonus for combat skills below ").Append(threshold).Append(": ").Append(Value("<" + maxBonus + "%")).AppendLine(Sub(maxBonus + "% x (" + threshold + " - skill) / " + threshold + "; " + Num(Plugin.XpTransferShare.Value, 0) + "% of " + weaponName + " " + Num(Math.Floor(weaponLevel), 0) + "; the larger of these two applies"));
            }
            if (Plugin.XpChallenge.Value)
            {
                text.AppendLine();
                text.Append("Starred enemy bonus: ").Append(Value("+" + Num(Plugin.XpStarBonus.Value, 1) + "% per star")).AppendLine(Sub("combat XP"));
                // RaidBonus is a percentage shown as a multiplier, so 25 is displayed as "x1.25".
                if (Plugin.RaidBonus.Value > 0f) text.Append("Combat XP bonus during raids: ").Append(Value("x" + Num(1f + Plugin.RaidBonus.Value / 100f, 2))).AppendLine(Sub("against raiders, multiplies all other XP bonuses"));
            }
            if (SleepBonus.Enabled)
            {
                text.AppendLine();
                text.Append("Sleep bonus: ").Append(Value("+" + Num(Plugin.SleepXpShare.Value, 1) + "%")).AppendLine(Sub("of the XP each skill earned in the last day, added when you wake up; older XP counts for less"));
            }
            if (Expedition.Enabled)
            {
                text.AppendLine();
                // The stored amount counts as kept at a base only above 0.05%. Frozen takes
                // precedence over this, and the minutes-out text is the fallback.
                bool settled = Expedition.AtBase && Expedition.StoredPercent > 0.05f;
                // Fixed decimals keep one digit, so 3 is displayed as "3.0" rather than "3".
                text.Append("Expedition bonus: ").Append(Value("+" + Num(Expedition.ActivePercent, 1, true) + "%"));
                if (Expedition.Frozen) text.Append(Sub(Num(Expedition.StoredPercent, 1, true) + "% after death, frozen until you recover your gravestone"));
                else if (settled) text.Append(Sub(Num(Expedition.StoredPercent, 1, true) + "% kept while you're at a base; fades slowly at first, then faster the longer you stay"));
                else
                {
                    int minutes = Mathf.FloorToInt(Expedition.Minutes);
                    text.Append(Sub(minutes + (minutes == 1 ? " minute" : " minutes") + " out, increases with XP gain and time spent adventuring"));
                }
                text.AppendLine();
            }
            return text;
        }
        /// <summary>
        /// With no local player or an empty token, every item counts as known, so names still show
        /// outside a game.
        /// </summary>
        private static bool KnownItem(string token) { Player p = Player.m_localPlayer; return p == null || string.IsNullOrEmpty(token) || p.IsMaterialKnown(token); }
        /// <summary>
        /// The knowledge check comes first, then the fallback name, then the localized token. A
        /// null or empty localization, or one starting with "[", is shown as "???".
        /// </summary>
        private static string ItemName(string fallback, string token)
        {
            if (!KnownItem(token)) return Unknown;
            if (!string.IsNullOrEmpty(fallback)) return fallback;
            string name = Localization.instance != null ? Localization.instance.Localize(token) : token;
            return !string.IsNullOrEmpty(name) && !name.StartsWith("[") ? name : Unknown;
        }
        /// <summary>
        /// A biome counts as known when there is no local player, its boss is defeated, the player
        /// is standing in it, or a known-biome entry contains its localized name, ignoring case.
        /// </summary>
        private static bool KnownBiome(int tier, bool[] defeated)
        {
            Player p = Player.m_localPlayer;
            if (p == null || defeated[tier]) return true;
            Heightmap.Biome biome = BiomeCatalog.TierBiome(tier);
            if (BiomeCatalog.FromBiome(p.GetCurrentBiome()) == tier) return true;
            HashSet<string> known = KnownBiomes(p);
            if (known == null || Localization.instance == null) return false;
            string name = Localization.instance.Localize(BiomeSector.GetBiomeName(biome));
            // A substring match, so any known-biome entry that contains the localized name counts.
            foreach (string text in known) if (!string.IsNullOrEmpty(text) && text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        private static void Header(StringBuilder sb, string heading) { sb.Append("<color=orange>").Append(heading).AppendLine("</color>"); }
        private static void Status(StringBuilder sb, string label, bool on) { sb.Append(label).Append(": ").AppendLine(Value(on ? "Enabled" : "Disabled")); }
        /// <summary>
        /// Empty content writes nothing at all, not even a heading or the blank separator line.
        /// </summary>
        private static void Section(StringBuilder sb, string heading, StringBuilder content) { if (content.Length > 0) { sb.AppendLine(); Header(sb, heading); sb.Append(content); } }

        // Keep the collapsed headline exactly summable with its contributors. Up to two contributors
        // stay on the headline line; three or more go on a separate line.
        private static void Add(StringBuilder sb, string resource, List<BonusBreakdown.Portion> parts)
        {
            // A null or empty list, or parts summing to zero or less, adds no line, which is how
            // inactive bonuses disappear.
            if (parts == null || parts.Count == 0) return;
            double total = 0.0;
            foreach (BonusBreakdown.Portion part in parts) total += part.Percent;
            if (total <= 0.0) return;
            // A single precision is used for both the total and each part, so the displayed parts
            // add up to the displayed headline.
            int precision = BonusBreakdown.Precision(total, parts);

            sb.Append(resource).Append(": <color=orange>+").Append(Num(total, precision)).Append("%</color>");
            if (parts.Count < 2) { sb.AppendLine(); return; }
            if (parts.Count <= 2) sb.Append("  "); else sb.AppendLine();
            sb.Append("<color=#99A6AD><size=80%><i>");
            for (int i = 0; i < parts.Count; i++)
            {
                if (i != 0) sb.Append(" + ");
                // Example: parts of 3 and 1.5 with BossTier 0 and 1 give "+4.5%" with the aside
                // "3% Eikthyr + 1.5% Elder".
                sb.Append(Num(parts[i].Percent, precision)).Append("% ").Append(Contributors[parts[i].BossTier]);
            }
            sb.AppendLine("</i></size></color>");
        }
        /// <summary>
        /// The '0' digits pad to the full precision while '#' drops trailing zeros: 3 with
        /// precision 1 gives "3.0" or "3".
        /// </summary>
        private static string Num(double n, int precision, bool fixedDecimals)
        {
            return n.ToString("0." + new string(fixedDecimals ? '0' : '#', precision), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Invariant culture keeps the decimal separator a dot whatever the system locale;
        /// precision 0 rounds to a whole number.
        /// </summary>
        private static string Num(double n, int precision) { return n.ToString("0." + new string('#', precision), CultureInfo.InvariantCulture); }
    }
}
