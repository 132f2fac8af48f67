using System; using System.Collections.Generic; using HarmonyLib;
using UnityEngine;
namespace MellaTor {
 internal static class DynamicExperience {
 internal static float LastOwnAction = -999f;
 internal const float ActiveWindow = 20f;
 internal static float RawLevel(Skills skills, Skills.SkillType skill){Dictionary<Skills.SkillType, Skills.Skill> data = skills == null ? null : SkillData(skills); return data != null && data.TryGetValue(skill, out Skills.Skill value) && value != null ? value.m_level : 0f;}
 /// <summary>
 /// Returns a multiplier of 1 or more for a weapon skill that lags behind the best other weapon
 /// skill. For example, percent 50, master 60, share 50 and current 10 give a target of 30 and a
 /// result of 1 + 0.5 × 20/30 ≈ 1.33.
 /// </summary>
 internal static float WeaponTransfer(Skills skills, Skills.SkillType skill){float percent=Plugin.XpWeaponTransfer==null?0f:Plugin.XpWeaponTransfer.Value; if(percent<=0f||!IsTransferSkill(skill)||skills==null)return 1f; Dictionary<Skills.SkillType,Skills.Skill>data=SkillData(skills); if(data==null)return 1f;float master=0f,current=0f;foreach(var item in data) if(IsTransferSkill(item.Key)&&item.Value!=null){if(item.Key==skill)current=item.Value.m_level; else if(item.Value.m_level>master)master=item.Value.m_level;} float target=master*Plugin.XpTransferShare.Value/100f; if(master<Plugin.XpTransferMinimum.Value||target<=0f||current>=target)return 1f; return 1f+percent/100f*Mathf.Clamp01((target-current)/target);}
 private static bool IsTransferSkill(Skills.SkillType t){switch(t){case Skills.SkillType.Swords:case Skills.SkillType.Knives:case Skills.SkillType.Clubs:case Skills.SkillType.Polearms:case Skills.SkillType.Spears:case Skills.SkillType.Axes:case Skills.SkillType.Bows:case Skills.SkillType.ElementalMagic:case Skills.SkillType.BloodMagic:case Skills.SkillType.Crossbows:case Skills.SkillType.Unarmed:return true;default:return false;}}
 private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData = AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
 internal static int ProgressTierOf(Player p){if(!(bool)p)return 1;return ProgressTier(p);}
 internal static void BiomeXpHere(Player p, out double location, out double history){location=0; history=0; if(!(bool)p)return; ExperienceMath.BiomeParts(BiomeTier(p.GetCurrentBiome()),ProgressTier(p),Plugin.XpProgressionStrength.Value,Plugin.XpProgressShare.Value/100d,out location,out history);}
 /// <summary>
 /// Returns false below the transfer minimum but still sets the best skill and level.
 /// </summary>
 internal static bool BestWeapon(Player p,out Skills.SkillType skill,out float level){skill=default; level=0f; Dictionary<Skills.SkillType,Skills.Skill> data=p?SkillData(p.GetSkills()):null; if(data==null)return false; foreach(KeyValuePair<Skills.SkillType,Skills.Skill> kv in data) if(IsTransferSkill(kv.Key)&& kv.Value!=null && kv.Value.m_level>level){skill=kv.Key;level=kv.Value.m_level;} return level>=Plugin.XpTransferMinimum.Value;}
 /// <summary>
 /// A raid creature must be an event creature while an event is running.
 /// </summary>
 private static bool IsRaidCreature(Character c) { MonsterAI ai = c != null ? c.GetBaseAI() as MonsterAI : null; return ai != null && ai.IsEventCreature() && RandEventSystem.InEvent();}
 /// <summary>
 /// Ocean shares tier 3 with Swamp. Unlisted biomes are tier 1.
 /// </summary>
 internal static int BiomeTier(Heightmap.Biome biome){switch(biome){case Heightmap.Biome.BlackForest:return 2;case Heightmap.Biome.Swamp:return 3;case Heightmap.Biome.Mountain:return 4;case Heightmap.Biome.Plains:return 5;case Heightmap.Biome.Mistlands:return 6;case Heightmap.Biome.AshLands:return 7;case Heightmap.Biome.DeepNorth:return 8;case Heightmap.Biome.Ocean:return 3;default:return 1;}}
 private static int ProgressTier(Player player)
 {
  // The result is reused for 2 seconds for the same player. A null player always recomputes.
  if (player != null && Time.time - lastCheck < 2f && cachedPlayerId == player.GetInstanceID()) return cachedTier;
  bool[] achieved = WorldProgress.ReadKeys();
  int tier = 1;
  // The tier is the highest achieved key index plus 2, or 1 with none. For example, keys 0 and 2
  // achieved give 4.
  for (int i = 0; i < achieved.Length; i++) if (achieved[i]) tier = Math.Max(tier, i + 2);
  cachedTier = tier; cachedPlayerId = player == null ? -1 : player.GetInstanceID(); lastCheck = Time.time;
  return tier;
 }
 /// <summary>
 /// The player tier is the progress or local biome tier, whichever is higher, capped at 9.
 /// </summary>
 private static int PlayerTier(Player player) => Math.Min(9, Math.Max(ProgressTier(player), BiomeTier(player.GetCurrentBiome())));
 /// <summary>
 /// The challenge tier is one below progress, and never below 1.
 /// </summary>
 private static int ChallengeTier(Player player) => Math.Max(1, ProgressTier(player) - 1);
 internal static int ChallengeTierOf(Player player) => player ? ChallengeTier(player) : 1;
 internal static int CatchUpTierOf(Player player) => player ? PlayerTier(player) : 1;
 internal static void ResetWorld()
 {
  entityTiers.Clear(); dodges.Clear();
 }
 private static readonly Dictionary<int,int> entityTiers=new Dictionary<int,int>();
 internal static int GetEntityTier(Character target)
 {
  if(!target) return 1;
  int id=target.GetInstanceID();
  // A cached 0 means no tier is configured. The biome is then read again at the creature's current
  // position, since it may have moved.
  if(entityTiers.TryGetValue(id,out int cached)) return cached <= 0 ? BiomeTier(Heightmap.FindBiome(target.transform.position)) : cached;
  string key=target.gameObject.name.Replace("(Clone)","").Trim();
  int native=target.IsBoss() ? -1 : CreatureTiers.Native(key);
  bool configured=true;
  if(native>=0) cached=native+1;
  else if(!TierData.Enemies.TryGetValue(key,out cached)) configured=false;
  // Nothing is cached until CreatureTiers has loaded, so a later call can still find a configured
  // tier.
  if(!configured && !CreatureTiers.Loaded) return BiomeTier(Heightmap.FindBiome(target.transform.position));
  // The cache is limited to about 512 entries by clearing it completely.
  if(entityTiers.Count>512) entityTiers.Clear();
  entityTiers[id]=configured ? cached : 0;
  return configured ? cached : BiomeTier(Heightmap.FindBiome(target.transform.position));
 }
 internal static int GetFishTier(Fish fish)
 {
  string name=fish.gameObject.name.Replace("(Clone)","").Trim();
  int native=CreatureTiers.Native(name); if(native>=0) return native+1;
  if(!TierData.Enemies.TryGetValue(name,out int tier)) return 1; return tier;
 }
 private sealed class FishingScope{ internal Player Player; internal int Tier; internal int Quality; internal bool Completion; }
 private static FishingScope currentFish;
 internal static void WithFishCompletion(Player player,int fishTier,Action award)
 {FishingScope previous=currentFish;currentFish=new FishingScope{Player=player,Tier=Math.Max(1,fishTier),Quality=1,Completion=true};try{award();}finally{currentFish=previous;}}
 [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")] private static class FishingPatch
 {
  private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> input)
  {
   var original=HarmonyLib.AccessTools.Method(typeof(Character),"RaiseSkill",new Type[]{typeof(Skills.SkillType),typeof(float)});
   var wrapper=HarmonyLib.AccessTools.Method(typeof(FishingPatch),"RaiseWithFish");
   foreach(var ins in input)
   {
    // The call to Character.RaiseSkill is replaced rather than wrapped. The owner, skill and
    // factor are already on the stack, so ldarg_0 pushes this FishingFloat as the fourth argument
    // of RaiseWithFish. The labels and exception blocks move onto that first new instruction so
    // jumps still land in front of the call.
    if(!ins.Calls(original)) { yield return ins; continue; }
    var help=new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0); help.labels.AddRange(ins.labels); help.blocks.AddRange(ins.blocks);
    yield return help; yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,wrapper);
   }
  }
  private static void RaiseWithFish(Character owner,Skills.SkillType skill,float factor,FishingFloat ff)
  {
   // The outer scope is cleared first so that a raise for another character, or one with no catch,
   // never borrows it. It is restored in finally even if RaiseSkill throws.
   FishingScope previous=currentFish;currentFish=null;
   try{
    Player player=owner as Player;
    if(player && player==Player.m_localPlayer){Fish fish=ff.GetCatch(); if(fish){ItemDrop drop=fish.GetComponent<ItemDrop>();currentFish=new FishingScope{Player=player,Tier=GetFishTier(fish),Quality=drop!=null?drop.m_itemData.m_quality:1};}}
    owner.RaiseSkill(skill,factor);
   }finally{currentFish=previous;}
  }
 }
 private sealed class ActionScope
 {
  internal Player Player;
  internal Character Target;
  internal int TargetTier;
  internal bool Boss;
  internal bool Dangerous;
  internal float Precision;
  internal int Stars=1;
  internal int HitCount;
  internal int LastTarget;
  internal bool Raid;
  internal float StaggerBefore;
 }
 [HarmonyPatch(typeof(Humanoid), "StartAttack")] private static class OwnAttack { private static void Postfix(Humanoid __instance,bool __result){ if(__result&&__instance==Player.m_localPlayer)LastOwnAction=Time.time; } }
 [HarmonyPatch(typeof(Humanoid), "BlockAttack")] private static class OwnBlock { private static void Postfix(Humanoid __instance,bool __result){ if(__result&&__instance==Player.m_localPlayer)LastOwnAction=Time.time; } }
 private static ActionScope current;
 private static bool addingParryXp;
 [HarmonyPatch(typeof(Character), "RaiseSkill")] private static class SummonXp
 {
  /// <summary>
  /// Counts nested raises by tamed non-players, so their XP does not feed Expedition. Finalizer
  /// decrements only on an exception, when Postfix has not run.
  /// </summary>
  private static void Prefix(Character __instance, out bool __state) { __state=__instance!=null&&!(__instance is Player)&&__instance.IsTamed(); if(__state) summonXpDepth++; }
  private static void Postfix(bool __state) { if(__state&&summonXpDepth>0) summonXpDepth--; }
  private static Exception Finalizer(Exception __exception,bool __state)
  { if(__exception!=null&&__state&&summonXpDepth>0) summonXpDepth--; return __exception; }
 }
 private static int xpDepth;
 private static int summonXpDepth;
 [HarmonyPatch(typeof(Skills), "RaiseSkill")] private static class SkillXpPatch
 {
  private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor, out bool __state)
  {
  // __state is always true and the depth is raised before any early return, so Postfix or
  // Finalizer always has a matching decrement.
  __state=true;xpDepth++;
  if(!Plugin.Enabled.Value||!Plugin.XpEnabled.Value||SleepBonus.Granting||factor<=0f||skillType==Skills.SkillType.None||(int)skillType==999) return;
  Player player=Player.m_localPlayer;
  if(!player||player.GetSkills()!=__instance) return;
  int highestTier=PlayerTier(player);
  ActionScope action=current;
  // For combat skills the catch-up tier follows the target tier even for bosses and harmless
  // targets. The biome tier below does not.
  if(action!=null&&action.Player==player&&action.Target!=null&&IsCombatSkill(skillType)) highestTier=Math.Max(highestTier,action.TargetTier);
  FishingScope fishing=currentFish;
  if(skillType==Skills.SkillType.Fishing && fishing!=null && fishing.Player==player) highestTier=Math.Max(highestTier,fishing.Tier);
  int progressTier=ProgressTier(player);
  int biomeTier=BiomeTier(player.GetCurrentBiome());
  if(action!=null&&action.Player==player&&action.Target&&action.Dangerous&&!action.Boss&&IsCombatSkill(skillType)) biomeTier=Math.Max(biomeTier,action.TargetTier);
  if(skillType==Skills.SkillType.Fishing && fishing!=null && fishing.Player==player) biomeTier=Math.Max(biomeTier,fishing.Tier);
  float before=factor;
  // Only the outermost raise is reported to Expedition, and never while a tamed creature's raise
  // is in progress.
  if(xpDepth==1 && summonXpDepth==0) Expedition.ObserveXp(biomeTier);
  float catchUp = Plugin.XpCatchUpBonus.Value > 0f && highestTier > 1 ? (float)ExperienceMath.CatchUp(highestTier,RawLevel(__instance,skillType),Plugin.XpCatchUpBonus.Value,Plugin.XpCatchUpBase.Value,Plugin.XpCatchUpPerTier.Value) : 1f;
  float weapon=SkillReward.Granting?1f:WeaponTransfer(__instance,skillType);
  // Catch-up and weapon transfer do not stack; only the larger counts. For example, 1.3 and 1.2
  // add 0.3.
  float extra=Mathf.Max(catchUp,weapon)-1f;
  float locationRate=(float)ExperienceMath.BiomeAndProgress(biomeTier,progressTier,Plugin.XpProgressionStrength.Value,Plugin.XpProgressShare.Value/100d);
  // Reward grants keep only part of the location bonus. For example, a rate of 1.6 with a share of
  // 50 becomes 1.3.
  if(SkillReward.Granting) locationRate=1f+(locationRate-1f)*Plugin.XpRewardLocationShare.Value/100f;
  // The location, expedition and catch-up bonuses add their excess over 1 rather than multiplying.
  // For example, 1.4, 1.1 and an extra of 0.3 give 1.8.
  float rate=locationRate+(Expedition.Multiplier()-1f)+extra;
  float combat=0f;bool ranged=skillType==Skills.SkillType.Bows||skillType==Skills.SkillType.Crossbows;
  if(action!=null&&action.Player==player&&action.Target&&skillType==Skills.SkillType.Dodge&&action.Dangerous&&!action.Boss&&Plugin.XpChallenge.Value)
  {
    rate+=Plugin.XpStarBonus.Value/100f*(Mathf.Clamp(action.Stars,1,4)-1);
    // Adds up to 0.25 more as the target's max health nears four times the player's. For example,
    // 300 against 100 adds 0.1875 before the strength scaling.
    combat+=((float)ExperienceMath.Threat(action.TargetTier,ChallengeTier(player),100d)+0.25f*Mathf.Clamp01(action.Target.GetMaxHealth()/Mathf.Max(1f,player.GetMaxHealth()*4f)))*(Plugin.XpCombatStrength.Value/100f);
  }
  if(action!=null&&action.Player==player&&action.Target&&IsCombatSkill(skillType))
  {
   // Each star above 1 adds XpStarBonus percent, with stars clamped to 1–4. For example, 10
   // percent and 3 stars give +0.2.
   if(Plugin.XpChallenge.Value) rate+=Plugin.XpStarBonus.Value/100f*(Mathf.Clamp(action.Stars,1,4)-1);
   // Blocking instead earns threat plus the stagger taken during this block, measured against
   // StaggerBefore.
   if(skillType!=Skills.SkillType.Blocking&&!addingParryXp)combat+=CombatChallenge(action,player,skillType);
   else if(skillType==Skills.SkillType.Blocking&&!addingParryXp&&action.Dangerous&&!action.Boss&&Plugin.XpChallenge.Value)combat+=((float)ExperienceMath.Threat(action.TargetTier,ChallengeTier(player),100d)+Plugin.XpBlockStagger.Value/100f*Mathf.Clamp01(player.GetStaggerPercentage()-action.StaggerBefore))*(Plugin.XpCombatStrength.Value/100f);
  }
  // Each quality step above 1 adds 0.25, up to +1.0 at quality 5. Completion awards never get
  // this.
  if(skillType==Skills.SkillType.Fishing && fishing!=null && fishing.Player==player && !fishing.Completion) rate+=0.25f*(Mathf.Clamp(fishing.Quality,1,5)-1);
  if(Plugin.XpChallenge.Value)
  {
   // Skill-specific extras are limited to 0–0.45 and are skipped against bosses.
   float special=SkillSpecific.Multiplier(player,skillType);if(skillType==Skills.SkillType.Sneak)special+=SkillSpecific.SneakBonus();special+=SkillSpecific.ConsumeBuildBonus(skillType);if(action==null||!action.Boss)combat+=Mathf.Clamp(special,0f,0.45f);
  }
  // Combat extras are floored at 0 and capped per percent setting, with a separate cap for bows
  // and crossbows.
  rate+=Mathf.Clamp(combat,0f,(ranged?Plugin.XpExtrasCapRanged.Value:Plugin.XpExtrasCap.Value)/100f);
  // The raid bonus multiplies the whole summed rate, so it must stay after every additive term.
  if(action!=null&&action.Player==player&&action.Raid&&!action.Boss&&IsCombatSkill(skillType)&&Plugin.RaidBonus.Value>0f)
  {rate*=1f+Plugin.RaidBonus.Value/100f;if(AldrDiagnostics.Active)AldrDiagnostics.Sample("RAID_XP","skill="+skillType+" target="+action.Target.name+" bonus_percent="+Plugin.RaidBonus.Value.ToString("0"));}
  factor *= rate;
  AldrDiagnostics.Skill(skillType,before,factor,player);
  }
  private static void Postfix(bool __state) { if(__state&&xpDepth>0)xpDepth--; }
  private static Exception Finalizer(Exception __exception,bool __state) { if(__exception!=null&&__state&&xpDepth>0)xpDepth--; return __exception; }
 }
 [HarmonyPatch(typeof(Attack), "DoMeleeAttack")] private static class MeleePatch
 {
  private static void Prefix(Attack __instance, ref ActionScope __state)
  {
   // Each attack entry gives the local player a fresh scope and clears it for anyone else. Postfix
   // or Finalizer puts the outer scope back.
   __state=current;Player player=AttackOwner(__instance) as Player;
   current=player&&player==Player.m_localPlayer?new ActionScope{Player=player}:null;
  }
  private static void Postfix(ActionScope __state) { current=__state; }
  private static Exception Finalizer(Exception __exception,ActionScope __state) { current=__state; return __exception; }
 }
 [HarmonyPatch(typeof(Attack), "DoAreaAttack")] private static class AreaPatch
 {
  private static void Prefix(Attack __instance, ref ActionScope __state)
  {
   __state=current;Player player=AttackOwner(__instance) as Player;
   current=player&&player==Player.m_localPlayer?new ActionScope{Player=player}:null;
  }
  private static void Postfix(ActionScope __state) { current=__state; }
  private static Exception Finalizer(Exception __exception,ActionScope __state) { current=__state; return __exception; }
 }
 [HarmonyPatch(typeof(Projectile), "OnHit")] private static class ProjectilePatch
 {
  private static void Prefix(Projectile __instance, ref ActionScope __state)
  {
   __state=current;Player player=ProjectileOwner(__instance) as Player;
   current=player&&player==Player.m_localPlayer?new ActionScope{Player=player}:null;
  }
  private static void Postfix(ActionScope __state) { current=__state; }
  private static Exception Finalizer(Exception __exception,ActionScope __state) { current=__state; return __exception; }
 }
 private static Character dodgeAttackOwner;
 [HarmonyPatch(typeof(Aoe), "OnHit")]private static class AoePatch
 {
  private static void Prefix(Aoe __instance,out AoeState __state){
   // AoE hits also record the owner so that a dodge can be attributed to it.
   __state=new AoeState{Scope=current,DodgeOwner=dodgeAttackOwner};Character owner=AoeOwner(__instance);Player player=owner as Player;
   current=player&&player==Player.m_localPlayer?new ActionScope{Player=player}:null;dodgeAttackOwner=owner;
 }
 private static void Postfix(AoeState __state){current=__state.Scope;dodgeAttackOwner=__state.DodgeOwner;}
 private static Exception Finalizer(Exception __exception,AoeState __state){current=__state.Scope;dodgeAttackOwner=__state.DodgeOwner;return __exception;}}
 [HarmonyPatch(typeof(Character), "Damage")] private static class DamageContextPatch
 {
  private static void Prefix(Character __instance, HitData hit)
  {
   ActionScope action=current;
   if(action==null||!__instance||__instance.IsPlayer()||hit==null) return;
   if(hit.GetAttacker()!=action.Player) return;
   int tier=GetEntityTier(__instance);
   // While one attack hits several characters, the scope keeps the highest-tier target. Lower
   // tiers are ignored and an equal tier replaces the previous one.
   if(action.Target!=null&&action.TargetTier>tier) return;
   int id=__instance.GetInstanceID();
   // HitCount rises only when the target changes and stops at 4. Each count past 1 adds 0.03
   // precision in CombatChallenge, so at most 0.09.
   if(action.LastTarget!=id) {action.LastTarget=id;action.HitCount=Mathf.Min(4,action.HitCount+1);}
   action.Target=__instance;action.TargetTier=tier;action.Stars=Mathf.Clamp(__instance.GetLevel(),1,4);action.Boss=__instance.IsBoss();
   BaseAI ai=__instance.GetBaseAI();action.Dangerous=ai!=null&&ai.IsEnemy(action.Player)&&!__instance.IsTamed();
   action.Raid=action.Dangerous&&IsRaidCreature(__instance);
   float distance=Vector3.Distance(action.Player.transform.position,__instance.transform.position);
   // Ranged precision is 0.08 against a moving target and 0.03 against a still one, plus 0.003 per
   // metre up to 0.12. For example, a moving target at 20 m gives 0.14.
   if(hit.m_skill==Skills.SkillType.Bows || hit.m_skill==Skills.SkillType.Crossbows) action.Precision=(IsMoving(__instance)?0.08f:0.03f)+Mathf.Min(0.12f,distance*0.003f);
   else action.Precision=distance>12f&&IsMoving(__instance)?Mathf.Min(0.07f,(distance-12f)*0.002f):0f;
   bool backstab=ai!=null&&!ai.IsAlerted()&&hit.m_backstabBonus>1.01f;if(backstab)action.Precision+=0.07f;
   if(action.Dangerous) SkillSpecific.NoteConnectedHit();
   if(action.Dangerous&&!action.Boss) Accomplishments.RecordHit(__instance,action.Player,hit,action.TargetTier,action.Stars,backstab);
  }
 }
 [HarmonyPatch(typeof(Character), "AddStaggerDamage")] private static class ObserveBlockStagger
 {[HarmonyPostfix] private static void Postfix(Character __instance,bool __result){if(__instance!=null && __instance==observedBlockPlayer){observedBlockStaggerChecked=true;if(__result)observedBlockStaggered=true;}}}
 private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
 private static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
 private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
 private static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
 private static Character observedBlockPlayer;
 private static bool observedBlockStaggered,observedBlockStaggerChecked;
 [HarmonyPatch(typeof(Humanoid), "BlockAttack")] private static class BlockPatch
 {
  private static void Prefix(Humanoid __instance, Character attacker, HitData hit, ref BlockInfo __state)
  {
   // Every shared block field is saved so that a nested BlockAttack restores the outer state.
   __state=new BlockInfo{Previous=current,Attacker=attacker,PriorObservedPlayer=observedBlockPlayer,PriorStaggered=observedBlockStaggered,PriorStaggerChecked=observedBlockStaggerChecked};
   Player player=__instance as Player;
   if(!player||player!=Player.m_localPlayer)return;
   observedBlockPlayer=player;observedBlockStaggered=false;observedBlockStaggerChecked=false;
   float blockTimer=BlockTimer(__instance);
   ItemDrop.ItemData blocker=CurrentBlocker(__instance);
   // A timed block needs a blocker with a timed bonus above 1 and a block timer in [0, 0.25).
   __state.Timed=blocker!=null&&blocker.m_shared.m_timedBlockBonus>1f&&blockTimer>=0f&&blockTimer<0.25f;
   float attackDamage=hit!=null?hit.GetTotalBlockableDamage():0f;
   // Risk is the blockable damage against 35% of max health. For example, 21 damage at 100 health
   // gives 0.6, and the parry is then scaled by 0.2 + 0.8 × 0.6 = 0.68.
   __state.AttackRisk=Mathf.Clamp01(attackDamage/Mathf.Max(1f,player.GetMaxHealth()*0.35f));
   current=null;
   if(attacker)
   {
    BaseAI ai=attacker.GetBaseAI();
    current=new ActionScope{Player=player,Target=attacker,TargetTier=GetEntityTier(attacker),Stars=Mathf.Clamp(attacker.GetLevel(),1,4),Boss=attacker.IsBoss(),Dangerous=ai!=null&&ai.IsEnemy(player)&&!attacker.IsTamed()};
    current.Raid=current.Dangerous&&IsRaidCreature(attacker);
    current.StaggerBefore=player.GetStaggerPercentage();
   }
  }
  private static void Postfix(Humanoid __instance, bool __result, BlockInfo __state)
  {
   try{
   Player player=__instance as Player;
   if(!player || player!=Player.m_localPlayer || !__result || !__state.Timed || !__state.Attacker || __state.Attacker.IsBoss() || current==null || !current.Dangerous || !Plugin.Enabled.Value || !Plugin.XpEnabled.Value || !Plugin.Rewards.Value || !observedBlockStaggerChecked || addingParryXp) return;
   // The attacker must be at least one tier below the challenge tier. For example, progress 5
   // gives challenge 4, so tier 3 or above is needed.
   if(GetEntityTier(__state.Attacker)<ChallengeTier(player)-1) return;
   // A heavy hit counts as full stagger.
   bool heavyHit=observedBlockStaggered||player.IsStaggering()||!player.HaveStamina(0f);
   float stagger=heavyHit?1f:Mathf.Clamp01(player.GetStaggerPercentage());
   float parry=(float)ExperienceMath.Parry(stagger,Plugin.XpParryStrength.Value)*(0.2f+0.8f*__state.AttackRisk);
   if(parry<=0f) return;
   if(!heavyHit) SkillSpecific.DefenseSucceeded(player);if(AldrDiagnostics.Active)AldrDiagnostics.Sample("PARRY_BONUS","stagger_fraction="+stagger.ToString("0.###")+" additional_bonus_factor="+parry.ToString("0.###"));
   // The flag is set before Grant so that the Blocking raise it causes gets no combat extras and
   // cannot start a second parry reward. Finally always clears it.
   addingParryXp=true;
   SkillReward.Grant(player,Skills.SkillType.Blocking,3f*parry,"risky_parry");
  }
   finally{addingParryXp=false;current=__state.Previous;observedBlockPlayer=__state.PriorObservedPlayer;observedBlockStaggered=__state.PriorStaggered;observedBlockStaggerChecked=__state.PriorStaggerChecked;}
  }
  private static Exception Finalizer(Exception __exception,BlockInfo __state){current=__state.Previous;addingParryXp=false;observedBlockPlayer=__state.PriorObservedPlayer;observedBlockStaggered=__state.PriorStaggered;observedBlockStaggerChecked=__state.PriorStaggerChecked;return __exception;}
  private struct BlockInfo{internal ActionScope Previous;internal bool Timed;internal Character Attacker;internal float AttackRisk;internal Character PriorObservedPlayer;internal bool PriorStaggered;internal bool PriorStaggerChecked;}
 }
 /// <summary>
 /// Records the projectile owner as the dodge source for the duration of the hit.
 /// </summary>
 [HarmonyPatch(typeof(Projectile), "OnHit")] private static class DodgeAttackerScope
 {private static void Prefix(Projectile __instance,out Character __state){__state=dodgeAttackOwner;dodgeAttackOwner=ProjectileOwner(__instance);}private static void Postfix(Character __state){dodgeAttackOwner=__state;}private static Exception Finalizer(Exception __exception,Character __state){dodgeAttackOwner=__state;return __exception;}}
 [HarmonyPatch(typeof(Player), "HitWhileDodging")] private static class DodgeHitSource
 {
  private static void Prefix(Player __instance)
  {
   if(__instance!=Player.m_localPlayer)return;
   long id=__instance.GetPlayerID();dodges.TryGetValue(id,out DodgeState state);
   Character source=dodgeAttackOwner!=null?dodgeAttackOwner:SkillSpecific.DodgeAttacker;
   // An unknown source, a boss or a non-enemy marks the dodge as unrewarded.
   state.BossHit=source==null||source.IsBoss()||source.GetBaseAI()==null||!source.GetBaseAI().IsEnemy(__instance);
   state.Threatening=source!=null&&GetEntityTier(source)>=ChallengeTier(__instance)-1;
   state.SourceKnown=source!=null;state.Source=source;
   dodges[id]=state;
  }
 }
 private static readonly AccessTools.FieldRef<Aoe, Character> AoeOwner = AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
 private static readonly AccessTools.FieldRef<Player, bool> BeenHitWhileDodging =
  AccessTools.FieldRefAccess<Player, bool>("m_beenHitWhileDodging");
 private static readonly Dictionary<long, DodgeState> dodges = new Dictionary<long, DodgeState>();
 [HarmonyPatch(typeof(Player), "Dodge")] private static class DodgeStartPatch
 {
  private static void Postfix(Player __instance)
  {
   if (__instance != Player.m_localPlayer) return;
   long id = __instance.GetPlayerID(); dodges.TryGetValue(id, out DodgeState state);
   // A dodge that was still pending without success breaks the streak, as does a gap of more than
   // 8 seconds.
   if(state.Pending&&!state.Succeeded)state.Streak=0;
   if(Time.time-state.Last>8f)state.Streak=0;
   state.Pending=true;state.Succeeded=false;state.BossHit=false;state.Threatening=false;state.SourceKnown=false;state.Last=Time.time;
   dodges[id]=state;
  }
 }
 [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging")] private static class DodgeSuccessPatch
 {
  private static void Prefix(Player __instance, ref State __state)
  {
   // Before holds the hit-while-dodging flag from before the RPC. A reward is paid only when this
   // call flips it, which is checked after the original in Postfix.
   __state=new State{Before=BeenHitWhileDodging(__instance),Previous=current};
   if(__state.Before||__instance!=Player.m_localPlayer) return;
   long id=__instance.GetPlayerID();dodges.TryGetValue(id,out DodgeState state);
   if(!state.SourceKnown)InferDodgeSource(__instance,ref state);
   dodges[id]=state;
   Character source=state.Source;
   // Boss is left false here because BossHit has already excluded bosses.
   if(!state.BossHit&&source) current=new ActionScope{Player=__instance,Target=source,TargetTier=GetEntityTier(source),Stars=Mathf.Clamp(source.GetLevel(),1,4),Dangerous=true};
  }
  private static Exception Finalizer(Exception __exception,State __state){current=__state.Previous;return __exception;}
  private static void Postfix(Player __instance, State __state)
  {
   current=__state.Previous;
   if (__instance != Player.m_localPlayer || !Plugin.Enabled.Value || !Plugin.XpEnabled.Value || !Plugin.Rewards.Value || Plugin.XpDodgeStrength.Value <= 0f || __state.Before) return;
   if (!BeenHitWhileDodging(__instance)) return;
   long id = __instance.GetPlayerID();
   dodges.TryGetValue(id, out DodgeState state);
   if (state.Succeeded) return;
   if(!state.SourceKnown)InferDodgeSource(__instance,ref state);
   // A boss or too weak a source ends the streak without a reward.
   if(state.BossHit||!state.Threatening){state.Pending=false;state.Streak=0;dodges[id]=state;return;}
   // The streak is capped at 6.
   state.Streak=Mathf.Min(state.Streak+1,6);state.Succeeded=true;state.Pending=false;state.Last=Time.time;
   dodges[id]=state;
   float extraXp=(float)ExperienceMath.Dodge(state.Streak,Plugin.XpDodgeStrength.Value);
   SkillSpecific.DefenseSucceeded(__instance);if(AldrDiagnostics.Active)AldrDiagnostics.Sample("DODGE_BONUS","confirmed_streak="+state.Streak+" added_skill_gain="+extraXp.ToString("0.###"));
   SkillReward.Grant(__instance,Skills.SkillType.Dodge,extraXp,"dodge_streak_"+state.Streak);
  }
  private struct State{internal bool Before;internal ActionScope Previous;}
 }
 private struct DodgeState { internal bool Pending, Succeeded, BossHit, Threatening; internal int Streak; internal float Last; internal bool SourceKnown; internal Character Source; }
 private struct AoeState{internal ActionScope Scope;internal Character DodgeOwner;}
 private static bool IsCombatSkill(Skills.SkillType t)=>(int)t>=1&&(int)t<=11||t==Skills.SkillType.Crossbows;
 private static float CombatChallenge(ActionScope c,Player player,Skills.SkillType skill)
 {
  if(c==null||!c.Target||c.Boss||!c.Dangerous||!Plugin.XpChallenge.Value||!IsCombatSkill(skill))return 0f;
  float threat=(float)ExperienceMath.Threat(c.TargetTier,ChallengeTier(player),Plugin.XpCombatStrength.Value);
  // Skill level raises the threat by up to 40%, from level 40 to 90. For example, level 65 gives
  // ×1.2.
  if(c.TargetTier>=ChallengeTier(player)-1) threat*=1f+0.4f*Mathf.Clamp01((RawLevel(player.GetSkills(),skill)-40f)/50f);
  bool precise=skill==Skills.SkillType.Bows||skill==Skills.SkillType.Crossbows;
  // Precision is capped at 0.25 for bows and crossbows and 0.12 otherwise, before the hit-count
  // term is added.
  float precision=Mathf.Clamp(c.Precision,0f,precise?0.25f:0.12f);
  precision+=0.03f*Mathf.Max(0,c.HitCount-1);
  return threat+precision*(Plugin.XpCombatStrength.Value/100f);
 }
 private static bool IsMoving(Character c)
 {
  // Counts as moving above 1.5 units per second. Any exception counts as still.
  try{return c.GetVelocity().sqrMagnitude>2.25f;}catch{return false;}
 }
 private static void InferDodgeSource(Player p, ref DodgeState s)
 {
  // The threshold is a squared distance, so only enemies within 10 m count. A boss within 30 m
  // marks the dodge as a boss hit.
  Character nearest=null;float best=100f;bool bossNear=false;Vector3 origin=p.transform.position;
  foreach(Character t in Character.GetAllCharacters())
  {
   if(!t||t==p||t.IsPlayer()||t.IsDead()||t.IsTamed()) continue;
   float distance=(t.transform.position-origin).sqrMagnitude;
   if(t.IsBoss()&&distance<900f){bossNear=true;break;}
   if(distance>=best) continue;
   BaseAI ai=t.GetBaseAI();
   if(ai!=null&&ai.IsEnemy(p)){nearest=t;best=distance;}
  }
  // No enemy nearby also counts as a boss hit, so no reward is paid.
  s.BossHit=bossNear||nearest==null;
  s.Threatening=!s.BossHit&&GetEntityTier(nearest)>=ChallengeTier(p)-1;
  s.Source=s.BossHit?null:nearest;
  s.SourceKnown=true;
 }
 private static int cachedTier = 1, cachedPlayerId = -1;
 private static float lastCheck = -999f;
 /// <summary>
 /// True for 20 seconds after the local player's last successful attack or block.
 /// </summary>
 internal static bool RecentlyActive => Time.time - LastOwnAction <= ActiveWindow;
}
}
