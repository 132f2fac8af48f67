/*
 * Each test drives one game event through the loaded plug-in and reads `Host.Gain` on the skill it
 * should pay. Events include a club swing followed by a poison death, a summon's kill, a felled
 * tree, a mined rock, a parry, a dodge, a barrier absorbing a hit, a dish learnt and a craft.
 * Where the game raises the skill itself, the expected value adds that raise to the reward.
 * Otherwise a gain is read before the event and subtracted. A kill is paid when the creature dies
 * from the attackerless poison hit, so the credit traces back to the player's earlier swing.
 */
using UnityEngine;
using Xunit;
using Skill = Skills.SkillType;

namespace Tests;

/// <summary>
/// Flat reward XP through the loaded plug-in. Challenge XP is off and the player stays in the
/// Meadows with no Forsaken defeated, so a reward adds its own amount and a game raise adds its own.
/// </summary>
public class RewardsTests
{
    private static Host Start()
    {
        // Challenge XP is turned off right after load, before any event, so only flat rewards
        // remain.
        var host = new Host();
        host.Set("01 - General", "Challenge XP", false);
        return host;
    }

    private static HitData Hit(Character attacker, HitData.DamageTypes damage, int toolTier = 0)
    {
        // Every hit names Clubs and carries the caller's tool tier, which the tree and rock tests
        // compare against their minimum tier.
        var hit = new HitData { m_damage = damage, m_toolTier = toolTier, m_skill = Skill.Clubs };
        // The attacker is recorded on the hit, so the plug-in can tell who dealt the damage.
        hit.SetAttacker(attacker);
        return hit;
    }

    private static HitData Blow(Character attacker, float slash) => Hit(attacker, new HitData.DamageTypes { m_slash = slash });

