// Stand-in for HarmonyX's Harmony.UnpatchSelf, which the Lib.Harmony package lacks: hands on to
// Lib.Harmony to remove every patch made under this instance's id.
namespace HarmonyLib;

public static class HarmonyExtensions {
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
