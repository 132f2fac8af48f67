using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MellaTor;

// A user-switchable durable trace of which mechanics actually fired, sampled so it
// is not flooded by repeated events.
internal static class AldrDiagnostics
{
    private static readonly object Sync = new();
    private static StreamWriter output;
    private static ManualLogSource logger;
    private static readonly Dictionary<string, int> Counts = new();
    private static readonly Dictionary<string, int> SkillCounts = new();

    internal static string FilePath { get; private set; }
    internal static bool Active => Plugin.Diagnostics != null && Plugin.Diagnostics.Value;

    internal static void Start(ManualLogSource log)
    {
        logger = log;
        if (!Active) return;
        try
        {
            FilePath = Path.Combine(Paths.BepInExRootPath, "Aldr-Diagnostics.log");
            // Above 2 MiB the log is rotated into one .previous.log file, replacing the last one,
            // so at most two files are kept.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 2L * 1024 * 1024)
            {
                string previous = FilePath + ".previous.log";
                if (File.Exists(previous)) File.Delete(previous);
                File.Move(FilePath, previous);
            }
            // The FileShare.ReadWrite share lets the log be opened while the game runs. UTF-8 is
            // written without a BOM so appended sessions don't embed one midway.
            output = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false))
            {
                AutoFlush = false
            };
            Log("SESSION", "======= " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Aldr 1.1.0 =======");
            Log("EXPLANATION", "PATCH_OK means installed, not tested. EVENT means actual gameplay trigger.");
            logger.LogInfo("Aldr diagnostics: " + FilePath);
        }
        catch (Exception e)
        {
            logger.LogWarning("Cannot open Aldr diagnostics: " + e.Message);
            // A writer that was opened before the failure is released, and the null output turns
            // Log into a no-op.
            try { output?.Dispose(); } catch { }
            output = null;
        }
    }

    internal static void Log(string category, string message)
    {
        if (!Active || output == null) return;
        lock (Sync)
        {
            // Timestamps are local time to the millisecond.
            try { output.WriteLine(System.DateTime.Now.ToString("HH:mm:ss.fff") + " [" + category + "] " + message); }
            catch (Exception e)
            {
                try { logger?.LogWarning("Aldr diagnostic log write failed: " + e.Message); } catch { }
                try { output.Dispose(); } catch { }
                // After one failed write, logging stops for the rest of the session rather than
                // failing on every event.
                output = null;
            }
        }
    }

    internal static void Sample(string category, string message)
    {
        if (!Active) return;
        int total;
        lock (Sync)
        {
            Counts.TryGetValue(category, out total);
            Counts[category] = total = total + 1;
        }
        // Sampling logs the first five occurrences of a category, then every twentieth, so 1-5,
        // 20, 40 are written.
        if (total <= 5 || total % 20 == 0) Log(category, "#" + total + " " + message);
    }

    internal static void Skill(Skills.SkillType skill, float original, float final, Player player)
    {
        // Unity's boolean conversion also rejects a destroyed player object, not just null.
        if (!Active || !player) return;
        string name = skill.ToString();
        int total;
        lock (Sync)
        {
            SkillCounts.TryGetValue(name, out total);
            SkillCounts[name] = total = total + 1;
        }
        // Skill events are logged at counts 1-3, 10, then every fiftieth.
        if (total <= 3 || total == 10 || total % 50 == 0)
            Log("XP_EVENT", "skill=" + name + " #" + total + " initial=" + original.ToString("0.####")
                + " modified=" + final.ToString("0.####") + " factor="
                + (final / Math.Max(0.00001f, original)).ToString("0.###") + "x level="
                + player.GetSkillLevel(skill).ToString("0.##") + " biome=" + player.GetCurrentBiome());
    }

    internal static void World(Player player, string origin)
    {
        if (!Active || !player) return;
        try
        {
            bool[] defeated = WorldProgress.ReadKeys();
            // Boss slot i unlocks progression tier i+2, so with none defeated the tier stays 1;
            // defeating slot 0 gives 2.
            int defeatedTier = 1;
            string bosses = "";
            for (int i = 0; i < defeated.Length; i++)
                if (defeated[i]) { defeatedTier = Math.Max(defeatedTier, i + 2); bosses += (bosses.Length == 0 ? "" : ",") + (i + 1); }
            int currentTier = DynamicExperience.BiomeTier(player.GetCurrentBiome());
            double baseExperience = ExperienceMath.BiomeAndProgress(currentTier, defeatedTier, Plugin.XpProgressionStrength.Value, Plugin.XpProgressShare.Value / 100.0);
            Log("WORLD_READY", "source=" + origin + " biome=" + player.GetCurrentBiome() + " biomeTier=" + currentTier
                + " bossTier=" + defeatedTier + " bossKeys=[" + bosses + "] playerBasedRaids=" + WorldProgress.IsPlayerBased()
                + " baseXp=" + baseExperience.ToString("0.###") + "x");
        }
        catch (Exception e) { Log("WARN", "World snapshot unavailable: " + e.Message); }
    }

    internal static void Settings()
    {
        if (!Active) return;
        Log("FEATURES", "master=" + Plugin.Enabled.Value + " creatures=" + Plugin.Stars.Value
            + " forage=" + Plugin.Forage.Value + " materials=" + Plugin.Materials.Value
            + " fishing=" + Plugin.FishYields.Value + " xp=" + Plugin.XpEnabled.Value
            + " challenge=" + Plugin.XpChallenge.Value + " rewards=" + Plugin.Rewards.Value
            + " expedition=" + Plugin.ExpeditionEnabled.Value);
        Log("CONFIG", "biomeXp=" + Plugin.XpProgressionStrength.Value + "% catchUp=" + Plugin.XpCatchUpBonus.Value
            + "% weaponTransfer=" + Plugin.XpWeaponTransfer.Value + "% combat=" + Plugin.XpCombatStrength.Value
            + "% parry=" + Plugin.XpParryStrength.Value + "% dodge=" + Plugin.XpDodgeStrength.Value
            + "% fishYield=" + Plugin.FishYieldBonus.Value + "% forageVeteran=" + Plugin.VeteranForage.Value
            + "% materialVeteran=" + Plugin.VeteranMaterials.Value + "% expeditionPerMinute=" + Plugin.ExpeditionPerMinute.Value
            + "% raid=" + Plugin.RaidBonus.Value + "%");
        try
        {
            foreach (var plugin in Chainloader.PluginInfos)
            {
                string name = plugin.Value.Metadata.Name ?? "";
                // Only plugins whose names contain these fragments are logged as possibly
                // interacting.
                if (name.IndexOf("Fortif", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Notification", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Experience", StringComparison.OrdinalIgnoreCase) >= 0)
                    Log("COMPAT_LOADED", plugin.Key + " (" + name + ")");
            }
        }
        catch (Exception e) { Log("WARN", "Cannot enumerate companion plugins: " + e.Message); }
    }

    internal static void Summary(string reason)
    {
        if (!Active) return;
        string seen = "";
        lock (Sync)
        {
            // Only sampled categories are counted; Log calls made directly are not included.
            foreach (var entry in Counts) seen += (seen.Length > 0 ? ", " : "") + entry.Key + "=" + entry.Value;
        }
        // SkillCounts is read outside the lock.
        Log("SUMMARY", reason + " XP_skill_types_seen=" + SkillCounts.Count + " events={" + seen + "} unobserved mechanics remain UNTESTED");
        Flush();
    }

    internal static void Flush()
    {
        if (!Active) return;
        lock (Sync)
        {
            try { output?.Flush(); } catch (Exception e) { logger?.LogWarning("Aldr diagnostic flush failed: " + e.Message); }
        }
    }

    internal static void Close()
    {
        // Summary runs first and flushes under its own lock, and the writer is then disposed under
        // the lock so a concurrent Log can't write to it.
        Summary("shutdown");
        lock (Sync)
        {
            try { output?.Flush(); output?.Dispose(); } catch { }
            output = null;
        }
    }
}

