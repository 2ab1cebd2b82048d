/*
 * Turns the simulation's state (SimView) and a per-frame PoseInput into a fresh Pose of six body
 * parts, with positions, rotations, tints and a few whole-body flags. Update calls Build, which
 * decays the flash timers and rebuilds default part positions. Build then tries the exclusive
 * states in priority order (ragdoll, rocket punch dive, piledrive, air kick dash, overcharge dash,
 * holding, throwing, grabbing), and each of these returns early. Otherwise it layers the punch or
 * charge arm, then either the overdash-charge pose or the walking gait, then the ready flashes.
 * Update then applies charge blinks, damage, impact and parry tints over the result. Gait, punch,
 * flash, air-kick yaw and ragdoll state carry over between calls, and the Trigger methods start
 * timers that later Update calls count down.
 */
using UnityEngine;

namespace BeltaLin.Core {
public sealed class PoseAnimator
{
    private const float TWO_PI = 6.2831855f;

    /// <summary>
    /// Gait angle in radians, advanced by UpdateGait from the smoothed cadence; its sine drives the
    /// leg and arm swing.
    /// </summary>
    private float phase;
    /// <summary>
    /// Smoothed gait rate in radians per second; it eases toward a speed-based target instead of
    /// jumping to it.
    /// </summary>
    private float cadence;
    private float forwardStride;
    private float sideStride;
    private float swingX;
    private float swingZ;
    /// <summary>
    /// Runs from 1 down to 0: above 0.5 the right fist moves out, below 0.5 it pulls back, and 0
    /// means no punch.
    /// </summary>
    private float punchTimer;
    private float punchStrength;
    private float punchPitch;
    /// <summary>
    /// Seconds of charge-ready flash left, set to 0.30 by TriggerChargeReady; the 0.30 also
    /// normalises the fade in Build.
    /// </summary>
    private float chargeReadyFlash;
    private float parryReadyFlash;
    /// <summary>
    /// Heading kept for the air kick; it is only refreshed when the kick's direction has a
    /// horizontal part.
    /// </summary>
    private float lastAirKickYaw;
    /// <summary>
    /// Parry cooldown seen on the previous Build, so a drop from positive to zero can be detected
    /// and start the parry flash.
    /// </summary>
    private float lastParryCooldown;
    private float impactFrameTimer;
    private float impactFrameDuration;
    /// <summary>
    /// Counts down in 60-per-second frame units (dt * 60), not in seconds.
    /// </summary>
    private float damageFlashFrames;

    /// <summary>
    /// Started on the first limp frame in Build and stopped on every frame that is not limp.
    /// </summary>
    private Ragdoll ragdoll = new Ragdoll();

    /// <summary>
    /// Unpacks a 0xRRGGBB integer into 0..1 channels; for example, 0xff6600 gives red 1, green
    /// 102/255 = 0.4 and blue 0.
    /// </summary>
    private static Pose.Tint MakeTint(int hex, float emissive)
    {
        return new Pose.Tint(((hex >> 16) & 0xff) / 255f, ((hex >> 8) & 0xff) / 255f,
            (hex & 0xff) / 255f, emissive);
    }

    /// <summary>
    /// Overwrites every part's tint with its own Copy of the given tint, so any per-part tint set
    /// earlier is lost; the last TintAll in a frame wins.
    /// </summary>
    private static void TintAll(Pose pose, Pose.Tint tint)
    {
        for (int i = 0; i < Pose.PART_COUNT; i++) pose.tints[i] = tint.Copy();
    }

    /// <summary>
    /// Clears all carried-over animation state and replaces the ragdoll, so the next Update starts
    /// from a standing, unflashed pose.
    /// </summary>
    public void Reset()
    {
        phase = cadence = forwardStride = sideStride = swingX = swingZ = 0f;
        punchTimer = punchStrength = punchPitch = chargeReadyFlash = parryReadyFlash = lastAirKickYaw = lastParryCooldown = 0f;
        impactFrameTimer = impactFrameDuration = damageFlashFrames = 0f;
        ragdoll = new Ragdoll();
    }

    /// <summary>
    /// Starts the punch sequence that Build plays out; strength sets the wind-up depth, glow and
    /// how fast the timer runs down, and pitch tilts the arm.
    /// </summary>
    public void TriggerPunch(float strength, float pitch)
    {
        punchTimer = 1f;
        punchStrength = strength;
        punchPitch = pitch;
    }

    public void TriggerChargeReady() { chargeReadyFlash = 0.30f; }
    public void TriggerParryReady() { parryReadyFlash = 0.40f; }

    /// <summary>
    /// The impact duration is clamped to between 0.035 and 0.09; for example, a request of 0.2
    /// gives 0.09, and the timer starts full.
    /// </summary>
    public void TriggerImpactFrame(float seconds)
    {
        impactFrameDuration = FMath.Clamp(seconds, 0.035f, 0.09f);
        impactFrameTimer = impactFrameDuration;
    }

