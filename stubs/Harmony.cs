// Stand-in for the Harmony build that BepInEx ships: it has Harmony.UnpatchSelf(), which the
// Lib.Harmony package lacks. Everything else is the real Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
