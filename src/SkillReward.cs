using UnityEngine;

namespace MellaTor;

internal static class SkillReward
{
    /// <summary>
    /// Set during RaiseSkill so other code can tell a reward grant apart from ordinary XP.
    /// </summary>
    internal static bool Granting;

    internal static void Grant(Player player, Skills.SkillType type, float xp, string reason)
    {
        // Only the local player is rewarded, and only while the master, experience and reward
        // switches are all on. Enabled is null-checked in case a grant happens before Awake has
        // bound it. Every reward is scaled by RewardsStrength: 50 halves it.
        if (player == null || player != Player.m_localPlayer || Plugin.Enabled == null || !Plugin.Enabled.Value ||
            !Plugin.XpEnabled.Value || !Plugin.Rewards.Value || type == Skills.SkillType.None || (xp *= Plugin.RewardsStrength.Value / 100f) <= 0)
        {
            return;
        }

        if (AldrDiagnostics.Active)
        {
            AldrDiagnostics.Sample("REWARD_XP", "skill=" + type + " reason=" + reason +
                " base_xp=" + xp.ToString("0.##"));
        }

        // The previous value is restored instead of cleared, so a grant nested inside another
        // grant leaves the outer one still marked.
        bool previous = Granting;
        Granting = true;
        try { player.RaiseSkill(type, xp); }
        finally { Granting = previous; }
    }
}
