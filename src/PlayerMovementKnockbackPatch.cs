/*
 * Lets the controller absorb knockback on movement it owns. Vanilla knockback still runs when
 * there is no controller, when the movement isn't owned, or when ResolveKnockback returns false.
 */
using HarmonyLib;
using UnityEngine;
namespace BeltaLin
{
    [HarmonyPatch(typeof(PlayerMovement), "Knockback")]
    internal static class PlayerMovementKnockbackPatch
    {
        private static bool Prefix(PlayerMovement __instance, Vector3 force)
        {
            var controller = FisterPlugin.Instance != null ? FisterPlugin.Instance.Controller : null;
            return controller == null || !controller.Owns(__instance) || !controller.ResolveKnockback(force);
        }
    }
}
