/*
 * Stand-in for the one call the plug-in makes that BepInEx's own Harmony build has and the
 * Lib.Harmony package lacks: Harmony.UnpatchSelf, which removes the patches of this instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
