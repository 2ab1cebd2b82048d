// A plain stand-in for HarmonyX's UnpatchSelf extension (which Lib.Harmony lacks), written from the plug-in's callers.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied, and no one else's.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
