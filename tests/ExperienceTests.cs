using System;
using UnityEngine;
using Xunit;
using S = Skills.SkillType;

namespace Tests;

/// <summary>
/// XP as the plug-in reshapes it: each test does what the game does (a swing, a pick, a block...)
/// and reads what the raise added. With no bonus a raise adds 1. In the Meadows with no Forsaken
/// defeated, a swing at a Boar of the same tier adds 10% danger (a Challenge XP extra).
/// </summary>
public class ExperienceTests
{
    private const string General = "01 - General", Challenge = "05 - Challenge XP";

    /// <summary>What the skill gained while the action ran.</summary>
    private static float Raise(Host host, S skill, Action action)
    {
        float before = host.Gain(skill);
        action();
        return host.Gain(skill) - before;
    }

    private static ItemDrop.ItemData Equip(Host host, S skill, int chain = 0)
    {
        var weapon = new ItemDrop.ItemData();
        weapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        weapon.m_shared.m_skillType = skill;
        weapon.m_shared.m_damages.m_slash = 10f;
        weapon.m_shared.m_attack.m_attackChainLevels = chain;
        host.Player.EquipItem(weapon);
        return weapon;
    }

    /// <summary>Swings a fresh weapon of the skill at whatever stands in reach.</summary>
    private static float Swing(Host host, S skill = S.Swords)
    {
        Equip(host, skill);
        return Raise(host, skill, () => host.Player.StartAttack(null, false));
    }

    private static Character Boar(int level = 1) => Host.Creature("Boar", new Vector3(1f, 0f, 0f), level);

    /// <summary>Picks a wild plant (not a forage item the plug-in knows), or a crop when it is a piece.</summary>
    private static float Pick(Host host, bool crop = false)
    {
        var go = new GameObject("Pickable_Weed");
        if (crop) go.AddComponent<Piece>();
        var pickable = go.AddComponent<Pickable>();
        pickable.m_itemPrefab = Host.ItemPrefab("Weed", "$item_weed");
        return Raise(host, S.Farming, () => pickable.Interact(host.Player, false, false));
    }

    [Fact]
    public void LocationXpGrowsWithTheBiomeAndProgressAndRewardsGetTheirShare()
    {
        using var host = new Host();
        host.Set(General, "Catch-up", false);
        Assert.Equal(1f, Pick(host), 3);
        Heightmap.Map = _ => Heightmap.Biome.BlackForest;
        Assert.Equal(1.10f, Pick(host), 3);
        // Eikthyr makes the Black Forest the progress biome: 20% of its step counts everywhere.
        host.Defeat("eikthyr");
        Assert.Equal(1.12f, Pick(host), 3);
        // The crop reward of 0.5 gets half the location bonus: 0.5 x 1.06.
        Assert.Equal(1.12f + 0.53f, Pick(host, crop: true), 3);
    }

    [Fact]
    public void CatchUpAndCombatTransferLiftLaggingSkillsAndTheLargerApplies()
    {
        using var host = new Host();
        Boar();
        host.Set(General, "Challenge XP", false);
        // Swords 40, Axes 0 in the Meadows: an Axes raise is doubled.
        host.Player.GetSkills().SetLevel(S.Swords, 40f);
        Assert.Equal(2f, Swing(host, S.Axes), 3);
        // The Black Forest (tier 2, threshold 8 + 6 x 2 = 20): catch-up 15% x (20 - 10) / 20 for
        // Clubs at 10 plus the location's 10%, and for Axes, at 1 after its 2 XP, the transfer's
        // 100% x (30 - 1) / 30 beats catch-up's 15%.
        Heightmap.Map = _ => Heightmap.Biome.BlackForest;
        host.Player.GetSkills().SetLevel(S.Swords, 10f);
        Assert.Equal(1.175f, Swing(host, S.Swords), 3);
        host.Player.GetSkills().SetLevel(S.Swords, 40f);
        Assert.Equal(1f + 29f / 30f + 0.1f, Swing(host, S.Axes), 3);
    }

