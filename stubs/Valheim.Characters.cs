/*
 * Plain stand-in for the game's (Valheim's) characters, skills, hits, attacks and status effects.
 * The game can't be had here: these classes hold only the members the plug-in calls or patches,
 * under the names, signatures and private fields its patches and AccessTools lookups expect, and
 * act plainly: a hit lowers health, a raise adds to the skill's accumulator and levels it up, an
 * attack hits the characters in reach. The host (the example or a test) sets the state the game
 * would compute.
 * Methods that Harmony patches and that other stand-in code calls are kept from inlining.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters join a shared static list on Awake and leave it on OnDestroy, and attack reach,
/// Aoe.Explode and BaseAI.InStealthRange all search that list. A blow runs Damage, then RPC_Damage.
/// A raised Humanoid block can stop it there; otherwise pushback is recorded, resistances are
/// applied by the weak spot whose collider was hit, stagger builds up, OnDamaged lets a Player wear
/// armour, and ApplyDamage lowers health and calls OnDeath at zero. Humanoid.StartAttack clones the
/// weapon's Attack, and Attack.Start picks melee, area, projectile or non-attack by type. Each path
/// builds its HitData from the weapon, scales it by the attacker's random skill factor, and sends
/// skill gains through Character.RaiseSkill, which only a Player passes on to its Skills.
/// </summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    public int m_level = 1;
    public bool m_boss, m_tamed, m_dead, m_staggering;
    public float m_staggerDamage, m_staggerDamageFactor = 0.5f;
    public Vector3 m_velocity;
    public HitData.DamageModifiers m_damageModifiers;
    /// <summary>The last push this character received, as ApplyPushback(dir, force) got it.</summary>
    public Vector3 m_pushDir; public float m_pushForce;
    public List<WeakSpot> m_weakSpots = new List<WeakSpot>();
    /// <summary>The collider blows at this character land on: the host sets a weak spot's to aim
    /// at it; null is the body.</summary>
    public Collider m_aimedAt;
    protected float m_currentHealth = -1f;

    protected virtual void Awake() { s_characters.Add(this); m_currentHealth = m_health; }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public bool IsStaggering() => m_staggering;
    public int GetLevel() => m_level;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level) { m_level = level; GetComponent<LevelEffects>()?.SetupLevelVisualization(level); }
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_currentHealth;
    public Vector3 GetVelocity() => m_velocity;
    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / (m_health * m_staggerDamageFactor));
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public virtual Skills GetSkills() => null;
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => 1f;
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => weakspot ? weakspot.m_damageModifiers : m_damageModifiers;
    private int FindWeakSpotIndex(Collider c) => c ? m_weakSpots.FindIndex(w => w.m_collider == c) : -1;
    private WeakSpot GetWeakSpot(int index) => index >= 0 && index < m_weakSpots.Count ? m_weakSpots[index] : null;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    /// <summary>The game sends the hit to the owner; here it is taken at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead) return;
        if (this is Humanoid h && h.m_blocking && h.BlockAttack(hit, hit.GetAttacker())) return;
        ApplyPushback(hit);
        hit.ApplyResistance(GetDamageModifiers(GetWeakSpot(FindWeakSpotIndex(hit.m_hitCollider))), out var modifier);
        AddStaggerDamage(hit.GetTotalStaggerDamage(), hit.m_dir);
        OnDamaged(hit);
        ApplyDamage(hit, true, true, modifier);
    }

    protected virtual void OnDamaged(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        m_currentHealth -= hit.GetTotalDamage();
        if (m_currentHealth <= 0f && !m_dead) { m_dead = true; OnDeath(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyPushback(HitData hit) => ApplyPushback(hit.m_dir, hit.m_pushForce);
    public void ApplyPushback(Vector3 dir, float pushForce) { m_pushDir = dir; m_pushForce = pushForce; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (damage <= 0f) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < m_health * m_staggerDamageFactor) return false;
        m_staggerDamage = 0f; m_staggering = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() => Destroy(gameObject);
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    protected ItemDrop.ItemData m_chestItem, m_legItem, m_helmetItem, m_shoulderItem;
    public bool m_blocking;
    /// <summary>Time since the block was raised: a parry needs a block raised just before.</summary>
    private float m_blockTimer;
    protected Inventory m_inventory = new Inventory(8, 4);
    public Attack m_currentAttack;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    private ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;

    /// <summary>Equips an item in the slot its type names.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            default: m_rightItem = item; break;
        }
    }

    public void SetBlocking(bool blocking, float heldFor = 1f) { m_blocking = blocking; m_blockTimer = heldFor; }

    /// <summary>Starts the current weapon's attack, which the game's animation then triggers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        return m_currentAttack.Start(this, weapon);
    }

    /// <summary>A block costs the blocker durability and stamina-free here; a parry (a block raised
    /// less than 0.25 s before) staggers the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer >= 0f && m_blockTimer < 0.25f;
        float blocked = hit.GetTotalBlockableDamage();
        if (blocker.m_shared.m_useDurability) blocker.m_durability = Mathf.Max(0f, blocker.m_durability - blocker.m_shared.m_useDurabilityDrain);
        AddStaggerDamage(parry ? 0f : blocked * 0.5f, hit.m_dir);
        if (parry && attacker) attacker.m_staggering = true;
        RaiseSkill(Skills.SkillType.Blocking, parry ? 2f : 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        var item = drop.m_itemData.Clone();
        if (stackSize > 0) item.m_stack = stackSize;
        return m_inventory.AddItem(item) ? item : null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private HashSet<string> m_knownBiome = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private Skills m_skills;
    private readonly SEMan m_seman = new SEMan();
    public long m_playerID = 1;
    public bool m_crouching, m_teleporting, m_inBed, m_riding, m_attachedToShip, m_sleeping;
    public float m_stamina = 100f;
    public Ship m_controlledShip, m_standingOnShip;
    /// <summary>Base pieces (fires, beds, workbenches) in reach; the host places them.</summary>
    public int m_nearbyBasePieces;
    private int m_baseValue;
    private bool m_beenHitWhileDodging;
    private bool m_inDodge;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = new Skills { m_player = this };
    }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public ZDOID GetZDOID() => new ZDOID(m_playerID, 1);
    public override Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public bool IsCrouching() => m_crouching;
    public bool IsTeleporting() => m_teleporting;
    public bool InBed() => m_inBed;
    public bool IsRiding() => m_riding;
    public bool IsAttachedToShip() => m_attachedToShip;
    public bool IsSleeping() => m_sleeping;
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public void AddKnownBiome(Heightmap.Biome biome) => m_knownBiome.Add(Localization.instance.Localize(BiomeSector.GetBiomeName(biome)));
    public SEMan GetSEMan() => m_seman;
    public int GetBaseValue() => m_baseValue;
    public Ship GetControlledShip() => m_controlledShip;
    public Ship GetStandingOnShip() => m_standingOnShip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    /// <summary>The swing's random damage factor, better with skill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetRandomSkillFactor(Skills.SkillType skill)
    {
        float f = GetSkillFactor(skill);
        return Mathf.Lerp(0.4f + 0.6f * f * 0.5f, 0.4f + 0.6f * f, Random.value) + 0.6f;
    }

    /// <summary>What the game does each frame for the player, as far as the plug-in sees it.</summary>
    public void Update() => UpdateBaseValue(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBaseValue(float dt)
    {
        m_baseValue = m_nearbyBasePieces;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep) => m_sleeping = sleep;

    /// <summary>
    /// This does nothing in this stub, while the game's method runs the player's spawn effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    /// <summary>Writes the custom data the game keeps with the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var entry in m_customData) { pkg.Write(entry.Key); pkg.Write(entry.Value); }
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
    }

    /// <summary>Drops the inventory into a gravestone (cleared here); the body stays until the host respawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_inventory.RemoveAll();
    }

    protected override void OnDamaged(HitData hit) => DamageArmorDurability(hit);

    /// <summary>The game's armour wear: one random worn piece loses the hit's damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamageArmorDurability(HitData hit)
    {
        var worn = new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Where(i => i != null).ToList();
        if (worn.Count == 0) return;
        var piece = worn[Random.Range(0, worn.Count)];
        piece.m_durability = Mathf.Max(0f, piece.m_durability - hit.GetTotalPhysicalDamage() * Game.m_durabilityRate);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    /// <summary>Places the piece where the player stands; the tool's skill is raised after.</summary>
    public void PlacePiece(Piece piece, Skills.SkillType toolSkill)
    {
        if (TryPlacePiece(piece)) RaiseSkill(toolSkill, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        var placed = Instantiate(piece.gameObject, transform.position, Quaternion.identity);
        return placed;
    }

    /// <summary>Starts a dodge; a hit while dodging counts as avoided.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dodge(Vector3 dodgeDir) { m_inDodge = true; m_beenHitWhileDodging = false; }

    /// <summary>A hit that lands during the dodge: the game tells the owner it was dodged.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitWhileDodging(HitData hit)
    {
        if (!m_inDodge) return;
        RPC_HitWhileDodging(0L);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_HitWhileDodging(long sender)
    {
        if (m_beenHitWhileDodging) return;
        m_beenHitWhileDodging = true;
        RaiseSkill(Skills.SkillType.Dodge, 1f);
    }

    /// <summary>The game's stealth update: sneaking within stealth range of an enemy raises Sneak.</summary>
    public void UpdateStealth() { if (IsCrouching() && BaseAI.InStealthRange(this)) RaiseSkill(Skills.SkillType.Sneak, 1f); }

    /// <summary>Runs for dt seconds at the player's velocity; running raises Run.</summary>
    public void UpdateRun(float dt) { transform.position += m_velocity * dt; RaiseSkill(Skills.SkillType.Run, 1f); }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride,
        All = 999
    }

    public class SkillDef { public SkillType m_skill; public float m_increseStep = 1f; }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
    }

    internal Player m_player;
    public List<SkillDef> m_skills = System.Enum.GetValues(typeof(SkillType)).Cast<SkillType>()
        .Where(t => t != SkillType.None && t != SkillType.All).Select(t => new SkillDef { m_skill = t }).ToList();
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var skill))
            m_skillData[type] = skill = new Skill(m_skills.First(d => d.m_skill == type));
        return skill;
    }

    public List<Skill> GetSkillList() => m_skills.Select(d => GetSkill(d.m_skill)).ToList();
    public float GetSkillLevel(SkillType type) => type == SkillType.None ? 0f : GetSkill(type).m_level;
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;
    public void SetLevel(SkillType type, float level) => GetSkill(type).m_level = level;

    /// <summary>Adds the gain to the skill's accumulator; each time that reaches the next level's
    /// requirement, the skill levels up (to 100 at most) and keeps what passed it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor)
    {
        if (skillType == SkillType.None) return;
        var skill = GetSkill(skillType);
        skill.m_accumulator += skill.m_info.m_increseStep * factor * Game.m_skillGainRate;
        // Unlike the game, which levels a skill at most once per raise and then sets its
        // accumulator to zero, this loop keeps the surplus and can level several times from one
        // large gain.
        while (skill.m_level < 100f && skill.m_accumulator >= skill.GetNextLevelRequirement())
        {
            skill.m_accumulator -= skill.GetNextLevelRequirement();
            skill.m_level = Mathf.Min(100f, skill.m_level + 1f);
        }
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    /// <summary>Damage taken per type: slash, pierce and blunt are physical.</summary>
    public struct DamageModifiers
    {
        /// <summary>
        /// Unlike the game's struct, this one has no chop, pickaxe or lightning fields, so
        /// ApplyResistance leaves those damages unscaled.
        /// </summary>
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public int m_toolTier;
    public Collider m_hitCollider;
    private Character m_attacker;

    public Character GetAttacker() => m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public float GetTotalElementalDamage() => m_damage.GetTotalElementalDamage();
    public float GetTotalBlockableDamage() => m_damage.m_damage + GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_damage.m_poison + m_damage.m_spirit;
    public float GetTotalStaggerDamage() => (m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_lightning) * m_staggerMultiplier;

    /// <summary>Scales each damage type by the target's modifier for it.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.m_blunt *= Factor(modifiers.m_blunt); m_damage.m_slash *= Factor(modifiers.m_slash);
        m_damage.m_pierce *= Factor(modifiers.m_pierce); m_damage.m_fire *= Factor(modifiers.m_fire);
        m_damage.m_frost *= Factor(modifiers.m_frost); m_damage.m_poison *= Factor(modifiers.m_poison);
        m_damage.m_spirit *= Factor(modifiers.m_spirit);
        significantModifier = new[] { modifiers.m_blunt, modifiers.m_slash, modifiers.m_pierce, modifiers.m_fire, modifiers.m_frost, modifiers.m_poison, modifiers.m_spirit }
            .FirstOrDefault(m => m != DamageModifier.Normal);
    }
    private static float Factor(DamageModifier m) => m switch
    {
        DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.Weak => 1.5f,
        DamageModifier.VeryWeak => 2f, DamageModifier.Immune => 0f, _ => 1f,
    };
}

public class WeakSpot : MonoBehaviour { public Collider m_collider; public HitData.DamageModifiers m_damageModifiers; }

/// <summary>An attack of a weapon: its type picks which of the game's attack methods runs.</summary>
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public float m_attackRange = 2f, m_raiseSkillAmount = 1f;
    public int m_attackChainLevels;
    private int m_currentAttackCainLevel;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    /// <summary>What a projectile attack fires.</summary>
    public GameObject m_attackProjectile;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;

    /// <summary>Runs the attack at once, where the game waits for the animation's trigger; a
    /// chained attack moves on to its next level.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, int chainLevel = 0)
    {
        m_character = character; m_weapon = weapon;
        m_currentAttackCainLevel = m_attackChainLevels > 1 ? chainLevel % m_attackChainLevels : 0;
        switch (m_attackType)
        {
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: case AttackType.TriggerProjectile: ProjectileAttackTriggered(); break;
            case AttackType.None: DoNonAttack(); break;
            default: DoMeleeAttack(); break;
        }
        return true;
    }

    private HitData NewHit(Character target)
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType, m_pushForce = m_weapon.m_shared.m_attackForce,
            m_backstabBonus = m_weapon.m_shared.m_backstabBonus, m_toolTier = m_weapon.m_shared.m_toolTier, m_point = target ? target.transform.position : m_character.transform.position,
            m_hitCollider = target ? target.m_aimedAt : null };
        hit.m_dir = target ? (target.transform.position - m_character.transform.position).normalized : m_character.transform.forward;
        hit.SetAttacker(m_character);
        return hit;
    }

    private List<Character> InReach() => Character.GetAllCharacters().ToList()
        .Where(c => c != m_character && !c.IsDead() && Vector3.Distance(c.transform.position, m_character.transform.position) <= m_attackRange).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack() => HitInReach();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack() => HitInReach();

    /// <summary>A melee or area swing: hits every character in reach with the swing's damage, wears
    /// the weapon and raises its skill when something was hit.</summary>
    private void HitInReach()
    {
        float roll = m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType);
        var targets = InReach();
        foreach (var target in targets)
        {
            var hit = NewHit(target);
            ModifyDamage(hit, roll);
            target.Damage(hit);
        }
        Wear();
        if (targets.Count > 0) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    /// <summary>Fires the projectile straight at the nearest character in reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileAttackTriggered()
    {
        Wear();
        var target = InReach().FirstOrDefault();
        var go = m_attackProjectile ? Object.Instantiate(m_attackProjectile, m_character.transform.position, Quaternion.identity) : new GameObject("projectile", typeof(Projectile));
        var projectile = go.GetComponent<Projectile>();
        var hit = NewHit(target);
        ModifyDamage(hit, m_character.GetRandomSkillFactor(m_weapon.m_shared.m_skillType));
        projectile.Setup(m_character, hit, m_weapon);
        if (target) projectile.OnHit(target.GetComponent<Collider>(), target.transform.position, false, hit.m_dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoNonAttack() { Wear(); m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount); }

    private void Wear()
    {
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ModifyDamage(HitData hitData, float damageFactor)
    {
        hitData.m_damage.m_damage *= damageFactor; hitData.m_damage.m_blunt *= damageFactor; hitData.m_damage.m_slash *= damageFactor;
        hitData.m_damage.m_pierce *= damageFactor; hitData.m_damage.m_fire *= damageFactor; hitData.m_damage.m_frost *= damageFactor;
        hitData.m_damage.m_poison *= damageFactor; hitData.m_damage.m_spirit *= damageFactor; hitData.m_damage.m_chop *= damageFactor;
        hitData.m_damage.m_pickaxe *= damageFactor;
    }
}

public class Projectile : MonoBehaviour
{
    private Character m_owner;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;

    public void Setup(Character owner, HitData hitData, ItemDrop.ItemData item) { m_owner = owner; m_originalHitData = hitData; m_weapon = item; }

    /// <summary>Damages what it hit and raises the owner's skill for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        var target = collider ? collider.GetComponent<Character>() : null;
        if (target == null || m_originalHitData == null) return;
        target.Damage(m_originalHitData.Clone());
        if (m_owner) m_owner.RaiseSkill(m_originalHitData.m_skill, 1f);
    }
}

/// <summary>An area of effect: damages every character in its radius, for its owner.</summary>
public class Aoe : MonoBehaviour
{
    private Character m_owner;
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_radius = 4f;

    public void Setup(Character owner) => m_owner = owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        var target = collider ? collider.GetComponent<Character>() : null;
        if (target == null || target == m_owner) return false;
        var hit = new HitData { m_damage = m_damage, m_skill = m_skill, m_point = hitPoint };
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        if (m_owner) m_owner.RaiseSkill(m_skill, 1f);
        return true;
    }

    /// <summary>What the game's physics does: OnHit for each character in the radius.</summary>
    public void Explode()
    {
        foreach (var c in Character.GetAllCharacters().ToList())
            if (Vector3.Distance(c.transform.position, transform.position) <= m_radius) OnHit(c.GetComponent<Collider>(), c.transform.position);
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;
    /// <summary>Hostile to players unless tamed.</summary>
    public bool m_hostile = true;

    public bool IsAlerted() => m_alerted;
    public bool IsEnemy(Character other) => other && m_hostile && other.IsPlayer() != GetComponent<Character>()?.IsPlayer() && !(GetComponent<Character>()?.IsTamed() ?? false);

    /// <summary>Whether an unaware enemy is close enough to notice the character; the game checks sight and noise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InStealthRange(Character me) => Character.GetAllCharacters().Any(c => c.GetBaseAI() is BaseAI ai
        && !ai.IsAlerted() && ai.IsEnemy(me) && Vector3.Distance(me.transform.position, c.transform.position) < 20f);
}

public class MonsterAI : BaseAI
{
    public bool m_eventCreature;
    public bool IsEventCreature() => m_eventCreature;
}

public class Tameable : MonoBehaviour { public Skills.SkillType m_levelUpOwnerSkill; }

public class SEMan
{
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public readonly HashSet<int> m_effects = new HashSet<int>();
    public bool HaveStatusEffect(int nameHash) => m_effects.Contains(nameHash);
}

public class StatusEffect
{
    protected Character m_character;
    public void Setup(Character character) => m_character = character;
}

/// <summary>A barrier: absorbs damage until its capacity is used up.</summary>
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f, m_absorbDamageWorldLevel;
    public Skills.SkillType m_levelUpSkillOnBreak = Skills.SkillType.BloodMagic;
    private float m_damage, m_totalAbsorbDamage;

    public void Start() => m_totalAbsorbDamage = m_absorbDamage + m_absorbDamageWorldLevel * Game.m_worldLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker)
    {
        // Unlike the game's shield, which breaks once the damage it has taken passes
        // m_totalAbsorbDamage and then raises m_levelUpSkillOnBreak, this stub never breaks and
        // zeroes the damage of every hit, so neither field is read here.
        float taken = hit.GetTotalDamage();
        m_damage += taken;
        hit.m_damage = default;
    }
}

/// <summary>A creature's star looks: the game's setups per level above one.</summary>
public class LevelEffects : MonoBehaviour
{
    public class LevelSetup
    {
        public float m_scale = 1f, m_hue, m_saturation, m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>Levels within the setups take the setup's scale and object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count < level - 1) return;
        var setup = m_levelSetups[level - 2];
        transform.localScale = new Vector3(setup.m_scale, setup.m_scale, setup.m_scale);
        if (setup.m_enableObject) { if (m_baseEnableObject) m_baseEnableObject.SetActive(false); setup.m_enableObject.SetActive(true); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        int level = m_character ? m_character.GetLevel() : 1;
        var setup = level > 1 && m_levelSetups.Count >= level - 1 ? m_levelSetups[level - 2] : null;
        hue = setup?.m_hue ?? 0f; saturation = setup?.m_saturation ?? 0f; value = setup?.m_value ?? 0f;
    }
}
