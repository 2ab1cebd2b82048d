/*
 * Skips the vanilla PlayerMovement physics step whenever the controller reports that it stepped
 * that movement itself; otherwise vanilla FixedUpdate runs.
 */
using HarmonyLib;
namespace BeltaLin
{
    [HarmonyPatch(typeof(PlayerMovement), "FixedUpdate")]
    internal static class PlayerMovementFixedPatch
    {
        private static bool Prefix(PlayerMovement __instance)
        {
            var controller = FisterPlugin.Instance != null ? FisterPlugin.Instance.Controller : null;
            return controller == null || !controller.FixedStepIfOwned(__instance);
        }
    }
}
