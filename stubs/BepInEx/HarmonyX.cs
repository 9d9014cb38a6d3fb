// Stand-in for the one member of HarmonyX (the Harmony that BepInEx ships) that the served Lib.Harmony lacks:
// Harmony.UnpatchSelf, which removes every patch made under this instance's id.
public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
