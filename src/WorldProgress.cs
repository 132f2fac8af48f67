/*
 * Reports which of eight bosses count as defeated, in a fixed order, using world global keys or,
 * when player-based events are on, one player's unique keys. ReadKeys chooses that player and
 * refreshes a shared cached array at most once a second. GetBonus passes that array to
 * ProgressionMath to get a biome's bonus.
 */
using UnityEngine;

namespace MellaTor;

/// <summary>Boss defeats, read from the world's global keys, or from the nearest player's own keys when
/// player-based events are on. The result is cached for a second.</summary>
internal static class WorldProgress {
    static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
        "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3" };
    /// <summary>
    /// The one array that every ReadKeys call returns and later overwrites, so a caller that keeps
    /// it will see it change.
    /// </summary>
    static bool[] cached = new bool[ProgressionMath.BiomeCount];
    static float cachedAt = -999f;
    static ZoneSystem cachedZone;
    static Player cachedPlayer;

    internal static bool IsPlayerBased() =>
        ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents);

    internal static bool[] ReadKeys(Vector3? location = null) {
        var zs = ZoneSystem.instance;
        bool unique = zs && IsPlayerBased();
        Player viewer = unique ? Player.m_localPlayer : null;
        // With a location, the player nearest by squared distance is used; with no location, or
        // with no players found, the local player is used.
        if (unique && location.HasValue) {
            Player nearest = null; float best = float.PositiveInfinity;
            foreach (var player in Player.GetAllPlayers()) {
                if (!player) continue;
                var d = player.transform.position - location.Value;
                float score = d.sqrMagnitude;
                if (score < best) { best = score; nearest = player; }
            }
            if (nearest) viewer = nearest;
        }
        float now = Time.unscaledTime;
        // The cache holds only while the zone system and the viewer are unchanged and less than a
        // second has passed.
        if (zs && zs == cachedZone && viewer == cachedPlayer && now - cachedAt < 1f) return cached;
        var keys = cached;
        cachedAt = now; cachedZone = zs; cachedPlayer = viewer;
        if (!zs) { System.Array.Clear(keys, 0, keys.Length); return keys; }
        for (int i = 0; i < keys.Length; i++)
            keys[i] = unique ? viewer && viewer.HaveUniqueKey(BossKeys[i]) : zs.GetGlobalKey(BossKeys[i]);
        return keys;
    }

    internal static float GetBonus(int biome, float ownBonus, Vector3? location = null) {
        // The uint cast turns a negative biome into a very large value, so one check rejects
        // anything outside 0 to 7.
        if (!Plugin.On || (uint)biome >= ProgressionMath.BiomeCount) return 0f;
        return (float)ProgressionMath.Bonus(biome, ReadKeys(location), ownBonus,
            Plugin.LaterFactor.Value / 100f, Plugin.SkippedFactor.Value / 100f);
    }

    /// True once in a world: on the server, in single player, or on a client with a local player.
    internal static bool Ready => ZoneSystem.instance && (!ZNet.instance || ZNet.instance.IsServer()
        || Player.m_localPlayer);
}
