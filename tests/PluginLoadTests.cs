/*
 * Loads the plug-in over a saved config that holds a key under an old name, an out-of-range value
 * and diagnostics turned on. It then checks the rewritten file, the moved and clamped values,
 * which entries ServerSync holds, and the patch lines in the log.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using MellaTor;
using ServerSync;
using Xunit;

namespace Tests;

public class PluginLoadTests
{
    /// <summary>
    /// Three saved sections: an old location key, a threshold of 50, and diagnostics on so the log
    /// exists.
    /// </summary>
    private const string Saved = "[02 - Location XP]\nLocation bonus strength (%) = 50\n\n[03 - Catch-up]\nThreshold per tier = 50\n\n[12 - Diagnostics]\nEnable diagnostics = true\n";

    [Fact]
    public void LoadBindsMovesClampsRegistersAndPatchesEverything()
    {
        using var host = new Host(Saved);
        string file = File.ReadAllText(host.ConfigPath);
        // Collects the two-digit number of each section header in file order.
        var sections = Regex.Matches(file, @"^\[(\d\d) - ", RegexOptions.Multiline).Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // Sections must run 01 to 15 in order, with none missing or repeated.
        Assert.Equal(Enumerable.Range(1, 15), sections);

        // The old key moved to its General key, and the file no longer has it.
        Assert.Equal(50f, host.Entry<float>("01 - General", "Location XP strength (%)").Value);
        Assert.DoesNotContain("Location bonus strength", file);
        // 50 is past the range 0..20 of the threshold per tier.
        Assert.Equal(20f, host.Entry<float>("03 - Catch-up", "Threshold per tier").Value);

        // The ServerSync instance sits in a private static field, so it is read by reflection.
        var sync = (ConfigSync)typeof(Plugin).GetField("Sync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var synced = sync.ConfigEntries.Select(e => e.BaseConfig.Definition.Key).Append(sync.LockingConfigEntry.BaseConfig.Definition.Key).ToList();
        var local = host.Plugin.Config.Keys.Select(k => k.Key).Except(synced).ToList();
        // Every key except these two, in this order, must be synced or be the locking key.
        Assert.Equal(new[] { "XP bonuses on the skills page", "Enable diagnostics" }, local);
        Assert.All(sync.ConfigEntries, e => Assert.True(e.SynchronizedConfig));

        string log = File.ReadAllText(host.LogPath);
        Assert.DoesNotContain("PATCH_FAILED", log);
        Assert.DoesNotContain("PATCH_FATAL", log);
        Assert.DoesNotContain("PATCH_MISSING", log);
        Assert.DoesNotContain("PATCH_ERROR", log);
        Assert.Equal(24, Regex.Matches(log, @"\[PATCH_OK\]").Count);
    }
}
