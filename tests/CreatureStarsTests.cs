/*
 * Checks that spawn levels follow the plug-in's star rules: a chance and a level limit that grow
 * with defeated Forsaken, a night star, a star for group leaders, and switches that give back the
 * game's values. Entry puts a Meadows spawner on the zone control prefab. Level then fixes every
 * random roll to one value and reads the level of the creature that a spawn produces. A roll just
 * under a worked chance must add a star, and one just over must not. Spawns go through three
 * paths: the world SpawnSystem, a SpawnArea nest and a CreatureSpawner.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Random = UnityEngine.Random;

namespace Tests;

public class CreatureStarsTests
{
    /// <summary>
    /// Section of the master switches and strength settings that several tests change through
    /// host.Set.
    /// </summary>
    private const string General = "01 - General";

    /// <summary>The world's spawner (the zone control prefab's) with one Meadows entry for the creature.</summary>
    private static SpawnSystem.SpawnData Entry(Host host, string creature, out SpawnSystem system, int maxLevel = 3)
    {
        var data = new SpawnSystem.SpawnData { m_prefab = Host.Creature(creature, Vector3.zero).gameObject, m_biome = Heightmap.Biome.Meadows, m_maxLevel = maxLevel };
        var zoneCtrl = new GameObject("_ZoneCtrl");
        system = zoneCtrl.AddComponent<SpawnSystem>();
        // The entry is placed in the first spawn list, so the world spawner has this one creature
        // to choose.
        system.m_spawnLists.Add(zoneCtrl.AddComponent<SpawnSystemList>());
        system.m_spawnLists[0].m_spawners.Add(data);
        host.Zone.m_zoneCtrlPrefab = zoneCtrl;
        return data;
    }

    /// <summary>The level a spawn gives when every roll comes out at <paramref name="roll"/>: the
    /// minimum when it misses the level-up chance, the maximum level read during the spawn when it hits.</summary>
    private static int Level(float roll, Func<GameObject> spawn)
    {
        // The stub stays in place after this returns, so each call sets its own roll before it
        // spawns.
        Random.Roll = () => roll;
        return spawn().GetComponent<Character>().GetLevel();
    }

    /// <summary>
    /// For the world spawner the new creature is taken as the last entry in the character list,
    /// which is the one this UpdateSpawning call added.
    /// </summary>
    private static int Level(float roll, SpawnSystem system, bool eventSpawn = false) =>
        Level(roll, () => { system.UpdateSpawning(eventSpawn); return Character.GetAllCharacters().Last().gameObject; });

    /// <summary>
    /// Builds a bare object at the given position to hold a nest or creature spawner, named after
    /// its component.
    /// </summary>
    private static T Spawner<T>(Vector3 position) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    [Fact]
    public void StarChanceGrowsAfterTheBiomesForsakenInEverySpawner()
    {
        using var host = new Host();
        Entry(host, "Boar", out var system);
        var boar = Host.Creature("Boar", Vector3.zero).gameObject;
        var nest = Spawner<SpawnArea>(Vector3.zero);
        nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = boar, m_maxLevel = 3 });
        var spawner = Spawner<CreatureSpawner>(Vector3.zero);
        spawner.m_creaturePrefab = boar; spawner.m_maxLevel = 3;
        // With nothing defeated, the chance is the base 10%, so a roll of 0.15 misses and the Boar
        // stays at level 1.
        Assert.Equal(1, Level(0.15f, system));

        // 10% + 8 x 10/10 = 18%.
        host.Defeat("eikthyr");
        Assert.True(Level(0.179f, system) > 1);
        Assert.Equal(1, Level(0.181f, system));
        // The Elder adds half of Eikthyr's share: 10 + 12 = 22%; the nest's 15% becomes 27%.
        host.Defeat("gdking");
        Assert.True(Level(0.219f, system) > 1);
        Assert.Equal(1, Level(0.221f, system));
        // The nest keeps its own base of 15% and gains the same 12 points as the world spawner.
        Assert.True(Level(0.269f, nest.SpawnOne) > 1);
        Assert.Equal(1, Level(0.271f, nest.SpawnOne));
        // The CreatureSpawner gets the world spawner's 22%.
        Assert.True(Level(0.219f, spawner.Spawn) > 1);
        Assert.Equal(1, Level(0.221f, spawner.Spawn));
    }

    [Fact]
    public void LaterForsakenRaiseTheMaxLevelDuringTheSpawnOnly()
    {
        using var host = new Host();
        Heightmap.Map = _ => Heightmap.Biome.BlackForest;
        var data = Entry(host, "Greydwarf", out var system);
        data.m_biome = Heightmap.Biome.BlackForest;
        var nest = Spawner<SpawnArea>(Vector3.zero);
        nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = data.m_prefab, m_maxLevel = 3 });
        var spawner = Spawner<CreatureSpawner>(Vector3.zero);
        spawner.m_creaturePrefab = data.m_prefab; spawner.m_maxLevel = 3;

        // Eikthyr's biome lies before the Black Forest: only the Elder and Bonemass count.
        host.Defeat("eikthyr", "gdking", "bonemass");
        // A roll of 0 hits every level-up, so the level reaches the limit: 3 plus one for each of
        // the two counted Forsaken gives 5.
        Assert.Equal(5, Level(0f, system));
        Assert.Equal(5, Level(0f, nest.SpawnOne));
        Assert.Equal(5, Level(0f, spawner.Spawn));
        // The entries still hold 3 after the spawns, so the raise applies only while a spawn runs.
        Assert.Equal(3, data.m_maxLevel);
        Assert.Equal(3, nest.m_prefabs[0].m_maxLevel);
        Assert.Equal(3, spawner.m_maxLevel);
        // Strength 50: one star for every second Forsaken.
        host.Set(General, "Higher star limits strength (%)", 50f);
        Assert.Equal(4, Level(0f, system));
    }

    [Fact]
    public void WithPlayerBasedProgressThePlayerNearestTheSpawnCountsForChanceAndLimit()
    {
        using var host = new Host();
        Heightmap.Map = _ => Heightmap.Biome.Swamp;
        var data = Entry(host, "Draugr", out var system, maxLevel: 2);
        data.m_biome = Heightmap.Biome.Swamp; data.m_overrideLevelupChance = 20f;
        // This global key makes progress depend on each player's own keys rather than on the
        // world's keys.
        host.Zone.SetGlobalKey(GlobalKeys.PlayerEvents);
        // The host's player is moved 1000 away, so the new player at the origin is nearest to the
        // spawn.
        host.Player.transform.position = new Vector3(1000f, 0f, 0f);
        var near = new GameObject("Player").AddComponent<Player>();
        near.m_playerID = 2; near.AddUniqueKey("defeated_bonemass");
        host.Defeat();

        // Bonemass's keys by the spawn: the limit 2 becomes 3 and the chance 20% + 8 x 20/20 = 28%.
        Assert.Equal(3, Level(0.279f, system));
        Assert.Equal(1, Level(0.281f, system));
    }

    [Fact]
    public void NightAddsAStarOutsideInteriors()
    {
        using var host = new Host();
        Entry(host, "Boar", out var system);
        var spawner = Spawner<CreatureSpawner>(Vector3.zero);
        spawner.m_creaturePrefab = Host.Creature("Boar", Vector3.zero).gameObject; spawner.m_maxLevel = 3;
        // The test expects no night star for a spawner at this height, which is where interiors
        // lie.
        var interior = Spawner<CreatureSpawner>(new Vector3(0f, 5000f, 0f));
        interior.m_creaturePrefab = spawner.m_creaturePrefab; interior.m_maxLevel = 3;
        EnvMan.s_night = true;

        // The night star lifts the limit of 3 to 4 for the world spawner and the CreatureSpawner
        // alike.
        Assert.Equal(4, Level(0f, system));
        Assert.Equal(4, Level(0f, spawner.Spawn));
        Assert.Equal(3, Level(0f, interior.Spawn));
    }

    [Fact]
    public void TheLeaderOfAGroupGetsAStarMore()
    {
        using var host = new Host();
        var data = Entry(host, "Boar", out var system);
        data.m_groupSizeMin = data.m_groupSizeMax = data.m_maxSpawned = 2;
        int before = Character.GetAllCharacters().Count;

        system.UpdateSpawning();
        // In a group of two, the first creature spawned is the leader and gets level 2, and the
        // other stays at 1.
        Assert.Equal(new[] { 2, 1 }, Character.GetAllCharacters().Skip(before).Select(c => c.GetLevel()));
        // A lone creature leads no group.
        data.m_groupSizeMin = data.m_groupSizeMax = 1;
        Assert.Equal(1, Level(0.5f, system));
    }

    [Fact]
    public void CapHoldsAndEventSpawnsKeepTheGamesChanceAndLimit()
    {
        using var host = new Host();
        Entry(host, "Boar", out var system);
        host.Defeat("eikthyr");
        // A cap of 14% cuts Eikthyr's 18% down to 14%.
        host.Set("07 - Creature Stars", "Star chance cap (%)", 14f);

        Assert.True(Level(0.139f, system) > 1);
        Assert.Equal(1, Level(0.141f, system));
        // Event spawns ignore the cap and use the game's 10% chance, so 0.11 misses and 0 reaches
        // only the unraised limit of 3.
        Assert.Equal(1, Level(0.11f, system, eventSpawn: true));
        Assert.Equal(3, Level(0f, system, eventSpawn: true));
    }

    [Fact]
    public void EachSwitchOffLeavesTheGamesValue()
    {
        using var host = new Host();
        var data = Entry(host, "Boar", out var system);
        host.Defeat("eikthyr");
        EnvMan.s_night = true;

        host.Set(General, "Higher star limits", false);
        // With the higher limits off, only the night star lifts the limit: 3 + 1 = 4.
        Assert.Equal(4, Level(0f, system));
        host.Set(General, "Night star", false);
        Assert.Equal(3, Level(0f, system));
        host.Set(General, "Group leaders", false);
        data.m_groupSizeMin = data.m_groupSizeMax = data.m_maxSpawned = 2;
        // With leaders off, both members of the group miss at 0.5, and [^2] is the group's other
        // member.
        Assert.Equal(1, Level(0.5f, system));
        Assert.Equal(1, Character.GetAllCharacters()[^2].GetLevel());
        host.Set(General, "Group leaders", true);
        host.Set(General, "Night star", true);
        host.Set(General, "Creature stars", false);
        // With stars off the chance falls back to the game's 10% despite Eikthyr, and a roll of 0
        // gives only 3 although it is night.
        Assert.Equal(1, Level(0.11f, system));
        Assert.Equal(1, Character.GetAllCharacters()[^2].GetLevel());
        Assert.Equal(3, Level(0f, system));
    }
}
