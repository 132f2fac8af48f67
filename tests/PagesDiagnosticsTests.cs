/*
 * Tests the plug-in's additions to two game dialogs and its diagnostics log. The skills dialog
 * gets per-row and global XP labels, and the texts dialog gets a compendium page with per-biome
 * sections. The helpers open a dialog only after the player's skills, known items and boss state
 * are set, because the text is built on opening. `RowBonus` finds a row by its name label, and
 * `Section` cuts one orange-headed block out of the page. The log tests unload the plug-in before
 * reading the file, then reload it to exercise rotation.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MellaTor;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

public class PagesDiagnosticsTests
{
    /// <summary>
    /// Passed to Host as config text, so the file exists before the plug-in loads and diagnostics
    /// are on from the start.
    /// </summary>
    private const string DiagnosticsOn = "[12 - Diagnostics]\nEnable diagnostics = true\n";

    private static SkillsDialog OpenSkills(Host host)
    {
        var dialog = new GameObject("SkillsDialog").AddComponent<SkillsDialog>();
        // Setup builds the skill rows for this player, so state set afterwards would not show.
        dialog.Setup(host.Player);
        return dialog;
    }

    /// <summary>The text of a skill row's bonus label, or null when it has none showing.</summary>
    private static string RowBonus(SkillsDialog dialog, string skill)
    {
        var rows = Utils.FindChild(dialog.transform, "SkillElements");
        // `First` throws when no row carries that name, so a misspelt skill fails loudly instead
        // of reading as "no bonus".
        var row = Enumerable.Range(0, rows.childCount).Select(rows.GetChild).First(r => r.Find("name").GetComponent<TMP_Text>().text == "$skill_" + skill);
        var label = row.Find("SellaRexXpBonus");
        // Null covers both a missing label and an inactive one, so one `Assert.Null` checks either
        // way of hiding it.
        return label != null && label.gameObject.activeSelf ? label.GetComponent<TMP_Text>().text : null;
    }

    private static string OpenCompendium()
    {
        var dialog = new GameObject("TextsDialog").AddComponent<TextsDialog>();
        dialog.UpdateTextsList();
        // The plug-in's page is expected at the head of the list; its text is what the tests
        // search.
        Assert.Equal("Aldr", dialog.Texts[0].m_topic);
        return dialog.Texts[0].m_text;
    }

    /// <summary>
    /// Lazy match from the heading to the first blank line or the end. For
    /// "&lt;color=orange&gt;Meadows&lt;/color&gt;\nA\nB\n\nC" it yields "A\nB", and for an absent
    /// heading it yields "".
    /// </summary>
    private static string Section(string page, string heading) =>
        Regex.Match(page, "<color=orange>" + Regex.Escape(heading) + "</color>\\n(.*?)(\\n\\n|$)", RegexOptions.Singleline).Groups[1].Value;

    [Fact]
    public void SkillsPageShowsTheGlobalBonusAndALaggingSkillsExtra()
    {
        using var host = new Host();
        // Swords at 60 is the lead that the untouched skills lag behind.
        host.Player.GetSkills().SetLevel(Skills.SkillType.Swords, 60f);
        host.Defeat("eikthyr");
        var dialog = OpenSkills(host);

        // Axes at 0 lags 75% of Swords 60: transfer doubles its XP. Swords itself has no extra.
        Assert.Equal("<color=orange>+100%</color>", RowBonus(dialog, "axes"));
        Assert.Null(RowBonus(dialog, "swords"));
        var global = Utils.FindChild(dialog.transform, "SellaRexXpGlobal");
        // Eikthyr alone is defeated, which shows as a +2% global bonus.
        Assert.Equal("<color=orange>+2%</color> XP", global.GetComponent<TMP_Text>().text);
        // Both anchor values at 1 pin the label to the parent's top-right corner.
        Assert.Equal(new Vector2(1f, 1f), ((RectTransform)global).anchorMin);
    }

    [Fact]
    public void SkillsPageShowsNothingWithItsToggleOff()
    {
        using var host = new Host();
        host.Player.GetSkills().SetLevel(Skills.SkillType.Swords, 60f);
        host.Defeat("eikthyr");
        // This toggle is one of the two local settings, so it changes just this client's view.
        host.Set("01 - General", "XP bonuses on the skills page", false);
        var dialog = OpenSkills(host);

        Assert.Null(RowBonus(dialog, "axes"));
        // The global label still exists but is deactivated, so `FindChild` finds it and
        // `activeSelf` is false.
        Assert.False(Utils.FindChild(dialog.transform, "SellaRexXpGlobal").gameObject.activeSelf);
    }

    [Fact]
    public void CompendiumPageListsWhatEikthyrAddsToTheMeadows()
    {
        using var host = new Host();
        var raspberries = Host.ItemPrefab("Raspberry", "$item_raspberries").GetComponent<ItemDrop>();
        // The raspberry item is made known before opening, because its line in the Meadows section
        // is asserted below.
        host.Player.AddKnownItem(raspberries.m_itemData);
        host.Defeat("eikthyr");
        string page = OpenCompendium();

        Assert.Contains("Dynamic experience: <color=orange>Enabled</color>", page);
        string meadows = Section(page, "Meadows");
        Assert.Contains("Maximum creature stars: <color=orange>3 ★</color>", meadows);
        Assert.Contains("Creature star chance: <color=orange>+8%</color>", meadows);
        Assert.Contains("Raspberries: <color=orange>+25%</color>", meadows);
        Assert.Contains("Wild fish catch yield: <color=orange>+15%</color>", meadows);
        // The location bonus is listed under its own Experience heading, not under the biome.
        Assert.Contains("Location XP bonus: <color=orange>+2%</color>", Section(page, "Experience"));
    }

    [Fact]
    public void CompendiumHidesABiomeUntilItIsKnown()
    {
        using var host = new Host();
        host.Defeat("eikthyr");
        string before = OpenCompendium();
        Assert.DoesNotContain("Black Forest", before);
        // An unknown biome appears only as an orange "???" placeholder, not by name.
        Assert.Contains("<color=orange>???</color>", before);

        host.Player.AddKnownBiome(Heightmap.Biome.BlackForest);
        // Opening the dialog again rebuilds the page, so learning the biome is enough for its name
        // to appear.
        Assert.Contains("<color=orange>Black Forest</color>", OpenCompendium());
    }

    [Fact]
    public void DiagnosticsLogHoldsTheAuditAndXpEventsAndRotatesPastTwoMiB()
    {
        using var host = new Host(DiagnosticsOn);
        // One raise is enough to write the first XP event line.
        host.Player.RaiseSkill(Skills.SkillType.Run, 1f);
        // The plug-in's GameObject is destroyed before the file is read.
        UnityEngine.Object.Destroy(host.Loader);
        string log = File.ReadAllText(host.LogPath);

        Assert.Contains("[SESSION]", log);
        Assert.Contains("[FEATURES] master=True", log);
        // The same patch count is asserted at load in `PluginLoadTests`.
        Assert.Equal(24, Regex.Matches(log, @"\[PATCH_OK\]").Count);
        Assert.DoesNotContain("PATCH_MISSING", log);
        Assert.Contains("[WORLD_READY] source=player spawned", log);
        Assert.Contains("[XP_EVENT] skill=Run #1", log);

        // The next load finds the file past 2 MiB and keeps it as the previous log.
        File.AppendAllText(host.LogPath, new string('x', 2 * 1024 * 1024));
        // A second load checks the file's size on start; a new instance is the trigger for
        // rotation.
        var reload = new GameObject("BepInEx_Manager");
        reload.AddComponent<Plugin>();
        UnityEngine.Object.Destroy(reload);
        // The previous log keeps all the old content, padding included.
        Assert.True(new FileInfo(host.LogPath + ".previous.log").Length > 2 * 1024 * 1024);
        string fresh = File.ReadAllText(host.LogPath);
        // The fresh file holds only the new session header and lines, well under 100 000
        // characters.
        Assert.True(fresh.Length < 100000 && fresh.Contains("[SESSION]"));
    }

    [Fact]
    public void NoLogWithDiagnosticsOff()
    {
        using var host = new Host();
        host.Player.RaiseSkill(Skills.SkillType.Run, 1f);
        UnityEngine.Object.Destroy(host.Loader);
        // Without the diagnostics setting, no log file is created, even after a raise and an
        // unload.
        Assert.False(File.Exists(host.LogPath));
    }
}
