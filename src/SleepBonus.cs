/*
 * Banks the local player's skill gains per in-game hour and pays a share of them back as skill
 * experience on waking. A postfix on Skills.RaiseSkill feeds Record, which adds each gain to a
 * ledger keyed by skill and hour index. The SetSleeping patch notes when sleep starts; on waking,
 * WokeUp weighs every banked hour by its age at that start, empties the ledger and hands each
 * skill's total to Grant. Ensure must run before the ledger is used, because it reloads the ledger
 * from the player's custom data whenever the player or world changes, and Save writes it back
 * before each player save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MellaTor {
    /// A share of the skill experience raised while awake is banked per in-game hour and paid back on waking.
    /// Recent hours count in full; older ones fade by a half-life.
    internal static class SleepBonus {
        /// <summary>
        /// Player and world the ledger was last loaded for; Ensure reloads whenever either differs.
        /// </summary>
        private static Player owner;
        private static long worldUid;
        /// <summary>
        /// True while Grant is paying out, so the RaiseSkill calls it makes are not banked again by
        /// Record.
        /// </summary>
        private static bool granting;
        internal static bool Granting { get { return granting; } }

        internal static bool Enabled { get { return Plugin.XpOn && Plugin.SleepXpShare.Value > 0f; } }

        /// One in-game hour, in seconds: a twenty-fourth of the day length.
        private static double HourSeconds {
            // Falls back to a 1800-second day when EnvMan is missing or reports no positive
            // length, giving 1800 / 24 = 75 seconds per hour.
            get { return (EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800) / 24.0; }
        }

        /// ZNet's notion of now, the same clock EnvMan reads.
        private static double Now { get { return ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds(); } }

        private static long WorldUid { get { return ZNet.instance == null ? 0 : ZNet.instance.GetWorldUID(); } }

        /// The weight of an hour on the ledger: within the recent window it counts in full, after that it halves
        /// every half-life.
        private static double Weight(double ageHours) {
            // Example: with a window of 6 and a half-life of 2, an hour aged 4 weighs 1, and one
            // aged 10 weighs 0.5^((10 - 6) / 2) = 0.25.
            double window = Plugin.SleepWindow.Value;
            if (ageHours <= window) return 1.0;
            double halfLife = Mathf.Max(0.1f, Plugin.SleepHalfLife.Value);
            return Math.Pow(0.5, (ageHours - window) / halfLife);
        }

        /// How far back an hour is dropped outright: the recent window plus eight half-lives, at which point the
        /// ledger's weight is under 0.4% and not worth carrying.
        private static double ForgetHours { get { return Plugin.SleepWindow.Value + 8.0 * Mathf.Max(0.1f, Plugin.SleepHalfLife.Value); } }

        /// <summary>
        /// Banks the raw factor passed to RaiseSkill, and the configured share is applied only at
        /// payout. Only the local player's own Skills instance counts, and the None and All values
        /// are skipped.
        /// </summary>
        internal static void Record(Skills skills, Skills.SkillType skill, float factor) {
            // Granting pays through RaiseSkill too; counting that back would pay double.
            if (granting || !Enabled || factor <= 0f || skill == Skills.SkillType.None || skill == Skills.SkillType.All) return;
            if (ZNet.instance == null) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.GetSkills() != skills) return;

            Ensure(player);
            // Hour index from the clock's zero: at 75 seconds an hour, a time of 7600 seconds
            // falls in hour 101.
            long hour = (long)Math.Floor(Now / HourSeconds);
            if (!earned.TryGetValue(skill, out Dictionary<long, float> hours)) earned[skill] = hours = new Dictionary<long, float>();
            hours.TryGetValue(hour, out float banked);
            // The first grant of each fresh hour brings the dead ones with it.
            if (banked == 0f && hours.Count > 0) Forget(hours, hour);
            hours[hour] = banked + factor;
        }

        /// <summary>
        /// Reused by Forget to hold expired keys, because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private static readonly List<long> scratch = new List<long>();

        /// <summary>
        /// Removes, in place, hours more than ForgetHours before currentHour. Example: with
        /// ForgetHours of 22 and current hour 120, hour 97 (23 back) goes and hour 98 (22 back)
        /// stays.
        /// </summary>
        private static void Forget(Dictionary<long, float> hours, long currentHour) {
            double forget = ForgetHours;
            scratch.Clear();
            foreach (KeyValuePair<long, float> entry in hours)
                if (currentHour - entry.Key > forget) scratch.Add(entry.Key);
            foreach (long hour in scratch) hours.Remove(hour);
        }

        /// When the sleep started: banked hours are aged up to then, not to waking. -1 while awake.
        private static double sleptAt = -1;

        internal static void FellAsleep(Player p) {
            if (p != Player.m_localPlayer || ZNet.instance == null) return;
            sleptAt = Now;
        }

        internal static void WokeUp(Player p) {
            if (p != Player.m_localPlayer || ZNet.instance == null) return;
            // sleptAt is -1 after Clear or an earlier wake, and hours are then aged up to now
            // instead.
            double asleepSince = sleptAt >= 0 ? sleptAt : Now;
            sleptAt = -1;
            if (!Enabled) return;
            Ensure(p);
            Skills skills = p.GetSkills();
            if (skills == null || earned.Count == 0) return;

            double hourSeconds = HourSeconds;
            float share = Plugin.SleepXpShare.Value / 100f;
            // Collected first, so the ledger is emptied before any gift is granted.
            List<KeyValuePair<Skills.SkillType, float>> gifts = new List<KeyValuePair<Skills.SkillType, float>>();
            foreach (KeyValuePair<Skills.SkillType, Dictionary<long, float>> skill in earned) {
                double gift = 0;
                foreach (KeyValuePair<long, float> arrived in skill.Value)
                    gift += arrived.Value * Weight(Math.Max(0, asleepSince / hourSeconds - (arrived.Key + 0.5)));
                // The cutoff is tested before the share is applied. The share is the setting read
                // as a percentage, so 25 pays a quarter of the weighted total.
                if (gift > 0.0001) gifts.Add(new KeyValuePair<Skills.SkillType, float>(skill.Key, (float)(gift * share)));
            }
            earned.Clear();
            // The stored copy is dropped too, so neither it nor the in-memory ledger still holds
            // the hours being paid.
            p.m_customData?.Remove(SaveKey);
            foreach (KeyValuePair<Skills.SkillType, float> gift in gifts) {
                if (AldrDiagnostics.Active) AldrDiagnostics.Log("SLEEP_XP", "skill=" + gift.Key + " factor=" + gift.Value.ToString("0.###"));
                Grant(skills, gift.Key, gift.Value);
            }
        }

        // Skills.m_skillData, read for each skill's level, accumulator and increase step.
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
            AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

        /// Raises a skill by a factor in steps sized to what is left of the current level, so one large factor
        /// does not land all at once; the first step is half of that.
        private static void Grant(Skills skills, Skills.SkillType type, float factor) {
            Dictionary<Skills.SkillType, Skills.Skill> data = SkillData(skills);
            // The previous flag is kept and restored in finally, so an exception mid-grant cannot
            // leave banking switched off.
            bool wasGranting = granting;
            granting = true;
            try {
                float banked = factor;
                // How much more the accumulator moved per unit of factor than the step alone predicts, measured
                // between raises.
                float gainRatio = 1f;
                for (int n = 0; banked > 0.00001f && n < 300; n++) {
                    // With no readable state for the skill, or at level 100 and above, the rest is
                    // paid in one call.
                    if (data == null || !data.TryGetValue(type, out Skills.Skill state) || state == null || state.m_info == null || state.m_level >= 100f) {
                        skills.RaiseSkill(type, banked);
                        return;
                    }
                    float step = state.m_info.m_increseStep * Game.m_skillGainRate;
                    if (step <= 0f) { skills.RaiseSkill(type, banked); return; }
                    // Factor that would fill the accumulator to this formula's next-level
                    // threshold. Example: level 10, accumulator 5, step 1 and gain ratio 1 give
                    // 11^1.5 * 0.5 + 0.5 ≈ 18.74, so raise ≈ 13.74 and the first grant ≈ 6.87.
                    float raise = (Mathf.Pow(Mathf.Floor(state.m_level + 1f), 1.5f) * 0.5f + 0.5f - state.m_accumulator) / (step * gainRatio);
                    float grant = Mathf.Min(banked, Mathf.Max(0.0001f, n == 0 ? raise * 0.5f : raise));
                    float before = state.m_level, accumulator = state.m_accumulator;
                    skills.RaiseSkill(type, grant);
                    banked -= grant;
                    // Measured only when the level stayed the same and the accumulator grew. The
                    // ratio of actual growth to step * grant is held at 0.01 or above.
                    if (state.m_level == before && state.m_accumulator > accumulator)
                        gainRatio = Mathf.Max(0.01f, (state.m_accumulator - accumulator) / (step * grant));
                }
            } finally {
                granting = wasGranting;
            }
        }

        // --- persistence, in the player's custom data ---

        private const string SaveKey = "Quill.Aldr.SleepXp";
        /// <summary>
        /// Maps each skill to its in-game hour indices and the summed factor banked in each hour;
        /// it belongs to the player recorded in owner.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, Dictionary<long, float>> earned =
            new Dictionary<Skills.SkillType, Dictionary<long, float>>();

        /// Loads the ledger for this player and world: a ledger stamped with another world is dropped.
        private static void Ensure(Player p) {
            // Saved form: the world UID, then one "|skill:hour=gain,hour=gain" group per skill,
            // all in invariant culture, e.g. 12345|3:101=0.5,102=1.25. The ledger is cleared
            // before parsing, so a missing, empty or other-world save leaves it empty.
            long worldUid = WorldUid;
            if (p == owner && worldUid == SleepBonus.worldUid) return;
            owner = p;
            SleepBonus.worldUid = worldUid;
            earned.Clear();
            if (p.m_customData == null || !p.m_customData.TryGetValue(SaveKey, out string data) || string.IsNullOrEmpty(data)) return;
            string[] parts = data.Split('|');
            if (parts.Length < 1 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long stampedWorld) || stampedWorld != worldUid)
                return;
            for (int i = 1; i < parts.Length; i++) {
                int split = parts[i].IndexOf(':');
                // Groups without a colon, with nothing before it, or with a non-integer skill are
                // skipped. Bad hour=gain pairs are skipped one by one, and gains must lie strictly
                // between 0 and 1000000.
                if (split <= 0 || !int.TryParse(parts[i].Substring(0, split), NumberStyles.Integer, CultureInfo.InvariantCulture, out int skill)) continue;
                Dictionary<long, float> hours = new Dictionary<long, float>();
                foreach (string pair in parts[i].Substring(split + 1).Split(',')) {
                    int at = pair.IndexOf('=');
                    if (at > 0 && long.TryParse(pair.Substring(0, at), NumberStyles.Integer, CultureInfo.InvariantCulture, out long hour)
                            && float.TryParse(pair.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float gain)
                            && gain > 0 && gain < 1000000) hours[hour] = gain;
                }
                if (hours.Count > 0) earned[(Skills.SkillType)skill] = hours;
            }
        }

        internal static void Save(Player p) {
            if (p == null || p != owner || p.m_customData == null) return;
            long nowHour = (long)Math.Floor(Now / HourSeconds);
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<Skills.SkillType, Dictionary<long, float>> skill in earned) {
                Forget(skill.Value, nowHour); // the dead weight never reaches the save
                if (skill.Value.Count == 0) continue;
                sb.Append('|').Append((int)skill.Key).Append(':');
                bool first = true;
                foreach (KeyValuePair<long, float> entry in skill.Value) {
                    if (!first) sb.Append(',');
                    first = false;
                    // Gains are written to three decimals, so one under 0.0005 is saved as 0 and
                    // then rejected by the positive check in Ensure.
                    sb.Append(entry.Key.ToString(CultureInfo.InvariantCulture)).Append('=')
                      .Append(entry.Value.ToString("0.###", CultureInfo.InvariantCulture));
                }
            }
            if (sb.Length == 0) p.m_customData.Remove(SaveKey);
            else p.m_customData[SaveKey] = worldUid.ToString(CultureInfo.InvariantCulture) + sb; // the world stamp that invalidates it
        }

        internal static void Clear() { owner = null; earned.Clear(); sleptAt = -1; }
    }

    /// Skills.RaiseSkill is where every skill gain passes, and where it is banked.
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill), new[] { typeof(Skills.SkillType), typeof(float) })]
    internal static class SleepBonusRecord {
        // Last priority puts this after other postfixes; the factor banked is the argument as
        // passed in.
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(Skills __instance, Skills.SkillType skillType, float factor) { SleepBonus.Record(__instance, skillType, factor); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
    internal static class SleepBonusWake {
        // Only a real change of sleeping state counts.
        private static void Prefix(Player __instance, bool sleep, out bool __state) { __state = (__instance.IsSleeping() != sleep); }

        /// <summary>
        /// __state is true only when the prefix saw the sleeping state differ from the request, so
        /// each fall-asleep or wake is handled once.
        /// </summary>
        private static void Postfix(Player __instance, bool sleep, bool __state) {
            if (!__state) return; // a repeated request, no edge crossed
            if (sleep) SleepBonus.FellAsleep(__instance);
            else SleepBonus.WokeUp(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    internal static class SleepBonusSave {
        private static void Prefix(Player __instance) { SleepBonus.Save(__instance); }
    }

    [HarmonyPatch(typeof(Game), "Start")] // the client restarts the Game object each world entry: forget the old world's ledger
    internal static class SleepBonusWorldStart {
        private static void Postfix() { SleepBonus.Clear(); }
    }
}