    [Fact]
    public void ChallengeXpAddsStarsAndRaids()
    {
        using var host = new Host();
        var boar = Boar(level: 3);
        // Two stars at 25% each, plus danger.
        Assert.Equal(1.6f, Swing(host), 3);
        // A raider while the raid is on: the whole bonus times 1.5.
        ((MonsterAI)boar.GetBaseAI()).m_eventCreature = true;
        RandEventSystem.s_inEvent = true;
        Assert.Equal(2.4f, Swing(host), 3);
    }

    [Fact]
    public void CombatExtrasAddComboCounterAndBlockStagger()
    {
        using var host = new Host();
        var boar = Boar();
        // Combo: chain steps 0, 1, 2 landing within 3 s add 12% per step after the first.
        var weapon = Equip(host, S.Swords, chain: 3);
        for (int step = 0; step < 3; step++)
            Assert.Equal(1.1f + 0.12f * step, Raise(host, S.Swords, () => weapon.m_shared.m_attack.Clone().Start(host.Player, weapon, step)), 3);
        // Counter: the first hit after a perfect dodge adds 6%, once.
        host.Player.Dodge(new Vector3(0f, 0f, 1f));
        host.Player.HitWhileDodging(new HitData());
        Assert.Equal(1.16f, Swing(host), 3);
        Assert.Equal(1.1f, Swing(host), 3);
        // Block stagger: a 20-damage hit fills 20% of the stagger bar: danger + 40% x 0.2.
        var shield = new ItemDrop.ItemData();
        shield.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        host.Player.EquipItem(shield);
        host.Player.SetBlocking(true);
        var hit = new HitData(); hit.m_damage.m_slash = 20f; hit.SetAttacker(boar);
        Assert.Equal(1.18f, Raise(host, S.Blocking, () => host.Player.Damage(hit)), 3);
    }

