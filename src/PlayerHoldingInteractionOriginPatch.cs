/*
 * Wraps the game's grab and interactable scans. The prefix moves the camera transform to a
 * position supplied by the controller, and the postfix puts it back, so the scan runs from that
 * point while the camera is unchanged between frames.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace BeltaLin
{
    // Choose the visible fist when the game builds its interaction query.
    [HarmonyPatch]
    internal static class PlayerHoldingInteractionOriginPatch
    {
        private struct CameraState
        {
            internal Transform camera;
            internal Vector3 savedPosition;
            internal bool restore;
        }

        /// <summary>
        /// Methods the game lacks are skipped, not yielded as null.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodBase scan = AccessTools.Method(typeof(PlayerHolding), "ScanForGrabbableItem");
            MethodBase interactableScan = AccessTools.Method(typeof(PlayerHolding), "ScanForInteractable");
            if (scan != null) yield return scan;
            if (interactableScan != null) yield return interactableScan;
        }

        [HarmonyPrefix]
        private static void Prefix(Component __instance, out CameraState __state)
        {
            // Harmony passes __state from this prefix to the postfix; it starts as default, so the
            // postfix does nothing when the controller supplies no camera.
            __state = default(CameraState);
            var controller = FisterPlugin.Instance != null ?
                FisterPlugin.Instance.Controller : null;
            Transform camera;
            Vector3 saved, visual;
            if (controller != null &&
                controller.TryGetInteractionCamera(__instance, out camera, out saved, out visual))
            {
                __state.camera = camera;
                __state.savedPosition = saved;
                __state.restore = camera != null;
                if (__state.restore) camera.position = visual;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(CameraState __state)
        {
            if (__state.restore && __state.camera != null)
                __state.camera.position = __state.savedPosition;
        }
    }
}
