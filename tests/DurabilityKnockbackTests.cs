/*
 * Checks the plug-in's wear and knockback. Wear equips an item that wears into its type's slot,
 * and Slash builds a slash hit with a push of 20. Each test lets the player take a hit, block or
 * swing, then compares durability or push force with worked numbers. Settings are changed through
 * host.Set, and every master switch that is turned off must give back the game's result.
 */
using UnityEngine;
using Xunit;
using Type = ItemDrop.ItemData.ItemType;

namespace Tests;

public class DurabilityKnockbackTests
{
    /// <summary>An item that wears, equipped by the player in its type's slot.</summary>
    private static ItemDrop.ItemData Wear(Host host, Type type, float durability = 100f, float damage = 0f)
    {
        // Durability starts at 100, so the wear can be read as 100 minus what remains.
        var item = new ItemDrop.ItemData { m_durability = durability };
        item.m_shared.m_itemType = type; item.m_shared.m_useDurability = true; item.m_shared.m_damages.m_slash = damage;
        host.Player.EquipItem(item);
        return item;
    }

    /// <summary>
    /// The push of 20 is the game's value that the knockback tests expect to see when their
    /// switches are off.
    /// </summary>
    private static HitData Slash(float damage, float push = 20f) =>
        new HitData { m_damage = new HitData.DamageTypes { m_slash = damage }, m_pushForce = push };

    [Fact]
    public void HitsBlocksAndSwingsWearTheKitByTheirSize()
    {
        using var host = new Host();
        var armour = new[] { Wear(host, Type.Chest), Wear(host, Type.Legs), Wear(host, Type.Helmet) };
        var cape = Wear(host, Type.Shoulder);
        host.Player.Damage(Slash(50f));
        // Half the maximum health: 50 in all, the cape 2% of it.
        Assert.Equal(50f, 400f - armour[0].m_durability - armour[1].m_durability - armour[2].m_durability - cape.m_durability, 3);
        Assert.Equal(99f, cape.m_durability, 3);

        var shield = Wear(host, Type.Shield);
        host.Player.SetBlocking(true);
        host.Player.Damage(Slash(50f));
        // A block wears the shield by 45% of the hit: 50 × 0.45 = 22.5.
        Assert.Equal(100f - 50f * 0.45f, shield.m_durability, 3);

        // The sword's own 150 damage is the largest hit: its wear of 1 grows by 3%.
        var sword = Wear(host, Type.OneHandedWeapon, damage: 150f);
        host.Player.StartAttack(null, false);
        // Sword wear is 1 × 1.03.
        Assert.Equal(100f - 1.03f, sword.m_durability, 3);
        // An area swing that deals no damage wears its 10 by 3% less, once.
        var axe = Wear(host, Type.TwoHandedWeapon);
        axe.m_shared.m_useDurabilityDrain = 10f; axe.m_shared.m_attack.m_attackType = Attack.AttackType.Area;
        host.Player.StartAttack(null, false);
        // Axe wear is 10 × 0.97 = 9.7, taken once for the whole swing.
        Assert.Equal(100f - 9.7f, axe.m_durability, 3);
    }

    [Fact]
    public void DurabilityOffLeavesTheGamesWearAndSettingsTakeEffect()
    {
        using var host = new Host();
        // A durability of 1000 keeps the chest from breaking, so each step's wear stays readable.
        var chest = Wear(host, Type.Chest, 1000f);
        host.Set("01 - General", "Durability", false);
        host.Player.Damage(Slash(80f));
        // With durability off the game wears the chest by the full 80 damage.
        Assert.Equal(920f, chest.m_durability, 3);

        host.Set("01 - General", "Durability", true);
        host.Set("14 - Durability", "Armor wear cap (points)", 5f);
        host.Player.Damage(Slash(10f));
        // The cap of 5 limits the wear from a 10-damage hit to 5.
        Assert.Equal(915f, chest.m_durability, 3);

        // Strength halves block wear: 50 × 0.45 / 2.
        host.Set("01 - General", "Durability strength (%)", 50f);
        var shield = Wear(host, Type.Shield);
        host.Player.SetBlocking(true);
        host.Player.Damage(Slash(50f));
        Assert.Equal(100f - 11.25f, shield.m_durability, 3);
    }

    [Fact]
    public void AQuarterOfMaximumHealthPushesHalfAsFarAsTheVanillaPoint()
    {
        using var host = new Host();
        var wolf = Host.Creature("Wolf", new Vector3(1f, 0f, 0f));
        Wear(host, Type.OneHandedWeapon, damage: 25f);
        host.Player.StartAttack(wolf, false);
        // The hit of 25 takes the wolf from 100 to 75, which is a quarter of its maximum health.
        Assert.Equal(75f, wolf.GetHealth(), 3);
        // The sword's force of 20, halved.
        Assert.Equal(10f, wolf.m_pushForce, 3);
    }

    [Fact]
    public void KnockbackOffOrPlayersOffLeavesTheGamesPush()
    {
        using var host = new Host();
        var wolf = Host.Creature("Wolf", new Vector3(1f, 0f, 0f));
        host.Set("15 - Knockback", "Players", false);
        host.Player.Damage(Slash(25f));
        // With players off, the player keeps the game's push of 20, while the wolf's push is still
        // halved to 10.
        Assert.Equal(20f, host.Player.m_pushForce);
        wolf.Damage(Slash(25f));
        Assert.Equal(10f, wolf.m_pushForce, 3);

        host.Set("01 - General", "Knockback", false);
        wolf.Damage(Slash(25f));
        // The master switch off gives the wolf the game's full push of 20 too.
        Assert.Equal(20f, wolf.m_pushForce);
    }
}