    [Fact]
    public void ActionExtrasAddSneakTravelCookingAndRecipes()
    {
        using var host = new Host();
        Boar();
        // Sneak near an unaware enemy adds 35%.
        host.Player.m_crouching = true;
        Assert.Equal(1.35f, Raise(host, S.Sneak, host.Player.UpdateStealth), 3);
        // Travel: from the third step of a steady run at 7 m/s (above 6), running adds 40%.
        host.Player.m_velocity = new Vector3(7f, 0f, 0f);
        for (int step = 0; step < 3; step++, Time.time += 1f)
            Assert.Equal(step < 2 ? 1f : 1.4f, Raise(host, S.Run, () => host.Player.UpdateRun(1f)), 3);
        // Cooking a dish worth 100 (health + stamina + eitr) adds 50% x (100 - 40) / 120.
        Assert.Equal(1.25f, Raise(host, S.Cooking, () => Station(host, 70f, 30f).OnInteract(host.Player)), 3);
        // Crafting with one ingredient type adds 2.5%; placing a piece of two types adds 5%.
        var wood = Host.ItemPrefab("Wood", "$item_wood").GetComponent<ItemDrop>();
        var stone = Host.ItemPrefab("Stone", "$item_stone").GetComponent<ItemDrop>();
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.Select(new Recipe { m_item = Host.ItemPrefab("Club", "$item_club").GetComponent<ItemDrop>(), m_resources = new[] { new Piece.Requirement { m_resItem = wood } } });
        Assert.Equal(1.025f, Raise(host, S.Crafting, () => gui.Craft(host.Player)), 3);
        var piece = new GameObject("piece_fence").AddComponent<Piece>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood }, new Piece.Requirement { m_resItem = stone } };
        Assert.Equal(1.05f, Raise(host, S.Farming, () => host.Player.PlacePiece(piece, S.Farming)), 3);
    }

    /// <summary>A cooking station whose slot holds a cooked dish of the given food values.</summary>
    private static CookingStation Station(Host host, float health, float stamina)
    {
        if (!ObjectDB.instance) host.World.AddComponent<ObjectDB>();
        var dish = Host.ItemPrefab("CookedMeat", "$item_cookedmeat").GetComponent<ItemDrop>();
        dish.m_itemData.m_shared.m_food = health;
        dish.m_itemData.m_shared.m_foodStamina = stamina;
        var go = new GameObject("piece_cookingstation");
        go.AddComponent<ZNetView>().GetZDO().Set("slot0", "CookedMeat");
        var station = go.AddComponent<CookingStation>();
        station.m_conversion.Add(new CookingStation.ItemConversion { m_to = dish });
        return station;
    }

    [Fact]
    public void HitXpCountsEachEnemyHitAndCriticalsAndWeaknesses()
    {
        using var host = new Host();
        var boar = Boar();
        var second = Boar();
        // Two enemies in one swing: twice the raise.
        Assert.Equal(2.2f, Swing(host), 3);
        UnityEngine.Object.Destroy(second.gameObject);
        // A staggered target counts twice, and a weakness by how much more it hurt (x1.5).
        boar.m_staggering = true;
        Assert.Equal(2.2f, Swing(host), 3);
        boar.m_staggering = false;
        boar.m_damageModifiers.m_slash = HitData.DamageModifier.Weak;
        Assert.Equal(1.65f, Swing(host), 3);
        // Hit XP strength 50 keeps half of what the weakness adds.
        host.Set(General, "Hit XP strength (%)", 50f);
        Assert.Equal(1.375f, Swing(host), 3);
        // A fresh Boar resistant but for its head, which doubles the blow: only a blow there counts more.
        UnityEngine.Object.Destroy(boar.gameObject);
        boar = Boar();
        boar.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
        var head = new GameObject("Head").AddComponent<WeakSpot>();
        head.m_collider = head.gameObject.AddComponent<Collider>();
        head.m_damageModifiers.m_slash = HitData.DamageModifier.VeryWeak;
        boar.m_weakSpots.Add(head);
        Assert.Equal(1.1f, Swing(host), 3);
        boar.m_aimedAt = head.m_collider;
        Assert.Equal(1.65f, Swing(host), 3);
    }

    /// <summary>
    /// A two-star Boar hit while staggered in the Black Forest, Swords at 0: location 10%,
    /// catch-up 15%, a star 25%, danger 10%, all times 2 for the critical hit. Each switch off
    /// takes its part away; strength 50 halves it.
    /// </summary>
    [Theory]
    [InlineData("Experience", false, 1f)]
    [InlineData("Location XP", false, 1.5f * 2)]
    [InlineData("Location XP strength (%)", 50f, 1.55f * 2)]
    [InlineData("Catch-up", false, 1.45f * 2)]
    [InlineData("Catch-up strength (%)", 50f, 1.525f * 2)]
    [InlineData("Challenge XP", false, 1.25f * 2)]
    [InlineData("Challenge XP strength (%)", 50f, 1.425f * 2)]
    [InlineData("Hit XP", false, 1.6f)]
    public void EachSwitchTakesItsPartAndEachStrengthScalesIt(string key, object value, float expected)
    {
        using var host = new Host();
        Heightmap.Map = _ => Heightmap.Biome.BlackForest;
        Boar(level: 2).m_staggering = true;
        if (value is bool on) host.Set(General, key, on); else host.Set(General, key, (float)value);
        Assert.Equal(expected, Swing(host), 3);
    }

    [Fact]
    public void BossesGiveNoChallengeXp()
    {
        using var host = new Host();
        var boss = Host.Creature("Eikthyr", new Vector3(1f, 0f, 0f));
        boss.m_boss = true;
        ((MonsterAI)boss.GetBaseAI()).m_eventCreature = true;
        RandEventSystem.s_inEvent = true;
        float withChallenge = Swing(host);
        host.Set(General, "Challenge XP", false);
        // Back to the level the first swing started at.
        host.Player.GetSkills().SetLevel(S.Swords, 0f);
        Assert.Equal(Swing(host), withChallenge, 3);
    }

    [Fact]
    public void TheExtrasCapsHold()
    {
        using var host = new Host();
        host.Set(Challenge, "Cooking food bonus (%)", 100f);
        // A dish worth 160 would add 100%: the action part stops at 45%, all extras at the cap.
        Assert.Equal(1.45f, Raise(host, S.Cooking, () => Station(host, 100f, 60f).OnInteract(host.Player)), 3);
        host.Set(Challenge, "Extras cap (%)", 30f);
        Assert.Equal(1.3f, Raise(host, S.Cooking, () => Station(host, 100f, 60f).OnInteract(host.Player)), 3);
    }
}
