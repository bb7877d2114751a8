// Stand-in for BepInEx, written for this project: BepInEx ships HarmonyX, whose Harmony adds UnpatchSelf; this extension gives Lib.Harmony that call.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
