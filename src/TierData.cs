/*
 * Maps creature prefab names to a progression tier from 1 to 8, covering bosses, their named
 * variants, regular creatures, spawn variants and fish. The table is fixed once the type is
 * initialised, and names are compared ordinally without regard to case, so "troll" and "Troll"
 * find the same entry.
 */
using System;
using System.Collections.Generic;

namespace MellaTor;

/// <summary>Progression tier (1–8) per creature prefab.</summary>
internal static class TierData {
    /// <summary>
    /// Built with index initialisers, which call the dictionary indexer rather than Add, so a
    /// repeated key overwrites the earlier value instead of throwing when the type is initialised,
    /// and the last entry wins. Every value lies between 1 and 8, and a name that is not listed
    /// simply has no entry, so each lookup has to handle a missing key. Bosses sit among ordinary
    /// creatures with no separate marker, so a tier alone does not tell the two apart.
    /// </summary>
    internal static readonly Dictionary<string, int> Enemies =
        new(StringComparer.OrdinalIgnoreCase) {
            ["Eikthyr"] = 2, ["gd_king"] = 3, ["Bonemass"] = 4, ["Dragon"] = 5,
            ["GoblinKing"] = 6, ["SeekerQueen"] = 7, ["Fader"] = 8, ["BogWitchKvastur"] = 3,
            ["Charred_Melee_Dyrnwyn"] = 7, ["GoblinBruteBros"] = 5,
            ["GoblinShaman_Hildir"] = 5, ["GoblinBrute_Hildir"] = 5,
            ["Fenring_Cultist_Hildir"] = 4, ["Skeleton_Hildir"] = 2,
            ["Deer"] = 1, ["Boar"] = 1, ["Neck"] = 1, ["Greyling"] = 1,
            ["Greydwarf"] = 2, ["Bjorn"] = 3, ["Greydwarf_Elite"] = 2, ["Greydwarf_Shaman"] = 2,
            ["Fenring"] = 4, ["Fenring_Cultist"] = 4, ["Ulv"] = 4, ["Bat"] = 4, ["TentaRoot"] = 2,
            ["Skeleton"] = 2, ["Skeleton_Poison"] = 2, ["Ghost"] = 2,
            ["Draugr"] = 3, ["Draugr_Elite"] = 3,
            ["Goblin"] = 5, ["GoblinShaman"] = 5, ["GoblinBrute"] = 5,
            ["Troll"] = 3, ["Unbjorn"] = 5, ["Surtling"] = 3,
            ["Blob"] = 3, ["BlobElite"] = 3, ["BlobTar"] = 5, ["Leech"] = 3, ["Lox"] = 5,
            ["Deathsquito"] = 5, ["Wraith"] = 3,
            ["StoneGolem"] = 4, ["Hatchling"] = 4, ["Wolf"] = 4,
            ["Serpent"] = 3, ["Abomination"] = 3,
            ["Seeker"] = 6, ["SeekerBrute"] = 6, ["SeekerBrood"] = 6,
            ["Dverger"] = 6, ["DvergerMage"] = 6, ["Gjall"] = 6, ["Hare"] = 6, ["Tick"] = 6,
            ["BonemawSerpent"] = 7, ["FallenValkyrie"] = 7, ["Morgen_NonSleeping"] = 7, ["Morgen"] = 7,
            ["Asksvin"] = 7, ["Volture"] = 7, ["Charred_Twitcher"] = 7,
            ["Charred_Archer"] = 7, ["Charred_Melee"] = 7, ["Charred_Mage"] = 7,
            ["BlobLava"] = 7, ["DvergerAshlands"] = 7, ["Seal"] = 6,
            ["Seal_Pup"] = 4,
            ["Elaking"] = 8, ["ElakingLantern"] = 8, ["JotunWarrior"] = 8,
            ["JotunWitch"] = 8, ["Barka"] = 8, ["Moose"] = 8, ["TrollFrost"] = 8,
            ["Greydwarf_Frozen"] = 8, ["Greydwarf_Shaman_Frozen"] = 8,
            // Variants & spawn shells
            ["Boar_piggy"] = 1, ["Skeleton_NoArcher"] = 2, ["Draugr_Ranged"] = 3,
            ["Leech_cave"] = 4, ["Wolf_cub"] = 4, ["GoblinArcher"] = 5, ["Lox_Calf"] = 5,
            ["DvergerMageFire"] = 6, ["DvergerMageIce"] = 6, ["DvergerMageSupport"] = 6,
            ["Charred_Twitcher_Summoned"] = 7, ["Asksvin_hatchling"] = 7,
            // Fish
            ["Fish1"] = 1, ["Fish2"] = 1, ["Fish3"] = 3, ["Fish4_cave"] = 4, ["Fish5"] = 2,
            ["Fish6"] = 3, ["Fish7"] = 5, ["Fish8"] = 3, ["Fish9"] = 6, ["Fish12"] = 6,
            ["Fish10"] = 8, ["Fish11"] = 7,
        };
}
