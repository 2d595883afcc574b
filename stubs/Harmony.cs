/*
 * Stand-in for the one member the loader's build of Harmony adds to the published one:
 * UnpatchSelf, which removes the patches made under the instance's own id.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
