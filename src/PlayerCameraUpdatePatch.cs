/*
 * Forwards each PlayerCamera Update, after it finishes, to the plugin so the controller can adjust
 * the camera that frame.
 */
using HarmonyLib;
using UnityEngine;
namespace BeltaLin
{
    [HarmonyPatch(typeof(PlayerCamera), "Update")]
    internal static class PlayerCameraUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerCamera __instance)
        {
            if (FisterPlugin.Instance != null) FisterPlugin.Instance.OnCameraUpdate(__instance);
        }
    }
}
