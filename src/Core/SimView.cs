namespace BeltaLin.Core
{
    /// The read-only state of a simulated body that PoseAnimator draws from.
    public interface SimView
    {
        float Charge();
        float ChargeTime();
        bool InstantChargeReady();
        bool IsOverchargeDashCharging();
        bool IsOverchargeDashing();
        float ParryCooldown();
        bool IsParrying();
        float FlipTimer();
        bool IsLimp();
        bool IsHardKnockdown();
        bool IsGrounded();
        bool IsSliding();
        bool IsRocketPunchDiving();
        bool IsPiledriving();
        bool IsAirKickDashing();
        /// <summary>
        /// A core Vec3 rather than a UnityEngine type; nothing in this interface refers to the
        /// engine.
        /// </summary>
        Vec3 AirKickDirection();
        bool IsHoldingGrabbed();
        bool IsThrowing();
        float ThrowProgress();
        bool IsGrabbing();
        float GrabProgress();
    }
}
