using System;

namespace BeltaLin.Core
{
    /// Math primitives shared by the deterministic simulation core.
    /// Wrapping the float intrinsics keeps the core independent of Unity.
    public sealed class FMath
    {
        public const float PI = (float)Math.PI;

        private FMath() { }

        /// <summary>
        /// Rejects both NaN and either infinity.
        /// </summary>
        public static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        public static float Clamp(float v, float lo, float hi)
        {
            // When lo exceeds hi the result is lo.
            return Math.Max(lo, Math.Min(hi, v));
        }

        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }

        public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }

        public static float Smoothstep01(float v)
        {
            float t = Clamp01(v);
            // Smooth curve with zero slope at both ends; 0.5 maps to 0.5, 0.25 to about 0.156.
            return t * t * (3f - 2f * t);
        }

        public static float Sin(float a) { return (float)Math.Sin(a); }
        public static float Cos(float a) { return (float)Math.Cos(a); }
        public static float Abs(float a) { return Math.Abs(a); }
        public static float Sqrt(float a) { return (float)Math.Sqrt(a); }
        /// <summary>
        /// Squares are taken in double to avoid float overflow for large inputs.
        /// </summary>
        public static float Hypot(float a, float b) { return (float)Math.Sqrt((double)a * a + (double)b * b); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Pow(float a, float b) { return (float)Math.Pow(a, b); }
        public static float Exp(float a) { return (float)Math.Exp(a); }
        public static float Acos(float a) { return (float)Math.Acos(a); }

        /// Yaw 0 faces world +Y, so the walk basis is sin/cos(yaw) on XY with
        /// Z as up.
        public static Vec3 YawForward(float yaw) { return new Vec3(Sin(yaw), Cos(yaw), 0f); }
        /// <summary>
        /// Right of yaw 0 is +X; forward and right stay perpendicular for any yaw.
        /// </summary>
        public static Vec3 YawRight(float yaw) { return new Vec3(Cos(yaw), -Sin(yaw), 0f); }

        /// Unit aim vector from the camera yaw and pitch.
        public static Vec3 AimDirection(float yaw, float pitch)
        {
            float cp = Cos(pitch);
            // Pitch 0 is level; positive pitch points up along Z. Length is 1.
            return new Vec3(Sin(yaw) * cp, Cos(yaw) * cp, Sin(pitch));
        }

        /// <summary>
        /// Brings any angle into the range -PI to PI, for example 3*PI/2 becomes -PI/2.
        /// </summary>
        public static float WrapAngle(float a) { return Atan2(Sin(a), Cos(a)); }
    }
}
