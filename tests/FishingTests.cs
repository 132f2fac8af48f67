using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Fishing: more and better fish spawns, an extra fish per rod catch, and the catch's XP.</summary>
public class FishingTests
{
    /// <summary>A fish in the water: the Fish with its item, of the given quality.</summary>
    private static Fish WildFish(string name, int quality = 1, int maxStack = 20)
    {
        var go = new GameObject(name);
        var item = go.AddComponent<ItemDrop>().m_itemData;
        item.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        item.m_shared.m_maxStackSize = maxStack;
        item.m_quality = quality;
        return go.AddComponent<Fish>();
    }

    /// <summary>The player casts, hooks the fish and reels in until the rod lands it.</summary>
    private static void Reel(Host host, Fish fish)
    {
        var rod = new GameObject("FishingFloat").AddComponent<FishingFloat>();
        rod.m_owner = host.Player;
        rod.Hook(fish);
        while (rod.GetCatch() != null) rod.FixedUpdate();
    }

    private static SpawnSystem.SpawnData FishSpawn(Heightmap.Biome biome) => new SpawnSystem.SpawnData
    { m_prefab = WildFish("Fish1").gameObject, m_biome = biome, m_spawnChance = 40f, m_spawnInterval = 100f, m_maxSpawned = 3, m_maxLevel = 3 };

    private static SpawnSystem Spawner(params SpawnSystem.SpawnData[] spawns)
    {
        var go = new GameObject("_ZoneCtrl");
        go.AddComponent<SpawnSystemList>().m_spawners.AddRange(spawns);
        var spawner = go.AddComponent<SpawnSystem>();
        spawner.m_spawnLists.Add(go.GetComponent<SpawnSystemList>());
        return spawner;
    }

    [Fact]
    public void MoreFish_ConqueredBiomeFishSpawnGetsMoreChanceRateAndCap()
    {
        using var host = new Host();
        host.Defeat("eikthyr", "gdking");
        var meadows = FishSpawn(Heightmap.Biome.Meadows);
        var spawner = Spawner(meadows);

        spawner.UpdateSpawning();

        // Bonus 15 + 7.5 (the Elder's half share) = 22.5%: chance 40 × 1.225, interval 100 / 1.225, cap 3 + max(1, round(0.675)).
        var seen = spawner.m_seen.Single();
        Assert.Equal(49f, seen.chance, 3);
        Assert.Equal(100f / 1.225f, seen.interval, 3);
        Assert.Equal(4, seen.max);
    }

    [Fact]
    public void FishSpawnOfTwoBiomesIsUnchangedAndSpawnDataIsRestoredAfterEachPass()
    {
        using var host = new Host();
        host.Defeat("eikthyr", "gdking");
        var meadows = FishSpawn(Heightmap.Biome.Meadows);
        var both = FishSpawn(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest);
        var spawner = Spawner(meadows, both);

        spawner.UpdateSpawning();
        spawner.UpdateSpawning();

        // The second pass sees the same boost as the first would: the first's was undone, not kept.
        Assert.Equal((meadows, 49f, 4), (spawner.m_seen[0].data, spawner.m_seen[0].chance, spawner.m_seen[0].max));
        Assert.Equal((both, 40f, 100f, 3), spawner.m_seen[1]);
        Assert.All(new[] { meadows, both }, d => Assert.Equal((40f, 100f, 3), (d.m_spawnChance, d.m_spawnInterval, d.m_maxSpawned)));
    }

    [Fact]
    public void BetterFish_ConqueredBiomeFishRollsHigherQuality()
    {
        using var host = new Host();
        host.Defeat("eikthyr");
        var spawn = FishSpawn(Heightmap.Biome.Meadows);
        spawn.m_spawnChance = 100f;
        var spawner = Spawner(spawn);
        // Each level-up rolls 15: above the vanilla 10, within 10 + 0.35 × 15 = 15.25.
        Random.Roll = () => 0.15f;

        spawner.UpdateSpawning();

        var spawned = ItemDrop.s_instances.Single(d => d.GetComponent<Fish>() && d.gameObject != spawn.m_prefab);
        Assert.Equal(3, spawned.m_itemData.m_quality);
    }

    [Fact]
    public void ExtraFishPerCatch_RodCatchAddsOneMoreOfTheSameQuality()
    {
        using var host = new Host();
        host.Defeat("eikthyr");
        // The bonus is 15%: a roll of 0.1 wins the extra fish.
        Random.Roll = () => 0.1f;

        Reel(host, WildFish("Fish1", quality: 2));

        var fish = host.Player.GetInventory().GetAllItems().Single();
        Assert.Equal(("$item_fish1", 2, 2), (fish.m_shared.m_name, fish.m_quality, fish.m_stack));
    }

    [Fact]
    public void FullInventoryDropsTheExtraFish()
    {
        using var host = new Host();
        host.Defeat("eikthyr");
        Random.Roll = () => 0.1f;
        var inventory = host.Player.GetInventory();
        for (int i = 0; i < 32; i++) inventory.AddItem(new ItemDrop.ItemData { m_shared = { m_name = "stone" + i } });
        var fish = WildFish("Fish1", maxStack: 1);

        // The landed fish does not fit and stays on the shore; with a slot freed, the player picks it up.
        Reel(host, fish);
        inventory.RemoveItem(inventory.GetAllItems()[0]);
        fish.Pickup(host.Player);

        Assert.Equal(1, inventory.GetAllItems().Count(i => i.m_shared.m_name == "$item_fish1"));
        var dropped = ItemDrop.s_instances.Single(d => d.m_itemData.m_shared.m_name == "$item_fish1");
        Assert.Equal(host.Player.transform.position + host.Player.transform.forward, dropped.transform.position);
    }

    [Fact]
    public void FishCaughtXp_CatchPaysFishingXpAndTheReelingRaiseTakesTheFishTierAndQuality()
    {
        using var host = new Host();

        // Fish3 is a Swamp fish (tier 3) of quality 2, caught in the Meadows with Fishing at 0.
        Reel(host, WildFish("Fish3", quality: 2));

        // Reeling: 1 × (location 1.25 + catch-up 0.15 + quality 0.25).
        // Catch, with Fishing at 1 after the reeling: (3 + 1.5 × 1) × (half the location, 1.125,
        // + catch-up 0.15 × 25/26).
        Assert.Equal(1.65f + 4.5f * (1.125f + 0.15f * 25f / 26f), host.Gain(Skills.SkillType.Fishing), 3);
    }
}
