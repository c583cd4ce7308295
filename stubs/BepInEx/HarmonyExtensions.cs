// Stand-in for the one member that BepInEx's bundled Harmony build (HarmonyX) has beyond
// Lib.Harmony: UnpatchSelf, which removes every patch this Harmony instance's id applied.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
