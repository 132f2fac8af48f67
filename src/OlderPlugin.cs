/*
 * Loads the plugin. Awake binds every configuration entry in a fixed order and registers all of
 * them except ShowSkillBonuses and Diagnostics with a ServerSync ConfigSync, so the server's
 * values can reach clients. It then applies the Harmony patches one type at a time and runs the
 * patch audit and diagnostics. Toggle and Number each bind one entry and hand it to Sync, while
 * NextOrder uses the shared orderSection and order fields to number entries so the configuration
 * manager lists them in binding order. The static ConfigEntry fields are the state other code
 * reads, and they stay null until Awake assigns them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;

namespace MellaTor;

/// <summary>
/// BepInEx reads these three constants to identify and version the plugin.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The same identifier also names the ConfigSync instance and the Harmony instance, so changing
    /// it changes all three together.
    /// </summary>
    public const string Guid = "modder.valheim.heimvoxtr";
    public const string Name = "Modder's Aldr";
    /// <summary>
    /// Version feeds BepInPlugin, both version fields of Sync and the loaded message. Because
    /// MinimumRequiredVersion is this same value, raising it makes every machine that still runs
    /// the old value fail the ServerSync check.
    /// </summary>
    public const string Version = "1.1.0";
    /// <summary>
    /// MinimumRequiredVersion equals the current version and ModRequired is set, so a client or
    /// server with a different version of this plugin fails the ServerSync version check.
    /// </summary>
    private static readonly ConfigSync Sync = new(Guid) { DisplayName = Name, CurrentVersion = Version, MinimumRequiredVersion = Version, ModRequired = true };

    /// <summary>
    /// The null! initializers only silence nullable warnings. Every field declared here is assigned
    /// in Awake, and reading one before Awake runs gives null.
    /// </summary>
    internal static ConfigEntry<bool> ShowSkillBonuses = null!;
    /// <summary>
    /// Master switch, bound through Toggle, so it is synced like the other toggles.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    /// <summary>
    /// Bound through Toggle like the other switches, so it is itself a synchronized entry as well
    /// as the locking entry registered in Awake.
    /// </summary>
    internal static ConfigEntry<bool> Lock = null!;
    internal static ConfigEntry<bool> Stars = null!;
    internal static ConfigEntry<bool> Forage = null!;
    internal static ConfigEntry<bool> Materials = null!;
    internal static ConfigEntry<bool> FishYields = null!;
    internal static ConfigEntry<bool> XpEnabled = null!;
    internal static ConfigEntry<bool> ExpeditionEnabled = null!;
    internal static ConfigEntry<bool> XpChallenge = null!;
    internal static ConfigEntry<bool> Rewards = null!;
    internal static ConfigEntry<bool> Diagnostics = null!;
    internal static ConfigEntry<bool> FishExtraCatch = null!;
    internal static ConfigEntry<bool> FishSpawnBoost = null!;
    internal static ConfigEntry<bool> FishQualityBoost = null!;
    /// <summary>
    /// Every field in this list is bound through Number, so each one is synced and clamped to the
    /// range given at its Bind call.
    /// </summary>
    internal static ConfigEntry<float> StarBonus = null!, ForageBonus = null!, ForageCap = null!, VeteranForage = null!, MushroomBlackForestPremium = null!, ThistleSwampElderPremium = null!,
        ThistleSwampBonemassPremium = null!, MaterialBonus = null!, VeteranMaterials = null!, StoneBonus = null!,
        StoneLater = null!, WoodEikthyr = null!, WoodElder = null!, WoodLater = null!, CoreWoodElder = null!,
        FineWoodElder = null!, FineWoodYagluth = null!, AshwoodFader = null!, FishYieldBonus = null!, LaterFactor = null!,
        SkippedFactor = null!, StarCap = null!, ForageMaxExtra = null!, MaterialMaxExtra = null!,
        FishQualityFactor = null!, FishBonusCap = null!, XpProgressionStrength = null!, XpProgressShare = null!,
        XpRewardLocationShare = null!, XpCatchUpBonus = null!, XpCatchUpBase = null!, XpCatchUpPerTier = null!,
        XpWeaponTransfer = null!, XpTransferShare = null!, XpTransferMinimum = null!,
        ExpeditionPerMinute = null!, ExpeditionCurve = null!, ExpeditionCredit = null!, ExpeditionRoamRadius = null!,
        ExpeditionRoamMinutes = null!, ExpeditionSailShare = null!, ExpeditionBaseDecay = null!,
        ExpeditionBaseDoubling = null!, ExpeditionIdleDecay = null!, ExpeditionIdleGrace = null!,
        XpStarBonus = null!, RaidBonus = null!, XpExtrasCap = null!, XpExtrasCapRanged = null!,
        XpCombatStrength = null!, XpComboStep = null!, XpCounterBonus = null!,
        XpBlockStagger = null!, XpSneakBonus = null!, XpCookingFood = null!, XpTravelBonus = null!,
        XpRecipeIngredient = null!, KillXp = null!, KillXpPerBiome = null!, SneakKillXp = null!, SummonKillShare = null!,
        TreeXp = null!, DepositXp = null!, FishXp = null!, FishXpPerQuality = null!, XpParryStrength = null!,
        XpDodgeStrength = null!, BarrierXp = null!, FirstDishXp = null!, CropXp = null!, SleepXpShare = null!,
        SleepWindow = null!, SleepHalfLife = null!;
    /// <summary>
    /// Assigned in Awake. Its id is the plugin Guid, which lets UnpatchSelf in OnDestroy remove
    /// exactly the patches made through it.
    /// </summary>
    private Harmony _harmony = null!;
    /// <summary>
    /// Null until the first NextOrder call, so the first section always differs from it and resets
    /// the counter.
    /// </summary>
    private string? orderSection;
    /// <summary>
    /// The next Order value to hand out within orderSection. It counts down from 1000.
    /// </summary>
    private int order;

    /// <summary>
    /// BepInEx runs Awake once when the plugin loads. The steps are ordered: bind and sync entries,
    /// save the file, start diagnostics, patch, audit, then log the loaded message.
    /// </summary>
    private void Awake()
    {
        // Saving is held back until every entry is bound, so the file is written once by the
        // Config.Save call further down instead of once per Bind.
        Config.SaveOnConfigSet = false;
        // As the first entry of section 01 it gets Order 1000. Lock then gets 999, the five
        // toggles after it 998 down to 994, and ShowSkillBonuses 993.
        Enabled = Toggle("01 - General", "Enable Aldr", true, "Master switch.");
        Lock = Toggle("01 - General", "Lock server configuration", true, "Clients use the server's settings.");
        // The lock entry has to be registered with ServerSync as the locking entry before any
        // synced entry, so that clients take the server's values while it is on.
        Sync.AddLockingConfigEntry(Lock);
        // The description ties this switch to sections 02 to 06. The bind itself only records the
        // value, and other code has to read it.
        XpEnabled = Toggle("01 - General", "Experience", true, "All experience changes (sections 02 to 06).");
        Stars = Toggle("01 - General", "Creature stars", true, "Section 07.");
        Forage = Toggle("01 - General", "Wild foraging", true, "Section 08.");
        Materials = Toggle("01 - General", "Natural materials", true, "Section 09.");
        FishYields = Toggle("01 - General", "Wild fishing", true, "Section 10.");
        // Bound directly rather than through Toggle, so it is never added to Sync and each client
        // keeps its own value.
        ShowSkillBonuses = Config.Bind("01 - General", "XP bonuses on the skills page", true, new ConfigDescription("Shows your current XP bonus on the skills page: the bonus every skill gets at the top, and each skill's own extra next to its level. Local, not synced.", null, new ConfigurationManagerAttributes { Order = NextOrder("01 - General") }));
        // The section change resets the NextOrder counter, so this entry gets 1000 again.
        XpProgressionStrength = Number("02 - Location XP", "Location bonus strength (%)", 100, "Scales the biome bonus: Meadows +0%, Black Forest +10%, Swamp/Ocean +25%, Mountains +45%, Plains +70%, Mistlands +100%, Ashlands +135%.", 0, 300);
        XpProgressShare = Number("02 - Location XP", "Progress biome share (%)", 20, "Share of your progress biome's bonus (the biome after your last Forsaken) you get everywhere.", 0, 100);
        XpRewardLocationShare = Number("02 - Location XP", "Reward location share (%)", 50, "Share of the location bonus that flat rewards get.", 0, 100);
        // By the descriptions, catch-up takes the larger of this bonus and the combat transfer
        // bonus rather than their sum.
        XpCatchUpBonus = Number("03 - Catch-up", "Catch-up bonus (%)", 15, "Skills below the threshold: bonus x (threshold - skill) / threshold.", 0, 100);
        // Worked from the descriptions: at tier 2 the threshold is 8 + 6 x 2 = 20, so a skill at
        // 10 gets 15 x (20 - 10) / 20 = 7.5%.
        XpCatchUpBase = Number("03 - Catch-up", "Threshold base", 8, "Threshold = base + per tier x tier (Meadows 1, Black Forest 2, ...).", 0, 100);
        XpCatchUpPerTier = Number("03 - Catch-up", "Threshold per tier", 6, "See threshold base.", 0, 20);
        XpWeaponTransfer = Number("03 - Catch-up", "Combat transfer bonus (%)", 100, "Combat skills below the transfer threshold: bonus x (threshold - skill) / threshold. The larger of this and catch-up applies.", 0, 300);
        // Worked from the descriptions: a best combat skill of 40 gives a threshold of 0.75 x 40 =
        // 30, so a combat skill at 15 gets 100 x (30 - 15) / 30 = 50%.
        XpTransferShare = Number("03 - Catch-up", "Transfer threshold (% of best)", 75, "Threshold = this share of your best combat skill.", 0, 100);
        // Per its description, below this best-skill level no transfer threshold applies at all.
        XpTransferMinimum = Number("03 - Catch-up", "Transfer minimum best skill", 20, "Transfer starts once your best combat skill reaches this.", 0, 100);
        ExpeditionEnabled = Toggle("04 - Expedition", "Expedition", true, "Bonus that grows while you adventure away from bases.");
        // Worked from the description: after T = 100 minutes, 0.3 x 100 + 0.067 x 100^1.5 = 30 +
        // 67 = 97% bonus.
        ExpeditionPerMinute = Number("04 - Expedition", "Linear growth (% per minute)", .3f, "Bonus = linear x T + curve x T^1.5, T = expedition minutes.", 0, 5);
        ExpeditionCurve = Number("04 - Expedition", "Curve growth (% per minute^1.5)", .067f, "See linear growth.", 0, 1);
        // The minimum of 1 keeps each XP gain able to add at least some expedition time.
        ExpeditionCredit = Number("04 - Expedition", "Credit per XP gain (s)", 30, "Each XP gain adds the time since the previous one, up to this.", 1, 120);
        ExpeditionRoamRadius = Number("04 - Expedition", "Roam distance (m)", 20, "Grows only while you move this far within the roam time.", 0, 200);
        ExpeditionRoamMinutes = Number("04 - Expedition", "Roam time (min)", 6, "See roam distance.", 1, 30);
        ExpeditionSailShare = Number("04 - Expedition", "Sailing pace (%)", 20, "Growth while sailing at 2 m/s or more, relative to normal.", 0, 100);
        // By the descriptions, the decay starts at this rate and doubles every
        // ExpeditionBaseDoubling seconds. With the defaults it reaches 0.2 after 45 s and 0.4
        // after 90 s.
        ExpeditionBaseDecay = Number("04 - Expedition", "Decay at a base, start (min per min)", 0.1f, "Expedition minutes lost per minute when you arrive at a base. It speeds up the longer you stay: quick visits home cost almost nothing, long stays use it up. Resting doubles it.", 0, 20);
        ExpeditionBaseDoubling = Number("04 - Expedition", "Decay at a base, doubling time (s)", 45, "How often the decay at a base doubles while you stay.", 5, 600);
        ExpeditionIdleDecay = Number("04 - Expedition", "Idle decay (min per min)", 0.5f, "Expedition minutes lost per minute away from bases without XP. Resting doubles it.", 0, 20);
        // By the description, resting halves the grace, so the default 90 s becomes 45 s.
        ExpeditionIdleGrace = Number("04 - Expedition", "Idle grace (s)", 90, "Time without XP before idle decay starts. Halved while resting.", 0, 600);
        // Sections 05 and 06 each have their own toggle, alongside the Experience switch in
        // section 01.
        XpChallenge = Toggle("05 - Challenge XP", "Challenge XP", true, "Star, raid and action bonuses. Never against bosses.");
        XpStarBonus = Number("05 - Challenge XP", "Star bonus (% per star)", 25, "Combat and dodge XP per star.", 0, 200);
        RaidBonus = Number("05 - Challenge XP", "Raid bonus (%)", 50, "Combat XP multiplier against raiders while you're inside the raid.", 0, 300);
        XpExtrasCap = Number("05 - Challenge XP", "Extras cap (%)", 60, "Cap for all action extras together.", 0, 300);
        XpExtrasCapRanged = Number("05 - Challenge XP", "Extras cap, ranged (%)", 75, "Cap for bows and crossbows.", 0, 300);
        XpCombatStrength = Number("05 - Challenge XP", "Danger and aim strength (%)", 100, "Scales danger (+10% same biome as your last conquered, +4% per biome beyond, max 18%) and aim bonuses.", 0, 300);
        XpComboStep = Number("05 - Challenge XP", "Combo bonus (% per step)", 12, "Per landed chain step, up to 3 steps.", 0, 50);
        XpCounterBonus = Number("05 - Challenge XP", "Counter bonus (%)", 6, "First hit within 2.25 s of a parry or perfect dodge.", 0, 50);
        XpBlockStagger = Number("05 - Challenge XP", "Block stagger bonus (%)", 40, "Times the share of your stagger bar the blocked hit filled.", 0, 100);
        XpSneakBonus = Number("05 - Challenge XP", "Sneak bonus (%)", 35, "Sneaking near unaware enemies.", 0, 100);
        // Worked from the description: a dish with 80 total health, stamina and eitr scores (80 -
        // 40) / 120 = 1/3, so it gets about 16.7% at the default.
        XpCookingFood = Number("05 - Challenge XP", "Cooking food bonus (%)", 50, "Times (health + stamina + eitr - 40) / 120 of the dish, max 1.", 0, 100);
        XpTravelBonus = Number("05 - Challenge XP", "Travel bonus (%)", 40, "Run, Swim and Ride at steady straight-line progress.", 0, 100);
        XpRecipeIngredient = Number("05 - Challenge XP", "Recipe bonus (% per ingredient type)", 2.5f, "Crafting, cooking and placing pieces, max 12%. Upgrades +3.5%.", 0, 10);
        Rewards = Toggle("06 - Rewards", "Rewards", true, "Flat XP for accomplishments. Never for bosses.");
        // Worked from the description: a one-star creature of the last conquered biome gives 2.5 x
        // 1.5 = 3.75. A creature one biome beyond gives 3.5 before stars.
        KillXp = Number("06 - Rewards", "Kill XP", 2.5f, "Creature of your last conquered biome. Halved per biome older; +1 per biome beyond (max +3). +50% per star.", 0, 20);
        KillXpPerBiome = Number("06 - Rewards", "Kill XP per biome beyond", 1f, "See kill XP.", 0, 10);
        SneakKillXp = Number("06 - Rewards", "Sneak attack kill XP", 3, "Sneak XP, crouched against an unaware target. Halved per biome older.", 0, 20);
        SummonKillShare = Number("06 - Rewards", "Summon kill share (%)", 60, "Of a kill; full if you fought in the last 20 s.", 0, 100);
        TreeXp = Number("06 - Rewards", "Tree felled XP", 2, "Plus the tool tier the tree needs.", 0, 20);
        // Worked from the description: a deposit of 4 chunks gives 4 / (2 x 2) = 1 per chunk, plus
        // another 4 when it is mined out.
        DepositXp = Number("06 - Rewards", "Deposit XP", 4, "Regional deposits: plus tool tier. Per chunk: this / (2 x sqrt(chunks)); mined out: this again.", 0, 20);
        FishXp = Number("06 - Rewards", "Fish caught XP", 3, "Rod catches.", 0, 20);
        FishXpPerQuality = Number("06 - Rewards", "Fish XP per quality", 1.5f, "Per quality level above 1.", 0, 10);
        // Worked from the description: with stagger and hit size both 1, parry XP is 0.15 x 10 x 1
        // x 1 = 1.5 at 100% strength.
        XpParryStrength = Number("06 - Rewards", "Parry XP strength (%)", 100, "Parry XP = 0.15 x (1 + 9 x stagger^4) x (0.2 + 0.8 x hit size) x this.", 0, 300);
        XpDodgeStrength = Number("06 - Rewards", "Perfect dodge XP strength (%)", 100, "Streak XP = 0.05 per dodge in the streak (max 0.3) x this.", 0, 300);
        BarrierXp = Number("06 - Rewards", "Barrier XP", 4, "Blood Magic, per unskilled barrier's worth of damage absorbed.", 0, 20);
        FirstDishXp = Number("06 - Rewards", "First station dish XP", 2, "Cooking.", 0, 20);
        CropXp = Number("06 - Rewards", "Crop harvested XP", .5f, "Farming.", 0, 10);
        // Worked from the description: a base star chance of 10% becomes 10 + 8 x 10 / 10 = 18%,
        // and 5% becomes 9%. StarCap limits the result to 95%.
        StarBonus = Number("07 - Creature Stars", "Star chance after biome Forsaken (pp)", 8, "Added to the star chance of that biome's creatures, scaled with world difficulty: chance + this x chance / 10%.", 0, 40);
        StarCap = Number("07 - Creature Stars", "Star chance cap (%)", 95, "Highest star chance after the bonus.", 0, 100);
        ForageBonus = Number("08 - Foraging", "Harvest chance after biome Forsaken (pp)", 25, "Added to the bonus harvest chance of that biome's wild plants.", 0, 100);
        ForageCap = Number("08 - Foraging", "Bonus harvest chance cap (%)", 80, "Highest total bonus harvest chance, Farming skill included.", 0, 100);
        // The series in the description comes from LaterFactor at 50%: each later Forsaken adds
        // half of the previous share, so the total approaches twice this value.
        VeteranForage = Number("08 - Foraging", "Yield after later Forsaken (%)", 20, "Extra items per pick from the first Forsaken killed after the plant's own; each further one adds the later share of the previous (20, 10, 5...: max about 40).", 0, 200);
        MushroomBlackForestPremium = Number("08 - Foraging", "Black Forest mushrooms (pp)", 8, "Extra harvest chance after the Elder.", 0, 50);
        ThistleSwampElderPremium = Number("08 - Foraging", "Swamp thistle after the Elder (pp)", 10, "Extra harvest chance for thistle picked in the Swamp.", 0, 50);
        ThistleSwampBonemassPremium = Number("08 - Foraging", "Swamp thistle after Bonemass (pp)", 7.5f, "Further Swamp thistle harvest chance.", 0, 50);
        ForageMaxExtra = Number("08 - Foraging", "Max extra items per pick", 12, "Cap for the later-Forsaken yield.", 0, 50);
        MaterialBonus = Number("09 - Natural Materials", "Regional yield after biome Forsaken (%)", 10, "Copper, tin, iron, silver, obsidian, tar and other regional materials of that biome.", 0, 100);
        // With the same 50% LaterFactor, 25 + 12.5 + ... approaches 50, twice this value.
        VeteranMaterials = Number("09 - Natural Materials", "Regional yield after later Forsaken (%)", 25, "From the first Forsaken killed after their biome's own; each further one adds the later share of the previous (25, 12.5...: max about 50).", 0, 200);
        WoodEikthyr = Number("09 - Natural Materials", "Wood after Eikthyr (%)", 10, "Extra wood.", 0, 100);
        WoodElder = Number("09 - Natural Materials", "Wood after the Elder (%)", 10, "Extra wood.", 0, 100);
        WoodLater = Number("09 - Natural Materials", "Wood per later Forsaken (%)", 5, "For each Forsaken after the Elder.", 0, 100);
        StoneBonus = Number("09 - Natural Materials", "Stone after the Elder (%)", 20, "Extra stone.", 0, 100);
        StoneLater = Number("09 - Natural Materials", "Stone per later Forsaken (%)", 5, "For each Forsaken after the Elder.", 0, 100);
        CoreWoodElder = Number("09 - Natural Materials", "Core wood after the Elder (%)", 20, "Extra core wood.", 0, 100);
        FineWoodElder = Number("09 - Natural Materials", "Fine wood after the Elder (%)", 10, "Extra fine wood.", 0, 100);
        FineWoodYagluth = Number("09 - Natural Materials", "Fine wood after Yagluth (%)", 20, "On top of the Elder's.", 0, 100);
        AshwoodFader = Number("09 - Natural Materials", "Ashwood after Fader (%)", 10, "Extra ashwood.", 0, 100);
        // Worked from the description: a 125% bonus gives one extra copy plus a 25% chance of a
        // second, with this cap applied on top.
        MaterialMaxExtra = Number("09 - Natural Materials", "Max extra drops per item", 4, "Each dropped item rolls bonus % / 100 extra copies (the fraction as a chance), up to this.", 0, 20);
        FishYieldBonus = Number("10 - Fishing", "Fish bonus after biome Forsaken (%)", 15, "Bonus for that biome's native fish. Later Forsaken add their share (section 11).", 0, 100);
        FishBonusCap = Number("10 - Fishing", "Fish bonus cap (%)", 80, "Highest total fish bonus.", 0, 200);
        FishExtraCatch = Toggle("10 - Fishing", "Extra fish per catch", true, "Rod catch: bonus % chance of one more fish of the same quality.");
        // Per the description, a 10% bonus on a cap of 3 would round to nothing, so the cap still
        // rises by at least 1.
        FishSpawnBoost = Toggle("10 - Fishing", "More fish", true, "Spawn chance and spawn rate x (1 + bonus); population cap + bonus % (at least +1).");
        FishQualityBoost = Toggle("10 - Fishing", "Better fish", true, "Higher-quality roll chance + quality factor x bonus (percentage points).");
        FishQualityFactor = Number("10 - Fishing", "Quality factor (%)", 35, "See Better fish.", 0, 200);
        // This factor drives the geometric series in the Forsaken yield descriptions above. At
        // 100% each later Forsaken would add the full previous share.
        LaterFactor = Number("11 - Forsaken Shares", "Later Forsaken share (%)", 50, "Stars, harvest chance, fishing and later-Forsaken yields: each later Forsaken adds this share of the previous one.", 0, 100);
        // By its description, the share applies while a biome's own Forsaken is still alive.
        SkippedFactor = Number("11 - Forsaken Shares", "Unconquered biome share (%)", 15, "Share of later Forsaken bonuses a biome gets while its own Forsaken lives.", 0, 100);
        // Section 13 is bound here and section 12 after it. Section 12's only entry is bound
        // without an Order, so it does not touch the NextOrder counter.
        SleepXpShare = Number("13 - Sleep", "Sleep bonus (%)", 20, "Waking up from sleep adds this share of the XP each skill earned in the last day, then starts over. 0 turns it off.", 0, 100);
        SleepWindow = Number("13 - Sleep", "Full value (game hours)", 24, "XP earned this recently before falling asleep counts fully. A game day is 24 hours.", 1, 72);
        // The minimum of 0.5 keeps the half-life above zero. Per the description, XP earned 26
        // hours before sleep counts half with the defaults.
        SleepHalfLife = Number("13 - Sleep", "Fading, half-life (game hours)", 2, "Older XP counts half as much for every this many hours beyond.", .5f, 24);
        // Also bound directly and left out of Sync, so diagnostics stay a local choice on every
        // machine.
        Diagnostics = Config.Bind("12 - Diagnostics", "Enable diagnostics", false, "Writes BepInEx/Aldr-Diagnostics.log. Local, not synced.");
        // Writes the file once, after all entries exist, because SaveOnConfigSet was turned off at
        // the start of Awake. Saving is then switched back on so later edits persist at once.
        Config.Save();
        Config.SaveOnConfigSet = true;
        // Started before patching so that patch failures below can already be logged to the
        // diagnostics file.
        AldrDiagnostics.Start(Logger);
        // Created after diagnostics start, so any patch error can already be logged.
        _harmony = new Harmony(Guid);
        try
        {
            // Every type in this assembly is patched on its own, so a type whose patch throws is
            // logged and skipped and the rest still load.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // A type without Harmony patch attributes yields no patches here, so looping over
                // every type in the assembly is harmless for non-patch classes.
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception error) { AldrDiagnostics.Log("PATCH_FAILED", type.FullName + ": " + error); Logger.LogError("Patch failed for " + type.FullName + ": " + error.Message); }
            }
            // Runs only after the patch loop has finished, so it sees the final set of applied
            // patches.
            AldrPatchAudit.Check();
            // Settings and Flush run inside the outer try, so an exception from them is logged as
            // PATCH_FATAL rather than escaping Awake.
            AldrDiagnostics.Settings();
            AldrDiagnostics.Flush();
        }
        catch (Exception error) { AldrDiagnostics.Log("PATCH_FATAL", error.ToString()); Logger.LogError(error); }
        // This runs even after a PATCH_FATAL was caught, so the loaded message alone does not
        // prove that patching succeeded.
        Logger.LogInfo(Name + " " + Version + " loaded. Diagnostic file in BepInEx.");
    }

    /// <summary>
    /// Gives each entry a descending Order within its section, so the configuration manager lists
    /// entries in the order they are bound here.
    /// </summary>
    private int NextOrder(string section)
    {
        // A section change resets the counter to 1000. Sections therefore have to be bound in one
        // run each: returning to an earlier section restarts at 1000 and collides with the orders
        // already handed out there.
        if (section != orderSection) { orderSection = section; order = 1000; }
        // Post-decrement: the first entry of a section gets 1000, the next 999, and so on.
        return order--;
    }

    /// <summary>
    /// Binds a bool entry under the next display order of its section and registers it with Sync,
    /// so it follows the server while locked.
    /// </summary>
    private ConfigEntry<bool> Toggle(string section, string label, bool value, string description)
    {
        // Toggles get no value range, because a bool has only its two values.
        var entry = Config.Bind(section, label, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = NextOrder(section) }));
        Sync.AddConfigEntry(entry).SynchronizedConfig = true;
        return entry;
    }
    /// <summary>
    /// Binds a float entry with a min..max range and registers it with Sync. The integer defaults
    /// passed by callers convert to float.
    /// </summary>
    private ConfigEntry<float> Number(string section, string label, float value, string description, float min, float max)
    {
        // The range lets BepInEx clamp values from the file or the manager to min..max. For
        // example, Star chance cap is kept within 0 to 100.
        var entry = Config.Bind(section, label, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { Order = NextOrder(section) }));
        Sync.AddConfigEntry(entry).SynchronizedConfig = true;
        return entry;
    }
    /// <summary>
    /// The null-conditional guards the case where Awake threw before _harmony was assigned.
    /// </summary>
    private void OnDestroy() { AldrDiagnostics.Close(); _harmony?.UnpatchSelf(); }
}
