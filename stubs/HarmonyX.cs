// Stand-in for the two HarmonyX calls that the plugin makes, handing on to the served Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Applies the [HarmonyPatch] methods of one class.
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        // Removes the patches made under this instance's id, and only those.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
