/*
 * Uses the same save-and-restore pattern through Harmony's __state. The camera transform sits at
 * the controller's head position only while UnderWaterCheck runs.
 */
using HarmonyLib;
using UnityEngine;
namespace BeltaLin
{
    // Evaluate the vanilla UnderWaterCheck at the physical head reference and
    // restore the render camera immediately afterwards.
    [HarmonyPatch(typeof(PlayerMovement), "UnderWaterCheck")]
    internal static class PlayerMovementUnderWaterPatch
    {
        private struct CameraState
        {
            internal Transform camera;
            internal Vector3 savedPosition;
            internal bool restore;
        }

        [HarmonyPrefix]
        private static void Prefix(PlayerMovement __instance, out CameraState __state)
        {
            // With the default state, restore stays false, so the postfix leaves the camera alone
            // when the controller gives no head position for this player.
            __state = default(CameraState);
            var controller = FisterPlugin.Instance != null ? FisterPlugin.Instance.Controller : null;
            Transform camera;
            Vector3 saved, physical;
            if (controller != null &&
                controller.TryGetPhysicalWaterHead(__instance, out camera, out saved, out physical))
            {
                __state.camera = camera;
                __state.savedPosition = saved;
                __state.restore = camera != null;
                if (__state.restore) camera.position = physical;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(CameraState __state)
        {
            // Unity's null check also covers a camera destroyed during the check.
            if (__state.restore && __state.camera != null)
                __state.camera.position = __state.savedPosition;
        }
    }
}
