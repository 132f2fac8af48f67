using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using MellaTor;
using UnityEngine;
using Xunit;

// Harmony patches and the game's statics are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Loads the plug-in as the example does (a fresh BepInEx folder, the plug-in added to a
/// GameObject), starts a world with a local player in the Meadows, and unloads it all on Dispose.
/// </summary>
public sealed class Host : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "aldr-" + Guid.NewGuid().ToString("N"));
    public readonly Plugin Plugin;
    public readonly GameObject Loader, World;
    public readonly ZoneSystem Zone;
    public readonly ZNet Net;
    public readonly Player Player;
    public string ConfigPath => Path.Combine(Root, "config", Plugin.Guid + ".cfg");
    public string LogPath => Path.Combine(Root, "Aldr-Diagnostics.log");

    /// <param name="config">Text of a config file saved before the load, if any.</param>
    public Host(string config = null)
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        if (config != null) File.WriteAllText(Path.Combine(Root, "config", Plugin.Guid + ".cfg"), config);
        Paths.BepInExRootPath = Root;
        Heightmap.Map = _ => Heightmap.Biome.Meadows;
        UnityEngine.Random.Roll = () => 0.5f;
        EnvMan.s_night = false; RandEventSystem.s_inEvent = false;
        Game.m_skillGainRate = 1f; Game.m_durabilityRate = 1f;
        // Cached world reads last a second of unscaled time: each host starts well past them.
        Time.unscaledTime += 100f; Time.time += 100f; Time.frameCount++;

        Loader = new GameObject("BepInEx_Manager");
        Plugin = Loader.AddComponent<Plugin>();
        World = new GameObject("_GameMain");
        Net = World.AddComponent<ZNet>();
        Zone = World.AddComponent<ZoneSystem>();
        World.AddComponent<EnvMan>();
        World.AddComponent<Game>().StartWorld();
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        Player.OnSpawned();
    }

    /// <summary>Changes a setting as the config manager would.</summary>
    public void Set<T>(string section, string key, T value) => Entry<T>(section, key).Value = value;
    public ConfigEntry<T> Entry<T>(string section, string key)
    {
        var definition = new ConfigDefinition(section, key);
        Assert.True(Plugin.Config.ContainsKey(definition), "no setting " + definition);
        return Plugin.Config.Bind(definition, default(T));
    }

    /// <summary>Defeats the named Forsaken ("eikthyr", "gdking", ...) and lets the plug-in's cached
    /// world reads expire (1 s of unscaled time, 2 s of game time).</summary>
    public void Defeat(params string[] bosses)
    {
        foreach (var boss in bosses) Zone.SetGlobalKey("defeated_" + boss);
        Time.unscaledTime += 2f; Time.time += 2f;
    }

    /// <summary>A creature as the game spawns it: a Character with a MonsterAI, hostile to players.</summary>
    public static Character Creature(string name, Vector3 position, int level = 1)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var creature = go.AddComponent<Character>();
        go.AddComponent<MonsterAI>();
        creature.m_level = level;
        return creature;
    }

    /// <summary>An item prefab (inactive, as an asset) whose ItemDrop carries the given name.</summary>
    public static GameObject ItemPrefab(string prefabName, string itemName)
    {
        var go = new GameObject(prefabName);
        go.SetActive(false);
        go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = itemName;
        return go;
    }

    /// <summary>What raises have added to the local player's skill so far.</summary>
    public float Gain(Skills.SkillType skill) => Gain(Player, skill);

    /// <summary>What raises have added to a player's skill: its accumulator and the requirements of
    /// the levels it passed.</summary>
    public static float Gain(Player player, Skills.SkillType type)
    {
        var skill = player.GetSkills().GetSkillList().First(s => s.m_info.m_skill == type);
        return skill.m_accumulator + Enumerable.Range(0, (int)skill.m_level)
            .Sum(level => new Skills.Skill(skill.m_info) { m_level = level }.GetNextLevelRequirement());
    }

    public void Dispose()
    {
        foreach (var c in Character.GetAllCharacters().ToArray()) UnityEngine.Object.Destroy(c.gameObject);
        foreach (var d in ItemDrop.s_instances.ToArray()) UnityEngine.Object.Destroy(d.gameObject);
        UnityEngine.Object.Destroy(World);
        UnityEngine.Object.Destroy(Loader);
        Player.m_localPlayer = null;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
