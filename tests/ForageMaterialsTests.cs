/*
 * Tests that defeated bosses raise what wild bushes, felled trees and ore deposits drop. Each test
 * loads the plug-in through a Host, pins the random roll at 0.05, changes boss state or settings,
 * and counts the items a single pick, chop or mining hit leaves in `m_dropped`. The helpers create
 * a fresh bush or tree on every call. A count therefore reflects only the state in force at that
 * call. Calls to `Defeat` must come before the harvest they are meant to affect.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class ForageMaterialsTests
{
    /// <summary>
    /// Section name shared by the material-cap settings changed in `ExtraCopiesStopAtTheCaps`.
    /// </summary>
    private const string Materials = "09 - Natural Materials";

    /// <summary>A wild raspberry bush in the Meadows, picked by the local player; the items it dropped.</summary>
    private static int Pick(Host host, bool planted = false)
    {
        var go = new GameObject("RaspberryBush");
        // A `Piece` marks the bush as planted;
        // `PlantedPickablesOtherDropListsAndMaterialsOffAreUnchanged` expects such a bush to get
        // no bonus.
        if (planted) go.AddComponent<Piece>();
        var bush = go.AddComponent<Pickable>();
        bush.m_itemPrefab = Host.ItemPrefab("Raspberry", "$item_raspberries");
        // If the pick failed, the count returned below would measure nothing, so the interaction
        // itself is asserted.
        Assert.True(bush.Interact(host.Player, false, false));
        return bush.m_dropped.Count;
    }

    /// <summary>A tree dropping three wood, chopped down in one hit; the items it dropped.</summary>
    private static int Chop()
    {
        var tree = new GameObject("Beech").AddComponent<TreeBase>();
        tree.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = Host.ItemPrefab("Wood", "$item_wood"), m_stackMin = 3, m_stackMax = 3 });
        // 100 chop damage fells the tree in one call, so every drop lands in `m_dropped` before
        // the count is read.
        tree.Damage(new HitData { m_damage = { m_chop = 100f } });
        return tree.m_dropped.Count;
    }

    [Fact]
    public void WildPlantsOfConqueredBiomesGiveBonusHarvestAndLaterForsakenExtraItems()
    {
        using var host = new Host();
        // 0.05 is below each chance these tests rely on (25 pp, 20%, 10%), so every bonus roll
        // wins and the counts are exact.
        UnityEngine.Random.Roll = () => 0.05f;
        Assert.Equal(1, Pick(host));           // Farming 0: no vanilla bonus harvest
        // Defeat also advances time, so the next pick sees the boss as defeated rather than a
        // cached earlier state.
        host.Defeat("eikthyr");
        Assert.Equal(2, Pick(host));           // 25 pp harvest chance: the bonus item
        host.Defeat("gdking");
        Assert.Equal(3, Pick(host));           // the Elder's 20% later yield: one extra item
    }

    [Fact]
    public void NaturalSourcesDropExtraMaterialsAsForsakenFall()
    {
        using var host = new Host();
        UnityEngine.Random.Roll = () => 0.05f;
        Assert.Equal(3, Chop());
        // Both bosses are defeated at once, so the wood chance is the sum of both shares.
        host.Defeat("eikthyr", "gdking");
        Assert.Equal(6, Chop());               // wood 10% + 10%: each log rolls one copy

        var copper = new GameObject("rock_copper").AddComponent<MineRock5>();
        // With one area, the single pickaxe hit mines the rock out, giving the ore plus its one
        // extra copy.
        copper.SetAreas(1);
        copper.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = Host.ItemPrefab("CopperOre", "$item_copperore") });
        copper.Damage(new HitData { m_damage = { m_pickaxe = 100f } });
        Assert.Equal(2, copper.m_dropped.Count); // the Elder's 10% regional yield
    }

    [Fact]
    public void PlantedPickablesOtherDropListsAndMaterialsOffAreUnchanged()
    {
        using var host = new Host();
        UnityEngine.Random.Roll = () => 0.05f;
        host.Defeat("eikthyr", "gdking");
        // Both bosses are defeated, yet the planted bush still yields just its one item.
        Assert.Equal(1, Pick(host, planted: true));

        var table = new DropTable();
        table.m_drops.Add(new DropTable.DropData { m_item = Host.ItemPrefab("Wood", "$item_wood"), m_stackMin = 3, m_stackMax = 3 });
        // A bare drop table still gives its three items; only the natural sources above gain
        // copies.
        Assert.Equal(3, table.GetDropList().Count);
        var wall = new GameObject("stone_wall");
        wall.AddComponent<Piece>();
        var built = wall.AddComponent<DropOnDestroyed>();
        built.m_dropWhenDestroyed = table;
        // A built wall (it carries a `Piece`) drops its table unchanged when destroyed.
        built.OnDestroyed();
        Assert.Equal(3, built.m_dropped.Count);

        // With the general toggle off, the tree falls back to its three logs despite both defeats.
        host.Set("01 - General", "Natural materials", false);
        Assert.Equal(3, Chop());
    }

    [Fact]
    public void ExtraCopiesStopAtTheCaps()
    {
        using var host = new Host();
        UnityEngine.Random.Roll = () => 0.05f;
        host.Defeat("eikthyr", "gdking");
        host.Set(Materials, "Wood after Eikthyr (%)", 100f);
        host.Set(Materials, "Wood after the Elder (%)", 100f);
        // The two 100% wood chances add to 200%, but a cap of one allows 3 logs plus 3 copies,
        // which is 6.
        host.Set(Materials, "Max extra drops per item", 1f);
        Assert.Equal(6, Chop());               // 200% would give two copies a log

        // With 200% yield and a cap of one extra, a pick after both defeats gives the base item,
        // the harvest bonus and one extra: 3.
        host.Set("08 - Foraging", "Yield after later Forsaken (%)", 200f);
        host.Set("08 - Foraging", "Max extra items per pick", 1f);
        Assert.Equal(3, Pick(host));           // 200% would give two extra items
    }
}
