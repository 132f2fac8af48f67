/*
 * Keeps an expedition clock, in minutes, that grows while the local player earns XP, rides or
 * sails away from base, and turns into an XP multiplier. The clock maps to a bonus percent through
 * PerMinute·t + Curve·t^1.5. Tick runs from an instruction injected into Player.UpdateBaseValue,
 * and ObserveXp credits the time between XP events. Base time, idling and resting wear the clock
 * down, and death halves the bonus. A gravestone death freezes the clock until the Corpse Run
 * status appears. The clock and frozen flag live in the player's m_customData under two keys,
 * written from Player.Save and read when Ensure meets a new Player object.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    internal static class Expedition
    {
        private static float clock;
        private static bool atBase;
        private static bool resting;
        private static int lastMilestone;
        private static Player owner;
        private static bool frozen;
        private static float homeSince;
        private static Vector3 roamAnchor;
        private static Vector3 lastTickPosition;
        private const string SaveKey = "Wire.Aldr.Expedition";
        private const string FrozenKey = "Wire.Aldr.ExpeditionFrozen";
        private const float SailMinSpeed = 2f;

        internal static bool Enabled
        {
            get { return Plugin.ExpeditionEnabled != null && Plugin.ExpeditionEnabled.Value
                && Plugin.Enabled != null && Plugin.Enabled.Value && Plugin.XpEnabled.Value; }
        }
        internal static bool AtBase { get { return atBase; } }
        internal static float Minutes { get { return clock; } }
        /// <summary>
        /// Worked example with PerMinute 0.5 and Curve 0.1 at 16 minutes: 8 + 0.1·16·4 = 14.4
        /// percent.
        /// </summary>
        internal static float StoredPercent { get { return PerMinute * clock + Curve * clock * Mathf.Sqrt(clock); } }
        private static float RoamRadius { get { return Plugin.ExpeditionRoamRadius.Value; } }
        private static float RoamWindow { get { return Plugin.ExpeditionRoamMinutes.Value * 60f; } }
        private static float MaxCredit { get { return Plugin.ExpeditionCredit.Value; } }
        private static float IdleGrace { get { return Plugin.ExpeditionIdleGrace.Value; } }
        private static float IdleFade { get { return Plugin.ExpeditionIdleDecay.Value; } }
        private static float BaseFade { get { return Plugin.ExpeditionBaseDecay.Value; } }
        private static float BaseDoubling { get { return Plugin.ExpeditionBaseDoubling.Value; } }
        private static float Curve { get { return Plugin.ExpeditionCurve.Value; } }
        private static float SailShare { get { return Plugin.ExpeditionSailShare.Value / 100f; } }
        /// <summary>
        /// Clamps biomeTier into the table, so tier 1 paces at 0.8 and tier 5 at 1.2.
        /// </summary>
        private static float Pace { get { return TierPace[Mathf.Clamp(biomeTier, 0, TierPace.Length - 1)]; } }
        private static float PerMinute { get { return Plugin.ExpeditionPerMinute == null ? 0f : Plugin.ExpeditionPerMinute.Value; } }
        internal static float ActivePercent { get { return atBase ? 0f : StoredPercent; } }
        internal static bool Frozen { get { return frozen; } }  // gravestone death pending (Corpse Run resolves it)
        /// <summary>
        /// The anchor moves only when the player leaves RoamRadius, so staying inside one circle
        /// for longer than the window stops all credit.
        /// </summary>
        private static bool Roaming { get { return Time.time - lastRoam <= RoamWindow; } }

        private static float PercentAt(float t) { return PerMinute * t + Curve * t * Mathf.Sqrt(t); } // same curve the boost is read from
        internal static void OnDeath(bool gravestone)
        {
            if (clock > 0f)
            {
                // Halving the clock would not halve the percent because the curve is not linear,
                // so the loop bisects [0, clock] for the time whose percent equals half; this
                // relies on PercentAt rising with t. Example with PerMinute 0 and Curve 1: 16
                // minutes gives 64 percent, target 32, result about 10.08 minutes.
                float target = StoredPercent * 0.5f;
                float lo = 0f, hi = clock;
                for (int i = 0; i < 30; i++) { float mid = (lo + hi) * 0.5f; if (PercentAt(mid) < target) lo = mid; else hi = mid; }
                if (AldrDiagnostics.Active) AldrDiagnostics.Log("EXPEDITION", "death bonus_percent=" + StoredPercent.ToString("0.#") + " -> " + PercentAt(lo).ToString("0.#"));
                clock = lo;
            }
            // Only a gravestone death with clock left freezes, and the flag is written to custom
            // data at once rather than waiting for the next save.
            frozen = clock > 0f && gravestone;
            var p = owner;
            if (p && p.m_customData != null) { if (frozen) p.m_customData[FrozenKey] = "1"; else p.m_customData.Remove(FrozenKey); }
        }

        /// <summary>
        /// Unlike Clear, this also drops the saved clock, so it cannot return on the next load.
        /// </summary>
        internal static void Reset(string why)
        {
            if (clock > 0f && AldrDiagnostics.Active) AldrDiagnostics.Log("EXPEDITION", "reset reason=" + why + " lost_percent=" + StoredPercent.ToString("0.#"));
            Clear();
            if (owner && owner.m_customData != null) owner.m_customData.Remove(SaveKey);
        }

        internal static void Clear()
        {
            clock = 0f;
            // The -999 marker keeps Credit from adding time until a second XP event exists, and it
            // also makes Tick place a fresh roam anchor.
            lastXp = -999f;
            // A negative lastTick makes the next Tick assume a 2 second step.
            lastTick = -1f;
            lastTravel = -999f;
            atBase = false;
            resting = false;
            lastMilestone = 0;
            frozen = false;
            homeSince = 0f;
            lastRoam = -999f;
        }

        private static void Ensure(Player p)
        {
            // State is reloaded only when a different Player object appears; the same player keeps
            // its in-memory values.
            if (!p || p == owner) return;
            owner = p;
            Clear();
            string saved;
            float minutes;
            // The saved clock is parsed with the invariant culture and accepted only between 0 and
            // 100000 minutes, exclusive.
            if (p.m_customData != null && p.m_customData.TryGetValue(SaveKey, out saved)
                && float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out minutes) && minutes > 0f && minutes < 100000f)
                clock = minutes;
            frozen = clock > 0f && p.m_customData != null && p.m_customData.ContainsKey(FrozenKey);
            // Starting at the restored band keeps the first Milestone call from logging a jump.
            lastMilestone = Mathf.FloorToInt(StoredPercent / 5f);
            if (clock > 0f && AldrDiagnostics.Active) AldrDiagnostics.Log("EXPEDITION", "restored bonus_percent=" + StoredPercent.ToString("0.#") + " clock_min=" + clock.ToString("0.#"));
        }

        internal static void Save(Player p)
        {
            if (!p || p != owner || p.m_customData == null) return;
            // A clock of 0.01 minutes or less counts as none and removes the key; the invariant
            // format matches the parse in Ensure.
            if (clock > 0.01f) p.m_customData[SaveKey] = clock.ToString("0.###", CultureInfo.InvariantCulture);
            else p.m_customData.Remove(SaveKey);
            if (frozen && clock > 0.01f) p.m_customData[FrozenKey] = "1";
            else p.m_customData.Remove(FrozenKey);
        }

        private static void Fade(float seconds, float perMinute)
        {
            // perMinute is clock minutes lost per real minute, doubled while resting; e.g. 2 s at
            // 3 per minute removes 0.1, or 0.2 resting, never below zero.
            clock = Mathf.Max(0f, clock - seconds / 60f * perMinute * (resting ? 2f : 1f));
        }

        private static float lastXp = -999f, lastTick = -1f;
        private static int biomeTier = 1; // what the player is crossing right now, for pacing -- not what they're owed
        private static float lastTravel = -999f;
        private static float lastStatus = -999f, lastRoam = -999f;
        private static readonly int CorpseRun = "CorpseRun".GetStableHashCode();
        private static readonly float[] TierPace = { 0.8f, 0.8f, 0.9f, 1.0f, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f, 1.6f };

        internal static void Tick(Player p)
        {
            if (!Enabled || !p) return;
            Ensure(p);
            float now = Time.time;
            // Steps are clamped to 0..10 seconds, so a long pause or loading gap credits or fades
            // at most 10 s. lastTick is updated before the dead or teleport return, so that time
            // is not counted later.
            float dt = lastTick < 0f ? 2f : Mathf.Clamp(now - lastTick, 0f, 10f);
            lastTick = now;
            if (p.IsDead() || p.IsTeleporting()) return;
            var pos = p.transform.position;
            if (lastRoam < -998f || (pos - roamAnchor).sqrMagnitude >= RoamRadius * RoamRadius) { roamAnchor = pos; lastRoam = now; }
            resting = p.InBed() || p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting);
            // A base value of 3 or more counts as being at base.
            bool atHome = p.GetBaseValue() >= 3;
            if (atHome != atBase)
            {
                atBase = atHome;
                if (atHome) homeSince = now;
                // Leaving base restarts the XP interval, so base time is not credited by the next
                // Credit and the idle grace starts fresh; the > 0 test keeps the unset marker.
                if (!atHome && lastXp > 0f) lastXp = now;
                if (AldrDiagnostics.Active) AldrDiagnostics.Log("EXPEDITION", (atHome ? "entered_base" : "left_base") + " bonus_percent=" + StoredPercent.ToString("0.#"));
            }

            // While frozen, only the roam and base tracking above run; the return skips fading,
            // crediting and the position update.
            if (frozen)
            {
                // wait for Corpse Run to recover the gravestone
                if (!p.GetSEMan().HaveStatusEffect(CorpseRun)) return;
                frozen = false;
                if (p.m_customData != null) p.m_customData.Remove(FrozenKey);
                // Timers restart so the frozen stretch counts as neither idle time nor base time.
                lastXp = now; homeSince = now;
                if (AldrDiagnostics.Active) AldrDiagnostics.Log("EXPEDITION", "unfrozen corpse_run bonus_percent=" + StoredPercent.ToString("0.#"));
            }
            if (atHome)
            {
                // Base decay doubles every BaseDoubling seconds, with at least 1 s per step and at
                // most 30 doublings. Example: rate 0.5, doubling 300 s, 600 s at home gives 2
                // minutes lost per minute.
                float decay = BaseFade * Mathf.Pow(2f, Mathf.Min(30f, (now - homeSince) / Mathf.Max(1f, BaseDoubling)));
                Fade(dt, decay);
            }
            else
            {
                Ship tickShip = p.GetControlledShip();
                if (tickShip == null) tickShip = p.GetStandingOnShip();
                // Any boat, ship attachment or mount counts as travel, which holds off the idle
                // fade below.
                if (tickShip != null || p.IsAttachedToShip() || p.IsRiding()) lastTravel = now;
                // Riding credits like an XP event, but only after the player has moved at least 2
                // m since the last tick.
                if (p.IsRiding() && (pos - lastTickPosition).sqrMagnitude >= 4f)
                    Credit(DynamicExperience.BiomeTier(p.GetCurrentBiome()), now);
                if (tickShip != null && Roaming && Mathf.Abs(tickShip.GetSpeed()) >= SailMinSpeed)
                {
                    biomeTier = Mathf.Max(1, DynamicExperience.BiomeTier(p.GetCurrentBiome()));
                    // Example: a 2 s tick in tier 3 (pace 0.9) with a 50% sail share adds 0.015
                    // minutes.
                    clock += dt / 60f * Pace * SailShare;
                }
                float basis = Mathf.Max(lastXp, lastTravel);
                // The clock fades once neither XP nor travel has happened within IdleGrace
                // seconds; resting halves the grace.
                if (now - basis > (resting ? IdleGrace * 0.5f : IdleGrace)) Fade(dt, IdleFade);
            }
            lastTickPosition = pos;
            Milestone();
            if (AldrDiagnostics.Active && now - lastStatus > 120f && clock > 0f)
            {
                lastStatus = now;
                AldrDiagnostics.Log("EXPEDITION", "status bonus_percent=" + StoredPercent.ToString("0.#") + " clock_min=" + clock.ToString("0.#")
                    + " at_base=" + atBase + " resting=" + resting + " seconds_since_xp=" + (now - lastXp).ToString("0") + " roaming=" + Roaming);
            }
        }

        internal static void ObserveXp(int currentBiomeTier)
        {
            if (!Enabled) return;
            Ensure(Player.m_localPlayer);
            if (atBase || frozen) return;
            Credit(currentBiomeTier, Time.time);
            Milestone();
        }
        private static void Credit(int currentBiomeTier, float now)
        {
            biomeTier = Mathf.Max(1, currentBiomeTier);
            // Credits the seconds since the last XP event, capped at MaxCredit and only while
            // roaming. Example: 45 s with a cap of 30 at pace 1.0 adds 0.5 minutes.
            if (lastXp > 0f && Roaming) clock += Mathf.Min(MaxCredit, now - lastXp) / 60f * Pace;
            lastXp = now;
        }

        /// <summary>
        /// Example: 14.4 percent away from base gives 1.144; at base or when disabled the result is
        /// 1.
        /// </summary>
        internal static float Multiplier() { return !Enabled || atBase ? 1f : 1f + StoredPercent / 100f; }

        private static void Milestone()
        {
            if (!AldrDiagnostics.Active) return;
            // Milestones fall every 5 percent and only drive logging.
            int band = Mathf.FloorToInt(StoredPercent / 5f);
            if (band == lastMilestone) return;
            lastMilestone = band;
            AldrDiagnostics.Log("EXPEDITION", "bonus_percent=" + StoredPercent.ToString("0.#") + " clock_min=" + clock.ToString("0.#")
                + " at_base=" + atBase + " resting=" + resting + " biome_tier=" + biomeTier);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateBaseValue")]
    internal static class ExpeditionTick
    {
        /// <summary>
        /// Passes the IL through unchanged and, after the first store to m_baseValue, inserts
        /// this-player plus a call to Refresh. Both ticks therefore see the freshly computed base
        /// value each time it is recomputed.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input)
        {
            var baseValue = AccessTools.Field(typeof(Player), "m_baseValue");
            var refresh = AccessTools.Method(typeof(ExpeditionTick), nameof(Refresh));
            bool done = false;
            foreach (var c in input)
            {
                yield return c;
                if (!done && c.StoresField(baseValue))
                {
                    done = true;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, refresh);
                }
            }
            if (!done) UnityEngine.Debug.LogWarning("[Aldr] Base value refresh not found: Expedition and pending rewards won't update.");
        }
        private static void Refresh(Player player)
        {
            // Only the local player's expedition and accomplishments are ticked.
            if (player != Player.m_localPlayer) return;
            Accomplishments.Tick(player);
            Expedition.Tick(player);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class ExpeditionDeath
    {
        // Ask before the death handling removes the items: it distinguishes a gravestone death from one without.
        private static void Prefix(Player __instance, out bool __state)
        { __state = __instance == Player.m_localPlayer && __instance.GetInventory() != null && __instance.GetInventory().NrOfItems() != 0 && ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DisableCorpseRun); }
        /// <summary>
        /// __state comes from the prefix: true means the inventory held items and Corpse Run was
        /// not disabled.
        /// </summary>
        private static void Postfix(Player __instance, bool __state) { if (__instance == Player.m_localPlayer) Expedition.OnDeath(__state); }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ExpeditionWorldStart
    {
        private static void Postfix() { Expedition.Clear(); } // clear at every world start
    }

    [HarmonyPatch(typeof(Player), "Save")]
    internal static class ExpeditionSave
    {
        /// <summary>
        /// Runs before the game's save so the expedition keys are already in m_customData when it
        /// is written.
        /// </summary>
        private static void Prefix(Player __instance) { Expedition.Save(__instance); }
    }
}
