namespace BeltaLin.Core
{
    /// What a simulation `Event` reports; Sim emits these and the host's combat, sound and pose
    /// code reads them.
    public enum EventType
    {
        ChargeReady,
        PunchThrown,
        OverchargeWarning,
        OverchargeExplode,
        SelfDamage,
        RocketPunchLaunch,
        DiveStart,
        DiveImpact,
        DiveObstacle,
        GroundPunchHop,
        AirKickStart,
        AirKickStop,
        AirKickWhiff,
        RailingStart,
        RailingStop,
        RailingBounce,
        RailingMegaBoost,
        ParryStart,
        ParrySuccess,
        ParryEndlag,
        GrabStart,
        GrabMiss,
        GrabCancel,
        GrabThrow,
        PiledriverImpact,
        SlideStart,
        SlideStop,
        Flip,
        Ragdoll,
        RagdollImpact,
        AirTech,
        Recover
    }
}
