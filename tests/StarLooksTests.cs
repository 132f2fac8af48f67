/*
 * Checks how creatures are drawn when they have more stars than the game's level setups: extra
 * growth, a per-star colour on a copied material, and an enabled object. It also checks that a
 * strength setting scales these effects, and that lower levels or a disabled setting keep the
 * plain look. Each test makes a fresh host and a boar through Boar. It then sets the level through
 * Character.SetLevel and reads the scale, the material properties and GetColorChanges.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class StarLooksTests
{
    /// <summary>A boar with the game's two looks (one and two stars), the second showing an object.</summary>
    private static LevelEffects Boar(out Material material)
    {
        var boar = Host.Creature("Boar", Vector3.zero);
        var fx = boar.gameObject.AddComponent<LevelEffects>();
        fx.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f, m_hue = 0.1f, m_saturation = 0.1f, m_value = 0.1f });
        // Horns start inactive so the tests can see the second look switch them on.
        var horns = new GameObject("Horns"); horns.SetActive(false);
        fx.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f, m_hue = 0.2f, m_saturation = 0.2f, m_value = 0.2f,
            m_setEmissiveColor = true, m_emissiveColor = Color.black, m_enableObject = horns });
        // Fur is the base object: it is expected off once a look with an enable object applies,
        // and still on when looks are disabled.
        fx.m_baseEnableObject = new GameObject("Fur");
        fx.m_mainRender = boar.gameObject.AddComponent<SkinnedMeshRenderer>();
        // The material is handed out so tests can tell the original apart from a replacement copy.
        fx.m_mainRender.sharedMaterials = new[] { material = new Material("boar_mat") };
        return fx;
    }

    private static float[] Colour(LevelEffects fx)
    {
        fx.GetColorChanges(out float hue, out float saturation, out float value);
        return Rounded(hue, saturation, value);
    }

    /// <summary>
    /// Rounding to four places lets Assert.Equal compare whole arrays exactly against literals
    /// despite float error.
    /// </summary>
    private static float[] Rounded(params float[] v) => v.Select(x => MathF.Round(x, 4)).ToArray();

    [Fact]
    public void StarsPastTheGamesLooksGrowAndTakeTheirColour()
    {
        using var host = new Host();
        var fx = Boar(out var material);

        fx.GetComponent<Character>().SetLevel(6);
        // Five stars, three past the last look: 1.2 + 3 x 0.1; the boar's fifth-star colour.
        Assert.Equal(1.5f, fx.transform.localScale.x, 4);
        var look = fx.m_mainRender.sharedMaterials[0];
        // The star colour goes on a new material, leaving the shared original untouched.
        Assert.NotSame(material, look);
        Assert.Equal(new[] { -0.442f, -0.25f, -0.069f }, Rounded(look.GetFloat("_Hue"), look.GetFloat("_Saturation"), look.GetFloat("_Value")));
        Assert.Equal(Color.black, look.GetColor("_EmissionColor"));
        Assert.Equal(new[] { -0.442f, -0.25f, -0.069f }, Colour(fx));
        Assert.False(fx.m_baseEnableObject.activeSelf);
        Assert.True(fx.m_levelSetups[1].m_enableObject.activeSelf);
    }

    [Fact]
    public void HalfStrengthGivesHalfTheGrowthAndFadedColours()
    {
        using var host = new Host();
        host.Set("01 - General", "Star looks strength (%)", 50f);
        var fx = Boar(out _);

        fx.GetComponent<Character>().SetLevel(6);
        // At half strength the extra 0.3 growth becomes 0.15, so 1.2 + 0.15 = 1.35; the colour
        // check below skips the hue.
        Assert.Equal(1.35f, fx.transform.localScale.x, 4);
        // Halfway from the last look's 0.2 to the star's -0.25 and -0.069.
        Assert.Equal(new[] { -0.025f, 0.0655f }, Colour(fx)[1..]);
    }

    [Fact]
    public void LevelsWithinTheSetupsOrLooksOffKeepTheGamesLook()
    {
        using var host = new Host();
        var fx = Boar(out var material);

        // Level 3 is two stars, which the second setup covers, so its 1.2 scale and 0.2 colours
        // apply unchanged.
        fx.GetComponent<Character>().SetLevel(3);
        Assert.Equal(1.2f, fx.transform.localScale.x);
        Assert.Same(material, fx.m_mainRender.sharedMaterials[0]);
        Assert.Equal(new[] { 0.2f, 0.2f, 0.2f }, Colour(fx));

        host.Set("01 - General", "Star looks", false);
        var off = Boar(out material);
        off.GetComponent<Character>().SetLevel(6);
        Assert.Equal(1f, off.transform.localScale.x);
        Assert.Same(material, off.m_mainRender.sharedMaterials[0]);
        Assert.True(off.m_baseEnableObject.activeSelf);
        Assert.Equal(new[] { 0f, 0f, 0f }, Colour(off));
    }
}
