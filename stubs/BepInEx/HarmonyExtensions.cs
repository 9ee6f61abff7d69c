// Stand-in for the one member of BepInEx's Harmony fork (HarmonyX) the code calls, Harmony.UnpatchSelf.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony)
    {
        harmony.UnpatchAll(harmony.Id);
    }
}
