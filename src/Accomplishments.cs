/*
 * Turns the local player's accomplishments into skill XP through SkillReward.Grant: kills by them
 * or their tamed creatures, felled trees, mined-out regional deposits and their chunks, harvested
 * planted crops and first-time station dishes. Harmony patches on damage methods record one
 * Pending entry per target instance ID in a shared dictionary, and each new hit overwrites that
 * entry and restarts its window. Payment comes later, either in the OnDeath prefix or in Tick,
 * which pays once the target is destroyed or dead and drops stale entries. Rock chunk rewards use
 * separate hit-time and chunk-count caches, and Reset, run after Game.Start, clears everything for
 * a new world.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MellaTor;

internal static class Accomplishments
{
  /// <summary>
  /// One recorded hit awaiting its payoff: Target is checked for destruction, Creature (null for
  /// trees and rocks) for death, and Position, Time and Window limit where and how late the reward
  /// may still be paid.
  /// </summary>
  private sealed class Pending
  {
    internal Object Target;
    internal Character Creature;
    internal Vector3 Position;
    internal float Time;
    internal Skills.SkillType Skill;
    internal float Xp;
    internal float SneakXp;
    internal string Reason;
    internal bool IsKill;
    internal int Diff;
    internal float Window = 6f;
  }

  /// <summary>
  /// Maximum distance from the player for paying object rewards in Tick and chunk rewards in
  /// PayChunk; kills use KillRange instead.
  /// </summary>
  private const float Range = 40f;
  private const float KillRange = 120f;
  /// <summary>
  /// Seconds added to Window in Tick and Prune, so an entry survives slightly past its window; the
  /// OnDeath path does not add it.
  /// </summary>
  private const float RefreshGrace = 2.5f;
  private static readonly Dictionary<int, Pending> pending = new();
  /// <summary>
  /// Shared key buffer for Tick and Prune, since the dictionary cannot be modified while it is
  /// being enumerated.
  /// </summary>
  private static readonly List<int> scratch = new();
  /// <summary>
  /// Last time the local player damaged each regional rock, keyed by instance ID; PayChunk ignores
  /// areas breaking more than 6 seconds after that.
  /// </summary>
  private static readonly Dictionary<int, float> rockHits = new();
  /// <summary>
  /// Hit-area count per rock, read once by reflection and then reused.
  /// </summary>
  private static readonly Dictionary<int, int> rockChunks = new();
  private static readonly FieldInfo HitAreas5 = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
  private static readonly FieldInfo HitAreas = AccessTools.Field(typeof(MineRock), "m_hitAreas");

  /// <summary>
  /// Returns the entry for target, reusing an existing one so a repeat hit overwrites it. Before
  /// adding, more than 256 entries triggers a prune of expired ones, and if more than 1024 still
  /// remain every entry is dropped.
  /// </summary>
  private static Pending Slot(Object target)
  {
    var key = target.GetInstanceID();
    if (pending.TryGetValue(key, out var p))
    {
      return p;
    }
    if (pending.Count > 256)
    {
      Prune(all: false);
    }
    if (pending.Count > 1024)
    {
      Prune(all: true);
    }
    p = new Pending();
    pending[key] = p;
    return p;
  }

  /// <summary>
  /// Entry point for direct kills that credits the hit's own skill at full scale; a null hit maps
  /// to SkillType.None, which RecordKill rejects.
  /// </summary>
  internal static void RecordHit(Character target, Player player, HitData hit, int targetTier, int stars, bool unaware)
  {
    RecordKill(target, player, hit, hit?.m_skill ?? Skills.SkillType.None, targetTier, stars, unaware, 1f, "kill");
  }

  /// <summary>
  /// Sets how long after the last hit a death still counts, stretching it for damage that can kill
  /// later: poison gives 15 seconds; fire, spirit or push force above 30 give 10; otherwise 6. A
  /// hit with both fire and poison yields 15.
  /// </summary>
  private static float KillWindow(HitData hit)
  {
    var w = 6f;
    if (hit.m_damage.m_poison > 0f)
    {
      w = Mathf.Max(w, 15f);
    }
    if (hit.m_damage.m_fire > 0f || hit.m_damage.m_spirit > 0f)
    {
      w = Mathf.Max(w, 10f);
    }
    if (hit.m_pushForce > 30f)
    {
      w = Mathf.Max(w, 10f);
    }
    return w;
  }

  /// <summary>
  /// Base kill XP from the tier difference. Weaker targets halve it per tier, down to one eighth,
  /// so diff -2 gives KillXp * 0.25. Equal or stronger ones add KillXpPerBiome per tier, capped at
  /// 3, so diff 5 gives KillXp + 3 * KillXpPerBiome.
  /// </summary>
  internal static float KillXpFor(int diff)
  {
    if (diff < 0)
    {
      return Plugin.KillXp.Value * Mathf.Pow(0.5f, Mathf.Min(3, -diff));
    }
    return Plugin.KillXp.Value + (Plugin.KillXpPerBiome.Value * Mathf.Min(diff, 3));
  }

  private static void RecordKill(Character target, Player player, HitData hit,
    Skills.SkillType skill, int targetTier, int stars, bool unaware, float scale, string reason)
  {
    // Bosses, tamed creatures, players and hits without a skill earn nothing.
    if (!target || !player || hit == null || skill == Skills.SkillType.None
        || target.IsBoss() || target.IsTamed() || target.IsPlayer())
    {
      return;
    }
    var diff = targetTier - DynamicExperience.ChallengeTierOf(player);
    var xp = KillXpFor(diff);
    // Stars are clamped to 1..4 and add 50% each above 1, so 3 gives twice the XP; the summon
    // share scale is applied after that.
    xp *= (1f + (0.5f * (Mathf.Clamp(stars, 1, 4) - 1))) * scale;
    // The sneak bonus needs full scale, an unaware target and a crouching player; it halves for
    // weaker targets like the base XP but never grows for stronger ones.
    var sneakBonus = scale < 1f ? 0f
      : unaware && player.IsCrouching()
        ? Plugin.SneakKillXp.Value * Mathf.Pow(0.5f, Mathf.Min(3, Mathf.Max(0, -diff)))
        : 0f;
    // Every field is overwritten, so the latest hit's skill, XP and window decide the payout.
    var p = Slot(target);
    p.Target = target;
    p.Creature = target;
    p.Position = target.transform.position;
    p.Time = Time.time;
    p.Skill = skill;
    p.Xp = xp;
    p.SneakXp = sneakBonus;
    p.Reason = reason;
    p.Diff = diff;
    p.IsKill = true;
    p.Window = KillWindow(hit);
  }

  /// <summary>
  /// Grants to the current local player, not a recorded one, and does nothing when there is none.
  /// With diagnostics active the reason carries the tier difference, e.g. kill_tier_diff_2.
  /// </summary>
  private static void Pay(Pending p)
  {
    var local = Player.m_localPlayer;
    if (!local)
    {
      return;
    }
    var reason = p.IsKill && AldrDiagnostics.Active
      ? p.Reason + "_tier_diff_" + p.Diff
      : p.Reason;
    SkillReward.Grant(local, p.Skill, p.Xp, reason);
    if (p.SneakXp > 0f)
    {
      SkillReward.Grant(local, Skills.SkillType.Sneak, p.SneakXp, "sneak_attack_kill");
    }
  }

  /// <summary>
  /// True when any drop in the table is a regional material (tier 0 or higher); only such deposits
  /// give pickaxe XP.
  /// </summary>
  private static bool RegionalDeposit(DropTable table)
  {
    if (table == null || table.m_drops == null)
    {
      return false;
    }
    foreach (var d in table.m_drops)
    {
      if (d.m_item != null && BiomeCatalog.RegionalMaterialTier(d.m_item) >= 0)
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Records a pending object reward only for a damaging hit by the local player with positive XP,
  /// using the fixed 6-second window.
  /// </summary>
  private static void RecordObject(Component target, HitData hit, Skills.SkillType skill, float xp, string reason)
  {
    var local = Player.m_localPlayer;
    if (!target || hit == null || !local || hit.GetAttacker() != local || hit.GetTotalDamage() <= 0f || xp <= 0f)
    {
      return;
    }
    var p = Slot(target);
    p.Target = target;
    p.Creature = null;
    p.Position = target.transform.position;
    p.Time = Time.time;
    p.Skill = skill;
    p.Xp = xp;
    p.SneakXp = 0f;
    p.Reason = reason;
    p.IsKill = false;
    p.Window = 6f;
  }

  /// <summary>
  /// Stamps the hit time; once more than 64 rocks are tracked, both rock caches are emptied rather
  /// than pruned.
  /// </summary>
  private static void NoteRockHit(Component rock)
  {
    if (rockHits.Count > 64)
    {
      rockHits.Clear();
      rockChunks.Clear();
    }
    rockHits[rock.GetInstanceID()] = Time.time;
  }

  /// <summary>
  /// Pays Pickaxes XP for one broken area of a rock that the local player hit within 6 seconds and
  /// stands within Range of. The area count comes from the given field, either a collection or an
  /// array. With n areas each one pays (DepositXp + tier) / (2 * sqrt(n)), so 16 areas pay one
  /// eighth each and twice the base in total.
  /// </summary>
  private static void PayChunk(Component rock, FieldInfo areas, int minToolTier)
  {
    if (!rock)
    {
      return;
    }
    var key = rock.GetInstanceID();
    if (!rockHits.TryGetValue(key, out var t) || Time.time - t > 6f)
    {
      return;
    }
    var local = Player.m_localPlayer;
    if (!local || local.IsDead() || Vector3.Distance(local.transform.position, rock.transform.position) > Range)
    {
      return;
    }
    if (!rockChunks.TryGetValue(key, out var n))
    {
      var list = areas?.GetValue(rock);
      n = list is System.Collections.ICollection c ? c.Count : (list is System.Array a ? a.Length : 0);
      rockChunks[key] = n;
    }
    // A rock with no readable areas gives no chunk reward.
    if (n <= 0)
    {
      return;
    }
    var xp = Plugin.DepositXp.Value + Mathf.Max(0, minToolTier);
    SkillReward.Grant(local, Skills.SkillType.Pickaxes, xp / (2f * Mathf.Sqrt(n)), "deposit_chunk");
  }

  /// <summary>
  /// Settles pending entries. A destroyed target or dead creature pays if it is still within Window
  /// plus grace and the player is alive, not teleporting and within KillRange for kills or Range
  /// otherwise; the entry is removed either way. Live targets past the window are dropped unpaid.
  /// </summary>
  internal static void Tick(Player player)
  {
    if (pending.Count == 0 || !player)
    {
      return;
    }
    var now = Time.time;
    scratch.Clear();
    foreach (var kv in pending)
    {
      var p = kv.Value;
      // Unity's overloaded equality makes a destroyed object compare equal to null, which is how a
      // felled tree or removed rock is detected.
      var gone = p.Target == null;
      var dead = !gone && p.Creature != null && (p.Creature.IsDead() || p.Creature.GetHealth() <= 0f);
      if (gone || dead)
      {
        if (now - p.Time <= p.Window + RefreshGrace
            && !player.IsDead() && !player.IsTeleporting()
            && Vector3.Distance(player.transform.position, p.Position) <= (p.IsKill ? KillRange : Range))
        {
          Pay(p);
        }
        scratch.Add(kv.Key);
      }
      else if (now - p.Time > p.Window + RefreshGrace)
      {
        scratch.Add(kv.Key);
      }
    }
    foreach (var k in scratch)
    {
      pending.Remove(k);
    }
  }

  /// <summary>
  /// Removes expired entries, or every entry when all is true.
  /// </summary>
  private static void Prune(bool all)
  {
    scratch.Clear();
    var now = Time.time;
    foreach (var kv in pending)
    {
      if (all || now - kv.Value.Time > kv.Value.Window + RefreshGrace)
      {
        scratch.Add(kv.Key);
      }
    }
    foreach (var k in scratch)
    {
      pending.Remove(k);
    }
  }

  [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
  private static class SummonHit
  {
    /// <summary>
    /// Credits a tamed attacker's owner skill for hits on non-player, untamed creatures whose AI is
    /// hostile to the local player, but only if this client owns the attacker and it is within 60
    /// units of the player.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit)
    {
      var player = Player.m_localPlayer;
      if (!player || !__instance || hit == null || __instance.IsPlayer() || __instance.IsTamed())
      {
        return;
      }
      var attacker = hit.GetAttacker();
      if (!attacker || attacker.IsPlayer() || !attacker.IsTamed())
      {
        return;
      }
      var tame = attacker.GetComponent<Tameable>();
      if (tame == null || tame.m_levelUpOwnerSkill == Skills.SkillType.None)
      {
        return;
      }
      var zn = attacker.GetComponent<ZNetView>();
      if (zn == null || !zn.IsValid() || !zn.IsOwner())
      {
        return;
      }
      if (Vector3.Distance(attacker.transform.position, player.transform.position) > 60f)
      {
        return;
      }
      var ai = __instance.GetBaseAI();
      if (ai == null || !ai.IsEnemy(player))
      {
        return;
      }
      // Full XP when DynamicExperience.RecentlyActive is true, otherwise the SummonKillShare
      // percentage; below full scale no sneak bonus is paid.
      RecordKill(__instance, player, hit, tame.m_levelUpOwnerSkill,
        DynamicExperience.GetEntityTier(__instance), __instance.GetLevel(), false,
        DynamicExperience.RecentlyActive ? 1f : Plugin.SummonKillShare.Value / 100f,
        DynamicExperience.RecentlyActive ? "summon_kill_fighting" : "summon_kill");
    }
  }

  [HarmonyPatch(typeof(Character), "OnDeath")]
  private static class KillOnOwner
  {
    /// <summary>
    /// Pays a pending kill as the creature dies, but only within Window, without the grace and
    /// without a range check. The entry is removed first so Tick cannot pay it again.
    /// </summary>
    private static void Prefix(Character __instance)
    {
      if (!__instance)
      {
        return;
      }
      var key = __instance.GetInstanceID();
      if (!pending.TryGetValue(key, out var p))
      {
        return;
      }
      pending.Remove(key);
      if (Time.time - p.Time <= p.Window)
      {
        Pay(p);
      }
    }
  }

  [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
  private static class TreeHit
  {
    private static void Prefix(TreeBase __instance, HitData hit)
    {
      // Felling XP grows with the tree's minimum tool tier; negative tiers add nothing.
      RecordObject(__instance, hit, Skills.SkillType.WoodCutting,
        Plugin.TreeXp.Value + Mathf.Max(0, __instance.m_minToolTier), "tree_felled");
    }
  }

  [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
  private static class DepositHit5
  {
    private static void Prefix(MineRock5 __instance, HitData hit)
    {
      var local = Player.m_localPlayer;
      if (!__instance || hit == null || !local || hit.GetAttacker() != local || hit.GetTotalDamage() <= 0f
          || !RegionalDeposit(__instance.m_dropItems))
      {
        return;
      }
      // The hit time enables chunk payouts, while the mined-out reward is paid by Tick once the
      // rock object is gone.
      NoteRockHit(__instance);
      RecordObject(__instance, hit, Skills.SkillType.Pickaxes,
        Plugin.DepositXp.Value + Mathf.Max(0, __instance.m_minToolTier), "deposit_mined_out");
    }
  }

  [HarmonyPatch(typeof(MineRock5), "RPC_SetAreaHealth")]
  private static class DepositChunk
  {
    private static void Postfix(MineRock5 __instance, float health)
    {
      // Only an area reaching zero health counts as a broken chunk.
      if (health <= 0f && __instance)
      {
        PayChunk(__instance, HitAreas5, __instance.m_minToolTier);
      }
    }
  }

  [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
  private static class DepositHit
  {
    private static void Prefix(MineRock __instance, HitData hit)
    {
      var local = Player.m_localPlayer;
      if (!__instance || hit == null || !local || hit.GetAttacker() != local || hit.GetTotalDamage() <= 0f
          || !RegionalDeposit(__instance.m_dropItems))
      {
        return;
      }
      NoteRockHit(__instance);
      // The mined-out reward is recorded only when m_removeWhenDestroyed is set; otherwise the
      // rock earns chunk XP alone.
      if (__instance.m_removeWhenDestroyed)
      {
        RecordObject(__instance, hit, Skills.SkillType.Pickaxes,
          Plugin.DepositXp.Value + Mathf.Max(0, __instance.m_minToolTier), "deposit_mined_out");
      }
    }
  }

  [HarmonyPatch(typeof(MineRock), "RPC_Hide")]
  private static class DepositArea
  {
    private static void Postfix(MineRock __instance)
    {
      PayChunk(__instance, HitAreas, __instance != null ? __instance.m_minToolTier : 0);
    }
  }

  [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
  private static class CropHarvest
  {
    private static readonly AccessTools.FieldRef<Pickable, bool> Picked =
      AccessTools.FieldRefAccess<Pickable, bool>("m_picked");
    private static readonly AccessTools.FieldRef<Pickable, bool> PickedLocal =
      AccessTools.FieldRefAccess<Pickable, bool>("m_pickedLocal");

    /// <summary>
    /// Before Interact, flags whether this is the local player's first pick of a planted farming
    /// crop, meaning one with a Piece component; Harmony passes the flag to the postfix.
    /// </summary>
    private static void Prefix(Pickable __instance, Humanoid character, out bool __state)
    {
      __state = __instance != null
        && character == Player.m_localPlayer
        && __instance.m_pickRaiseSkill == Skills.SkillType.Farming
        && __instance.GetComponent<Piece>() != null
        && !Picked(__instance)
        && !PickedLocal(__instance);
    }

    private static void Postfix(Pickable __instance, bool __state)
    {
      // Pays only if Interact actually set m_pickedLocal.
      if (!__state || !PickedLocal(__instance))
      {
        return;
      }
      SkillReward.Grant(Player.m_localPlayer, Skills.SkillType.Farming, Plugin.CropXp.Value, "crop_harvested");
    }
  }

  [HarmonyPatch(typeof(Player), "AddKnownItem")]
  private static class FirstDish
  {
    /// <summary>
    /// Runs before the item is added, so IsMaterialKnown still reports the earlier state; only a
    /// first-time cooking station or fermenter product pays.
    /// </summary>
    private static void Prefix(Player __instance, ItemDrop.ItemData item)
    {
      if (__instance != Player.m_localPlayer || item == null || item.m_shared == null || __instance.IsMaterialKnown(item.m_shared.m_name)
          || !IsStationProduct(item.m_shared.m_name))
      {
        return;
      }
      SkillReward.Grant(__instance, Skills.SkillType.Cooking, Plugin.FirstDishXp.Value, "first_station_dish");
    }
  }

  private static HashSet<string> stationProducts;

  /// <summary>
  /// Builds, once per world, the set of item names produced by any cooking station or fermenter
  /// prefab. If ZNetScene is not ready it returns false without caching, so a later call builds the
  /// set.
  /// </summary>
  private static bool IsStationProduct(string sharedName)
  {
    if (stationProducts == null)
    {
      if (ZNetScene.instance == null)
      {
        return false;
      }
      var set = new HashSet<string>();
      foreach (var go in ZNetScene.instance.m_prefabs)
      {
        if (go == null)
        {
          continue;
        }
        var cook = go.GetComponent<CookingStation>();
        if (cook != null && cook.m_conversion != null)
        {
          foreach (var c in cook.m_conversion)
          {
            if (c != null && c.m_to != null)
            {
              set.Add(c.m_to.m_itemData.m_shared.m_name);
            }
          }
        }
        var ferment = go.GetComponent<Fermenter>();
        if (ferment != null && ferment.m_conversion != null)
        {
          foreach (var c in ferment.m_conversion)
          {
            if (c != null && c.m_to != null)
            {
              set.Add(c.m_to.m_itemData.m_shared.m_name);
            }
          }
        }
      }
      stationProducts = set;
    }
    return stationProducts.Contains(sharedName);
  }

  /// <summary>
  /// Clears all pending rewards and rock caches and forces the product set to be rebuilt.
  /// </summary>
  internal static void Reset()
  {
    pending.Clear();
    rockHits.Clear();
    rockChunks.Clear();
    stationProducts = null;
  }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class AccomplishmentsWorldStart
{
  /// <summary>
  /// Runs after Game.Start so a new session keeps no rewards or caches from the previous world.
  /// </summary>
  private static void Postfix()
  {
    Accomplishments.Reset();
  }
}