internal static class AldrPatchAudit
{
    internal static void Check()
    {
        if (!AldrDiagnostics.Active) return;
        CheckOne("Skill XP", AccessTools.Method(typeof(Skills), nameof(Skills.RaiseSkill)));
        CheckOne("Fishing XP event", AccessTools.Method(typeof(FishingFloat), "FixedUpdate"));
        CheckOne("Creature star rolls", AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.GetLevelUpChance), new[] { typeof(Vector3), typeof(SpawnSystem.SpawnData) }));
        CheckOne("Wild harvest", AccessTools.Method(typeof(Pickable), nameof(Pickable.Interact)));
        CheckOne("Natural drop rolls", AccessTools.Method(typeof(DropTable), nameof(DropTable.GetDropList), System.Type.EmptyTypes));
        CheckOne("Fishing rod catches", AccessTools.Method(typeof(FishingFloat), nameof(FishingFloat.Catch)));
        CheckOne("Native fish spawning", AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList)));
        CheckOne("Verified parry stagger", AccessTools.Method(typeof(Character), nameof(Character.AddStaggerDamage)));
        CheckOne("First dish XP", AccessTools.Method(typeof(Player), nameof(Player.AddKnownItem)));
        CheckOne("Crafting XP", AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)));
        CheckOne("Melee XP context", AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack)));
        CheckOne("Perfect dodge", AccessTools.Method(typeof(Player), "RPC_HitWhileDodging"));
        CheckOne("Parry XP", AccessTools.Method(typeof(Humanoid), nameof(Humanoid.BlockAttack)));
        CheckOne("World spawn", AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)));
        CheckOne("Expedition save", AccessTools.Method(typeof(Player), nameof(Player.Save)));
        CheckOne("Summon XP source", AccessTools.Method(typeof(Character), nameof(Character.RaiseSkill)));
        CheckOne("Barrier XP", AccessTools.Method(typeof(SE_Shield), nameof(SE_Shield.OnDamaged)));

        int total = 0;
        foreach (var method in Harmony.GetAllPatchedMethods())
        {
            try
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                // Patches are attributed by Harmony owner id, so this string must match the id the
                // patches are installed with.
                if (info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).Any(p => p.owner == "wire.valheim.heimvoxtr")) total++;
            }
            catch (Exception e) { AldrDiagnostics.Log("PATCH_AUDIT_WARNING", e.Message); }
        }
        AldrDiagnostics.Log("PATCH_TOTAL", "Aldr owns " + total + " patched Valheim methods; detailed key hook checks above.");
    }

    private static void CheckOne(string label, System.Reflection.MethodBase method)
    {
        // A null method usually means the game member was renamed or removed; it is logged instead
        // of throwing.
        if (method == null) { AldrDiagnostics.Log("PATCH_MISSING", label + ": method not found"); return; }
        try
        {
            var info = Harmony.GetPatchInfo(method);
            bool own = info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).Any(p => p.owner == "wire.valheim.heimvoxtr");
            AldrDiagnostics.Log(own ? "PATCH_OK" : "PATCH_MISSING", label + ": " + method.DeclaringType.Name + "." + method.Name + (own ? " registered" : " NOT REGISTERED"));
        }
        catch (Exception e) { AldrDiagnostics.Log("PATCH_ERROR", label + ": " + e.Message); }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class AldrWorldSpawnDiagnostics
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        // OnSpawned also runs for other players' characters, and only the local player is logged.
        if (__instance == Player.m_localPlayer) AldrDiagnostics.World(__instance, "player spawned");
    }
}
