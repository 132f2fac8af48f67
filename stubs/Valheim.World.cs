/*
 * Plain stand-in for the game's (Valheim's) world: biomes, global keys, time, the network view,
 * spawners and the small helpers the plug-in calls. The game can't be had here: only the members
 * the plug-in calls or patches are here, and the host (the example or a test) sets what the game
 * would compute (the biome map, the clock, the keys, night). There is no network: an RPC is
 * handled at once on this machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512,
    }

    /// <summary>The world's biome at a position; the host draws the map.</summary>
    public static Func<Vector3, Biome> Map = _ => Biome.Meadows;
    public static Biome FindBiome(Vector3 point) => Map(point);
}

public static class BiomeSector
{
    public static string GetBiomeName(Heightmap.Biome biome) => "$biome_" + biome.ToString().ToLowerInvariant();
}

public enum GlobalKeys { PlayerEvents, DisableCorpseRun }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public GameObject m_zoneCtrlPrefab;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public double m_netTime;
    public long m_worldUID = 1;
    public bool m_isServer = true;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public double GetTimeSeconds() => m_netTime;
    public long GetWorldUID() => m_worldUID;
    public bool IsServer() => m_isServer;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public static bool s_night;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsNight() => s_night;
}

public class RandEventSystem : MonoBehaviour
{
    public static bool s_inEvent;
    public static bool InEvent() => s_inEvent;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    public static float m_skillGainRate = 1f;
    public static int m_worldLevel;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>A world starts: the game then spawns the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    /// <summary>
    /// Start has an empty body in this stub, so StartWorld does nothing here, while in the game
    /// Start sets up the world and spawns the local player.
    /// </summary>
    public void StartWorld() => Start();
}

public class PlayerProfile
{
    public class PlayerStats { public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>(); }
    public PlayerStats[] m_playerStats = { new PlayerStats() };
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same between runs, as the game's does.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i + 1 < str.Length) h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public struct ZDOID
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
}

public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    public void Set(string name, string value) => m_strings[name] = value;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out var v) ? v : defaultValue;
}

/// <summary>The object's network view: here it owns its data and handles RPCs at once.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = new ZDO();
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// IsOwner always returns true in this stub, whereas in the game it is true only on the peer
    /// that owns the object's data, and other peers get false.
    /// </summary>
    public bool IsOwner() => true;
    public ZDO GetZDO() => m_zdo;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var f)) f.DynamicInvoke(new object[] { 0L }.Concat(parameters).ToArray());
    }
}

public class ZPackage
{
    private readonly List<object> m_data = new List<object>();
    private int m_read;
    public void Write(int value) => m_data.Add(value);
    public void Write(string value) => m_data.Add(value);
    public int ReadInt() => (int)m_data[m_read++];
    public string ReadString() => (string)m_data[m_read++];
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Replaces each $token with its translation, or the token's own name.</summary>
    public string Localize(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$[a-zA-Z0-9_]+",
        m => m_translations.TryGetValue(m.Value.Substring(1), out var t) ? t : m.Value.Substring(1));
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static Transform FindChild(Transform parent, string name)
    {
        foreach (var child in Enumerable.Range(0, parent.childCount).Select(parent.GetChild))
        {
            if (child.gameObject.name == name) return child;
            var found = FindChild(child, name);
            if (found != null) return found;
        }
        return null;
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }
    public static DamageText instance;
    public readonly List<string> m_shown = new List<string>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// This stub only adds the text to m_shown and draws nothing, while the game shows it as
    /// floating text on screen.
    /// </summary>
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) => m_shown.Add(text);
}

public class EffectList
{
    /// <summary>
    /// This stub creates nothing and returns an empty array, unlike the game, which instantiates
    /// the list's effect prefabs at the given position.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID spawnerId = default) => new GameObject[0];
}

public class Ship : MonoBehaviour
{
    public float m_speed;
    public float GetSpeed() => m_speed;
}

public class SpawnSystemList : MonoBehaviour { public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>(); }

/// <summary>The world's spawner: each pass spawns, for each of its entries, a group at a spawn point.</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true, m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1, m_groupSizeMin = 1, m_groupSizeMax = 1, m_minLevel = 1, m_maxLevel = 1;
        public float m_spawnInterval = 4f, m_spawnChance = 100f, m_levelUpMinCenterDistance, m_overrideLevelupChance = -1f;
        public string m_requiredGlobalKey = "", m_requiredPersistentEvent = "";
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    /// <summary>What the last pass read of each entry: chance, interval and cap.</summary>
    public readonly List<(SpawnData data, float chance, float interval, int max)> m_seen = new List<(SpawnData, float, float, int)>();

    public void UpdateSpawning(bool eventSpawners = false)
    {
        foreach (var list in m_spawnLists) UpdateSpawnList(list.m_spawners, DateTime.Now, eventSpawners);
    }

    /// <summary>Each enabled entry that rolls its chance spawns a group where FindBaseSpawnPoint
    /// puts it, up to its cap.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        m_seen.Clear();
        foreach (var critter in spawners)
        {
            m_seen.Add((critter, critter.m_spawnChance, critter.m_spawnInterval, critter.m_maxSpawned));
            if (!critter.m_enabled || critter.m_devDisabled || Random.Range(0f, 100f) > critter.m_spawnChance) continue;
            if (!FindBaseSpawnPoint(critter, out var point)) continue;
            int count = Mathf.Min(critter.m_maxSpawned, Random.Range(critter.m_groupSizeMin, critter.m_groupSizeMax + 1));
            for (int i = 0; i < count; i++) Spawn(critter, point + new Vector3(i, 0f, 0f), eventSpawners);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindBaseSpawnPoint(SpawnData critter, out Vector3 point)
    {
        // This stub only tries the spawner's own position and checks its biome against the entry's
        // flags, whereas the game samples random points around players before it accepts one.
        point = transform.position;
        return (Heightmap.FindBiome(point) & critter.m_biome) != 0;
    }

    /// <summary>Creates the creature and rolls its stars: each level up to m_maxLevel takes the
    /// level-up chance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        var go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        var character = go.GetComponent<Character>();
        var fish = go.GetComponent<Fish>() ? go.GetComponent<ItemDrop>() : null;
        if (character == null && fish == null) return;
        int level = critter.m_minLevel;
        float chance = GetLevelUpChance(spawnPoint, critter);
        if (critter.m_levelUpMinCenterDistance <= 0f || spawnPoint.magnitude > critter.m_levelUpMinCenterDistance)
            while (level < critter.m_maxLevel && Random.Range(0f, 100f) <= chance) level++;
        if (level > 1 && character) character.SetLevel(level);
        // A fish's stars are its item's quality.
        if (level > 1 && fish) (fish.m_itemData = fish.m_itemData.Clone()).m_quality = level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetLevelUpChance(Vector3 position, SpawnData creature) =>
        GetLevelUpChance(position, creature.m_overrideLevelupChance);

    /// <summary>10% unless overridden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetLevelUpChance(Vector3 position, float levelUpChanceOverride) =>
        levelUpChanceOverride > 0f ? levelUpChanceOverride : 10f;
}

/// <summary>A creature nest: spawns one of its prefabs at a time.</summary>
public class SpawnArea : MonoBehaviour
{
    public class SpawnData { public GameObject m_prefab; public int m_minLevel = 1, m_maxLevel = 1; }
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetLevelUpChance() => m_levelupChance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnOne()
    {
        var data = m_prefabs.FirstOrDefault();
        if (data == null) return null;
        var go = Instantiate(data.m_prefab, transform.position, Quaternion.identity);
        var character = go.GetComponent<Character>();
        int level = data.m_minLevel;
        float chance = GetLevelUpChance();
        while (level < data.m_maxLevel && Random.Range(0f, 100f) <= chance) level++;
        if (character && level > 1) character.SetLevel(level);
        return go;
    }
}

/// <summary>A fixed spawn point that keeps one creature.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1, m_maxLevel = 1;
    public float m_levelupChance = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn()
    {
        var go = Instantiate(m_creaturePrefab, transform.position, Quaternion.identity);
        var character = go.GetComponent<Character>();
        int level = m_minLevel;
        float chance = SpawnSystem.GetLevelUpChance(transform.position, m_levelupChance);
        while (level < m_maxLevel && Random.Range(0f, 100f) <= chance) level++;
        if (character && level > 1) character.SetLevel(level);
        return go;
    }
}
