/*
 * Writes an optional diagnostics log for the mod and checks that its Harmony hooks are in place.
 * AldrDiagnostics owns one buffered StreamWriter shared under a lock. Start must run first to open
 * it; Log, Sample, Skill, World and Settings append lines, Flush writes them to disk, and Close
 * writes a summary and releases the file. Each entry point does nothing when the Diagnostics
 * config is off or unbound, and a failed write disposes the writer, so later calls do nothing.
 * AldrPatchAudit logs whether each key game method carries one of the plugin's patches, plus a
 * total, and a postfix on Player.OnSpawned records a world snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MellaTor
{
    internal static class AldrDiagnostics
    {
        /// <summary>
        /// Guards the writer and both counter dictionaries, since logging can be called from
        /// several hooks.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Per-category call counts used to thin Sample output and listed in the summary.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        /// <summary>
        /// Per-skill XP event counts; the summary reports how many distinct skills appeared.
        /// </summary>
        private static readonly Dictionary<string, int> SkillCounts = new Dictionary<string, int>();
        private static StreamWriter output;
        private static ManualLogSource logger;
        internal static string FilePath { get; private set; }
        /// <summary>
        /// Read from config on each call, but if diagnostics were off at Start no writer was
        /// opened, so enabling it later logs nothing.
        /// </summary>
        internal static bool Active { get { return Plugin.Diagnostics != null && Plugin.Diagnostics.Value; } }

        internal static void Start(ManualLogSource log)
        {
            // Stored before the Active check, so later warnings can still reach the BepInEx log.
            logger = log;
            if (!Active) return;
            try
            {
                FilePath = Path.Combine(Paths.BepInExRootPath, "Aldr-Diagnostics.log");
                // When the log exceeds 2 MiB (2097152 bytes) it becomes the single
                // ".previous.log", replacing any older copy, and a fresh file is started.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 2097152L)
                {
                    string previous = FilePath + ".previous.log";
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(FilePath, previous);
                }
                // Opens in append mode with shared read/write access, so the log can be read while
                // the game runs; the encoding writes no byte-order mark.
                output = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                // Lines stay buffered until Flush, Summary or Close, so a hard crash can lose the
                // most recent entries.
                output.AutoFlush = false;
                Log("SESSION", "======= " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Aldr " + Plugin.Version + " =======");
                Log("EXPLANATION", "PATCH_OK means installed, not tested. EVENT means actual gameplay trigger.");
                logger.LogInfo("Aldr diagnostics: " + FilePath);
            }
            catch (Exception ex)
            {
                logger.LogWarning("Cannot open Aldr diagnostics: " + ex.Message);
                // Disposes any partly opened writer and clears it, so each later Log call returns
                // at its null check.
                try { if (output != null) output.Dispose(); } catch { }
                output = null;
            }
        }

        internal static void Log(string category, string message)
        {
            if (!Active || output == null) return;
            // On a write failure the writer is disposed and cleared under the lock, which ends
            // file logging for the rest of the session.
            lock (Sync) try
            {
                output.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + category + "] " + message);
            }
            catch (Exception ex)
            {
                try { if (logger != null) logger.LogWarning("Aldr diagnostic log write failed: " + ex.Message); } catch { }
                try { output.Dispose(); } catch { }
                output = null;
            }
        }

        internal static void Sample(string category, string message)
        {
            if (!Active) return;
            int count;
            lock (Sync)
            {
                Counts.TryGetValue(category, out count); Counts[category] = count = count + 1;
            }
            // Every call is counted, but only calls #1 to #5 and then every 20th (#20, #40 and so
            // on) are written.
            if (count <= 5 || count % 20 == 0) Log(category, "#" + count + " " + message);
        }

        internal static void Skill(Skills.SkillType skill, float original, float final, Player player)
        {
            // Unity's bool conversion makes this false for a destroyed player as well as for null.
            if (!Active || !player) return;
            string key = skill.ToString();
            int seen;
            lock (Sync)
            {
                SkillCounts.TryGetValue(key, out seen); SkillCounts[key] = seen = seen + 1;
            }
            // Writes the first three, the tenth and every 50th event per skill; dividing by at
            // least 0.00001 keeps the factor finite when the original XP is zero.
            if (seen <= 3 || seen == 10 || seen % 50 == 0)
                Log("XP_EVENT", "skill=" + key + " #" + seen + " initial=" + original.ToString("0.####") + " modified=" + final.ToString("0.####") + " factor=" + (final / Math.Max(0.00001f, original)).ToString("0.###") + "x level=" + player.GetSkillLevel(skill).ToString("0.##") + " biome=" + player.GetCurrentBiome());
        }

        internal static void World(Player player, string origin)
        {
            if (!Active || !player) return;
            try
            {
                bool[] defeated = WorldProgress.ReadKeys();
                // bossTier starts at 1 and becomes the highest defeated index plus 2. Defeated
                // flags at 0 and 2 give bossTier 4 and keys "1,3".
                int bossTier = 1; StringBuilder keys = new StringBuilder();
                for (int i = 0; i < defeated.Length; i++) if (defeated[i])
                    { bossTier = Math.Max(bossTier, i + 2); keys.Append(keys.Length == 0 ? "" : ",").Append(i + 1); }
                int biomeTier = DynamicExperience.BiomeTier(player.GetCurrentBiome());
                // The base XP multiplier is computed only for this log line.
                double xp = ExperienceMath.BiomeAndProgress(biomeTier, bossTier, Plugin.XpProgressionStrength.Value, Plugin.XpProgressShare.Value / 100.0);
                Log("WORLD_READY", "source=" + origin + " biome=" + player.GetCurrentBiome() + " biomeTier=" + biomeTier + " bossTier=" + bossTier + " bossKeys=[" + keys + "] playerBasedRaids=" + WorldProgress.IsPlayerBased() + " baseXp=" + xp.ToString("0.###") + "x");
            }
            catch (Exception ex) { Log("WARN", "World snapshot unavailable: " + ex.Message); }
        }

        internal static void Settings()
        {
            if (!Active) return;
            Log("FEATURES", "master=" + Plugin.Enabled.Value + " creatures=" + Plugin.Stars.Value + " forage=" + Plugin.Forage.Value + " materials=" + Plugin.Materials.Value + " fishing=" + Plugin.FishYields.Value + " xp=" + Plugin.XpEnabled.Value + " challenge=" + Plugin.XpChallenge.Value + " rewards=" + Plugin.Rewards.Value + " expedition=" + Plugin.ExpeditionEnabled.Value);
            Log("CONFIG", "biomeXp=" + Plugin.XpProgressionStrength.Value + "% catchUp=" + Plugin.XpCatchUpBonus.Value + "% weaponTransfer=" + Plugin.XpWeaponTransfer.Value + "% combat=" + Plugin.XpCombatStrength.Value + "% parry=" + Plugin.XpParryStrength.Value + "% dodge=" + Plugin.XpDodgeStrength.Value + "% fishYield=" + Plugin.FishYieldBonus.Value + "% forageVeteran=" + Plugin.VeteranForage.Value + "% materialVeteran=" + Plugin.VeteranMaterials.Value + "% expeditionPerMinute=" + Plugin.ExpeditionPerMinute.Value + "% raid=" + Plugin.RaidBonus.Value + "%");
            try
            {
                // Lists loaded plugins whose names contain the fragments "Fortif", "Notification"
                // or "Experience", ignoring case.
                foreach (KeyValuePair<string, PluginInfo> entry in Chainloader.PluginInfos)
                {
                    string name = entry.Value.Metadata.Name ?? "";
                    if (name.IndexOf("Fortif", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Notification", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Experience", StringComparison.OrdinalIgnoreCase) >= 0)
                        Log("COMPAT_LOADED", entry.Key + " (" + name + ")");
                }
            }
            catch (Exception ex) { Log("WARN", "Cannot enumerate companion plugins: " + ex.Message); }
        }

        internal static void Summary(string reason)
        {
            if (!Active) return;
            // The event counters are joined under the lock so the dictionary is not changed while
            // it is enumerated.
            string counters = ""; lock (Sync) foreach (KeyValuePair<string, int> item in Counts) counters += (counters.Length > 0 ? ", " : "") + item.Key + "=" + item.Value;
            Log("SUMMARY", reason + " XP_skill_types_seen=" + SkillCounts.Count + " events={" + counters + "} unobserved mechanics remain UNTESTED");
            Flush();
        }

        internal static void Flush()
        {
            if (!Active) return;
            lock (Sync) try { if (output != null) output.Flush(); }
            catch (Exception ex) { if (logger != null) logger.LogWarning("Aldr diagnostic flush failed: " + ex.Message); }
        }

        internal static void Close()
        {
            // Summary flushes when diagnostics are active; the writer is then disposed regardless
            // of the current setting.
            Summary("shutdown");
            lock (Sync)
            {
                try { if (output != null) { output.Flush(); output.Dispose(); } } catch { }
                output = null;
            }
        }
    }

    internal static class AldrPatchAudit
    {
        /// <summary>
        /// Each CheckOne writes one PATCH_OK, PATCH_MISSING or PATCH_ERROR line, which shows that a
        /// hook is installed, not that it has ever fired.
        /// </summary>
        internal static void Check()
        {
            if (!AldrDiagnostics.Active) return;
            CheckOne("Skill XP", AccessTools.Method(typeof(Skills), "RaiseSkill"));
            CheckOne("Fishing XP event", AccessTools.Method(typeof(FishingFloat), "FixedUpdate"));
            CheckOne("Creature star rolls", AccessTools.Method(typeof(SpawnSystem), "GetLevelUpChance", new[] { typeof(Vector3), typeof(SpawnSystem.SpawnData) }));
            CheckOne("Wild harvest", AccessTools.Method(typeof(Pickable), "Interact"));
            CheckOne("Natural drop rolls", AccessTools.Method(typeof(DropTable), "GetDropList", Type.EmptyTypes));
            CheckOne("Fishing rod catches", AccessTools.Method(typeof(FishingFloat), "Catch"));
            CheckOne("Native fish spawning", AccessTools.Method(typeof(SpawnSystem), "UpdateSpawnList"));
            CheckOne("Verified parry stagger", AccessTools.Method(typeof(Character), "AddStaggerDamage"));
            CheckOne("First dish XP", AccessTools.Method(typeof(Player), "AddKnownItem"));
            CheckOne("Crafting XP", AccessTools.Method(typeof(InventoryGui), "DoCrafting"));
            CheckOne("Melee XP context", AccessTools.Method(typeof(Attack), "DoMeleeAttack"));
            CheckOne("Perfect dodge", AccessTools.Method(typeof(Player), "RPC_HitWhileDodging"));
            CheckOne("Parry XP", AccessTools.Method(typeof(Humanoid), "BlockAttack"));
            CheckOne("World spawn", AccessTools.Method(typeof(Player), "OnSpawned"));
            CheckOne("Expedition save", AccessTools.Method(typeof(Player), "Save"));
            CheckOne("Summon XP source", AccessTools.Method(typeof(Character), "RaiseSkill"));
            CheckOne("Barrier XP", AccessTools.Method(typeof(SE_Shield), "OnDamaged"));
            // Passing a fragment narrows the match to patches declared in a type whose full name
            // contains it; "+" is the nested-type separator in reflection names.
            CheckOne("Armor durability", AccessTools.Method(typeof(Player), "DamageArmorDurability"), "ImpactDurability+");
            CheckOne("Block durability", AccessTools.Method(typeof(Humanoid), "BlockAttack"), "ImpactDurability+");
            CheckOne("Attack damage durability", AccessTools.Method(typeof(Attack), "ModifyDamage"), "ImpactDurability+");
            CheckOne("Melee durability", AccessTools.Method(typeof(Attack), "DoMeleeAttack"), "ImpactDurability+");
            CheckOne("Area durability", AccessTools.Method(typeof(Attack), "DoAreaAttack"), "ImpactDurability+");
            CheckOne("Projectile durability", AccessTools.Method(typeof(Attack), "ProjectileAttackTriggered"), "ImpactDurability+");
            CheckOne("Non-attack durability", AccessTools.Method(typeof(Attack), "DoNonAttack"), "ImpactDurability+");
            int count = 0;
            // Counts patched methods carrying at least one prefix, postfix, transpiler or
            // finalizer owned by this plugin; a failure on one method is logged and skipped.
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            {
                try
                {
                    Patches patches = Harmony.GetPatchInfo(method);
                    if (patches != null && patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers).Any(info => info.owner == Plugin.Guid)) count++;
                }
                catch (Exception ex) { AldrDiagnostics.Log("PATCH_AUDIT_WARNING", ex.Message); }
            }
            AldrDiagnostics.Log("PATCH_TOTAL", "Aldr owns " + count + " patched Valheim methods; detailed key hook checks above.");
        }
        private static void CheckOne(string label, MethodBase method, string patchTypeFragment = null)
        {
            // AccessTools returns null when no method matches the name or signature, for example
            // after a game update renames it.
            if (method == null) { AldrDiagnostics.Log("PATCH_MISSING", label + ": method not found"); return; }
            try
            {
                Patches patches = Harmony.GetPatchInfo(method);
                bool ok = patches != null && patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers)
                    .Any(p => p.owner == Plugin.Guid && (patchTypeFragment == null || (p.PatchMethod.DeclaringType?.FullName ?? "").Contains(patchTypeFragment)));
                AldrDiagnostics.Log(ok ? "PATCH_OK" : "PATCH_MISSING", label + ": " + method.DeclaringType.Name + "." + method.Name + (ok ? " registered" : " NOT REGISTERED"));
            }
            catch (Exception ex) { AldrDiagnostics.Log("PATCH_ERROR", label + ": " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class AldrWorldSpawnDiagnostics
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn is logged, not other players' characters.
            if (__instance == Player.m_localPlayer) AldrDiagnostics.World(__instance, "player spawned");
        }
    }
}
