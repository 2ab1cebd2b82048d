using BeltaLin.Core;
using UnityEngine;
namespace BeltaLin
{
    /// Converts between the pure-simulation metres and world-space models.
    internal static class FisterUnits
    {
        /// Feet-origin height of the body as the simulation draws it.
        internal const float DrawnHeight = 2.9665f;
        /// Centre-of-mass height above the feet on a 1:1 body.
        internal const float BodyCentre = 0.8f;

        /// <summary>
        /// Ratio of the collider height to the drawn height, never below 0.05 so divisions by the
        /// scale stay bounded.
        /// </summary>
        internal static float Scale(CapsuleCollider capsule)
        {
            if (capsule == null) return 1f;
            return Mathf.Max(0.05f, capsule.bounds.size.y / DrawnHeight);
        }
        /// <summary>
        /// Swaps Y and Z: the simulation is Z-up while Unity is Y-up.
        /// </summary>
        internal static Vector3 DirToUnity(Vec3 v) { return new Vector3(v.x, v.z, v.y); }
        internal static Vec3 DirToSim(Vector3 v) { return new Vec3(v.x, v.z, v.y); }
        /// <summary>
        /// Velocity is divided by scale so a larger body moves the same number of simulation metres
        /// per second.
        /// </summary>
        internal static Vec3 VelocityToSim(Vector3 v, float scale)
        { return DirToSim(v / Mathf.Max(0.05f, scale)); }

        internal static Vector3 PosToUnity(Vec3 v, float scale)
        { return new Vector3(v.x * scale, v.z * scale, v.y * scale); }
        internal static Vec3 PosToSim(Vector3 v, float scale)
        { return new Vec3(v.x / scale, v.z / scale, v.y / scale); }

        /// Body-centre simulation position from a feet-origin world point.
        internal static Vec3 BodyCentreFromFeet(Vector3 feet, float scale)
        {
            // Lifts the feet point by 0.8 scaled metres before converting; at scale 2 that is 1.6
            // world units.
            return PosToSim(feet + Vector3.up * (BodyCentre * scale), scale);
        }
    }
}
