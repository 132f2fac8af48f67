/*
 * Registers the add-on with BepInEx, binds every option to the config file and registers the
 * shared ones with ServerSync so a server can push its values to clients, then applies every
 * Harmony patch class in the assembly. Awake runs in a fixed order: saved values are moved between
 * keys, all entries are bound with saving suspended, the file is written once, diagnostics start,
 * and only then are types patched one by one. The bound entries live in static fields that other
 * code reads directly, alongside the nested gate properties On, XpOn, RewardsOn and ChallengeOn.
 * OnDestroy closes diagnostics and removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;

namespace MellaTor
{
    /// <summary>
    /// BepInEx creates this component once. Its static config fields stay null until Awake has run
    /// BindSettings, so any code that reads them must only run after the plugin has loaded.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// One identifier names the plugin, the ServerSync channel and the Harmony instance, so
        /// UnpatchSelf in OnDestroy removes exactly the patches applied in Awake.
        /// </summary>
        public const string Guid = "ravn.valheim.heimvoxtr";
        public const string Name = "Ravn's Aldr";
        /// <summary>
        /// Also passed to ServerSync as both the current and the minimum required version, so a
        /// peer running an older version fails the version check.
        /// </summary>
        public const string Version = "1.4.0";

        /// <summary>
        /// ModRequired makes ServerSync expect the add-on on both sides. An entry follows the
        /// server only after it is passed through Toggle or Number, which register it here.
        /// </summary>
        private static readonly ConfigSync Sync = new ConfigSync(Guid)
        {
            DisplayName = Name, CurrentVersion = Version, MinimumRequiredVersion = Version, ModRequired = true
        };

        /// <summary>
        /// Kept so OnDestroy can unpatch. It stays null if Awake throws before the Harmony instance
        /// is created.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Static so that patches can read them without a plugin reference. Each field is assigned
        /// exactly once in BindSettings. ShowSkillBonuses and Diagnostics are bound without Sync,
        /// so each machine keeps its own value.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, Lock, XpEnabled, ShowSkillBonuses, LocationXp, CatchUp, ExpeditionEnabled, XpChallenge, HitXp, Rewards, SleepBonusOn, Stars, StarLimits, NightStar, GroupLeaders, StarLooksOn, Forage, Materials, FishYields, DurabilityOn, KnockbackOn, FishExtraCatch, FishSpawnBoost, FishQualityBoost, KnockbackPlayers, KnockbackCreatures, Diagnostics;

        /// <summary>
        /// Strength entries are percentages from 0 to 300 with a default of 100. The ones kept as
        /// fields are read directly; the rest exist only as locals handed into Scaled instances.
        /// </summary>
        internal static ConfigEntry<float> ChallengeStrength, HitXpStrength, RewardsStrength, StarLimitStrength, StarLooksStrength, DurabilityStrength, KnockbackStrength;

        /// <summary>
        /// Each Scaled is built from a numeric entry, the feature toggle it belongs to and, for
        /// most, a strength entry. SleepXpShare and XpProgressionStrength get null in place of a
        /// strength.
        /// </summary>
        internal static Scaled XpProgressionStrength, XpCatchUpBonus, XpWeaponTransfer, ExpeditionPerMinute, ExpeditionCurve, XpStarBonus, RaidBonus,
            SleepXpShare, StarBonus, ForageBonus, VeteranForage, MushroomBlackForestPremium, ThistleSwampElderPremium,
            ThistleSwampBonemassPremium, MaterialBonus, VeteranMaterials, StoneBonus, StoneLater, WoodEikthyr, WoodElder,
            WoodLater, CoreWoodElder, FineWoodElder, FineWoodYagluth, AshwoodFader, FishYieldBonus;

        /// <summary>
        /// Plain numbers with no toggle or strength attached. Number gives each one an
        /// AcceptableValueRange, so BepInEx clamps out-of-range values; for example, a Threshold
        /// per tier of 50 in the file becomes 20.
        /// </summary>
        internal static ConfigEntry<float> ForageCap, LaterFactor, SkippedFactor, StarCap, ForageMaxExtra,
            MaterialMaxExtra, FishQualityFactor, FishBonusCap, XpProgressShare, XpRewardLocationShare,
            XpCatchUpBase, XpCatchUpPerTier, XpTransferShare, XpTransferMinimum, ExpeditionCredit, ExpeditionRoamRadius,
            ExpeditionRoamMinutes, ExpeditionSailShare, ExpeditionBaseDecay, ExpeditionBaseDoubling, ExpeditionIdleDecay, ExpeditionIdleGrace, XpExtrasCap, XpExtrasCapRanged, XpCombatStrength,
            XpComboStep, XpCounterBonus, XpBlockStagger, XpSneakBonus, XpCookingFood, XpTravelBonus,
            XpRecipeIngredient, KillXp, KillXpPerBiome, SneakKillXp, SummonKillShare, TreeXp, DepositXp, FishXp, FishXpPerQuality,
            XpParryStrength, XpDodgeStrength, BarrierXp, FirstDishXp, CropXp, SleepWindow, SleepHalfLife, ArmorWear, ArmorWearCap, CapeShare, BlockWear, BlockWearCap, KnockbackVanillaPoint;

        /// <summary>
        /// Only this section's entries are shown as non-advanced; Attributes flags every other
        /// section as advanced.
        /// </summary>
        private const string General = "01 - General";
        /// <summary>
        /// NextOrder uses these two fields to hand out 1000, 999, 998 and so on within one section,
        /// restarting at 1000 whenever the section changes. A section's entries must therefore be
        /// bound in one unbroken run. Returning to a section after another would restart its
        /// numbers and scramble the display order.
        /// </summary>
        private string orderSection;
        private int order;

        /// <summary>
        /// MoveSavedValues, called first inside BindSettings, has to run before the first Bind so
        /// that BepInEx picks up the moved values. With SaveOnConfigSet off, binding a hundred or
        /// so entries does not rewrite the file each time. The single Save then writes every entry
        /// and leaves out the keys that were moved. Saving is switched back on so later edits
        /// persist at once.
        /// </summary>
        private void Awake()
        {
            Config.SaveOnConfigSet = false;
            BindSettings();
            Config.Save();
            Config.SaveOnConfigSet = true;
            // Started before patching so that PATCH_FAILED records from the loop below are
            // captured.
            AldrDiagnostics.Start(Logger);
            _harmony = new Harmony(Guid);
            try
            {
                // Each type is patched inside its own try. A failing patch class is logged to both
                // diagnostics and the BepInEx log and then skipped, while the remaining types are
                // still patched.
                foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
                    try { _harmony.CreateClassProcessor(type).Patch(); }
                    catch (System.Exception e) { AldrDiagnostics.Log("PATCH_FAILED", type.FullName + ": " + e); Logger.LogError("Patch failed for " + type.FullName + ": " + e.Message); }
                // The audit, settings dump and flush run only when the loop completes. An
                // exception while listing types or in these calls goes to the outer catch as
                // PATCH_FATAL and skips whatever follows it.
                AldrPatchAudit.Check();
                AldrDiagnostics.Settings();
                AldrDiagnostics.Flush();
            }
            catch (System.Exception e) { AldrDiagnostics.Log("PATCH_FATAL", e.ToString()); Logger.LogError(e); }
            // Logged in every case, even after a fatal patch error.
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        /// <summary>
        /// The null check covers an Awake that threw before the Harmony instance existed.
        /// </summary>
        private void OnDestroy() { AldrDiagnostics.Close(); _harmony?.UnpatchSelf(); }
        /// <summary>
        /// The gates nest, and each one includes the master switch. Example: Enable Aldr on,
        /// Experience off and Rewards on gives RewardsOn false, because XpOn is already false.
        /// </summary>
        internal static bool On => Enabled.Value;
        internal static bool XpOn => Enabled.Value && XpEnabled.Value;
        internal static bool RewardsOn => XpOn && Rewards.Value;
        internal static bool ChallengeOn => XpOn && XpChallenge.Value;

        /// <summary>
        /// Binds in display order. Each feature's strength entry is bound in General right after
        /// its toggle and kept in a local, which the detail sections further down reuse to build
        /// their Scaled values. Those locals must therefore stay above their uses.
        /// </summary>
        private void BindSettings()
        {
            MoveSavedValues();
            Enabled = Toggle(General, "Enable Aldr", true, "Master switch.");
            Lock = Toggle(General, "Lock server configuration", true, "Clients use the server's settings.");
            // With Lock on, ServerSync makes clients use the server's values for every synced
            // entry. The lock entry is registered here rather than through Sync.AddConfigEntry.
            Sync.AddLockingConfigEntry(Lock);
            XpEnabled = Toggle(General, "Experience", true, "Everything that changes XP: location, catch-up, Expedition, challenge, hit XP, rewards and sleep.");
            // Bound directly rather than through Toggle, so it is never registered with Sync and
            // stays per client. It still takes the next General order number and is not marked
            // advanced.
            ShowSkillBonuses = Config.Bind(General, "XP bonuses on the skills page", true,
                new ConfigDescription("Shows your current XP bonus on the skills page: the bonus every skill gets at the top, and each skill's extra next to its level. Local, not synced.",
                    null, new ConfigurationManagerAttributes { Order = NextOrder(General) }));
            LocationXp = Toggle(General, "Location XP", true, "More XP in harder biomes. Details in section 02.");
            var progressionStrength = Strength("Location XP", "100 = +10% in the Black Forest up to +135% in the Ashlands.");
            CatchUp = Toggle(General, "Catch-up", true, "Skills that lag behind your progress or your best weapon level faster. Details in section 03.");
            var catchupStrength = Strength("Catch-up", "Scales both bonuses.");
            ExpeditionEnabled = Toggle(General, "Expedition", true, "An XP bonus that grows while you adventure away from bases. Details in section 04.");
            var expeditionStrength = Strength("Expedition", "Scales how fast the bonus grows.");
            XpChallenge = Toggle(General, "Challenge XP", true, "Star, raid and action bonuses. Never against bosses. Details in section 05.");
            ChallengeStrength = Strength("Challenge XP", "Scales all of them.");
            HitXp = Toggle(General, "Hit XP", true, "Every enemy a swing hits gives XP, and a critical hit or a hit on a weakness gives more, by how much more it hurt.");
            HitXpStrength = Strength("Hit XP", "Scales what critical hits and weaknesses add.");
            Rewards = Toggle(General, "Rewards", true, "Flat XP for accomplishments. Never for bosses. Details in section 06.");
            RewardsStrength = Strength("Rewards", "Scales all of them.");
            SleepBonusOn = Toggle(General, "Sleep bonus", true, "Waking up from sleep adds a share of the XP each skill earned in the last day. Details in section 13.");
            // Sits in General but has no strength entry. The value ranges from 0 to 100, and the
            // Scaled ties it to the Sleep bonus toggle.
            SleepXpShare = new Scaled(Number(General, "Sleep bonus (%)", 20, "The share, then the day starts over. 0 turns it off.", 0, 100), SleepBonusOn, null);

            Stars = Toggle(General, "Creature stars", true, "Conquered biomes have more starred creatures. Details in section 07.");
            var starStrength = Strength("Creature stars", "Scales the added star chance.");
            StarLimits = Toggle(General, "Higher star limits", true, "A biome's creatures can roll one more star for its Forsaken and every later one you defeat. Needs Creature stars.");
            StarLimitStrength = Strength("Higher star limits", "Stars per Forsaken: 100 = one, 50 = one for every second.");
            NightStar = Toggle(General, "Night star", true, "One more star can roll at night. Needs Creature stars.");
            GroupLeaders = Toggle(General, "Group leaders", true, "The leader of a group of two or more has one star more. Needs Creature stars.");
            StarLooksOn = Toggle(General, "Star looks", true, "Creatures with more stars than Valheim has looks for grow further with each one and get a colour per star.");
            StarLooksStrength = Strength("Star looks", "Scales how much bigger each of those stars makes them. Below 100 it also fades the colours.");
            Forage = Toggle(General, "Wild foraging", true, "Wild plants of conquered biomes give more. Details in section 08.");
            var forageStrength = Strength("Wild foraging", "Scales the harvest chance and the yield.");
            Materials = Toggle(General, "Natural materials", true, "Trees, rocks and deposits give more as you defeat Forsaken. Details in section 09.");
            var materialStrength = Strength("Natural materials", "Scales all yields.");
            FishYields = Toggle(General, "Wild fishing", true, "More and better fish in conquered biomes. Details in section 10.");
            var fishStrength = Strength("Wild fishing", "Scales the fish bonus.");
            DurabilityOn = Toggle(General, "Durability", true, "Armor and shields wear by how hard you were hit. Details in section 14.");
            DurabilityStrength = Strength("Durability", "Scales armor and block wear.");
            KnockbackOn = Toggle(General, "Knockback", true, "A hit knocks back by how much of the target's maximum health it takes: 50% as in vanilla, less below that, up to twice as far. Details in section 15.");
            KnockbackStrength = Strength("Knockback", "Scales the push.");

            // The Location XP strength entry is itself the scaled value here. It is tied to the
            // LocationXp toggle and has no separate strength.
            XpProgressionStrength = new Scaled(progressionStrength, LocationXp, null);
            XpProgressShare = Number("02 - Location XP", "Progress biome share (%)", 20, "Share of your progress biome's bonus (the biome after your last Forsaken) you get everywhere.", 0, 100);
            XpRewardLocationShare = Number("02 - Location XP", "Reward location share (%)", 50, "Share of the location bonus that flat rewards get.", 0, 100);
            // Catch-up and the combat transfer share one strength entry. Following the formulas in
            // the descriptions with default values at tier 3, the threshold is 8 + 6 x 3 = 26, so
            // a skill at 13 gets 15% x (26 - 13) / 26 = 7.5%.
            XpCatchUpBonus = new Scaled(Number("03 - Catch-up", "Catch-up bonus (%)", 15, "Skills below the threshold: bonus x (threshold - skill) / threshold.", 0, 100), CatchUp, catchupStrength);
            XpCatchUpBase = Number("03 - Catch-up", "Threshold base", 8, "Threshold = base + per tier x tier (Meadows 1, Black Forest 2, ...).", 0, 100);
            XpCatchUpPerTier = Number("03 - Catch-up", "Threshold per tier", 6, "See threshold base.", 0, 20);
            XpWeaponTransfer = new Scaled(Number("03 - Catch-up", "Combat transfer bonus (%)", 100, "Combat skills below the transfer threshold: bonus x (threshold - skill) / threshold. The larger of this and catch-up applies.", 0, 300), CatchUp, catchupStrength);
            XpTransferShare = Number("03 - Catch-up", "Transfer threshold (% of best)", 75, "Threshold = this share of your best combat skill.", 0, 100);
            XpTransferMinimum = Number("03 - Catch-up", "Transfer minimum best skill", 20, "Transfer starts once your best combat skill reaches this.", 0, 100);
            // The overload that takes a toggle and a strength wraps the entry in a Scaled. Only
            // the two growth rates follow Expedition strength; the credit, roam, sail and decay
            // settings below are plain numbers. With defaults, 16 minutes give 0.3 x 16 + 0.067 x
            // 16^1.5 = 4.8 + 4.29, about 9.1%.
            ExpeditionPerMinute = Number("04 - Expedition", "Linear growth (% per minute)", 0.3f, "Bonus = linear x T + curve x T^1.5, T = expedition minutes.", 0, 5, ExpeditionEnabled, expeditionStrength);
            ExpeditionCurve = Number("04 - Expedition", "Curve growth (% per minute^1.5)", 0.067f, "See linear growth.", 0, 1, ExpeditionEnabled, expeditionStrength);
            ExpeditionCredit = Number("04 - Expedition", "Credit per XP gain (s)", 30, "Each XP gain adds the time since the previous one, up to this.", 1, 120);
            ExpeditionRoamRadius = Number("04 - Expedition", "Roam distance (m)", 20, "Grows only while you move this far within the roam time.", 0, 200);
            ExpeditionRoamMinutes = Number("04 - Expedition", "Roam time (min)", 6, "See roam distance.", 1, 30);
            ExpeditionSailShare = Number("04 - Expedition", "Sailing pace (%)", 20, "Growth while sailing at 2 m/s or more, relative to normal.", 0, 100);
            ExpeditionBaseDecay = Number("04 - Expedition", "Decay at a base, start (min per min)", 0.1f, "Expedition minutes lost per minute when you arrive at a base. It speeds up the longer you stay: quick visits home cost almost nothing, long stays use it up. Resting doubles it.", 0, 20);
            ExpeditionBaseDoubling = Number("04 - Expedition", "Decay at a base, doubling time (s)", 45, "How often the decay at a base doubles while you stay.", 5, 600);
            ExpeditionIdleDecay = Number("04 - Expedition", "Idle decay (min per min)", 0.5f, "Expedition minutes lost per minute away from bases without XP. Resting doubles it.", 0, 20);
            ExpeditionIdleGrace = Number("04 - Expedition", "Idle grace (s)", 90, "Time without XP before idle decay starts. Halved while resting.", 0, 600);
            // Only the star and raid bonuses are tied to Challenge XP and its strength. The caps
            // and action extras that follow are plain numbers.
            XpStarBonus = Number("05 - Challenge XP", "Star bonus (% per star)", 25, "Combat and dodge XP per star.", 0, 200, XpChallenge, ChallengeStrength);
            RaidBonus = Number("05 - Challenge XP", "Raid bonus (%)", 50, "Combat XP multiplier against raiders while you're inside the raid.", 0, 300, XpChallenge, ChallengeStrength);
            XpExtrasCap = Number("05 - Challenge XP", "Extras cap (%)", 60, "Cap for all action extras together.", 0, 300);
            XpExtrasCapRanged = Number("05 - Challenge XP", "Extras cap, ranged (%)", 75, "Cap for bows and crossbows.", 0, 300);
            XpCombatStrength = Number("05 - Challenge XP", "Danger and aim strength (%)", 100, "Scales danger (+10% same biome as your last conquered, +4% per biome beyond, max 18%) and aim bonuses.", 0, 300);
            XpComboStep = Number("05 - Challenge XP", "Combo bonus (% per step)", 12, "Per landed chain step, up to 3 steps.", 0, 50);
            XpCounterBonus = Number("05 - Challenge XP", "Counter bonus (%)", 6, "First hit within 2.25 s of a parry or perfect dodge.", 0, 50);
            XpBlockStagger = Number("05 - Challenge XP", "Block stagger bonus (%)", 40, "Times the share of your stagger bar the blocked hit filled.", 0, 100);
            XpSneakBonus = Number("05 - Challenge XP", "Sneak bonus (%)", 35, "Sneaking near unaware enemies.", 0, 100);
            XpCookingFood = Number("05 - Challenge XP", "Cooking food bonus (%)", 50, "Times (health + stamina + eitr - 40) / 120 of the dish, max 1.", 0, 100);
            XpTravelBonus = Number("05 - Challenge XP", "Travel bonus (%)", 40, "Run, Swim and Ride at steady straight-line progress.", 0, 100);
            XpRecipeIngredient = Number("05 - Challenge XP", "Recipe bonus (% per ingredient type)", 2.5f, "Crafting, cooking and placing pieces, max 12%. Upgrades +3.5%.", 0, 10);
            // None of the reward values is wrapped in Scaled, so RewardsStrength stays a separate
            // field next to them.
            KillXp = Number("06 - Rewards", "Kill XP", 2.5f, "Creature of your last conquered biome. Halved per biome older; +1 per biome beyond (max +3). +50% per star.", 0, 20);
            KillXpPerBiome = Number("06 - Rewards", "Kill XP per biome beyond", 1, "See kill XP.", 0, 10);
            SneakKillXp = Number("06 - Rewards", "Sneak attack kill XP", 3, "Sneak XP, crouched against an unaware target. Halved per biome older.", 0, 20);
            SummonKillShare = Number("06 - Rewards", "Summon kill share (%)", 60, "Of a kill; full if you fought in the last 20 s.", 0, 100);
            TreeXp = Number("06 - Rewards", "Tree felled XP", 2, "Plus the tool tier the tree needs.", 0, 20);
            DepositXp = Number("06 - Rewards", "Deposit XP", 4, "Regional deposits: plus tool tier. Per chunk: this / (2 x sqrt(chunks)); mined out: this again.", 0, 20);
            FishXp = Number("06 - Rewards", "Fish caught XP", 3, "Rod catches.", 0, 20);
            FishXpPerQuality = Number("06 - Rewards", "Fish XP per quality", 1.5f, "Per quality level above 1.", 0, 10);
            XpParryStrength = Number("06 - Rewards", "Parry XP strength (%)", 100, "Parry XP = 0.15 x (1 + 9 x stagger^4) x (0.2 + 0.8 x hit size) x this.", 0, 300);
            XpDodgeStrength = Number("06 - Rewards", "Perfect dodge XP strength (%)", 100, "Streak XP = 0.05 per dodge in the streak (max 0.3) x this.", 0, 300);
            BarrierXp = Number("06 - Rewards", "Barrier XP", 4, "Blood Magic, per unskilled barrier's worth of damage absorbed.", 0, 20);
            FirstDishXp = Number("06 - Rewards", "First station dish XP", 2, "Cooking.", 0, 20);
            CropXp = Number("06 - Rewards", "Crop harvested XP", 0.5f, "Farming.", 0, 10);
            // Stars and their strength gate only the added chance; StarCap is a plain number from
            // 0 to 100. Following the description's formula, a 10% base chance with 8 pp becomes
            // 10 + 8 x 10 / 10 = 18%.
            StarBonus = new Scaled(Number("07 - Creature Stars", "Star chance after biome Forsaken (pp)", 8, "Added to the star chance of that biome's creatures, scaled with world difficulty: chance + this x chance / 10%.", 0, 40), Stars, starStrength);
            StarCap = Number("07 - Creature Stars", "Star chance cap (%)", 95, "Highest star chance after the bonus.", 0, 100);
            ForageBonus = new Scaled(Number("08 - Foraging", "Harvest chance after biome Forsaken (pp)", 25, "Added to the bonus harvest chance of that biome's wild plants.", 0, 100), Forage, forageStrength);
            ForageCap = Number("08 - Foraging", "Bonus harvest chance cap (%)", 80, "Highest total bonus harvest chance, Farming skill included.", 0, 100);
            // The cap here is 200 rather than 100. ForageMaxExtra below is a separate plain limit
            // on items per pick.
            VeteranForage = new Scaled(Number("08 - Foraging", "Yield after later Forsaken (%)", 20, "Extra items per pick from the first Forsaken killed after the plant's own; each further one adds the later share of the previous (20, 10, 5...: max about 40).", 0, 200), Forage, forageStrength);
            MushroomBlackForestPremium = new Scaled(Number("08 - Foraging", "Black Forest mushrooms (pp)", 8, "Extra harvest chance after the Elder.", 0, 50), Forage, forageStrength);
            ThistleSwampElderPremium = new Scaled(Number("08 - Foraging", "Swamp thistle after the Elder (pp)", 10, "Extra harvest chance for thistle picked in the Swamp.", 0, 50), Forage, forageStrength);
            ThistleSwampBonemassPremium = new Scaled(Number("08 - Foraging", "Swamp thistle after Bonemass (pp)", 7.5f, "Further Swamp thistle harvest chance.", 0, 50), Forage, forageStrength);
            ForageMaxExtra = Number("08 - Foraging", "Max extra items per pick", 12, "Cap for the later-Forsaken yield.", 0, 50);
            // Material always uses the Materials toggle and a minimum of 0, with a maximum of 100
            // unless one is given. VeteranMaterials is the only entry raised to 200.
            MaterialBonus = Material("09 - Natural Materials", "Regional yield after biome Forsaken (%)", 10, "Copper, tin, iron, silver, obsidian, tar and other regional materials of that biome.", materialStrength);
            VeteranMaterials = Material("09 - Natural Materials", "Regional yield after later Forsaken (%)", 25, "From the first Forsaken killed after their biome's own; each further one adds the later share of the previous (25, 12.5...: max about 50).", materialStrength, 200);
            WoodEikthyr = Material("09 - Natural Materials", "Wood after Eikthyr (%)", 10, "Extra wood.", materialStrength);
            WoodElder = Material("09 - Natural Materials", "Wood after the Elder (%)", 10, "Extra wood.", materialStrength);
            WoodLater = Material("09 - Natural Materials", "Wood per later Forsaken (%)", 5, "For each Forsaken after the Elder.", materialStrength);
            StoneBonus = Material("09 - Natural Materials", "Stone after the Elder (%)", 20, "Extra stone.", materialStrength);
            StoneLater = Material("09 - Natural Materials", "Stone per later Forsaken (%)", 5, "For each Forsaken after the Elder.", materialStrength);
            CoreWoodElder = Material("09 - Natural Materials", "Core wood after the Elder (%)", 20, "Extra core wood.", materialStrength);
            FineWoodElder = Material("09 - Natural Materials", "Fine wood after the Elder (%)", 10, "Extra fine wood.", materialStrength);
            FineWoodYagluth = Material("09 - Natural Materials", "Fine wood after Yagluth (%)", 20, "On top of the Elder's.", materialStrength);
            AshwoodFader = Material("09 - Natural Materials", "Ashwood after Fader (%)", 10, "Extra ashwood.", materialStrength);
            MaterialMaxExtra = Number("09 - Natural Materials", "Max extra drops per item", 4, "Each dropped item rolls bonus % / 100 extra copies (the fraction as a chance), up to this.", 0, 20);
            // The fish bonus follows Wild fishing strength. The three toggles below are plain
            // synced bools that are not wrapped in Scaled, and the cap is a separate number that
            // goes up to 200.
            FishYieldBonus = new Scaled(Number("10 - Fishing", "Fish bonus after biome Forsaken (%)", 15, "Bonus for that biome's native fish. Later Forsaken add their share (section 11).", 0, 100), FishYields, fishStrength);
            FishBonusCap = Number("10 - Fishing", "Fish bonus cap (%)", 80, "Highest total fish bonus.", 0, 200);
            FishExtraCatch = Toggle("10 - Fishing", "Extra fish per catch", true, "Rod catch: bonus % chance of one more fish of the same quality.");
            FishSpawnBoost = Toggle("10 - Fishing", "More fish", true, "Spawn chance and spawn rate x (1 + bonus); population cap + bonus % (at least +1).");
            FishQualityBoost = Toggle("10 - Fishing", "Better fish", true, "Higher-quality roll chance + quality factor x bonus (percentage points).");
            FishQualityFactor = Number("10 - Fishing", "Quality factor (%)", 35, "See Better fish.", 0, 200);
            // These shares are plain percentages read across several sections. At 50%, a star
            // bonus of 8 pp is followed by 4, then 2, so its total approaches 16.
            LaterFactor = Number("11 - Forsaken Shares", "Later Forsaken share (%)", 50, "Stars, harvest chance, fishing and later-Forsaken yields: each later Forsaken adds this share of the previous one.", 0, 100);
            SkippedFactor = Number("11 - Forsaken Shares", "Unconquered biome share (%)", 15, "Share of later Forsaken bonuses a biome gets while its own Forsaken lives.", 0, 100);
            // Bound directly, like the skills page toggle: it is not synced, and it is the only
            // advanced entry built outside Attributes. NextOrder still starts this section at
            // 1000.
            Diagnostics = Config.Bind("12 - Diagnostics", "Enable diagnostics", false, new ConfigDescription("Writes BepInEx/Aldr-Diagnostics.log. Local, not synced.", null, new ConfigurationManagerAttributes { Order = NextOrder("12 - Diagnostics"), IsAdvanced = true }));
            // Both are floats with fractional ranges: the window runs from 1 to 72 game hours and
            // the half-life from 0.5 to 24.
            SleepWindow = Number("13 - Sleep", "Full value (game hours)", 24f, "XP earned this recently before falling asleep counts fully. A game day is 24 hours.", 1f, 72f);
            SleepHalfLife = Number("13 - Sleep", "Fading, half-life (game hours)", 2f, "Older XP counts half as much for every this many hours beyond.", 0.5f, 24f);
            // None of the five durability numbers is wrapped in Scaled; DurabilityStrength stays a
            // separate field.
            ArmorWear = Number("14 - Durability", "Armor wear (points)", 100f, "Durability a hit for your whole maximum health would cost, shared between the armor pieces. Half the health, half the wear.", 0f, 500f);
            ArmorWearCap = Number("14 - Durability", "Armor wear cap (points)", 65f, "Most a single hit can cost.", 0f, 500f);
            CapeShare = Number("14 - Durability", "Cape share (%)", 2f, "How much of it the cape takes while you wear other armor.", 0f, 100f);
            BlockWear = Number("14 - Durability", "Block wear (points)", 45f, "Durability that blocking a hit of your whole maximum health would cost the shield or weapon.", 0f, 500f);
            BlockWearCap = Number("14 - Durability", "Block wear cap (points)", 35f, "Most a single block can cost.", 0f, 500f);
            // The two target toggles are separate entries from KnockbackOn. The vanilla point is
            // limited to 10 to 100% of maximum health.
            KnockbackPlayers = Toggle("15 - Knockback", "Players", true, "Hits on players.");
            KnockbackCreatures = Toggle("15 - Knockback", "Creatures", true, "Hits on creatures.");
            KnockbackVanillaPoint = Number("15 - Knockback", "Vanilla point (% of max health)", 50, "A hit that takes this much pushes as in vanilla. Below and above it changes in proportion.", 10f, 100f);
        }

        // Settings kept in the old sections; Config.Save writes the file back without them
        private void MoveSavedValues()
        {
            // OrphanedEntries holds values from the file that no Bind has claimed yet, and it is
            // read by reflection. If the property is missing or has another type, saved is null
            // and nothing is moved.
            var saved = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?
                .GetValue(Config, null) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
            if (saved == null) return;
            // Each call moves one key into General. For example, a saved Location bonus strength
            // (%) in section 02 becomes Location XP strength (%), the key that Strength("Location
            // XP") binds.
            Move(saved, "02 - Location XP", "Location bonus strength (%)", "Location XP strength (%)");
            Move(saved, "04 - Expedition", "Expedition", "Expedition");
            Move(saved, "05 - Challenge XP", "Challenge XP", "Challenge XP");
            Move(saved, "06 - Rewards", "Rewards", "Rewards");
            Move(saved, "13 - Sleep", "Sleep bonus (%)", "Sleep bonus (%)");
        }

        /// <summary>
        /// Does nothing when the key in the other section was never saved. Otherwise that key is
        /// always removed, so Save no longer writes it, but a value already saved under the new key
        /// wins and the moved one is dropped.
        /// </summary>
        private static void Move(System.Collections.Generic.Dictionary<ConfigDefinition, string> saved, string section, string key, string newKey)
        {
            var old = new ConfigDefinition(section, key);
            if (!saved.TryGetValue(old, out var value)) return;
            saved.Remove(old);
            var moved = new ConfigDefinition(General, newKey);
            if (!saved.ContainsKey(moved)) saved[moved] = value;
        }

        /// <summary>
        /// Example: Enable Aldr gets 1000 and the Lock entry 999, and so on down through General.
        /// Then Progress biome share, the first entry of section 02, gets 1000 again.
        /// </summary>
        private int NextOrder(string section)
        {
            if (section != orderSection) { orderSection = section; order = 1000; }
            return order--;
        }

        /// <summary>
        /// Every section other than General is marked advanced, so ConfigurationManager hides it
        /// until advanced settings are shown.
        /// </summary>
        private ConfigurationManagerAttributes Attributes(string section) => new ConfigurationManagerAttributes { Order = NextOrder(section), IsAdvanced = section != General };

        /// <summary>
        /// Binds and registers with Sync in one step. SynchronizedConfig = true makes the entry
        /// follow the server's value while Lock is on.
        /// </summary>
        private ConfigEntry<bool> Toggle(string section, string label, bool value, string description)
        {
            var entry = Config.Bind(section, label, value, new ConfigDescription(description, null, Attributes(section)));
            Sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Works like Toggle but attaches an AcceptableValueRange, so BepInEx clamps values from
        /// the file or the manager into min..max.
        /// </summary>
        private ConfigEntry<float> Number(string section, string label, float value, string description, float min, float max)
        {
            var entry = Config.Bind(section, label, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), Attributes(section)));
            Sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Used for entries that belong to a feature: the result carries both the feature's toggle
        /// and its strength.
        /// </summary>
        private Scaled Number(string section, string label, float value, string description, float min, float max, ConfigEntry<bool> on, ConfigEntry<float> strength) => new Scaled(Number(section, label, value, description, min, max), on, strength);
        /// <summary>
        /// Shorthand for the materials section that always passes Materials as the toggle and 0 as
        /// the minimum.
        /// </summary>
        private Scaled Material(string section, string label, float value, string description, ConfigEntry<float> strength, float max = 100) => Number(section, label, value, description, 0, max, Materials, strength);

        /// <summary>
        /// The key is the feature name plus " strength (%)", which matches the General key that
        /// MoveSavedValues targets for Location XP. Default 100, range 0 to 300.
        /// </summary>
        private ConfigEntry<float> Strength(string feature, string description) => Number(General, feature + " strength (%)", 100, description, 0, 300);
    }
}
