using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class ExpeditionSleepTests
{
    private const Skills.SkillType Jump = Skills.SkillType.Jump;
    /// <summary>With the default growth rates, 16 expedition minutes: 0.3 x 16 + 0.067 x 16^1.5.</summary>
    private const float Sixteen = 1f + (0.3f * 16f + 0.067f * 64f) / 100f;

    private static float Gain(Player p) => Host.Gain(p, Jump);

    /// <summary>What one raise of 1 adds to the skill now.</summary>
    private static float Raise(Player p)
    {
        float before = Gain(p);
        p.RaiseSkill(Jump, 1f);
        return Gain(p) - before;
    }

    /// <summary>Steps of 30 s, each moving the player and a frame's update, then an XP gain: in the
    /// Meadows (pace 0.8) each step credits 0.4 expedition minutes while roaming.</summary>
    private static void Roam(Player p, int steps, float move = 25f)
    {
        Raise(p);
        for (int i = 0; i < steps; i++)
        {
            Time.time += 30f;
            p.transform.position += new Vector3(move, 0f, 0f);
            p.Update();
            Raise(p);
        }
    }

    /// <summary>Frames every 10 s for the given minutes, without XP.</summary>
    private static void Wait(Player p, float minutes)
    {
        for (float t = 0f; t < minutes * 60f; t += 10f) { Time.time += 10f; p.Update(); }
    }

    /// <summary>The game saves the dead player's data and spawns a new player that loads it.</summary>
    private static Player Respawn(Player dead)
    {
        var pkg = new ZPackage();
        dead.Save(pkg);
        Object.Destroy(dead.gameObject);
        var p = new GameObject("Player").AddComponent<Player>();
        p.Load(pkg);
        Player.m_localPlayer = p;
        p.OnSpawned();
        return p;
    }

    private static void Kill(Player p) => p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });

    [Fact]
    public void RoamingWithXpGrowsTheBonusUntilTheWorldRestarts()
    {
        using var host = new Host();
        var p = host.Player;
        Assert.Equal(1f, Raise(p));
        Roam(p, 40);
        Assert.Equal(Sixteen, Raise(p), 4);

        // A new world clears it; staying put then credits only the steps within the 6-min roam time of
        // the first frame: 13 of them, 5.2 minutes.
        host.World.GetComponent<Game>().StartWorld();
        Assert.Equal(1f, Raise(p));
        Roam(p, 40, move: 0f);
        Assert.Equal(1f + (0.3f * 5.2f + 0.067f * 5.2f * Mathf.Sqrt(5.2f)) / 100f, Raise(p), 4);
    }

    [Fact]
    public void SavedExpeditionIsRestored()
    {
        var pkg = new ZPackage();
        using (var first = new Host())
        {
            Roam(first.Player, 40);
            first.Player.Save(pkg);
        }
        using var host = new Host();
        host.Player.Load(pkg);
        Assert.Equal(Sixteen, Raise(host.Player), 4);
    }

    [Fact]
    public void AtABaseTheBonusIsHeldBackAndDecays()
    {
        using var host = new Host();
        var p = host.Player;
        Roam(p, 40);
        p.m_nearbyBasePieces = 3;
        p.Update();
        Assert.Equal(1f, Raise(p));
        Wait(p, 3f);
        p.m_nearbyBasePieces = 0;
        p.Update();
        Assert.InRange(Raise(p), 1.01f, Sixteen - 0.005f);
    }

    [Fact]
    public void DeathHalvesTheBonusAndAGravestoneFreezesItUntilRecovered()
    {
        using var host = new Host();
        var p = host.Player;
        Roam(p, 40);
        Kill(p);
        p = Respawn(p);
        float halved = 1f + (Sixteen - 1f) / 2f;
        Assert.Equal(halved, Raise(p), 3);

        // With items dropped, halved again and held through idle time until Corpse Run starts.
        p.PickupPrefab(Host.ItemPrefab("Wood", "$item_wood"));
        Kill(p);
        p = Respawn(p);
        Wait(p, 10f);
        float frozen = 1f + (halved - 1f) / 2f;
        Assert.Equal(frozen, Raise(p), 3);
        p.GetSEMan().m_effects.Add("CorpseRun".GetStableHashCode());
        Wait(p, 10f);
        Assert.True(Raise(p) < frozen - 0.005f);
    }

    /// <summary>Earns XP at the given game time; an hour is 1200 / 24 = 50 s.</summary>
    private static void EarnAt(Host host, double seconds, float xp)
    {
        host.Net.m_netTime = seconds;
        host.Player.RaiseSkill(Jump, xp);
    }

    private static float Sleep(Host host, double from, double to)
    {
        float before = Gain(host.Player);
        host.Net.m_netTime = from;
        host.Player.SetSleeping(true);
        host.Net.m_netTime = to;
        host.Player.SetSleeping(false);
        return Gain(host.Player) - before;
    }

    [Fact]
    public void WakingAddsTheShareOfTheXpEarned()
    {
        using var host = new Host();
        // From level 0, 10 XP reach level 3 with 3.988 of the 4.5 toward level 4: the payout of 2 passes it.
        EarnAt(host, 1000, 4f);
        EarnAt(host, 1050, 6f);
        Assert.Equal(0.2f * 10f, Sleep(host, 1100, 1500), 4);
        Assert.Equal(4f, host.Player.GetSkillLevel(Jump));
    }

    [Fact]
    public void SavedBankFadesPastFullValueAndEmptiesOnWaking()
    {
        var pkg = new ZPackage();
        using (var first = new Host())
        {
            first.Player.GetSkills().SetLevel(Jump, 20f);
            EarnAt(first, 25, 1f);
            first.Player.Save(pkg);
        }
        using var host = new Host();
        host.Player.Load(pkg);
        host.Player.GetSkills().SetLevel(Jump, 20f);
        // Hour 0 is 26 hours old at 26.5 h: two past the 24 of full value, one half-life.
        EarnAt(host, 1300, 1f);
        Assert.Equal(0.2f * (0.5f + 1f), Sleep(host, 1325, 1700), 4);
        Assert.Equal(0f, Sleep(host, 1800, 2000));

        host.Set("01 - General", "Sleep bonus", false);
        EarnAt(host, 2100, 1f);
        Assert.Equal(0f, Sleep(host, 2200, 2400));
    }
}
