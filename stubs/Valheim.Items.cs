/*
 * Plain stand-in for the game's (Valheim's) items and the things that give them: inventories,
 * pickables, drop tables, trees, logs, rocks, deposits, fish and the fishing float, cooking and
 * crafting. The game can't be had here: only the members the plug-in calls or patches are here,
 * under the names its patches expect, doing the game's part plainly (a drop is spawned in the
 * world as an ItemDrop, a hit lowers health, a catch goes to the inventory).
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake() { s_instances.Add(this); if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject; }
    private void OnDestroy() => s_instances.Remove(this);

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Hands, Shoulder, Tool, Fish, TwoHandedWeapon }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 50, m_maxQuality = 1, m_toolTier;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f, m_timedBlockBonus = 1f, m_attackForce = 20f, m_backstabBonus = 1f;
            public float m_food, m_foodStamina, m_foodEitr;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
    }

    /// <summary>Puts the item into the world as a new drop.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public Inventory(int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public void RemoveAll() => m_inventory.Clear();
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>Stacks onto a like item where there is room, else takes a free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality
            && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (stack != null) { stack.m_stack += item.m_stack; return true; }
        if (m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
    public Requirement[] m_resources = new Requirement[0];
}

public class Container : MonoBehaviour { }

/// <summary>Something that can be picked: a wild plant, or a crop when it carries a Piece.</summary>
public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_bonusYieldAmount = 1;
    public float m_maxLevelBonusChance = 0.25f;
    public Skills.SkillType m_pickRaiseSkill = Skills.SkillType.Farming;
    public EffectList m_bonusEffect = new EffectList();
    private bool m_picked, m_pickedLocal;
    /// <summary>The items this pickable has dropped.</summary>
    public readonly List<ItemDrop> m_dropped = new List<ItemDrop>();

    private void Awake()
    {
        var nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    /// <summary>Rolls the skill's bonus harvest and asks the owner to drop the items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_pickedLocal) return false;
        int bonus = 0;
        float skill = character is Player p ? p.GetSkillFactor(m_pickRaiseSkill) : 0f;
        if (Random.value < skill * m_maxLevelBonusChance)
            bonus = m_bonusYieldAmount;
        m_pickedLocal = true;
        GetComponent<ZNetView>().InvokeRPC("RPC_Pick", bonus);
        if (m_pickRaiseSkill != Skills.SkillType.None) character.RaiseSkill(m_pickRaiseSkill, 1f);
        return true;
    }

    private void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        m_picked = true;
        var item = m_itemPrefab.GetComponent<ItemDrop>();
        for (int i = 0; i < m_amount + bonus; i++)
            m_dropped.Add(ItemDrop.DropItem(item.m_itemData, 1, transform.position + GetSpawnOffset(), Quaternion.identity));
    }

    private Vector3 GetSpawnOffset() => new Vector3(0f, 0.2f, 0f);
}

/// <summary>What an object drops: each entry once per roll, as the game's table gives it.</summary>
public class DropTable
{
    public class DropData { public GameObject m_item; public int m_stackMin = 1, m_stackMax = 1; }
    public List<DropData> m_drops = new List<DropData>();

    /// <summary>One GameObject per item to drop, stack sizes spelled out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        foreach (var d in m_drops)
            for (int i = Random.Range(d.m_stackMin, d.m_stackMax + 1); i > 0; i--) list.Add(d.m_item);
        return list;
    }

    /// <summary>Spawns what GetDropList gives and returns it.</summary>
    internal static List<ItemDrop> Drop(DropTable table, Vector3 position) =>
        table.GetDropList().Select(go => ItemDrop.DropItem(go.GetComponent<ItemDrop>().m_itemData, 1, position, Quaternion.identity)).ToList();
}

/// <summary>A standing tree: chopped down when its health runs out, then it falls as a log.</summary>
public class TreeBase : MonoBehaviour
{
    public float m_health = 50f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_trunkPrefab;
    public List<ItemDrop> m_dropped = new List<ItemDrop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        m_health -= hit.m_damage.m_chop > 0f ? hit.m_damage.m_chop : hit.GetTotalDamage();
        if (m_health > 0f) return;
        m_dropped.AddRange(DropTable.Drop(m_dropWhenDestroyed, transform.position));
        if (m_trunkPrefab) Instantiate(m_trunkPrefab, transform.position, Quaternion.identity);
        Destroy(gameObject);
    }
}

/// <summary>A fallen log: splits and drops its wood when its health runs out.</summary>
public class TreeLog : MonoBehaviour
{
    public float m_health = 50f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public List<ItemDrop> m_dropped = new List<ItemDrop>();

    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy()
    {
        m_dropped.AddRange(DropTable.Drop(m_dropWhenDestroyed, transform.position));
        Object.Destroy(gameObject);
    }
}

/// <summary>A deposit in parts (copper, silver): each part drops its share when its health ends.</summary>
public class MineRock5 : MonoBehaviour
{
    public class HitArea { public float m_health = 20f; }
    public DropTable m_dropItems = new DropTable();
    public int m_minToolTier;
    public float m_health = 20f;
    private List<HitArea> m_hitAreas = new List<HitArea>();
    public List<ItemDrop> m_dropped = new List<ItemDrop>();

    public void SetAreas(int count) { m_hitAreas = Enumerable.Range(0, count).Select(_ => new HitArea { m_health = m_health }).ToList(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => DamageArea(0, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex >= m_hitAreas.Count || hit.m_toolTier < m_minToolTier) return false;
        var area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return false;
        float health = area.m_health - (hit.m_damage.m_pickaxe > 0f ? hit.m_damage.m_pickaxe : hit.GetTotalDamage());
        RPC_SetAreaHealth(0L, hitAreaIndex, health);
        if (health > 0f) return true;
        m_dropped.AddRange(DropTable.Drop(m_dropItems, transform.position));
        if (m_hitAreas.All(a => a.m_health <= 0f)) Object.Destroy(gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetAreaHealth(long sender, int index, float health) => m_hitAreas[index].m_health = health;
}

/// <summary>A single rock or deposit (tin, obsidian): hidden when mined, removed if so set.</summary>
public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
    public int m_minToolTier;
    public float m_health = 30f;
    public bool m_removeWhenDestroyed = true;
    private Collider[] m_hitAreas = new Collider[1];
    public List<ItemDrop> m_dropped = new List<ItemDrop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Hit(0L, hit, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (hit.m_toolTier < m_minToolTier || m_health <= 0f) return;
        m_health -= hit.m_damage.m_pickaxe > 0f ? hit.m_damage.m_pickaxe : hit.GetTotalDamage();
        if (m_health > 0f) return;
        m_dropped.AddRange(DropTable.Drop(m_dropItems, transform.position));
        RPC_Hide(0L, hitAreaIndex);
        if (m_removeWhenDestroyed) Object.Destroy(gameObject);
    }

    /// <summary>Hides the mined area; the rock is removed after, as the game's destroy is deferred.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hide(long sender, int index) { }
}

/// <summary>Drops its table when the object it sits on is destroyed (stumps, rocks, bushes).</summary>
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public List<ItemDrop> m_dropped = new List<ItemDrop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() => m_dropped.AddRange(DropTable.Drop(m_dropWhenDestroyed, transform.position));
}

/// <summary>A fish in the water: it can be hooked, and a caught fish is picked up.</summary>
public class Fish : MonoBehaviour
{
    public GameObject m_pickupItem;
    private FishingFloat m_fishingFloat;

    private void Awake()
    {
        var nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        nview.Register<int>("RPC_Pickup", (sender, _) => RPC_Pickup(sender));
    }

    public bool IsHooked() => m_fishingFloat != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHooked(FishingFloat ff) => m_fishingFloat = ff;

    /// <summary>The player asks the fish's owner to hand it over: the fish item goes to the player.</summary>
    public void Pickup(Humanoid character)
    {
        m_picker = character;
        GetComponent<ZNetView>().InvokeRPC("RPC_Pickup", 0);
    }
    private Humanoid m_picker;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pickup(long uid)
    {
        if (m_picker == null) return;
        if (m_picker.PickupPrefab(m_pickupItem ? m_pickupItem : gameObject, 0, true) != null) Destroy(gameObject);
    }
}

/// <summary>The rod's float: a hooked fish is reeled in and caught, raising Fishing.</summary>
public class FishingFloat : MonoBehaviour
{
    public Character m_owner;
    private Fish m_catch;
    public float m_reeled;

    public Fish GetCatch() => m_catch;
    public void Hook(Fish fish) { m_catch = fish; fish.OnHooked(this); }

    /// <summary>Each fixed step reels in; when the line is in, the catch lands and Fishing rises.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_catch == null || m_owner == null) return;
        m_reeled += 1f;
        if (m_reeled < 3f) return;
        Character owner = m_owner;
        owner.RaiseSkill(Skills.SkillType.Fishing, 1f);
        Catch(m_catch, owner);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Catch(Fish fish, Character owner)
    {
        fish.OnHooked(null);
        m_catch = null;
        if (owner is Humanoid h) h.Pickup(fish.gameObject, true, true);
    }
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public Transform[] m_slots = new Transform[1];

    /// <summary>Takes the cooked item out of the first ready slot and raises Cooking.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        var zdo = GetComponent<ZNetView>().GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i);
            var done = m_conversion.FirstOrDefault(c => c.m_to && c.m_to.name == item);
            if (done == null) continue;
            zdo.Set("slot" + i, "");
            user.GetInventory().AddItem(done.m_to.m_itemData.Clone());
            user.RaiseSkill(Skills.SkillType.Cooking, 1f);
            return true;
        }
        return false;
    }
}

public class Fermenter : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CraftingStation : MonoBehaviour { public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting; }

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>The crafting panel: crafts the chosen recipe, or upgrades the chosen item.</summary>
public class InventoryGui : MonoBehaviour
{
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;

    public void Select(Recipe recipe, ItemDrop.ItemData upgrade = null) { m_craftRecipe = recipe; m_craftUpgradeItem = upgrade; }

    /// <summary>Adds the new item (or a copy of the upgraded one at the next quality), counts the
    /// craft in the profile and raises the station's skill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        var inventory = player.GetInventory();
        var made = (m_craftUpgradeItem ?? m_craftRecipe.m_item.m_itemData).Clone();
        if (m_craftUpgradeItem != null) { inventory.RemoveItem(m_craftUpgradeItem); made.m_quality = m_craftUpgradeItem.m_quality + 1; }
        else made.m_stack = m_craftRecipe.m_amount;
        inventory.AddItem(made);
        var stats = Game.instance.GetPlayerProfile().m_playerStats[0].m_itemCraftStats;
        stats.TryGetValue(made.m_shared.m_name, out float count);
        stats[made.m_shared.m_name] = count + 1f;
        var station = m_craftRecipe.m_craftingStation;
        player.RaiseSkill(station ? station.m_craftingSkill : Skills.SkillType.Crafting, 1f);
    }

    public void Craft(Player player) => DoCrafting(player);
}