    /// <summary>
    /// Ten frames of red tint at 60 per second, counted down in Update.
    /// </summary>
    public void TriggerDamageFlash() { damageFlashFrames = 10f; }

    public float GaitPhase() => phase;
    public Ragdoll GetRagdoll() => ragdoll;

    /// <summary>
    /// Right-handed cross product; for example, (1,0,0) × (0,1,0) = (0,0,1).
    /// </summary>
    private static Vec3 Cross(Vec3 a, Vec3 b)
    {
        return new Vec3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    /// <summary>
    /// Builds an orthonormal frame whose y axis is the given up direction. The x axis is sideHint
    /// with its component along y removed, and z is x × y. The three axes are stored as matrix
    /// columns 0, 1 and 2. If sideHint is nearly parallel to up, world X is used instead, or world
    /// Z when up lies mostly along X. For example, up (0,1,0) with hint (1,1,0) gives x (1,0,0) and
    /// z (0,0,1).
    /// </summary>
    private static void SetFrame(Pose.PartPose part, Vec3 position, Vec3 up, Vec3 sideHint)
    {
        Vec3 yRes = up.Normalized();
        Vec3 xRes = sideHint.Sub(yRes.Mul(sideHint.Dot(yRes)));
        if (xRes.Length() < 0.001f)
        {
            xRes = FMath.Abs(yRes.x) < 0.9f ? new Vec3(1f, 0f, 0f) : new Vec3(0f, 0f, 1f);
            xRes = xRes.Sub(yRes.Mul(xRes.Dot(yRes)));
        }
        xRes = xRes.Normalized();
        Vec3 zRes = Cross(xRes, yRes);
        part.position = position.Copy();
        part.hasMatrix = true;
        part.matrix[0][0] = xRes.x; part.matrix[1][0] = xRes.y; part.matrix[2][0] = xRes.z;
        part.matrix[0][1] = yRes.x; part.matrix[1][1] = yRes.y; part.matrix[2][1] = yRes.z;
        part.matrix[0][2] = zRes.x; part.matrix[1][2] = zRes.y; part.matrix[2][2] = zRes.z;
    }

    /// <summary>
    /// Sets the rest-pose position of each part on a new Pose; rotations keep whatever a new Pose
    /// holds, and later branches overwrite only what they need.
    /// </summary>
    private void ResetParts(Pose pose)
    {
        Pose.PartPose[] p = pose.parts;
        p[Pose.TORSO].position = new Vec3(0f, 0.5f, 0f);
        p[Pose.HEAD].position = new Vec3(0f, 1.3f, 0f);
        p[Pose.ARM_L].position = new Vec3(-0.7f, 1f, 0f);
        p[Pose.ARM_R].position = new Vec3(0.7f, 1f, 0f);
        p[Pose.LEG_L].position = new Vec3(-0.25f, 0f, 0f);
        p[Pose.LEG_R].position = new Vec3(0.25f, 0f, 0f);
    }

    /// <summary>
    /// Eases cadence and strides toward speed-based targets, with an exponential response rate of
    /// 14 per second. The phase is advanced by the exact integral of the easing cadence over the
    /// step: target·dt + (old − target)(1 − e^(−14·dt))/14. It must run before cadence is updated,
    /// because it uses the old cadence.
    /// </summary>
    private void UpdateGait(float dt, float speed, float forward, float sideways)
    {
        const float kLimbResponse = 14f;
        const float kMinSpeed = 0.12f;
        const float kFullGaitSpeed = 0.8f;
        const float kReferenceSpeed = 10f;
        // A step longer than 0.1 is clamped, so a frame hitch cannot throw the phase or strides
        // far in one call.
        float delta = FMath.Clamp(dt, 0f, 0.1f);
        float actualSpeed = Mathf.Max(0f, speed);
        float speedScale = Mathf.Min(2f, actualSpeed / kReferenceSpeed);
        // Gait strength ramps from 0 at speed 0.12 to 1 at speed 0.92. For example, at speed 5 the
        // speed scale is 0.5, q is 1, the target cadence is 2π·1.325 ≈ 8.3 rad/s and the amplitude
        // is min(1.05, 0.475) = 0.475.
        float q = FMath.Clamp01((actualSpeed - kMinSpeed) / kFullGaitSpeed);
        float targetCadence = q > 0f ? TWO_PI * (0.9f + speedScale * 0.85f) : 0f;
        float amplitude = q * Mathf.Min(1.05f, 0.35f + speedScale * 0.25f);
        float targetForward = amplitude * FMath.Clamp(forward, -1f, 1f);
        float targetSide = amplitude * 0.65f * FMath.Clamp(sideways, -1f, 1f);
        // Fraction of the old value left after this step; at dt 1/60 it is about e^(−0.233) ≈
        // 0.79.
        float weight = FMath.Exp(-kLimbResponse * delta);
        phase += targetCadence * delta + (cadence - targetCadence) * (1f - weight) / kLimbResponse;
        cadence = targetCadence + (cadence - targetCadence) * weight;
        forwardStride = targetForward + (forwardStride - targetForward) * weight;
        sideStride = targetSide + (sideStride - targetSide) * weight;
        float swingPhase = FMath.Sin(phase);
        swingX = swingPhase * forwardStride;
        swingZ = swingPhase * sideStride;
        // Once the character has stopped and the strides have faded, everything snaps to zero so
        // the next walk starts its swing from phase 0.
        if (q == 0f && FMath.Abs(forwardStride) + FMath.Abs(sideStride) < 0.001f)
        {
            phase = cadence = forwardStride = sideStride = swingX = swingZ = 0f;
        }
    }

    /// <summary>
    /// Splits horizontal velocity (x and y here; z is vertical) into facing-relative ratios, which
    /// are the cosines of the angle between motion and the forward or right direction, each in
    /// −1..1. The guard on inv makes both ratios 0 at standstill instead of dividing by zero. While
    /// sliding, the gait is fed speed 0 so it winds down.
    /// </summary>
    private void ApplyGroundMovement(Pose pose, SimView sim, PoseInput inp, bool charging)
    {
        Pose.PartPose[] p = pose.parts;
        float speed = FMath.Hypot(inp.velocity.x, inp.velocity.y);
        float inv = 1f / Mathf.Max(0.001f, speed);
        Vec3 fwdDir = FMath.YawForward(inp.yaw);
        Vec3 rightDir = FMath.YawRight(inp.yaw);
        float forwardRatio = (inp.velocity.x * fwdDir.x + inp.velocity.y * fwdDir.y) * inv;
        float sidewaysRatio = (inp.velocity.x * rightDir.x + inp.velocity.y * rightDir.y) * inv;
        UpdateGait(inp.dt, sim.IsSliding() ? 0f : speed, forwardRatio, sidewaysRatio);

        // The slide pose needs both sliding and speed above 0.1; a slow slide falls through to the
        // gait branch, where the swing is already easing out.
        if (sim.IsSliding() && speed > 0.1f)
        {
            p[Pose.TORSO].position.y = 0.42f;
            p[Pose.TORSO].rotation.x = -forwardRatio * 0.2f;
            p[Pose.TORSO].rotation.z = sidewaysRatio * 0.14f;
            p[Pose.HEAD].position.y = 1.22f;
            p[Pose.HEAD].rotation.x = forwardRatio * 0.08f;
            p[Pose.HEAD].rotation.z = sidewaysRatio * 0.08f;
            p[Pose.ARM_L].rotation.x = 0.35f * forwardRatio - 0.16f * sidewaysRatio;
            p[Pose.ARM_L].rotation.z = 0.22f + sidewaysRatio * 0.12f;
            // The right arm uses += so the slide lean is added on top of any punch or charge
            // rotation set earlier in Build, while the left arm is overwritten.
            p[Pose.ARM_R].rotation.x += 0.35f * forwardRatio + 0.16f * sidewaysRatio;
            p[Pose.ARM_R].rotation.z += -0.22f + sidewaysRatio * 0.12f;
            p[Pose.LEG_L].rotation = new Vec3(-0.28f * forwardRatio, 0f, 0.08f + sidewaysRatio * 0.08f);
            p[Pose.LEG_R].rotation = new Vec3(-0.12f * forwardRatio, 0f, -0.08f + sidewaysRatio * 0.08f);
        }
        else
        {
            p[Pose.LEG_L].rotation = new Vec3(swingX, 0f, swingZ);
            p[Pose.LEG_R].rotation = new Vec3(-swingX, 0f, swingZ);
            // Each leg lifts only on its own side of the sideways swing; for example, swingZ 0.5
            // raises the left leg by 0.1 and leaves the right at 0.
            p[Pose.LEG_L].position.y = Mathf.Max(0f, swingZ) * 0.2f;
            p[Pose.LEG_R].position.y = Mathf.Max(0f, -swingZ) * 0.2f;
            // While punching or charging, the right arm is already posed, so neither arm's swing
            // is applied.
            if (!charging)
            {
                p[Pose.ARM_L].rotation.x = -swingX * 0.625f;
                p[Pose.ARM_R].rotation.x = swingX * 0.625f;
            }
        }
    }

    /// <summary>
    /// Builds the pose for one frame. Each exclusive state returns early, so the punch, gait and
    /// ready-flash layers below never apply to it. The flash timers decay at the top of every call,
    /// whatever branch runs.
    /// </summary>
    private Pose Build(SimView sim, PoseInput inp)
    {
        Pose pose = new Pose();
        ResetParts(pose);
        Pose.PartPose[] p = pose.parts;
        float time = inp.time;
        // Frames elapsed at 60 per second; the punch decay is tuned in these units.
        float dtFrames = inp.dt * 60f;
        chargeReadyFlash = Mathf.Max(0f, chargeReadyFlash - inp.dt);
        parryReadyFlash = Mathf.Max(0f, parryReadyFlash - inp.dt);
        if (lastParryCooldown > 0f && sim.ParryCooldown() <= 0f) parryReadyFlash = 0.40f;
        lastParryCooldown = sim.ParryCooldown();

        // The flip angle grows from 0 to 2π as the flip timer runs down; for example, with the
        // timer at half the flip duration, progress is 0.5 and the angle is π.
        if (sim.FlipTimer() > 0f)
        {
            float progress = 1f - Mathf.Min(1f, sim.FlipTimer() / K.PLAYER_ACROBATIC_FLIP_DURATION);
            pose.flipAngle = progress * TWO_PI;
        }

        // ---- Attack states ----
        if (sim.IsLimp() || inp.forceRagdoll)
        {
            // Limp or forced ragdoll: the ragdoll is started only if it is not already running,
            // stepped with the current surroundings, and its points are mapped back onto the six
            // parts.
            punchTimer = 0f;
            if (!ragdoll.IsActive()) ragdoll.Start(inp.position, inp.yaw, inp.velocity);
            Ragdoll.Surroundings env = new Ragdoll.Surroundings();
            env.centre = inp.position.Copy();
            env.airborne = !sim.IsGrounded();
            env.hasGround = inp.hasGround;
            env.groundZ = inp.groundZ;
            env.hasWall = inp.hasWall;
            env.wallPoint = inp.wallPoint.Copy();
            env.wallNormal = inp.wallNormal.Copy();
            ragdoll.Step(inp.dt, env);

            Vec3 forward = FMath.YawForward(inp.yaw);
            Vec3 right = FMath.YawRight(inp.yaw);
            Vec3 origin = new Vec3(inp.position.x, inp.position.y, inp.position.z + 0.2f);
            // Maps a world ragdoll point into body space around a point 0.2 above the character's
            // position. x is the negated right component, y is height, and z is the forward
            // component, matching the axes ResetParts uses.
            System.Func<int, Vec3> decomp = (int pointIndex) =>
            {
                Vec3 rel = ragdoll.Position(pointIndex).Sub(origin);
                return new Vec3(-rel.Dot(right), rel.z, rel.Dot(forward));
            };
            Vec3 pelvis = decomp(Ragdoll.PELVIS), neck = decomp(Ragdoll.NECK);
            Vec3 shoulderL = decomp(Ragdoll.SHOULDER_L), shoulderR = decomp(Ragdoll.SHOULDER_R);
            Vec3 side = shoulderR.Sub(shoulderL);
            // The torso sits midway between pelvis and neck, with its up axis along the spine; the
            // shoulder line gives the side hint for every part.
            SetFrame(p[Pose.TORSO], pelvis.Add(neck).Mul(0.5f), neck.Sub(pelvis), side);
            Vec3 headDir = decomp(Ragdoll.HEAD_TOP).Sub(neck).Normalized();
            SetFrame(p[Pose.HEAD], neck.Add(headDir.Mul(0.30f)), headDir, side);
            // Limb up axes point from the hand or foot back to the joint, so each limb hangs along
            // its own −y as in the rest pose.
            SetFrame(p[Pose.ARM_L], shoulderL, shoulderL.Sub(decomp(Ragdoll.HAND_L)), side);
            SetFrame(p[Pose.ARM_R], shoulderR, shoulderR.Sub(decomp(Ragdoll.HAND_R)), side);
            Vec3 hipL = decomp(Ragdoll.HIP_L), hipR = decomp(Ragdoll.HIP_R);
            SetFrame(p[Pose.LEG_L], hipL, hipL.Sub(decomp(Ragdoll.FOOT_L)), side);
            SetFrame(p[Pose.LEG_R], hipR, hipR.Sub(decomp(Ragdoll.FOOT_R)), side);
            // The orange knockdown tint needs an actual hard knockdown; a forced ragdoll alone is
            // not tinted.
            if (sim.IsLimp() && sim.IsHardKnockdown()) TintAll(pose, MakeTint(0xff6600, 1f));
            return pose;
        }
        // Any frame that reaches this point is not limp, so the ragdoll is stopped and will
        // restart from the current motion next time.
        ragdoll.Stop();

        // Fixed dive pose with the legs raised to height 1.8 and the head below the torso, glowing
        // red.
        if (sim.IsRocketPunchDiving())
        {
            punchTimer = 0f;
            p[Pose.TORSO].position.y = 0.5f;
            p[Pose.TORSO].rotation.x = 3.2915928f;
            p[Pose.HEAD].position = new Vec3(0f, -0.3f, 0.15f);
            p[Pose.HEAD].rotation.x = 3.3415928f;
            p[Pose.ARM_R].position = new Vec3(0.15f, -1f, 0.2f);
            p[Pose.ARM_R].rotation.x = 3.2415926f;
            p[Pose.ARM_L].position = new Vec3(-0.4f, 0.6f, -0.3f);
            p[Pose.ARM_L].rotation = new Vec3(-0.3f, 0f, 0.2f);
            p[Pose.LEG_L].position = new Vec3(-0.25f, 1.8f, 0f);
            p[Pose.LEG_L].rotation = new Vec3(-0.15f, 0f, -0.15f);
            p[Pose.LEG_R].position = new Vec3(0.25f, 1.8f, 0f);
            p[Pose.LEG_R].rotation = new Vec3(-0.15f, 0f, 0.15f);
            TintAll(pose, MakeTint(0xff0000, 2f));
            return pose;
        }

        if (sim.IsPiledriving())
        {
            punchTimer = 0f;
            p[Pose.TORSO].position.y = 0.45f;
            p[Pose.TORSO].rotation.x = 1.3499999f;
            p[Pose.HEAD].position = new Vec3(0f, 1.05f, 0.18f);
            p[Pose.HEAD].rotation.x = 0.45f;
            p[Pose.ARM_R].position = new Vec3(0.35f, 0.35f, 0.7f);
            p[Pose.ARM_R].rotation = new Vec3(-2.35f, 0f, -0.15f);
            p[Pose.ARM_L].position = new Vec3(-0.35f, 0.35f, 0.7f);
            p[Pose.ARM_L].rotation = new Vec3(-2.35f, 0f, 0.15f);
            p[Pose.LEG_L].rotation.x = 0.45f;
            p[Pose.LEG_R].rotation.x = 0.45f;
            TintAll(pose, MakeTint(0xff0000, 1.8f));
            return pose;
        }

        // The root is turned to face along the kick direction. Yaw is atan2(x, y) of the travel,
        // and pitch is the negated climb angle. For example, travel (0,1,−1) gives yaw 0 and pitch
        // −atan2(−1, 1) = π/4.
        if (sim.IsAirKickDashing())
        {
            punchTimer = 0f;
            Vec3 travel = sim.AirKickDirection();
            float horizontal = FMath.Hypot(travel.x, travel.y);
            if (horizontal > 0.0001f) lastAirKickYaw = FMath.Atan2(travel.x, travel.y);
            pose.rootOverridesYaw = true;
            pose.rootRotation = new Vec3(-FMath.Atan2(travel.z, horizontal), lastAirKickYaw, 0f);
            p[Pose.TORSO].position = new Vec3(0f, 0.32f, 0.2f);
            p[Pose.TORSO].rotation = new Vec3(-0.42f, 0f, -0.08f);
            p[Pose.HEAD].position = new Vec3(0f, 0.92f, 0.30f);
            p[Pose.HEAD].rotation = new Vec3(0.24f, 0f, 0.04f);
            p[Pose.ARM_R].position = new Vec3(0.48f, 0.76f, 0.16f);
            p[Pose.ARM_R].rotation = new Vec3(0.18f, 0f, -0.62f);
            p[Pose.ARM_L].position = new Vec3(-0.46f, 0.80f, 0.08f);
            p[Pose.ARM_L].rotation = new Vec3(-0.04f, 0f, 0.42f);
            p[Pose.LEG_R].position = new Vec3(0.22f, -0.16f, 0.62f);
            p[Pose.LEG_R].rotation = new Vec3(-1.55f, 0f, -0.08f);
            p[Pose.LEG_L].position = new Vec3(-0.22f, 0.14f, -0.18f);
            p[Pose.LEG_L].rotation = new Vec3(0.78f, 0f, 0.18f);
            TintAll(pose, MakeTint(0xffb347, 1.7f));
            return pose;
        }

        // Outside the air kick, the stored yaw follows the current facing, so a kick that starts
        // straight up or down keeps that facing.
        lastAirKickYaw = inp.yaw;

        if (sim.IsOverchargeDashing())
        {
            punchTimer = 0f;
            float speedHv = FMath.Hypot(inp.velocity.x, inp.velocity.y);
            // The leg angle grows without bound at 30 + min(36, 0.16·speed) radians per second of
            // time, with the legs π apart, so they spin like pedals.
            float cadence = time * (30f + Mathf.Min(36f, speedHv * 0.16f));
            float burn = 0.65f + Mathf.Abs(FMath.Sin(time * 18f)) * 0.55f;
            TintAll(pose, new Pose.Tint(1f, 0.08f + burn * 0.18f, 0.02f, 2f + burn * 1.4f));
            p[Pose.TORSO].position = new Vec3(0f, 0.42f, -0.08f);
            p[Pose.TORSO].rotation = new Vec3(-0.18f, 0f, FMath.Sin(cadence * 0.25f) * 0.05f);
            p[Pose.HEAD].position = new Vec3(0f, 1.18f, 0.05f);
            p[Pose.HEAD].rotation = new Vec3(0.12f, 0f, -FMath.Sin(cadence * 0.25f) * 0.04f);
            p[Pose.ARM_R].position = new Vec3(0.68f, 0.99f, -0.08f);
            p[Pose.ARM_R].rotation = new Vec3(1.52f, 0.08f, 0.42f);
            p[Pose.ARM_L].position = new Vec3(-0.68f, 0.99f, -0.08f);
            p[Pose.ARM_L].rotation = new Vec3(1.52f, -0.08f, -0.42f);
            p[Pose.LEG_R].position = new Vec3(0.28f, -0.08f, 0.02f);
            p[Pose.LEG_R].rotation = new Vec3(cadence, 0f, -0.1f);
            p[Pose.LEG_L].position = new Vec3(-0.28f, -0.08f, 0.02f);
            p[Pose.LEG_L].rotation = new Vec3(cadence + Mathf.PI, 0f, 0.1f);
            return pose;
        }

        if (sim.IsHoldingGrabbed())
        {
            punchTimer = 0f;
            p[Pose.ARM_R].position = new Vec3(0.5f, 1.3f, 0.2f);
            p[Pose.ARM_R].rotation = new Vec3(-2.670354f, 0f, -0.2f);
            p[Pose.ARM_L].position = new Vec3(-0.5f, 1.2f, 0.2f);
            p[Pose.ARM_L].rotation = new Vec3(-2.5132742f, 0f, 0.2f);
            p[Pose.TORSO].rotation.x = -0.1f;
            p[Pose.HEAD].rotation.x = -0.2f;
            pose.tints[Pose.ARM_L] = MakeTint(0xff6600, 1.5f);
            pose.tints[Pose.ARM_R] = MakeTint(0xff6600, 1.5f);
            return pose;
        }

        if (sim.IsThrowing())
        {
            punchTimer = 0f;
            float progress = sim.ThrowProgress();
            // Arm angle sweeps by π across the throw; for example, progress 0.5 gives about −2.67
            // + 1.57 ≈ −1.10.
            float angle = -2.670354f + progress * FMath.PI;
            p[Pose.ARM_R].position = new Vec3(0.5f, 1.3f - 0.5f * progress, 0.2f + 0.8f * progress);
            p[Pose.ARM_R].rotation = new Vec3(angle, 0f, -0.2f);
            p[Pose.ARM_L].position = new Vec3(-0.5f, 1.2f - 0.5f * progress, 0.2f + 0.8f * progress);
            p[Pose.ARM_L].rotation = new Vec3(angle, 0f, 0.2f);
            p[Pose.TORSO].rotation.x = 0.4f * progress;
            pose.tints[Pose.ARM_L] = MakeTint(0xff2200, 2f);
            pose.tints[Pose.ARM_R] = MakeTint(0xff2200, 2f);
            return pose;
        }

        if (sim.IsGrabbing())
        {
            punchTimer = 0f;
            float progress = sim.GrabProgress();
            // Reach rises and falls with sin(progress·π), peaking at 1.2 halfway through the grab
            // and returning to 0 at the end.
            float reach = FMath.Sin(progress * FMath.PI) * 1.2f;
            p[Pose.ARM_R].position = new Vec3(0.4f, 1f, 0.5f + reach);
            p[Pose.ARM_R].rotation = new Vec3(-1.8707964f, 0f, -0.2f);
            p[Pose.ARM_L].position = new Vec3(-0.4f, 1f, 0.5f + reach);
            p[Pose.ARM_L].rotation = new Vec3(-1.8707964f, 0f, 0.2f);
            p[Pose.TORSO].rotation.x = progress * 0.3f;
            TintAll(pose, MakeTint(0xffff00, 1f));
            return pose;
        }

        // ---- Punch base, charging base, punch animation ----
        bool charging = sim.Charge() > 0f && punchTimer <= 0f;
        // Overdash charging takes over the legs and arms below, so the plain charge pose is
        // skipped while it holds.
        bool chargingOverdash = sim.IsOverchargeDashCharging() && sim.Charge() > 0f;

        // The punch depth moves linearly from −0.5·strength at timer 1 to 1.5 at timer 0.5, then
        // back down to 0. For example, strength 1 at timer 0.75 gives t 0.5 and a depth of 0.5.
        // The timer drops by 0.03 + 0.05·strength per 60-per-second frame, so strength 1 lasts
        // about 12.5 frames.
        if (punchTimer > 0f)
        {
            float strength = punchStrength;
            float punch;
            if (punchTimer > 0.5f)
            {
                float t = (1f - punchTimer) / 0.5f;
                punch = FMath.Lerp(-0.5f * strength, 1.5f, t);
            }
            else
            {
                punch = 1.5f * (punchTimer / 0.5f);
            }
            p[Pose.ARM_R].position = new Vec3(0.7f, 1f, punch);
            p[Pose.ARM_R].rotation.x = -1.5707964f - punchPitch;
            pose.tints[Pose.ARM_R] = new Pose.Tint(1f, 0f, 0f, 1.5f * strength, strength);
            punchTimer = Mathf.Max(0f, punchTimer - (0.03f + strength * 0.05f) * dtFrames);
        }
        else if (charging && !chargingOverdash)
        {
            // The fist is pulled back by half the charge amount. The tiers are checked from the
            // top, so only the first threshold met applies: full-body blink, arm blink, or a soft
            // pulse after 1.5.
            float ch = sim.Charge();
            p[Pose.ARM_R].position = new Vec3(0.7f, 1f, -ch * 0.5f);
            p[Pose.ARM_R].rotation = new Vec3(-1.5707964f - inp.pitch, 0f, 0f);
            pose.tints[Pose.ARM_R] = new Pose.Tint(1f, 0f, 0f, ch * 1.5f, ch);
            float chargeTime = sim.ChargeTime();
            if (chargeTime >= K.OVERCHARGE_WARNING_TIME)
            {
                float x = FMath.Sin(time * TWO_PI * 6f) > 0f ? 3f : 0.6f;
                TintAll(pose, new Pose.Tint(1f, 0f, 0f, x));
            }
            else if (chargeTime >= K.CRITICAL_FIST_CHARGE_TIME)
            {
                float x = FMath.Sin(time * TWO_PI * 4f) > 0f ? 2.2f : 0.8f;
                pose.tints[Pose.ARM_R] = new Pose.Tint(1f, 0f, 0f, x);
            }
            else if (chargeTime > 1.5f)
            {
                float pulse = 0.5f + 0.5f * FMath.Sin(time * 8f);
                pose.tints[Pose.ARM_R] = new Pose.Tint(1f, 0.35f * (1f - pulse), 0f, 1.5f + pulse);
            }
        }

        // ---- Overcharge dash charging ----
        if (chargingOverdash)
        {
            // Burn ramps from 0 at charge time 1 to 1 at charge time 10; smooth is its smoothstep
            // and burnCurve a steeper power. For example, at 5.5, burn is 0.5, smooth is 0.5 and
            // the frequency is about 1.35 + 0.183·34 ≈ 7.6.
            float charge = Mathf.Max(0f, sim.ChargeTime());
            float burn = FMath.Clamp01((charge - 1f) / 9f);
            float smooth = burn * burn * (3f - 2f * burn);
            float burnCurve = FMath.Pow(burn, 2.45f);
            bool afterglow = charge >= K.OVERCHARGE_DASH_READY_TIME;
            float frequency = 1.35f + burnCurve * 34f;
            float cadence = time * (afterglow ? frequency * 1.35f : frequency);
            float amplitude = 0.07f + smooth * 0.98f;
            float pedal = 0.28f + smooth * 1.28f;
            p[Pose.TORSO].position.y = 0.42f;
            p[Pose.TORSO].rotation.x = -0.08f - smooth * 0.12f;
            p[Pose.HEAD].position.y = 1.22f;
            p[Pose.ARM_R].position = new Vec3(0.68f, 0.99f, -0.02f - smooth * 0.08f);
            p[Pose.ARM_L].position = new Vec3(-0.68f, 0.99f, -0.02f - smooth * 0.08f);
            p[Pose.LEG_R].position = new Vec3(0.28f, -0.08f, 0.02f);
            p[Pose.LEG_L].position = new Vec3(-0.28f, -0.08f, 0.02f);
            // Once the dash is ready, the legs turn full circles and the arms swing at a fixed
            // 1.55; before that, they rock with amplitudes that grow with smooth.
            if (afterglow)
            {
                p[Pose.LEG_R].rotation.x = cadence;
                p[Pose.LEG_L].rotation.x = cadence + Mathf.PI;
                p[Pose.ARM_R].rotation = new Vec3(FMath.Sin(cadence + Mathf.PI) * 1.55f, 0.08f, 0.42f);
                p[Pose.ARM_L].rotation = new Vec3(FMath.Sin(cadence) * 1.55f, -0.08f, -0.42f);
            }
            else
            {
                float swing = FMath.Sin(cadence) * amplitude;
                p[Pose.LEG_R].rotation.x = swing;
                p[Pose.LEG_L].rotation.x = -swing;
                p[Pose.ARM_R].rotation = new Vec3(FMath.Sin(cadence + Mathf.PI) * pedal, 0.08f, 0.28f + smooth * 0.14f);
                p[Pose.ARM_L].rotation = new Vec3(FMath.Sin(cadence) * pedal, -0.08f, -0.28f - smooth * 0.14f);
            }
            p[Pose.LEG_R].rotation.z = -0.08f;
            p[Pose.LEG_L].rotation.z = 0.08f;
            float shimmer = 0.5f + 0.5f * FMath.Sin(time * (6f + 18f * burn));
            TintAll(pose, new Pose.Tint(1f, 0.25f * (1f - burn), 0.02f, (0.4f + 1.6f * burn) * (0.6f + 0.4f * shimmer)));
        }
        else
        {
            // The flag passed here also covers an active punch, so the gait leaves both arms alone
            // while the fist animates.
            ApplyGroundMovement(pose, sim, inp, charging || punchTimer > 0f);
        }

        // ---- Charge-ready flash ----
        if (chargeReadyFlash > 0f)
        {
            // Right-arm glow fades from 3 to 0 and its scale from 1.15 to 1 over the 0.30-second
            // flash.
            pose.tints[Pose.ARM_R] = MakeTint(0xffff44, 3f * (chargeReadyFlash / 0.30f));
            p[Pose.ARM_R].scale = 1f + 0.15f * (chargeReadyFlash / 0.30f);
        }
        else if (sim.InstantChargeReady())
        {
            // Pulsing glow on the right arm while an instant charge is available, shown only when
            // the ready flash is not playing.
            float flashPulse = 0.45f * Mathf.Abs(FMath.Sin(18f * time));
            pose.tints[Pose.ARM_R] = new Pose.Tint(1f, FMath.Lerp(0.847f, 1f, flashPulse),
                FMath.Lerp(0.302f, 1f, flashPulse), 1.9f + 1.8f * (0.72f + 0.42f * Mathf.Abs(FMath.Sin(12.5f * time))));
        }

        if (parryReadyFlash > 0f)
        {
            pose.tints[Pose.ARM_L] = MakeTint(0x3333ff, 3f * (parryReadyFlash / 0.40f));
            // Same fade for the left arm over the 0.40-second parry flash.
            p[Pose.ARM_L].scale = 1f + 0.15f * (parryReadyFlash / 0.40f);
        }

        // The parry tint replaces every earlier tint and hides the shirt; Update applies it again
        // so it also wins over Update's own overlays.
        if (sim.IsParrying())
        {
            TintAll(pose, MakeTint(0x3333ff, 1.5f));
            pose.shirtHidden = true;
        }

        return pose;
    }

    /// <summary>
    /// Overlays run after Build in a fixed order, and each later TintAll replaces the earlier ones:
    /// charge blinks, then damage, then impact, then parry.
    /// </summary>
    public Pose Update(SimView sim, PoseInput inp)
    {
        Pose pose = Build(sim, inp);
        float time = inp.time;

        if (!sim.IsLimp() && !inp.forceRagdoll)
        {
            float chargeTime = sim.ChargeTime();
            bool overCharging = sim.IsOverchargeDashCharging() && sim.Charge() > 0f;
            if (sim.Charge() > 0f && !overCharging)
            {
                // The critical blink is 4 Hz at emissive 1.8; the warning blink is 10.5 Hz at
                // emissive 3 and comes second, so it wins on frames when both are lit.
                if (chargeTime >= K.CRITICAL_FIST_CHARGE_TIME && FMath.Sin(time * 4f * TWO_PI) > 0f)
                    TintAll(pose, MakeTint(0xff0000, 1.8f));
                if (chargeTime >= K.OVERCHARGE_WARNING_TIME && FMath.Sin(time * 10.5f * TWO_PI) > 0f)
                    TintAll(pose, MakeTint(0xff0000, 3f));
            }
            if (overCharging)
            {
                float flash = Mathf.Abs(FMath.Sin(18f * time));
                if (chargeTime >= K.OVERCHARGE_DASH_READY_TIME)
                {
                    TintAll(pose, new Pose.Tint(1f, 0.24f + 0.14f * flash, 0.04f, 0.95f + 0.55f * flash));
                }
                else
                {
                    // Before the dash is ready, the orange glow deepens with a 2.35-power burn;
                    // the extra 0.001 keeps the emissive above zero even at burn 0 and pulse 0.
                    float burn = FMath.Pow(FMath.Clamp01((chargeTime - 1f) / 9f), 2.35f);
                    float pulse = Mathf.Abs(FMath.Sin(9f * time));
                    TintAll(pose, new Pose.Tint(1f, 0.42f - 0.14f * burn, 0.10f - 0.05f * burn,
                        0.80f * burn + pulse * (0.02f + 0.13f * burn) + 0.001f));
                }
            }
        }

        // The check happens before the decrement, so the tint still shows on the frame where the
        // counter crosses zero.
        if (damageFlashFrames > 0f)
        {
            damageFlashFrames -= inp.dt * 60f;
            TintAll(pose, MakeTint(0xff3333, 1f));
        }
        if (impactFrameTimer > 0f)
        {
            // Progress runs from 0 to 1 over the impact, fading the white emissive from 1.9 to
            // 1.25; the flip angle is cancelled for the whole impact.
            float progress = 1f - impactFrameTimer / Mathf.Max(0.0001f, impactFrameDuration);
            impactFrameTimer -= inp.dt;
            TintAll(pose, MakeTint(0xffffff, 1.9f - 0.65f * progress));
            pose.flipAngle = 0f;
        }
        if (sim.IsParrying())
        {
            TintAll(pose, MakeTint(0x3333ff, 1.5f));
            pose.shirtHidden = true;
        }
        return pose;
    }
}

/// <summary>
/// Per-frame inputs for PoseAnimator.Update. Velocity uses x and y as the horizontal plane, and
/// position.z and groundZ are heights. The ground and wall fields are only read while the ragdoll
/// is active.
/// </summary>
public sealed class PoseInput
{
    public float dt;
    public float time;
    public Vec3 velocity = new Vec3();
    public float yaw;
    public float pitch;
    public Vec3 position = new Vec3();
    public bool forceRagdoll;
    public bool hasGround;
    public float groundZ;
    public bool hasWall;
    public Vec3 wallPoint = new Vec3();
    public Vec3 wallNormal = new Vec3();
}
}
