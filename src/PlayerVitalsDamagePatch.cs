/*
 * Hands TakeDamage on the owned player to the controller. The vanilla handler is skipped only when
 * ResolveIncomingDamage returns true, and it runs in every other case, including when no
 * controller exists.
 */
using HarmonyLib;
using UnityEngine;
namespace BeltaLin
{
    /// Route player-vitals damage through the controller while it owns the player.
    [HarmonyPatch(typeof(PlayerVitals), "TakeDamage")]
    internal static class PlayerVitalsDamagePatch
    {
        private static bool Prefix(PlayerVitals __instance, int amount, Vector3 pos,
                                   Vector3 force, bool ignoreInvulnerability)
        {
            var controller = FisterPlugin.Instance != null ? FisterPlugin.Instance.Controller : null;
            return controller == null || !controller.Owns(__instance) ||
                   !controller.ResolveIncomingDamage(amount, pos, force, ignoreInvulnerability);
        }
    }
}
