/*
 * Cancels fifteen vanilla input handlers on movement, punching, holding and fishing-rod components
 * whenever the controller owns the component that got the input. With no controller, or on a
 * component it doesn't own, the handlers run as usual.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace BeltaLin
{
    // While the controller owns the player, its own movement path consumes
    // these inputs directly, so the vanilla handlers are skipped.
    [HarmonyPatch]
    internal static class SuppressHostCombatInputsPatch
    {
        /// <summary>
        /// One prefix serves every target because it needs the instance only as a Component; adding
        /// a handler takes just one more line here.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerMovement), "JumpInput");
            yield return AccessTools.Method(typeof(PlayerMovement), "SprintInput");
            yield return AccessTools.Method(typeof(PlayerMovement), "SprintInputCanceled");
            yield return AccessTools.Method(typeof(PlayerMovement), "CrouchInput");
            yield return AccessTools.Method(typeof(PlayerMovement), "CrouchInputCanceled");
            yield return AccessTools.Method(typeof(PlayerPunching), "PunchInput");
            yield return AccessTools.Method(typeof(PlayerPunching), "PunchInputCanceled");
            yield return AccessTools.Method(typeof(PlayerHolding), "PrimaryInput");
            yield return AccessTools.Method(typeof(PlayerHolding), "PrimaryInputCanceled");
            yield return AccessTools.Method(typeof(PlayerHolding), "SecondaryInput");
            yield return AccessTools.Method(typeof(PlayerHolding), "SecondaryInputCanceled");
            yield return AccessTools.Method(typeof(FishingRod), "PrimaryInput");
            yield return AccessTools.Method(typeof(FishingRod), "PrimaryInputCancel");
            yield return AccessTools.Method(typeof(FishingRod), "SecondaryInput");
            yield return AccessTools.Method(typeof(FishingRod), "SecondaryInputCanceled");
        }

        /// <summary>
        /// Returning false cancels the original call. Owns is asked on every call, so a change of
        /// ownership takes effect at the next input event.
        /// </summary>
        private static bool Prefix(Component __instance)
        {
            var controller = FisterPlugin.Instance != null ? FisterPlugin.Instance.Controller : null;
            return controller == null || !controller.Owns(__instance);
        }
    }
}