    /// <summary>The player swings a club (10 blunt) at what stands in reach.</summary>
    private static void Swing(Host host)
    {
        host.Player.EquipItem(new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
            m_skillType = Skill.Clubs, m_backstabBonus = 3f, m_damages = new HitData.DamageTypes { m_blunt = 10f } } });
        // The creatures in these tests stand 1 unit away, so the swing is meant to reach them.
        host.Player.StartAttack(null, false);
    }

    /// <summary>Poison from no one: the creature dies after the player's hit.</summary>
    private static void Poison(Character c) => c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_poison = 1000f } });

    private static SE_Shield Barrier(Host host)
    {
        var shield = new SE_Shield();
        shield.Setup(host.Player);
        shield.Start();
        return shield;
    }

    private static TreeBase FellTree(Host host)
    {
        var tree = new GameObject("Beech").AddComponent<TreeBase>();
        // The minimum tool tier is 1, matching the tier-1 hit below.
        tree.m_minToolTier = 1;
        tree.Damage(Hit(host.Player, new HitData.DamageTypes { m_slash = 5f, m_chop = 100f }, 1));
        // The tree is expected to pay on the player's update after falling, not inside `Damage`.
        host.Player.Update();
        return tree;
    }

    [Fact]
    public void KillOfAStrongerStarredCreaturePaysKillXpOnDeath()
    {
        using var host = Start();
        // A Black Forest creature (one biome beyond) with 2 stars: (2.5 + 1) x 1.5.
        var greydwarf = Host.Creature("Greydwarf", new Vector3(1f, 0f, 0f), level: 2);
        Swing(host);
        // The gain is read after the swing, so the swing's own game raise is left out of the
        // difference.
        float before = host.Gain(Skill.Clubs);
        Poison(greydwarf);
        Assert.Equal(5.25f, host.Gain(Skill.Clubs) - before, 3);
        // The player is standing, so the kill pays no Sneak.
        Assert.Equal(0f, host.Gain(Skill.Sneak));
    }

    [Fact]
    public void CrouchedKillOfAnUnawareCreaturePaysSneakXp()
    {
        using var host = Start();
        var boar = Host.Creature("Boar", new Vector3(1f, 0f, 0f));
        // The player crouches before swinging, and the boar is never alerted, so the kill counts
        // as one of an unaware creature.
        host.Player.m_crouching = true;
        Swing(host);
        Poison(boar);
        Assert.Equal(3f, host.Gain(Skill.Sneak), 3);
    }

    [Fact]
    public void SummonKillPaysItsShareOrAllOfItAfterTheMasterFought()
    {
        using var host = Start();
        // The summon stands 30 units from the player and levels its owner's BloodMagic.
        var skeleton = Host.Creature("Skelett", new Vector3(30f, 0f, 0f));
        skeleton.m_tamed = true;
        skeleton.gameObject.AddComponent<ZNetView>();
        skeleton.gameObject.AddComponent<Tameable>().m_levelUpOwnerSkill = Skill.BloodMagic;

        Host.Creature("Boar", new Vector3(31f, 0f, 0f)).Damage(Blow(skeleton, 500f));
        // Before the master has fought, the summon's kill pays a share: 1.5.
        Assert.Equal(1.5f, host.Gain(Skill.BloodMagic), 3);
        Swing(host);
        Host.Creature("Boar", new Vector3(31f, 0f, 0f)).Damage(Blow(skeleton, 500f));
        // After the player's swing, the next kill pays all of it: 4 - 1.5 = 2.5.
        Assert.Equal(4f, host.Gain(Skill.BloodMagic), 3);
    }

    [Fact]
    public void FelledTreePaysWoodCuttingWithItsToolTierOnTheTick()
    {
        using var host = Start();
        // A destroyed Unity object converts to false, so this asserts the tree was felled.
        Assert.False(FellTree(host));
        Assert.Equal(3f, host.Gain(Skill.WoodCutting), 3);
    }

    [Fact]
    public void MinedDepositPaysPerChunkAndWhenMinedOut()
    {
        using var host = Start();
        var copper = new GameObject("rock4_copper").AddComponent<MineRock5>();
        copper.m_minToolTier = 2;
        copper.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Host.ItemPrefab("CopperOre", "$item_copperore") });
        // Four areas make the per-chunk payment divide by sqrt 4.
        copper.SetAreas(4);
        var pick = new HitData.DamageTypes { m_pierce = 5f, m_pickaxe = 100f };
        copper.Damage(Hit(host.Player, pick, 2));
        Assert.Equal(1.5f, host.Gain(Skill.Pickaxes), 3); // (4 + 2) / (2 x sqrt 4)

        var tin = new GameObject("MineRock_Tin").AddComponent<MineRock>();
        tin.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Host.ItemPrefab("TinOre", "$item_tinore") });
        // The tin rock has no minimum tier, and this hit carries tier 0.
        tin.Damage(Hit(host.Player, pick));
        host.Player.Update();
        Assert.Equal(1.5f + 2f + 4f, host.Gain(Skill.Pickaxes), 3); // chunk 4 / 2, mined out 4
    }

    [Fact]
    public void ParryAndPerfectDodgeAddBlockingAndDodgeXp()
    {
        using var host = Start();
        var boar = Host.Creature("Boar", new Vector3(1f, 0f, 0f));
        host.Player.EquipItem(new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Shield, m_timedBlockBonus = 1.5f } });
        // Blocking began 0.1 s ago, which with the shield's timed-block bonus makes the next hit a
        // parry.
        host.Player.SetBlocking(true, 0.1f);
        host.Player.Damage(Blow(boar, 35f));
        Assert.Equal(2f + 0.15f, host.Gain(Skill.Blocking), 3); // game's parry raise 2 + reward

        host.Player.SetBlocking(false);
        host.Player.Dodge(Vector3.up);
        // A hit taken while dodging counts as a perfect dodge and starts a streak of one.
        host.Player.HitWhileDodging(Blow(boar, 10f));
        Assert.Equal(1f + 0.05f, host.Gain(Skill.Dodge), 3); // game's raise 1 + streak 1
    }

    [Fact]
    public void BarrierPaysBloodMagicForTheShareItAbsorbs()
    {
        using var host = Start();
        var boar = Host.Creature("Boar", new Vector3(1f, 0f, 0f));
        var shield = Barrier(host);
        shield.OnDamaged(Blow(boar, 50f), boar);
        shield.OnDamaged(Blow(boar, 80f), boar); // only the 50 left count
        // Both hits absorb 100 in all, which pays 4 BloodMagic.
        Assert.Equal(4f, host.Gain(Skill.BloodMagic), 3);
    }

    [Fact]
    public void FirstStationDishPaysCookingOnce()
    {
        using var host = Start();
        var meat = Host.ItemPrefab("CookedMeat", "$item_cookedmeat").GetComponent<ItemDrop>();
        var station = new GameObject("piece_cookingstation").AddComponent<CookingStation>();
        station.m_conversion.Add(new CookingStation.ItemConversion { m_to = meat });
        // The station prefab is registered in the scene, so the dish can be found among station
        // outputs.
        host.World.AddComponent<ZNetScene>().m_prefabs.Add(station.gameObject);
        host.Player.AddKnownItem(meat.m_itemData);
        // Learning the dish a second time pays nothing, and raspberries are not a station dish, so
        // the total stays 2.
        host.Player.AddKnownItem(meat.m_itemData);
        host.Player.AddKnownItem(Host.ItemPrefab("Raspberry", "$item_raspberries").GetComponent<ItemDrop>().m_itemData);
        Assert.Equal(2f, host.Gain(Skill.Cooking), 3);
    }

    [Fact]
    public void HarvestedCropPaysFarming()
    {
        using var host = Start();
        var crop = new GameObject("sapling_carrot");
        crop.AddComponent<Piece>();
        var pickable = crop.AddComponent<Pickable>();
        pickable.m_itemPrefab = Host.ItemPrefab("Carrot", "$item_carrot");
        // The crop carries a `Piece`, so it counts as planted, which is the case
        // `HarvestedCropPaysFarming` rewards.
        pickable.Interact(host.Player, false, false);
        Assert.Equal(1f + 0.5f, host.Gain(Skill.Farming), 3); // game's raise 1 + reward
    }

    [Fact]
    public void FirstComplexCraftAndUpgradePayTheStationSkill()
    {
        using var host = Start();
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Piece.Requirement Needs(string name) => new Piece.Requirement { m_resItem = Host.ItemPrefab(name, "$item_" + name).GetComponent<ItemDrop>() };
        var recipe = new Recipe { m_item = Host.ItemPrefab("SwordBronze", "$item_sword_bronze").GetComponent<ItemDrop>(),
            m_craftingStation = new GameObject("forge").AddComponent<CraftingStation>(),
            m_resources = new[] { Needs("bronze"), Needs("wood"), Needs("leatherscraps") } };
        gui.Select(recipe);
        gui.Craft(host.Player);
        Assert.Equal(1f + 3f, host.Gain(Skill.Crafting), 3); // game's raise 1 + 1.5 + 0.5 x 3 types
        // The upgrade targets the sword just crafted, so it is made at quality 2.
        gui.Select(recipe, host.Player.GetInventory().GetAllItems()[0]);
        gui.Craft(host.Player);
        Assert.Equal(4f + 1f + 2f, host.Gain(Skill.Crafting), 3); // game's raise 1 + (1 + 0.5 x quality 2)
    }

    [Fact]
    public void RewardsOffGivesNothing()
    {
        using var host = Start();
        // With rewards off, the tree and the barrier below pay no XP at all.
        host.Set("01 - General", "Rewards", false);
        FellTree(host);
        var boar = Host.Creature("Boar", new Vector3(1f, 0f, 0f));
        Barrier(host).OnDamaged(Blow(boar, 50f), boar);
        Assert.Equal(0f, host.Gain(Skill.WoodCutting));
        Assert.Equal(0f, host.Gain(Skill.BloodMagic));
    }

    [Fact]
    public void BossesGiveNoReward()
    {
        using var host = Start();
        var eikthyr = Host.Creature("Eikthyr", new Vector3(1f, 0f, 0f));
        // Flagged as a boss, so the barrier, dodge and kill rewards below are all withheld.
        eikthyr.m_boss = true;
        Swing(host);
        float swing = host.Gain(Skill.Clubs);
        Barrier(host).OnDamaged(Blow(eikthyr, 50f), eikthyr);
        host.Player.Dodge(Vector3.up);
        host.Player.HitWhileDodging(Blow(eikthyr, 10f));
        Poison(eikthyr);
        // Clubs equals its value after the swing, so the kill added nothing.
        Assert.Equal(swing, host.Gain(Skill.Clubs));
        Assert.Equal(0f, host.Gain(Skill.BloodMagic));
        Assert.Equal(1f, host.Gain(Skill.Dodge), 3); // the game's raise only
    }

    [Fact]
    public void RewardsStrength50HalvesAReward()
    {
        using var host = Start();
        // Half strength turns the tree's 3 into 1.5.
        host.Set("01 - General", "Rewards strength (%)", 50f);
        FellTree(host);
        Assert.Equal(1.5f, host.Gain(Skill.WoodCutting), 3);
    }
}
