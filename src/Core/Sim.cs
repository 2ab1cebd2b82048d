/*
 * Simulates one player character's movement and combat at a fixed timestep, producing a velocity
 * and a list of gameplay events instead of moving a body itself. Each Tick copies the caller's
 * Input and SimEnvironment, counts down timers, updates ground support, then runs parry, grab,
 * charge and punch, special moves, landing slide, walking and rocket steering in that order, and
 * finally strips velocity into walls and applies gravity. The host reads the result through
 * Velocity and Events and reports outcomes back through calls such as OnHitByAttack, OnAirKickHit,
 * ResolveDiveImpact, OnGrabCaught and OnRailingHit. The modes (dive, air kick, overcharge dash,
 * grab, piledriver, slide, ragdoll) are separate booleans, and each entry point stops the modes it
 * conflicts with. Nothing here removes events except Reset, which swaps in a new list.
 */
using System;
using System.Collections.Generic;

namespace BeltaLin.Core
{
    /// <summary>
    /// All state lives in instance fields, and Reset copies every instance field from a freshly
    /// constructed Sim, so a new field is reset to its initializer without further work.
    /// </summary>
    public sealed class Sim : SimView
    {
        /// <summary>
        /// Tunable base walking speed; it survives Reset. It also sets the floor speed for landing
        /// slides and rocket flight.
        /// </summary>
        public float walkSpeed = K.BASE_WALK_SPEED;
        /// <summary>
        /// Kept across Reset together with walkSpeed; nothing else in this class reads it.
        /// </summary>
        public float maxHealth = K.BASE_HEALTH;

        /// <summary>
        /// Latest input, replaced with aInput.Copy() at the start of every Tick.
        /// </summary>
        Input input = new Input();
        Input prevInput = new Input();
        /// <summary>
        /// Snapshot of the world around the body (position, gravity, ground support, contact),
        /// refreshed each Tick from the caller.
        /// </summary>
        SimEnvironment env = new SimEnvironment();

        /// <summary>
        /// The velocity this class controls; every update step below reads and overwrites it.
        /// </summary>
        Vec3 vel = new Vec3();
        /// <summary>
        /// Velocity as it was when UpdateSupport last ran, so a landing can use whichever of last
        /// tick's and this tick's horizontal speeds is larger.
        /// </summary>
        Vec3 preStepVel = new Vec3();
        List<Event> events = new List<Event>();

        /// <summary>
        /// Ground support as decided by UpdateSupport this tick; wasGrounded holds the value from
        /// the tick before, so their difference marks a landing.
        /// </summary>
        bool grounded = true;
        bool wasGrounded = true;
        /// <summary>
        /// Both counters rise by dt while unsupported and return to zero on support.
        /// </summary>
        float airborneDuration;
        float timeSinceGroundSupport;
        /// <summary>
        /// While positive and the body rises faster than 0.5, ground support is ignored so a launch
        /// from the floor is not cancelled on its first ticks.
        /// </summary>
        float takeoffGraceTimer;

        /// <summary>
        /// Punch charge in [0, 1], filled at 1 / K.MAX_CHARGE_TIME per second while the charge
        /// button is held.
        /// </summary>
        float charge;
        /// <summary>
        /// Seconds the current charge has been held; unlike charge it keeps growing past full and
        /// drives the overcharge warning, explosion and dash speed.
        /// </summary>
        float chargeTime;
        /// <summary>
        /// Seconds spent at full charge; it adds to the sprint multiplier while walking and is
        /// zeroed when the charge falls below full.
        /// </summary>
        float sprintChargeTimer;
        bool chargeStartedAirborne;
        bool wasFullyChargedLastTick;
        /// <summary>
        /// Set after an overcharge explosion or a full charge that stops an overcharge dash; blocks
        /// all charging until the button is released.
        /// </summary>
        bool suppressChargeUntilRelease;
        float punchCooldown;

        /// <summary>
        /// Tap punches counted from input.tapPunchSeq but not yet fired, capped at
        /// K.MAX_BUFFERED_TAP_PUNCHES.
        /// </summary>
        int pendingTapPunchCount;
        int lastTapPunchSeq;
        bool tapSeqInitialised;

        float lastPunchStrength;
        float lastChargeTime;
        float lastPunchSprintTimer;
        /// <summary>
        /// Granted by parries, punch hops and air kick hits; while the timer runs, the next charge
        /// tick jumps straight to full charge.
        /// </summary>
        bool selfParryInstantChargeReady;
        float selfParryInstantChargeTimer;
        bool overchargeWarningSent;

        /// <summary>
        /// Eligibility state for the overcharge dash, which can only build while the player stands
        /// still with the railing charge intent held.
        /// </summary>
        bool overchargeDashStationaryEligible;
        bool overchargeDashIntentLatched;
        bool overchargeDashMoveIntentDisqualified;
        float overchargeDashMoveIntentTimer;
        float overchargeDashActivationTimer;
        float overchargeDashSupportGapTimer;
        bool isOverchargeDashing;
        bool overchargeDashMegaBoostActive;
        float overchargeDashMegaBoostInputTime;
        bool overchargeDashMegaBoostInputConsumed;
        /// <summary>
        /// Opened by a parry press during an overcharge dash; a wall hit inside this window
        /// reverses and boosts the dash instead of bouncing it.
        /// </summary>
        float overchargeDashImpactParryTimer;
        Vec3 overchargeDashDir = new Vec3();
        float overchargeDashSpeed;
        float overchargeDashLaunchChargeTime;

        /// <summary>
        /// Velocity-owning timers: while criticalDashTimer or knockbackTimer is positive the
        /// walking controller does not run; hitFreezeTimer pauses the whole Tick.
        /// </summary>
        float criticalDashTimer;
        float knockbackTimer;
        float hitFreezeTimer;

        /// <summary>
        /// Cleared on landing and by several rebounds; while set, an upward full-charge punch
        /// cannot launch another rocket.
        /// </summary>
        bool hasUsedRocketPunchInAir;
        bool isRocketPunchAscending;
        float rocketPunchAscentCharge;
        float rocketPunchAscentTimer;
        bool inRocketPunchFlight;
        /// <summary>
        /// Momentum-only flight comes from rebounds and hops rather than a rocket launch; it drops
        /// the walkSpeed floor unless the player steers.
        /// </summary>
        bool momentumOnlyFlight;
        float rocketPunchLaunchSpeed;
        bool isRocketPunchDiving;
        float rocketPunchInitialSpeed;
        float rocketPunchCharge;
        float rocketPunchDiveTimer;
        float rocketPunchDiveSpeed;
        float rocketPunchStartZ;
        bool rocketPunchHorizontalBoostActive;
        Vec3 rocketPunchBoostVel = new Vec3();
        /// <summary>
        /// Set by FinishDive and consumed once by ResolveDiveImpact, which decides whether a missed
        /// dive ends in a ragdoll.
        /// </summary>
        bool awaitingDiveResolution;

        bool isAirKickDashing;
        /// <summary>
        /// Set when an air kick or overcharge dash is cancelled in the air; it blocks the walking
        /// controller until the next landing and makes that landing queue a slide candidate.
        /// </summary>
        bool dashCancelMomentumActive;
        float airKickDashCharge;
        float airKickDashTimer;
        float airKickDashMomentumScale;
        float airKickDashInitialSpeed;
        float airKickDashSpeed;
        Vec3 airKickDir = new Vec3();
        Vec3 airKickHomingTarget = new Vec3();
        /// <summary>
        /// Homing is only armed if the lock-on finished before the kick started, and it can only be
        /// turned off during the dash.
        /// </summary>
        bool airKickHomingValid;
        bool airKickLockOnTarget;
        float airKickLockTimer;
        bool airKickLocked;

        /// <summary>
        /// A parry window is either a surface parry (airborne or during a dive or kick, rebounds
        /// off contacts) or a standing parry (ends in endlag unless it succeeds).
        /// </summary>
        bool isParrying;
        bool parryIsSurface;
        float parryTimer;
        bool parrySucceededThisWindow;
        float parryCooldown;
        float parryEndlag;
        bool previousParryInput;
        /// <summary>
        /// Retries the standing ground self-parry bounce each tick until it works or this timer
        /// runs out.
        /// </summary>
        float standingGroundSelfParryBufferTimer;
        bool lastSurfaceParryFloor;

        /// <summary>
        /// Grab flow: lunge (isGrabbing), hold after the host reports a catch (isHoldingGrabbed),
        /// then a throw that may turn into a piledriver.
        /// </summary>
        bool isGrabbing;
        float grabTimer;
        float grabYaw;
        bool grabStartedAirborne;
        float grabCooldown;
        float grabInputBufferTimer;
        float grabSuppressTimer;
        bool isHoldingGrabbed;
        float grabHoldTimer;
        float throwTimer;
        bool isPiledriving;
        float piledriverTimer;
        bool previousGrabInput;
        /// <summary>
        /// Decided when the lunge starts from the charge time held at that moment; a critical grab
        /// triples the throw speed.
        /// </summary>
        bool grabCritical;

        bool isSliding;
        /// <summary>
        /// A landing queues a candidate velocity; the slide itself starts only if conditions allow
        /// within a short buffer after touchdown.
        /// </summary>
        bool landingSlideCandidate;
        Vec3 landingSlideCandidateVel = new Vec3();
        float landingSlideCandidateTimer;
        bool landingSlideCandidateFromDashCancel;
        float landingSlideDirX;
        float landingSlideDirY;
        float landingSlideSpeed;
        float landingSlideCoastStartSpeed;
        float landingSlideElapsed;
        bool landingSlideChargedPunchActive;

        /// <summary>
        /// Ragdoll state: limpTimer is the minimum limp time, hardKnockdownTimer blocks air tech,
        /// midair parry and recovery while it runs.
        /// </summary>
        bool isLimp;
        float limpTimer;
        float ragdollElapsed;
        float hardKnockdownTimer;
        /// <summary>
        /// Air tech can be used once per ragdoll; the latch lets a grab press without a stick
        /// direction fire when the button is released.
        /// </summary>
        bool airTechUsed;
        float airTechLaunchTimer;
        float airTechInvulnTimer;
        bool midairParryUsedThisRagdoll;
        float midairParryWindowTimer;
        float midairParryInvulnTimer;
        float collisionDamageCooldown;
        bool airTechInputLatched;
        bool enteredHardKnockdown;
        bool ragdollDamageSuppressed;
        /// <summary>
        /// Records that the last air tech escaped a hard knockdown; entering a ragdoll again before
        /// landing then forces another hard knockdown.
        /// </summary>
        bool airTechFromHardKnockdown;

        /// <summary>
        /// Public tunables; unlike walkSpeed they return to their initializers on Reset.
        /// </summary>
        public bool whiffKnockdowns = true;
        public float surfaceParryWindow = K.SURFACE_PARRY_WINDOW;
        /// <summary>
        /// Zero disables late parries; a positive value lets a parry pressed this many seconds
        /// after a contact still rebound using the recorded velocity and normal.
        /// </summary>
        public float parryLateWindow;
        public float midairParryWindow = K.MIDAIR_PARRY_WINDOW;
        float lateWallTimer;
        Vec3 lateWallVel = new Vec3();
        Vec3 lateWallNormal = new Vec3();
        float lateSurfaceTimer;
        Vec3 lateSurfaceVel = new Vec3();
        Vec3 lateSurfaceNormal = new Vec3();

        /// <summary>
        /// Set by ResolveStaticContact on any wall contact; it softens the walking response and
        /// ends landing slides.
        /// </summary>
        float recentWallContactTimer;
        float flipTimer;

        /// <summary>
        /// Eases from startSpeed to rampSpeed over rampTime, then keeps rising linearly past
        /// rampSpeed with no cap. Negative time counts as zero and rampTime is floored at 0.001.
        /// Example: start 10, ramp 20, rampTime 1 at time 2 gives progress 2 and 10 + 10 * 2 = 30.
        /// Dives and piledrivers use this, so they keep accelerating the longer they last.
        /// </summary>
        static float UnboundedRampSpeedAtTime(float time, float startSpeed, float rampSpeed, float rampTime)
        {
            float progress = Math.Max(0f, time) / Math.Max(0.001f, rampTime);
            float delta = rampSpeed - startSpeed;
            if (progress <= 1f) return startSpeed + delta * FMath.Smoothstep01(progress);
            return startSpeed + delta * progress;
        }

        /// <summary>
        /// Clamps progress to [0, 1], raises it to the 0.72 power so early progress counts for
        /// more, then applies the cubic smoothstep 3t² − 2t³ inline; 0 maps to 0 and 1 maps to 1.
        /// </summary>
        static float SmoothOverchargeDashProgress(float progress)
        {
            float t = FMath.Pow(FMath.Clamp01(progress), 0.72f);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Maps charge time onto [0, 1] between K.OVERCHARGE_DASH_RELEASE_MIN_CHARGE_TIME and
        /// K.OVERCHARGE_DASH_MAX_CHARGE_TIME; at or below the minimum it gives 0, at or past the
        /// maximum 1. The range is floored at 0.001 so equal constants do not divide by zero.
        /// </summary>
        static float OverchargeDashChargeProgress(float chargeTime)
        {
            float range = Math.Max(0.001f, K.OVERCHARGE_DASH_MAX_CHARGE_TIME - K.OVERCHARGE_DASH_RELEASE_MIN_CHARGE_TIME);
            return FMath.Clamp01((Math.Max(0f, chargeTime) - K.OVERCHARGE_DASH_RELEASE_MIN_CHARGE_TIME) / range);
        }

        /// <summary>
        /// Public curve shared by dash launch speed, the RailingStart event strength and the
        /// RailingBounce event strength, so all three scale together.
        /// </summary>
        public static float RailingTuningProgress(float chargeTime)
        {
            return SmoothOverchargeDashProgress(OverchargeDashChargeProgress(chargeTime));
        }

        /// <summary>
        /// Dash speed grows from the minimum travel speed at the release threshold to the maximum
        /// at full dash charge; longer charging gives nothing extra.
        /// </summary>
        public static float RailingTravelSpeed(float chargeTime)
        {
            return FMath.Lerp(K.RAILING_MIN_TRAVEL_SPEED, K.RAILING_MAX_TRAVEL_SPEED, RailingTuningProgress(chargeTime));
        }

        /// <summary>
        /// Restores every instance field, public and private, by copying it from a new Sim through
        /// reflection, then puts walkSpeed and maxHealth back. The events list, public parry
        /// windows and whiffKnockdowns are replaced by their initial values, and tapSeqInitialised
        /// goes back to false.
        /// </summary>
        public void Reset()
        {
            float savedWalkSpeed = walkSpeed;
            float savedMaxHealth = maxHealth;
            var fresh = new Sim();
            var fields = typeof(Sim).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            foreach (var f in fields) f.SetValue(this, f.GetValue(fresh));
            this.walkSpeed = savedWalkSpeed;
            this.maxHealth = savedMaxHealth;
        }

        public Vec3 Velocity() { return vel.Copy(); }
        public void SetVelocity(Vec3 velocity) { vel = velocity.Copy(); }
        /// <summary>
        /// Returns the internal list itself, so the caller sees later appends and any change it
        /// makes affects this instance.
        /// </summary>
        public List<Event> Events() { return events; }
        /// <summary>
        /// Adds to the current velocity instead of replacing it, unlike SetVelocity.
        /// </summary>
        public void ApplyImpulseVelocity(Vec3 delta) { vel.AddLocal(delta); }
        public float Charge() { return charge; }
        public float ChargeTime() { return chargeTime; }
        public float SprintChargeTimer() { return sprintChargeTimer; }
        public bool IsCharging() { return charge > 0f; }
        public bool InstantChargeReady() { return selfParryInstantChargeReady; }
        public bool IsParrying() { return isParrying; }
        public float GrabCooldown() { return grabCooldown; }
        public float ParryCooldown() { return parryCooldown; }
        public float ParryEndlag() { return parryEndlag; }
        public bool IsGrounded() { return grounded; }
        public bool IsSliding() { return isSliding; }
        public bool IsLimp() { return isLimp; }
        public bool IsHardKnockdown() { return hardKnockdownTimer > 0f; }
        public bool IsGrabbing() { return isGrabbing; }
        /// <summary>
        /// Runs from 0 at the start of a lunge to 1 as grabTimer counts down; with no lunge
        /// grabTimer is 0, so it reads 1.
        /// </summary>
        public float GrabProgress() { return 1f - FMath.Clamp01(grabTimer / K.PLAYER_GRAB_SWIPE_DURATION); }
        public bool GrabStartedAirborne() { return grabStartedAirborne; }
        public bool IsHoldingGrabbed() { return isHoldingGrabbed; }
        /// <summary>
        /// Zero when no throw is running; otherwise rises toward 1 as throwTimer counts down.
        /// </summary>
        public float ThrowProgress() { return throwTimer > 0f ? 1f - FMath.Clamp01(throwTimer / K.PLAYER_GRAB_THROW_DURATION) : 0f; }
        public bool IsThrowing() { return throwTimer > 0f; }
        public bool IsPiledriving() { return isPiledriving; }
        public bool IsRocketPunchAscending() { return isRocketPunchAscending; }
        public float RocketAscentTimer() { return rocketPunchAscentTimer; }
        public float RocketAscentCharge() { return rocketPunchAscentCharge; }
        public bool InRocketPunchFlight() { return inRocketPunchFlight; }
        public bool IsRocketPunchDiving() { return isRocketPunchDiving; }
        public float DiveSpeed() { return rocketPunchDiveSpeed; }
        public bool IsAirKickDashing() { return isAirKickDashing; }
        public Vec3 AirKickDirection() { return airKickDir.Copy(); }
        public float AirKickSpeed() { return airKickDashSpeed; }
        public float AirKickCharge() { return airKickDashCharge; }
        public float AirKickLockProgress() { return FMath.Clamp01(airKickLockTimer / K.AIR_KICK_TARGET_LOCK_SECONDS); }
        public bool IsOverchargeDashing() { return isOverchargeDashing; }
        public bool IsOverchargeDashMegaBoosted() { return overchargeDashMegaBoostActive; }
        public float OverchargeDashSpeed() { return overchargeDashSpeed; }
        public float OverchargeDashLaunchChargeTime() { return overchargeDashLaunchChargeTime; }
        public Vec3 OverchargeDashDirection() { return overchargeDashDir.Copy(); }
        public bool IsCriticalDashing() { return criticalDashTimer > 0f; }
        public float KnockbackTimer() { return knockbackTimer; }
        public float FlipTimer() { return flipTimer; }
        /// <summary>
        /// True while either air tech or midair parry invulnerability runs; OnHitByAttack ignores
        /// hits during it.
        /// </summary>
        public bool IsInvulnerable() { return airTechInvulnTimer > 0f || midairParryInvulnTimer > 0f; }
        public float HitFreezeTimer() { return hitFreezeTimer; }
        public float RagdollTime() { return ragdollElapsed; }
        /// <summary>
        /// False while the host holds the body limp or dead, where this class leaves velocity
        /// alone.
        /// </summary>
        public bool WantsVelocityControl() { return !env.hostLimp && !env.dead; }
        /// <summary>
        /// The host reports each tick whether the aim is on a target; UpdateChargeAndPunch
        /// accumulates the lock timer only while this stays true.
        /// </summary>
        public void SetAirKickLockCandidate(bool onTarget) { airKickLockOnTarget = onTarget; }
        /// <summary>
        /// Keeps the longer of the current and requested freeze; freezes do not stack.
        /// </summary>
        public void AddHitFreeze(float seconds) { hitFreezeTimer = Math.Max(hitFreezeTimer, seconds); }

        /// <summary>
        /// Stamps the event with the current position; callers that report an impact point
        /// overwrite it afterwards.
        /// </summary>
        Event EmitEvent(EventType type)
        {
            var e = new Event { type = type, position = env.position.Copy() };
            events.Add(e);
            return e;
        }

        void Emit(EventType type)
        {
            Emit(type, 0f, 0f, false, 0);
        }

        void Emit(EventType type, float strength, float value, bool flag, int kind)
        {
            var e = EmitEvent(type);
            e.strength = strength;
            e.value = value;
            e.flag = flag;
            e.kind = kind;
        }

        /// <summary>
        /// Counts a short time after leaving support as still grounded, but never while rising
        /// faster than 1. Example with a 0.3 window: 0.1 s after stepping off a ledge with vel.z =
        /// −2 gives true; 0.1 s into a jump with vel.z = 3 gives false. Being within the clearance
        /// epsilon of the ground also counts.
        /// </summary>
        public bool IsGroundedForAction(float windowSeconds)
        {
            if (grounded) return true;
            if (vel.z > 1f) return false;
            return timeSinceGroundSupport <= windowSeconds || env.groundClearance <= K.GROUND_SUPPORT_CLEARANCE_EPSILON;
        }

        /// <summary>
        /// Needs real height and more than 0.09 s off support, so a short hop does not turn a
        /// full-charge punch into an air kick or dive.
        /// </summary>
        public bool IsAirborneForFullChargePunch()
        {
            return !grounded && env.groundClearance >= K.AIR_KICK_MIN_GROUND_CLEARANCE && timeSinceGroundSupport > 0.09f;
        }

        /// <summary>
        /// Full charge held with nothing blocking it; the walking controller adds sprint speed only
        /// in this state.
        /// </summary>
        public bool IsHoldingFullChargePunch()
        {
            return input.charging && !input.grabbing && !suppressChargeUntilRelease && charge >= 1f && !isParrying && !isLimp && parryEndlag <= 0f;
        }

        public void Tick(Input aInput, SimEnvironment aEnv)
        {
            // The step is a fixed constant, so behaviour does not depend on how often the host
            // calls Tick.
            const float dt = K.SIMULATION_DT;
            prevInput = input;
            input = aInput.Copy();
            env = aEnv.Copy();

            // On the first tick the sequence is taken as the baseline, so taps counted before this
            // Sim existed are not replayed.
            if (!tapSeqInitialised) { lastTapPunchSeq = aInput.tapPunchSeq; tapSeqInitialised = true; }
            // Compared as unsigned. Example: last 5, now 8 gives delta 3, added to the pending
            // count up to the cap. A sequence that goes backwards drops all pending taps.
            if ((uint)aInput.tapPunchSeq > (uint)lastTapPunchSeq)
            {
                int delta = aInput.tapPunchSeq - lastTapPunchSeq;
                pendingTapPunchCount = Math.Min(K.MAX_BUFFERED_TAP_PUNCHES, pendingTapPunchCount + delta);
            }
            else if ((uint)aInput.tapPunchSeq < (uint)lastTapPunchSeq) { pendingTapPunchCount = 0; }
            lastTapPunchSeq = aInput.tapPunchSeq;

            // On death everything resets, but the held parry and grab buttons and the tap sequence
            // carry over so a button held through respawn is not read as a fresh press and old
            // taps are not fired again.
            if (env.dead)
            {
                bool savedParry = input.parrying; bool savedGrab = input.grabbing; int savedTapSeq = lastTapPunchSeq;
                Reset(); previousParryInput = savedParry; previousGrabInput = savedGrab; lastTapPunchSeq = savedTapSeq;
                tapSeqInitialised = true; return;
            }
            // A freeze pauses the whole simulation: timers, velocity and input edges stay as they
            // are until it runs out.
            if (hitFreezeTimer > 0f)
            {
                hitFreezeTimer = Math.Max(0f, hitFreezeTimer - dt);
                return;
            }

            // Timers run before support so hop and takeoff grace values checked in UpdateSupport
            // are current.
            UpdateTimers(dt);
            UpdateSupport(dt);

            // While the host holds the body limp, every move is cancelled and charge and taps are
            // dropped; only timers and ground support advance.
            if (env.hostLimp)
            {
                ClearNormalPunchCharge(); pendingTapPunchCount = 0;
                if (isAirKickDashing) StopAirKickDash();
                if (isOverchargeDashing) StopOverchargeDash(false);
                isRocketPunchDiving = false; isRocketPunchAscending = false; inRocketPunchFlight = false;
                if (isGrabbing || isHoldingGrabbed) EndGrab(true);
                StopLandingSlide();
                previousParryInput = input.parrying; previousGrabInput = input.grabbing;
                return;
            }
            // Ragdoll replaces the normal update entirely; UpdateLimp handles its own collisions,
            // gravity and recovery.
            if (isLimp)
            {
                UpdateLimp(dt);
                previousParryInput = input.parrying; previousGrabInput = input.grabbing;
                return;
            }

            // Order matters: later steps overwrite velocity set by earlier ones, the walking
            // controller only runs when no move owns velocity, and previous button states are
            // stored last so every step sees the same press edge.
            UpdateParryInput(dt);
            UpdateGrab(dt);
            UpdateChargeAndPunch(dt);
            UpdateSpecialMoves(dt);
            UpdateLandingSlide(dt);
            if (CanApplyMovementController()) UpdateWalkingVelocityController();
            UpdateRocketFlightControl();
            // Runs after every velocity setter so the final velocity is stripped of motion into
            // walls before gravity is added.
            ResolveStaticContact();
            IntegrateGravity(dt);

            previousParryInput = input.parrying;
            previousGrabInput = input.grabbing;
        }

        /// <summary>
        /// Every timer is clamped at zero, so a positive value always means active.
        /// </summary>
        void UpdateTimers(float dt)
        {
            punchCooldown = Math.Max(0f, punchCooldown - dt);
            parryCooldown = Math.Max(0f, parryCooldown - dt);
            parryEndlag = Math.Max(0f, parryEndlag - dt);
            knockbackTimer = Math.Max(0f, knockbackTimer - dt);
            criticalDashTimer = Math.Max(0f, criticalDashTimer - dt);
            grabCooldown = Math.Max(0f, grabCooldown - dt);
            grabSuppressTimer = Math.Max(0f, grabSuppressTimer - dt);
            grabInputBufferTimer = Math.Max(0f, grabInputBufferTimer - dt);
            throwTimer = Math.Max(0f, throwTimer - dt);
            airTechLaunchTimer = Math.Max(0f, airTechLaunchTimer - dt);
            airTechInvulnTimer = Math.Max(0f, airTechInvulnTimer - dt);
            midairParryInvulnTimer = Math.Max(0f, midairParryInvulnTimer - dt);
            midairParryWindowTimer = Math.Max(0f, midairParryWindowTimer - dt);
            lateWallTimer = Math.Max(0f, lateWallTimer - dt);
            lateSurfaceTimer = Math.Max(0f, lateSurfaceTimer - dt);
            recentWallContactTimer = Math.Max(0f, recentWallContactTimer - dt);
            takeoffGraceTimer = Math.Max(0f, takeoffGraceTimer - dt);
            flipTimer = Math.Max(0f, flipTimer - dt);
            collisionDamageCooldown = Math.Max(0f, collisionDamageCooldown - dt);
            hardKnockdownTimer = Math.Max(0f, hardKnockdownTimer - dt);
            overchargeDashImpactParryTimer = Math.Max(0f, overchargeDashImpactParryTimer - dt);
            // The instant charge ends on its own when its timer runs out, even if it is never
            // used.
            if (selfParryInstantChargeReady)
            {
                selfParryInstantChargeTimer -= dt;
                if (selfParryInstantChargeTimer <= 0f) ClearSelfParryInstantCharge();
            }
            // Retried each tick here, before UpdateSupport, so it sees last tick's grounded flag
            // together with this tick's environment; a success ends the buffer.
            if (standingGroundSelfParryBufferTimer > 0f)
            {
                standingGroundSelfParryBufferTimer = Math.Max(0f, standingGroundSelfParryBufferTimer - dt);
                if (TryApplyStandingGroundSelfParryBounce()) standingGroundSelfParryBufferTimer = 0f;
            }
        }

        /// <summary>
        /// Decides ground support for this tick, handles landing, and tracks airtime. The landing
        /// velocity takes the larger of last tick's and this tick's horizontal speeds with the
        /// current vertical: previous (8, 0) and current (3, 0) after scraping a wall queue (8, 0,
        /// vel.z). Dives, air kicks and piledrivers are left out because they resolve their own
        /// landing.
        /// </summary>
        void UpdateSupport(float dt)
        {
            var preStep = preStepVel; preStepVel = vel.Copy();
            var supportVel = FMath.Hypot(preStep.x, preStep.y) > FMath.Hypot(vel.x, vel.y) ? new Vec3(preStep.x, preStep.y, vel.z) : vel.Copy();
            // Ground contact is ignored during takeoff grace while rising faster than 0.5, so
            // launches from the floor get off the ground.
            bool takeoff = takeoffGraceTimer > 0f && vel.z > 0.5f;
            bool support = env.groundSupport && !takeoff;
            wasGrounded = grounded;
            grounded = support;
            if (support)
            {
                if (!wasGrounded && !isRocketPunchDiving && !isAirKickDashing && !isPiledriving)
                {
                    // A slide candidate is queued only after enough airtime or after a cancelled
                    // dash kept its momentum.
                    if (airborneDuration >= K.LANDING_SLIDE_MIN_AIR_TIME || dashCancelMomentumActive) QueueLandingSlideCandidate(supportVel, dashCancelMomentumActive);
                    hasUsedRocketPunchInAir = false; isRocketPunchAscending = false; rocketPunchAscentTimer = 0f; inRocketPunchFlight = false; momentumOnlyFlight = false; dashCancelMomentumActive = false; airTechFromHardKnockdown = false;
                }
                airborneDuration = 0f; timeSinceGroundSupport = 0f;
                // Downward speed is cleared on support so gravity does not build up while
                // standing; upward speed is kept so jumps still leave the ground.
                if (vel.z < 0f && !isRocketPunchDiving && !isAirKickDashing && !isPiledriving) vel.z = 0f;
            }
            else { airborneDuration += dt; timeSinceGroundSupport += dt; }
        }

        void IntegrateGravity(float dt)
        {
            // Gravity is added as given, so a downward pull needs a negative env.gravity; grounded
            // bodies get none.
            if (!grounded) vel.z += env.gravity * dt;
        }

        /// <summary>
        /// Removes only the part of velocity pointing into a contact whose normal is not floor-like
        /// (z ≤ 0.7); floors are left to UpdateSupport. Example: vel (10, 0, 0) against normal (−1,
        /// 0, 0) gives into = −10, and subtracting normal × −10 leaves (0, 0, 0). Moving away from
        /// the surface keeps velocity unchanged.
        /// </summary>
        void ResolveStaticContact()
        {
            if (!env.contact) return;
            Vec3 normal = env.contactNormal;
            float into = vel.Dot(normal);
            if (into >= 0f) return;
            if (normal.z > 0.7f) return;
            recentWallContactTimer = K.WALL_CONTACT_TIMER;
            vel = vel.Sub(normal.Mul(into));
        }

        /// <summary>
        /// Any move or timer that sets velocity directly keeps the walking controller off for that
        /// tick.
        /// </summary>
        bool CanApplyMovementController()
        {
            bool specialOwnsVelocity = isHoldingGrabbed || isGrabbing || isPiledriving;
            return !isSliding && !isLimp && !specialOwnsVelocity && parryEndlag <= 0f && airTechLaunchTimer <= 0f && !dashCancelMomentumActive && !inRocketPunchFlight && !isRocketPunchDiving && !isAirKickDashing && !isOverchargeDashing && knockbackTimer <= 0f && criticalDashTimer <= 0f;
        }

        /// <summary>
        /// Blends horizontal velocity toward the stick direction at walking or sprinting speed;
        /// vertical velocity is untouched.
        /// </summary>
        void UpdateWalkingVelocityController()
        {
            // Stick axes are turned into world space through the yaw's forward and right vectors.
            var forward = FMath.YawForward(input.yaw);
            var right = FMath.YawRight(input.yaw);
            float mx = input.moveX * right.x + input.moveY * forward.x;
            float my = input.moveX * right.y + input.moveY * forward.y;
            // This local shadows the field and uses a 0.3 s grace window instead of strict
            // support.
            bool grounded = IsGroundedForAction(0.3f);
            float walkMultiplier = 1f;
            // Holding a full charge sprints: the multiplier is at least K.CHARGE_SPRINT_MULTIPLIER
            // and grows by 1 per K.SPRINT_RAMP_TIME seconds at full charge, but that growth only
            // applies on the ground or if the charge began in the air.
            if (IsHoldingFullChargePunch()) { walkMultiplier = Math.Max(walkMultiplier, K.CHARGE_SPRINT_MULTIPLIER); if (grounded || chargeStartedAirborne) walkMultiplier += sprintChargeTimer / K.SPRINT_RAMP_TIME; }
            float targetSpeed = walkSpeed * walkMultiplier;
            float inputLen = FMath.Sqrt(mx * mx + my * my);
            // The stick direction is normalized, so partial tilt still asks for full target speed;
            // tilt below 0.01 asks for zero.
            float desiredX = inputLen > 0.01f ? mx / inputLen * targetSpeed : 0f;
            float desiredY = inputLen > 0.01f ? my / inputLen * targetSpeed : 0f;
            bool airCharge = input.charging && !input.grabbing && !suppressChargeUntilRelease && !isParrying && parryEndlag <= 0f && charge >= K.MIN_RELEASE_CHARGE;
            // While charging in the air the current horizontal speed is kept. Example: moving 12
            // along +x with the stick asking (6, 0), the stick agrees, so desired scales by 2 to
            // (12, 0) and the blend cannot slow the body. Pulling against the motion gets no such
            // protection.
            bool preserveCurrent = !grounded && airCharge;
            float response = K.NORMAL_BLEND_FACTOR;
            // Recent wall contact uses the smaller of the two blend factors, so steering away from
            // a wall is gentler.
            if (recentWallContactTimer > 0f) response = Math.Min(response, K.WALL_CONTACT_BLEND);
            float preservedMinimum = 0f;
            if (preserveCurrent)
            {
                float current = FMath.Hypot(vel.x, vel.y);
                float commanded = FMath.Hypot(desiredX, desiredY);
                bool reinforcing = vel.x * desiredX + vel.y * desiredY >= 0f;
                if ((commanded <= 0.01f || reinforcing) && current > commanded)
                {
                    preservedMinimum = current;
                    if (commanded > 0.01f) { float scale = current / commanded; desiredX *= scale; desiredY *= scale; }
                    else { desiredX = vel.x; desiredY = vel.y; }
                }
            }
            // Each tick moves the fraction `response` of the way from current to desired velocity.
            float newX = vel.x * (1f - response) + desiredX * response;
            float newY = vel.y * (1f - response) + desiredY * response;
            // After the blend, speed is raised back to the preserved minimum if turning reduced
            // it.
            if (preservedMinimum > 0f)
            {
                float currentHorizontal = FMath.Hypot(newX, newY);
                if (currentHorizontal > 0.001f && currentHorizontal < preservedMinimum) { float scale = preservedMinimum / currentHorizontal; newX *= scale; newY *= scale; }
            }
            // With no stick input, small leftovers are snapped to zero so the repeated blend ends
            // in a full stop.
            if (Math.Abs(desiredX) < 0.001f && Math.Abs(newX) < 0.01f) newX = 0f;
            if (Math.Abs(desiredY) < 0.001f && Math.Abs(newY) < 0.01f) newY = 0f;
            vel.x = newX; vel.y = newY;
        }

        /// <summary>
        /// Steers rocket and momentum flight without letting horizontal speed drop: the floor
        /// includes the current speed, the launch speed and, outside momentum-only flight,
        /// walkSpeed. Example: launch 4, current 3, walkSpeed 6 in rocket flight gives a floor of
        /// 6; with no stick the velocity is rescaled from 3 to 6.
        /// </summary>
        void UpdateRocketFlightControl()
        {
            if (!inRocketPunchFlight || isRocketPunchDiving || isLimp || isAirKickDashing || isOverchargeDashing || isGrabbing || isPiledriving) return;
            var forward = FMath.YawForward(input.yaw);
            var right = FMath.YawRight(input.yaw);
            float mx = input.moveX * right.x + input.moveY * forward.x;
            float my = input.moveX * right.y + input.moveY * forward.y;
            float inputLen = FMath.Sqrt(mx * mx + my * my);
            float currentHorizontal = FMath.Hypot(vel.x, vel.y);
            float minimumSpeed = momentumOnlyFlight ? Math.Max(rocketPunchLaunchSpeed, currentHorizontal) : Math.Max(Math.Max(rocketPunchLaunchSpeed, currentHorizontal), walkSpeed);
            if (inputLen > 0.01f)
            {
                // Momentum-only flight reaches walking speed only while the player is steering.
                float targetSpeed = momentumOnlyFlight ? Math.Max(minimumSpeed, walkSpeed) : minimumSpeed;
                float normalizedX = mx / inputLen;
                float normalizedY = my / inputLen;
                // Below 0.1 the current direction is treated as the stick direction, so steering
                // from near rest points straight where the stick says.
                float currentNormalizedX = currentHorizontal > 0.1f ? vel.x / currentHorizontal : normalizedX;
                float currentNormalizedY = currentHorizontal > 0.1f ? vel.y / currentHorizontal : normalizedY;
                // Each tick turns the heading only part of the way toward the stick direction,
                // then renormalizes.
                float steeringFactor = momentumOnlyFlight ? K.MOMENTUM_FLIGHT_STEER_BLEND : K.ROCKET_FLIGHT_STEER_BLEND;
                float blendedX = currentNormalizedX * (1f - steeringFactor) + normalizedX * steeringFactor;
                float blendedY = currentNormalizedY * (1f - steeringFactor) + normalizedY * steeringFactor;
                float blendedLength = FMath.Hypot(blendedX, blendedY);
                // Opposite directions can cancel to near zero length; the stick direction is used
                // then.
                if (blendedLength > 0.001f) { blendedX /= blendedLength; blendedY /= blendedLength; } else { blendedX = normalizedX; blendedY = normalizedY; }
                vel.x = blendedX * targetSpeed; vel.y = blendedY * targetSpeed; return;
            }
            if (currentHorizontal > 0.1f)
            {
                // With no stick input the direction is kept and the speed is only raised to the
                // floor, never lowered, because the floor is at least the current speed.
                float scale = minimumSpeed / currentHorizontal;
                vel.x *= scale; vel.y *= scale;
            }
        }

        /// <summary>
        /// The candidate waits up to K.LANDING_SLIDE_CANDIDATE_BUFFER_SECONDS, so a slide can still
        /// start if blocking states clear shortly after touchdown.
        /// </summary>
        void QueueLandingSlideCandidate(Vec3 velocity, bool fromDashCancel)
        {
            landingSlideCandidate = true;
            landingSlideCandidateVel = velocity.Copy();
            landingSlideCandidateTimer = K.LANDING_SLIDE_CANDIDATE_BUFFER_SECONDS;
            landingSlideCandidateFromDashCancel = fromDashCancel;
        }

        bool CanUseLandingSlide()
        {
            return !isLimp && !isRocketPunchDiving && !isRocketPunchAscending && !isAirKickDashing && !isOverchargeDashing && !isGrabbing && !isHoldingGrabbed && !isPiledriving && knockbackTimer <= 0f && criticalDashTimer <= 0f && airTechLaunchTimer <= 0f;
        }

        /// <summary>
        /// Starts a slide only above K.LANDING_SLIDE_START_SPEED_MULTIPLIER times walking speed
        /// (floored at 0.1). The slide keeps the landing direction and speed, and elapsed time
        /// restarts from zero. Returns false and changes nothing when too slow.
        /// </summary>
        bool StartLandingSlideFromHorizontalVelocity(float vx, float vy)
        {
            float speed = FMath.Hypot(vx, vy);
            float minimumSpeed = Math.Max(0.1f, walkSpeed);
            if (speed < minimumSpeed * K.LANDING_SLIDE_START_SPEED_MULTIPLIER) return false;
            landingSlideDirX = vx / speed; landingSlideDirY = vy / speed;
            landingSlideSpeed = speed; landingSlideCoastStartSpeed = speed; landingSlideElapsed = 0f;
            landingSlideChargedPunchActive = false; landingSlideCandidate = false; isSliding = true;
            Emit(EventType.SlideStart, 0f, speed, false, 0);
            return true;
        }

        /// <summary>
        /// Emits SlideStop only if a slide was running, but always drops any pending candidate.
        /// </summary>
        void StopLandingSlide()
        {
            if (isSliding) Emit(EventType.SlideStop);
            isSliding = false; landingSlideCandidate = false; landingSlideSpeed = 0f; landingSlideCoastStartSpeed = 0f; landingSlideElapsed = 0f; landingSlideChargedPunchActive = false;
        }

        /// <summary>
        /// Two phases: a queued candidate may start a slide on floor-like ground, then an active
        /// slide sets horizontal velocity each tick until it is stopped or coasts out.
        /// </summary>
        void UpdateLandingSlide(float dt)
        {
            if (landingSlideCandidate)
            {
                landingSlideCandidateTimer = Math.Max(0f, landingSlideCandidateTimer - dt);
                if (grounded && CanUseLandingSlide())
                {
                    // A candidate needs a steep enough floor and either a dash-cancel origin or a
                    // fall of at least 0.5 downward; any failed check drops it at once.
                    bool fallingImpact = landingSlideCandidateVel.z <= -0.5f;
                    if (env.groundNormal.z < K.LANDING_SLIDE_MIN_GROUND_NORMAL_UP || (!landingSlideCandidateFromDashCancel && !fallingImpact) || !StartLandingSlideFromHorizontalVelocity(landingSlideCandidateVel.x, landingSlideCandidateVel.y)) landingSlideCandidate = false;
                }
                // A candidate that could not be tested yet (still airborne or blocked) expires
                // when its buffer runs out.
                if (landingSlideCandidate && landingSlideCandidateTimer <= 0f) landingSlideCandidate = false;
            }
            if (!isSliding) return;
            // A short lift off the ground within K.LANDING_SLIDE_SUPPORT_GRACE does not end the
            // slide; any blocking state or wall contact does.
            bool supported = grounded || airborneDuration <= K.LANDING_SLIDE_SUPPORT_GRACE;
            if (!CanUseLandingSlide() || !supported || recentWallContactTimer > 0f) { StopLandingSlide(); return; }
            bool canBuildPunch = input.charging && !input.grabbing && !suppressChargeUntilRelease && !isParrying && parryEndlag <= 0f;
            // Holding a full charge on a slide adds walkSpeed / K.SPRINT_RAMP_TIME per second,
            // starting from the second full-charge tick; letting go makes the current speed the
            // new coast start and restarts the slide clock.
            if (canBuildPunch && charge >= 1f)
            {
                if (landingSlideChargedPunchActive) landingSlideSpeed += walkSpeed * dt / K.SPRINT_RAMP_TIME;
                landingSlideChargedPunchActive = true;
            }
            else if (landingSlideChargedPunchActive) { landingSlideChargedPunchActive = false; landingSlideCoastStartSpeed = landingSlideSpeed; landingSlideElapsed = 0f; }
            // The slide clock only runs while the charge cannot build, so holding a charge holds
            // off the coast-down.
            if (!canBuildPunch) landingSlideElapsed += dt;
            var forward = FMath.YawForward(input.yaw); var right = FMath.YawRight(input.yaw);
            float mx = input.moveX * right.x + input.moveY * forward.x;
            float my = input.moveX * right.y + input.moveY * forward.y;
            float inputLen = FMath.Hypot(mx, my);
            bool steering = inputLen > 0.01f;
            // Steering snaps the slide direction to the stick each tick instead of blending it.
            if (steering) { landingSlideDirX = mx / inputLen; landingSlideDirY = my / inputLen; }
            bool stopSlide = false;
            // After K.LANDING_SLIDE_MAX_DURATION, speed eases from the coast start speed to zero
            // over K.LANDING_SLIDE_COAST_DURATION.
            float timeAfterPeakStart = landingSlideElapsed - K.LANDING_SLIDE_MAX_DURATION;
            if (timeAfterPeakStart > 0f)
            {
                float t = Math.Min(1f, timeAfterPeakStart / K.LANDING_SLIDE_COAST_DURATION);
                landingSlideSpeed = landingSlideCoastStartSpeed * (1f - FMath.Smoothstep01(t));
                float minimumSpeed = Math.Max(0.1f, walkSpeed);
                // When steering, the slide ends as soon as it slows to walking speed, leaving the
                // body at the lesser of that and the coast start so walking takes over without a
                // drop.
                if (steering && landingSlideSpeed <= minimumSpeed) { landingSlideSpeed = Math.Min(landingSlideCoastStartSpeed, minimumSpeed); stopSlide = true; }
                else if (t >= 1f) { landingSlideSpeed = 0f; stopSlide = true; }
            }
            // The slide sets horizontal velocity outright each tick; vertical velocity is left to
            // support and gravity.
            vel.x = landingSlideDirX * landingSlideSpeed; vel.y = landingSlideDirY * landingSlideSpeed;
            if (stopSlide) StopLandingSlide();
        }

        /// <summary>
        /// Public so the host can grant it too; it opens the instant-charge window described on
        /// selfParryInstantChargeReady.
        /// </summary>
        public void GrantInstantPunchCharge() { selfParryInstantChargeReady = true; selfParryInstantChargeTimer = K.SELF_PARRY_INSTANT_CHARGE_DURATION; }
        void ClearSelfParryInstantCharge() { selfParryInstantChargeReady = false; selfParryInstantChargeTimer = 0f; }
        /// <summary>
        /// Drops the charge together with air kick lock-on and overcharge dash tracking; it leaves
        /// suppressChargeUntilRelease and the instant charge alone.
        /// </summary>
        void ClearNormalPunchCharge()
        {
            charge = 0f; chargeTime = 0f; sprintChargeTimer = 0f; chargeStartedAirborne = false; wasFullyChargedLastTick = false; overchargeWarningSent = false; airKickLockTimer = 0f; airKickLocked = false;
            ResetOverchargeDashChargeTracking();
        }

        void ResetOverchargeDashChargeTracking()
        {
            overchargeDashStationaryEligible = false; overchargeDashIntentLatched = false; overchargeDashMoveIntentDisqualified = false;
            overchargeDashMoveIntentTimer = 0f; overchargeDashActivationTimer = 0f; overchargeDashSupportGapTimer = 0f;
        }

        bool HasOverchargeDashMoveIntent()
        {
            // Compares squared stick length with the squared epsilon, avoiding a square root.
            return input.moveX * input.moveX + input.moveY * input.moveY > K.OVERCHARGE_DASH_STATIONARY_MOVE_EPSILON * K.OVERCHARGE_DASH_STATIONARY_MOVE_EPSILON;
        }

        bool IsStandingStillForOverchargeDash()
        {
            // Still means no stick input, grounded within 0.22 s and horizontal speed at or below
            // K.OVERCHARGE_DASH_STATIONARY_SPEED.
            if (HasOverchargeDashMoveIntent() || !IsGroundedForAction(0.22f)) return false;
            return vel.x * vel.x + vel.y * vel.y <= K.OVERCHARGE_DASH_STATIONARY_SPEED * K.OVERCHARGE_DASH_STATIONARY_SPEED;
        }

        /// <summary>
        /// Tracks whether the current charge can become an overcharge dash. On the first tick of
        /// the railing charge intent it latches and checks stillness; if already still, horizontal
        /// velocity is zeroed. A non-eligible charge has until K.OVERCHARGE_DASH_SUPPORT_GRACE_TIME
        /// to become still. An eligible charge loses eligibility after holding the stick for
        /// K.OVERCHARGE_DASH_MOVE_INTENT_DISQUALIFY_TIME or staying off support past the grace
        /// time. Disqualification lasts until the intent or the charge is released.
        /// </summary>
        void UpdateOverchargeDashChargeEligibility(float dt)
        {
            if (!input.railingChargeIntent) { ResetOverchargeDashChargeTracking(); return; }
            if (!overchargeDashIntentLatched)
            {
                overchargeDashIntentLatched = true;
                overchargeDashStationaryEligible = IsStandingStillForOverchargeDash();
                overchargeDashMoveIntentDisqualified = false;
                overchargeDashMoveIntentTimer = 0f;
                overchargeDashActivationTimer = 0f;
                overchargeDashSupportGapTimer = 0f;
                if (overchargeDashStationaryEligible) { vel.x = vel.y = 0f; }
                return;
            }
            if (overchargeDashMoveIntentDisqualified) return;
            if (!overchargeDashStationaryEligible)
            {
                // This activation clock runs even while the stick is held, so stick input also
                // uses up the grace time.
                overchargeDashActivationTimer += dt;
                if (HasOverchargeDashMoveIntent())
                {
                    overchargeDashMoveIntentTimer += dt;
                    if (overchargeDashMoveIntentTimer >= K.OVERCHARGE_DASH_MOVE_INTENT_DISQUALIFY_TIME) overchargeDashMoveIntentDisqualified = true;
                    return;
                }
                overchargeDashMoveIntentTimer = 0f;
                // Becoming still later makes the charge eligible and zeroes horizontal velocity,
                // as on the first tick.
                if (IsStandingStillForOverchargeDash()) { overchargeDashStationaryEligible = true; overchargeDashActivationTimer = 0f; vel.x = vel.y = 0f; return; }
                if (overchargeDashActivationTimer >= K.OVERCHARGE_DASH_SUPPORT_GRACE_TIME) overchargeDashMoveIntentDisqualified = true;
                return;
            }
            if (HasOverchargeDashMoveIntent())
            {
                overchargeDashMoveIntentTimer += dt;
                if (overchargeDashMoveIntentTimer >= K.OVERCHARGE_DASH_MOVE_INTENT_DISQUALIFY_TIME) { overchargeDashMoveIntentDisqualified = true; overchargeDashStationaryEligible = false; }
                return;
            }
            overchargeDashMoveIntentTimer = 0f;
            // Support within 0.22 s resets the gap timer, so short gaps while standing still are
            // forgiven.
            if (IsGroundedForAction(0.22f)) { overchargeDashSupportGapTimer = 0f; return; }
            overchargeDashSupportGapTimer += dt;
            if (overchargeDashSupportGapTimer >= K.OVERCHARGE_DASH_SUPPORT_GRACE_TIME) { overchargeDashStationaryEligible = false; overchargeDashMoveIntentDisqualified = true; }
        }

        /// <summary>
        /// While true, the overcharge warning and explosion are held off, so a dash charge can go
        /// past K.OVERCHARGE_TIME.
        /// </summary>
        public bool IsOverchargeDashCharging() { return overchargeDashStationaryEligible && overchargeDashIntentLatched && !isLimp && !isOverchargeDashing; }
        bool CanReleaseOverchargeDash() { return IsOverchargeDashCharging() && chargeTime >= K.OVERCHARGE_DASH_RELEASE_MIN_CHARGE_TIME; }

        /// <summary>
        /// Taps fire only while the charge button is up and no parry, grab, ragdoll or
        /// velocity-owning move is running.
        /// </summary>
        bool CanFireQueuedTapPunch()
        {
            return pendingTapPunchCount > 0 && !input.charging && !input.grabbing && !isGrabbing && !isParrying && !isLimp && parryEndlag <= 0f && !isRocketPunchDiving && !isAirKickDashing && !isOverchargeDashing;
        }

        /// <summary>
        /// Fires at most one buffered tap per call, gated by the punch cooldown. It fakes a charge
        /// of K.TAP_PUNCH_STRENGTH with zero charge time so Punch treats it as a light punch, then
        /// sets the tap cooldown and clears the charge.
        /// </summary>
        void ConsumeQueuedTapPunch()
        {
            if (!CanFireQueuedTapPunch() || punchCooldown > 0f) return;
            pendingTapPunchCount = Math.Max(0, pendingTapPunchCount - 1);
            charge = K.TAP_PUNCH_STRENGTH; chargeTime = 0f; sprintChargeTimer = 0f; chargeStartedAirborne = false; wasFullyChargedLastTick = false;
            Punch(); punchCooldown = K.TAP_PUNCH_COOLDOWN_DURATION; charge = 0f; chargeTime = 0f; ResetOverchargeDashChargeTracking();
        }

        /// <summary>
        /// Drives charging, special releases and punches. Holding or piledriving drops the charge;
        /// a fireable tap takes the whole tick; after an explosion nothing charges until release.
        /// Holding charge fills it and tracks full-charge, sprint, lock-on and overcharge; release
        /// picks a dive, an overcharge dash or a normal punch.
        /// </summary>
        void UpdateChargeAndPunch(float dt)
        {
            const float maxCharge = 1f;
            if (isHoldingGrabbed || isPiledriving) { ClearNormalPunchCharge(); return; }
            // The early return happens even when the punch cooldown stops the tap, so charging
            // waits while fireable taps are pending.
            if (CanFireQueuedTapPunch()) { ConsumeQueuedTapPunch(); return; }
            if (suppressChargeUntilRelease)
            {
                if (!input.charging) suppressChargeUntilRelease = false;
                ClearNormalPunchCharge(); return;
            }
            if (input.charging && !input.grabbing && !isParrying && parryEndlag <= 0f)
            {
                // The charge counts as started in the air only if the first charging tick is not
                // grounded within 0.3 s.
                if (chargeTime == 0f && !IsGroundedForAction(0.3f)) chargeStartedAirborne = true;
                // An instant charge skips the fill: full charge at once and charge time at least
                // K.MAX_CHARGE_TIME.
                if (selfParryInstantChargeReady) { charge = 1f; chargeTime = Math.Max(chargeTime, K.MAX_CHARGE_TIME); }
                else charge = Math.Min(charge + dt / K.MAX_CHARGE_TIME, maxCharge);
                bool fullyCharged = charge >= 1f;
                bool fullChargeDashStart = false;
                // Acts once on the tick full charge is reached. An air kick is cancelled with its
                // momentum kept and the charge re-armed at full; an overcharge dash is stopped
                // into a slide or carried momentum, the charge dropped and further charging
                // blocked until release, with no ChargeReady event.
                if (fullyCharged && !wasFullyChargedLastTick)
                {
                    if (isAirKickDashing) { CancelAirKickDashPreservingMomentum(); charge = 1f; chargeTime = Math.Max(chargeTime, K.MAX_CHARGE_TIME); sprintChargeTimer = 0f; chargeStartedAirborne = false; ResetOverchargeDashChargeTracking(); }
                    if (isOverchargeDashing)
                    {
                        StopOverchargeDash(true);
                        ClearNormalPunchCharge();
                        suppressChargeUntilRelease = true;
                        fullChargeDashStart = true;
                    }
                    if (!fullChargeDashStart) Emit(EventType.ChargeReady);
                }
                // After a dash stop the charge was cleared, so the full-charge flag is cleared
                // with it.
                wasFullyChargedLastTick = fullChargeDashStart ? false : fullyCharged;
                if (!fullChargeDashStart)
                {
                    chargeTime += dt;
                    UpdateOverchargeDashChargeEligibility(dt);
                    // The sprint timer builds only at full charge; falling below full also forgets
                    // that the charge began in the air.
                    if (charge >= 1f) sprintChargeTimer += dt; else { sprintChargeTimer = 0f; chargeStartedAirborne = false; }
                    // Lock-on builds only at full charge, well off the ground, while the host
                    // reports a target; after K.AIR_KICK_TARGET_LOCK_SECONDS the lock is set.
                    // Losing any condition restarts it.
                    if (charge >= 1f && IsAirborneForFullChargePunch() && airKickLockOnTarget) { airKickLockTimer += dt; airKickLocked = airKickLockTimer >= K.AIR_KICK_TARGET_LOCK_SECONDS; }
                    else { airKickLockTimer = 0f; airKickLocked = false; }
                    bool overchargeDashCharging = IsOverchargeDashCharging();
                    // The warning is sent once per charge.
                    if (chargeTime >= K.OVERCHARGE_WARNING_TIME && !overchargeDashCharging && !overchargeWarningSent) { overchargeWarningSent = true; Emit(EventType.OverchargeWarning); }
                    // Holding too long without a dash charge explodes: charge, last punch strength
                    // and instant charge are lost and charging stays blocked until release.
                    if (chargeTime >= K.OVERCHARGE_TIME && !overchargeDashCharging)
                    {
                        ClearNormalPunchCharge(); lastPunchStrength = 0f; ClearSelfParryInstantCharge(); suppressChargeUntilRelease = true; Emit(EventType.OverchargeExplode);
                    }
                }
                return;
            }
            // Release is only handled when neither the grab button nor a grab lunge is active;
            // otherwise the charge is kept.
            if (!input.grabbing && !isGrabbing)
            {
                // A release below K.MIN_RELEASE_CHARGE or during the punch cooldown throws the
                // charge away without any punch, because the clear below always runs.
                if (charge > K.MIN_RELEASE_CHARGE && punchCooldown <= 0f)
                {
                    // This flag starts a dive: full charge, airborne enough and looking down at or
                    // below K.DIVE_STRAIGHT_DOWN_PITCH.
                    bool rocket = IsAirborneForFullChargePunch() && input.pitch <= K.DIVE_STRAIGHT_DOWN_PITCH && charge >= 1f && !isLimp;
                    // A full charge aimed upward is kept for the rocket launch in Punch; otherwise
                    // a ready dash charge becomes a dash. If StartOverchargeDash fails, the
                    // release falls through to a normal Punch.
                    bool overchargeDash = !(charge >= 1f && input.pitch > K.ROCKET_PUNCH_LOOK_UP_PITCH) && CanReleaseOverchargeDash();
                    bool usedSpecial = false;
                    if (rocket)
                    {
                        // The dive starts from at least K.DIVE_MIN_INITIAL_SPEED, and faster if
                        // the body is already moving faster in any direction.
                        rocketPunchInitialSpeed = Math.Max(K.DIVE_MIN_INITIAL_SPEED, vel.Length());
                        isRocketPunchAscending = false; rocketPunchAscentCharge = 0f; rocketPunchAscentTimer = 0f;
                        isRocketPunchDiving = true; inRocketPunchFlight = false; rocketPunchCharge = charge;
                        rocketPunchDiveTimer = 0f; rocketPunchStartZ = env.position.z; rocketPunchDiveSpeed = DiveSpeedAtTime(0f); rocketPunchHorizontalBoostActive = false;
                        // The cosine of the pitch measures how far the look direction is from
                        // straight down. Above 0.3 a horizontal boost is added. Example: charge 1
                        // gives 50, at cosine 0.5 that is 25, which beats a current horizontal
                        // speed of 10, and times 1.4 gives 35 along the facing, stored and
                        // reapplied every dive tick.
                        float vertical = FMath.Cos(input.pitch);
                        if (vertical > 0.3f)
                        {
                            float horizontalSpeed = 20f + charge * 30f;
                            float preservedHorizontalSpeed = Math.Max(FMath.Hypot(vel.x, vel.y), horizontalSpeed * vertical);
                            var direction = FMath.YawForward(input.yaw);
                            rocketPunchHorizontalBoostActive = true;
                            rocketPunchBoostVel = new Vec3(direction.x * preservedHorizontalSpeed * 1.4f, direction.y * preservedHorizontalSpeed * 1.4f, 0f);
                            vel.x = rocketPunchBoostVel.x; vel.y = rocketPunchBoostVel.y;
                        }
                        vel.z = -rocketPunchDiveSpeed;
                        StopLandingSlide();
                        Emit(EventType.DiveStart, charge, 0f, false, 0);
                    }
                    else if (overchargeDash && StartOverchargeDash())
                        usedSpecial = true;
                    else
                    {
                        ClearSelfParryInstantCharge();
                        Punch();
                    }
                    // Specials use up the instant charge too; a normal punch already cleared it
                    // before Punch.
                    if (usedSpecial || isRocketPunchDiving) ClearSelfParryInstantCharge();
                    // Every counted release sets the normal punch cooldown, whichever path it
                    // took.
                    punchCooldown = K.PUNCH_COOLDOWN_DURATION;
                }
                ClearNormalPunchCharge();
            }
        }

        /// <summary>
        /// Releases a charged or tap punch and chooses what else it does from charge and pitch. A
        /// full charge aimed upward launches a rocket if one is still available; a full charge in
        /// the air, aimed level, becomes an air kick and returns before any PunchThrown event. A
        /// long charge of at least 0.6 strength adds a critical dash when neither of those applies,
        /// and a full charge aimed down while grounded adds a punch hop.
        /// </summary>
        void Punch()
        {
            const float groundPunchHopSpeedScale = 1.06f;
            lastPunchStrength = charge; lastChargeTime = chargeTime; lastPunchSprintTimer = sprintChargeTimer;
            float strength = lastPunchStrength; float pitch = input.pitch;
            bool fullCharge = strength >= 1f;
            bool upward = pitch > K.ROCKET_PUNCH_LOOK_UP_PITCH;
            bool downward = pitch <= K.DIVE_STRAIGHT_DOWN_PITCH;
            bool rocketAvailable = !hasUsedRocketPunchInAir;
            bool airborne = IsAirborneForFullChargePunch();
            bool launchRocket = fullCharge && upward;
            bool launchAirKick = fullCharge && airborne && !upward && !downward && !isAirKickDashing;
            // Critical needs both charge time of at least K.CRITICAL_FIST_CHARGE_TIME and strength
            // of at least 0.6.
            bool launchedSpecial = lastChargeTime >= K.CRITICAL_FIST_CHARGE_TIME && strength >= 0.6f;
            // An upward full charge skips the critical dash even when the rocket is already used.
            bool launchedCriticalDash = launchedSpecial && !launchRocket && !launchAirKick;
            var direction = FMath.YawForward(input.yaw);
            if (launchedCriticalDash)
                StartCriticalDash(direction, K.CRITICAL_DASH_SPEED, K.CRITICAL_DASH_DURATION);
            bool launchedRocket = false;
            if (launchRocket && rocketAvailable)
            {
                // Vertical launch is launch speed times the sine of the pitch, and the horizontal
                // speed at launch becomes the floor that UpdateRocketFlightControl keeps during
                // flight.
                float launchSpeed = K.ROCKET_PUNCH_BASE_LAUNCH + strength * K.ROCKET_PUNCH_CHARGE_LAUNCH;
                StopLandingSlide();
                rocketPunchLaunchSpeed = FMath.Hypot(vel.x, vel.y);
                vel.z = launchSpeed * FMath.Sin(input.pitch);
                isRocketPunchAscending = true; rocketPunchAscentCharge = strength; rocketPunchAscentTimer = 0f;
                hasUsedRocketPunchInAir = true; inRocketPunchFlight = true; momentumOnlyFlight = false;
                // The 0.34 s takeoff grace keeps ground support from cancelling the launch on its
                // first ticks.
                takeoffGraceTimer = 0.34f;
                launchedRocket = true; Emit(EventType.RocketPunchLaunch, strength, 0f, false, 0);
            }
            if (launchAirKick)
            {
                StartAirKickDash(FMath.AimDirection(input.yaw, input.pitch), strength, vel); return;
            }
            {
                var e = EmitEvent(EventType.PunchThrown);
                e.strength = strength; e.value = lastChargeTime; e.critical = launchedSpecial;
                e.flag = pitch > K.PLAYER_UPPERCUT_MIN_PITCH && strength >= K.PLAYER_UPPERCUT_MIN_CHARGE;
                e.direction = FMath.AimDirection(input.yaw, input.pitch);
                // Kind order: rocket, then critical dash, then normal, and a tap only when
                // strength is at most 0.18100001 with zero charge time, which matches the charge
                // ConsumeQueuedTapPunch sets up.
                e.kind = launchedRocket ? Event.PUNCH_ROCKET : (launchedCriticalDash ? Event.PUNCH_CRITICAL_DASH : ((strength > 0.18100001f || lastChargeTime != 0f) ? Event.PUNCH_NORMAL : Event.PUNCH_TAP));
            }
            // A full charge aimed down (pitch at or below −0.5) while grounded within 0.12 s hops
            // forward. Speed is 1.06 × current + 1, so 10 gives 11.6. With stick input the stick
            // sets the direction and the speed is at least the sprint speed at release; with no
            // stick and near rest there is no horizontal speed.
            if (strength >= 1f && pitch <= -0.5f && IsGroundedForAction(0.12f) && !launchedRocket)
            {
                float currentHorizontal = FMath.Hypot(vel.x, vel.y);
                float launchSpeed = currentHorizontal * groundPunchHopSpeedScale + 1f;
                float inputLength = FMath.Hypot(input.moveX, input.moveY);
                Vec3 directionForVelocity = currentHorizontal > 0.1f ? new Vec3(vel.x / currentHorizontal, vel.y / currentHorizontal, 0f) : direction;
                if (inputLength > 0.01f)
                {
                    Vec3 rightDirection = FMath.YawRight(input.yaw);
                    directionForVelocity = new Vec3(input.moveX * rightDirection.x + input.moveY * direction.x, input.moveX * rightDirection.y + input.moveY * direction.y, 0f).Normalized();
                    launchSpeed = Math.Max(launchSpeed, walkSpeed * (K.CHARGE_SPRINT_MULTIPLIER + lastPunchSprintTimer / K.SPRINT_RAMP_TIME));
                }
                else if (currentHorizontal <= 0.1f) launchSpeed = 0f;
                vel.x = directionForVelocity.x * launchSpeed;
                vel.y = directionForVelocity.y * launchSpeed;
                vel.z = Math.Max(vel.z, K.GROUND_PUNCH_HOP_PUNCH_LAUNCH);
                StopLandingSlide();
                // The knockback timer keeps the walking controller off during the hop, and the
                // instant charge lets the next punch fire at full charge.
                knockbackTimer = Math.Max(knockbackTimer, K.GROUND_PUNCH_HOP_KNOCKBACK);
                BeginGroundPunchHop(launchSpeed);
                GrantInstantPunchCharge();
                Emit(EventType.GroundPunchHop, strength, 0f, false, 0);
            }
        }

        /// <summary>
        /// Pushes the body opposite its facing by strength × K.WALL_PUNCH_RECOIL_IMPULSE /
        /// K.RAGDOLL_MASS and blocks walking for 0.12 + 0.18 × strength seconds, so strength 1
        /// gives 0.3 s.
        /// </summary>
        public void ApplyWallPunchRecoil(float strength)
        {
            var forward = FMath.YawForward(input.yaw);
            float resistedRecoilSpeed = strength * K.WALL_PUNCH_RECOIL_IMPULSE / K.RAGDOLL_MASS;
            vel.x -= forward.x * resistedRecoilSpeed; vel.y -= forward.y * resistedRecoilSpeed;
            knockbackTimer = Math.Max(knockbackTimer, 0.12f + 0.18f * strength);
        }

        /// <summary>
        /// Ignored entirely while invulnerable. Otherwise the charge and instant charge are lost,
        /// the impulse is added, and knockback lasts between 25 % and 100 % of
        /// K.KNOCKBACK_DURATION: strength 0 gives 0.25, 0.5 gives 0.625, 1 or more gives full. Any
        /// grab ends with cooldown.
        /// </summary>
        public void OnHitByAttack(float strength, Vec3 impulseVelocity)
        {
            const float minimumKnockbackFraction = 0.25f;
            if (IsInvulnerable()) return;
            ClearNormalPunchCharge(); ClearSelfParryInstantCharge(); vel.AddLocal(impulseVelocity);
            knockbackTimer = Math.Max(knockbackTimer, K.KNOCKBACK_DURATION * (minimumKnockbackFraction + (1f - minimumKnockbackFraction) * FMath.Clamp01(strength)));
            if (isGrabbing || isHoldingGrabbed) EndGrab(true);
        }
        /// <summary>
        /// Sets only horizontal velocity and keeps the longer of the current and new dash timers.
        /// </summary>
        void StartCriticalDash(Vec3 forward, float speed, float duration)
        {
            criticalDashTimer = Math.Max(criticalDashTimer, duration); vel.x = forward.x * speed; vel.y = forward.y * speed;
        }

        /// <summary>
        /// Re-checks eligibility, then launches along the facing at the speed set by charge time,
        /// with vertical speed clamped to ±2. The event carries the speed, direction and tuning
        /// progress.
        /// </summary>
        bool StartOverchargeDash()
        {
            if (!CanReleaseOverchargeDash()) return false;
            var direction = FMath.YawForward(input.yaw);
            isOverchargeDashing = true; overchargeDashMegaBoostActive = false; overchargeDashMegaBoostInputTime = 0f; overchargeDashMegaBoostInputConsumed = false; overchargeDashImpactParryTimer = 0f;
            overchargeDashDir = direction.Copy();
            overchargeDashLaunchChargeTime = Math.Max(0f, chargeTime);
            overchargeDashSpeed = RailingTravelSpeed(overchargeDashLaunchChargeTime);
            vel.x = direction.x * overchargeDashSpeed; vel.y = direction.y * overchargeDashSpeed; vel.z = FMath.Clamp(vel.z, -2f, 2f);
            StopLandingSlide();
            var e = EmitEvent(EventType.RailingStart);
            e.value = overchargeDashSpeed;
            e.direction = direction.Copy();
            e.strength = RailingTuningProgress(overchargeDashLaunchChargeTime);
            return true;
        }

        /// <summary>
        /// With intoSlide, a grounded stop tries to turn the dash velocity into a slide, and an
        /// airborne stop keeps momentum until landing, where a slide candidate is queued.
        /// </summary>
        void StopOverchargeDash(bool intoSlide)
        {
            if (!isOverchargeDashing) return;
            isOverchargeDashing = false; overchargeDashMegaBoostActive = false; Emit(EventType.RailingStop);
            if (intoSlide)
            {
                if (grounded) { if (!StartLandingSlideFromHorizontalVelocity(vel.x, vel.y)) landingSlideCandidate = false; }
                else dashCancelMomentumActive = true;
            }
        }

        /// <summary>
        /// A flattening hit leaves the dash running; any other hit keeps
        /// K.RAILING_PLAYER_HIT_MOMENTUM_RETENTION of the speed and ends the dash into a slide or
        /// carried momentum.
        /// </summary>
        public void OnRailingHit(bool flatten)
        {
            if (!isOverchargeDashing || flatten) return;
            overchargeDashSpeed *= K.RAILING_PLAYER_HIT_MOMENTUM_RETENTION; vel.x = overchargeDashDir.x * overchargeDashSpeed; vel.y = overchargeDashDir.y * overchargeDashSpeed;
            StopOverchargeDash(true);
        }

        /// <summary>
        /// Eases from entry speed to peak speed over K.AIR_KICK_DASH_RAMP_TIME, then falls linearly
        /// by the peak speed every 1.85 s, and is 0 from K.AIR_KICK_DASH_STOP_TIME onward. Example:
        /// peak 30 gives 15 at 0.925 s past the ramp if the stop time is not reached yet. A speed
        /// at or below 0.01 ends the dash in UpdateSpecialMoves.
        /// </summary>
        float AirKickDashSpeedAtTime(float time)
        {
            const float dashDecelerationSeconds = 1.85f;
            float entrySpeed = airKickDashInitialSpeed * K.AIR_KICK_DASH_START_SPEED_MULTIPLIER;
            float peakSpeed = airKickDashInitialSpeed * K.AIR_KICK_DASH_MAX_SPEED_MULTIPLIER;
            if (time <= K.AIR_KICK_DASH_RAMP_TIME)
                return entrySpeed + (peakSpeed - entrySpeed) * FMath.Smoothstep01(time / K.AIR_KICK_DASH_RAMP_TIME);
            if (time >= K.AIR_KICK_DASH_STOP_TIME) return 0f;
            float elapsedDecay = time - K.AIR_KICK_DASH_RAMP_TIME;
            float progress = elapsedDecay / dashDecelerationSeconds;
            return peakSpeed * (1f - progress);
        }

        /// <summary>
        /// Impact scale grows with how far into the dash the kick is, taking the larger of the
        /// ramp-time fraction and the speed fraction, plus a bonus for momentum carried in.
        /// Example: movement 1 and no carried momentum gives K.AIR_KICK_DASH_MIN_IMPACT_SCALE +
        /// 1.25.
        /// </summary>
        public float AirKickImpactScale()
        {
            const float timeImpactGain = 1.25f;
            float entrySpeed = airKickDashInitialSpeed * K.AIR_KICK_DASH_START_SPEED_MULTIPLIER;
            float peakSpeed = airKickDashInitialSpeed * K.AIR_KICK_DASH_MAX_SPEED_MULTIPLIER;
            float speedFraction = FMath.Clamp01((airKickDashSpeed - entrySpeed) / Math.Max(0.001f, peakSpeed - entrySpeed));
            float rampFraction = FMath.Smoothstep01(airKickDashTimer / K.AIR_KICK_DASH_RAMP_TIME);
            float movement = Math.Max(rampFraction, speedFraction);
            return K.AIR_KICK_DASH_MIN_IMPACT_SCALE + timeImpactGain * movement * movement + K.AIR_KICK_DASH_MOMENTUM_IMPACT_BONUS * airKickDashMomentumScale * movement;
        }

        /// <summary>
        /// Starts an air kick along the aim direction using the velocity at release. Momentum scale
        /// rises smoothly from 0 to 1 as the speed carried along the aim goes from the minimum to
        /// the full momentum speed. The initial speed is the largest of the base-plus-bonus
        /// minimum, carried speed over the start multiplier and total speed over the start
        /// multiplier, so the entry speed (initial × start multiplier) is never below the speed the
        /// body already had. Zero-length directions are rejected.
        /// </summary>
        void StartAirKickDash(Vec3 direction, float chargeValue, Vec3 startVelocity)
        {
            if (isLimp || isAirKickDashing) return;
            var normalized = direction.Normalized();
            if (normalized.Length() < 0.5f) return;
            float carriedSpeed = Math.Max(0f, startVelocity.Dot(normalized));
            float totalLaunchSpeed = startVelocity.Length();
            float excessCarrySpeed = Math.Max(0.001f, K.AIR_KICK_DASH_MOMENTUM_FULL_SPEED - K.AIR_KICK_DASH_MOMENTUM_MIN_SPEED);
            float momentumScale = FMath.Smoothstep01((carriedSpeed - K.AIR_KICK_DASH_MOMENTUM_MIN_SPEED) / excessCarrySpeed);
            StopLandingSlide();
            isAirKickDashing = true; dashCancelMomentumActive = false; airKickDashCharge = chargeValue; airKickDashTimer = 0f; airKickDashMomentumScale = momentumScale;
            float directionMinimum = K.AIR_KICK_DASH_BASE_SPEED + K.AIR_KICK_DASH_MOMENTUM_SPEED_BONUS * momentumScale;
            float inheritedLaunchSpeed = Math.Max(directionMinimum, carriedSpeed / K.AIR_KICK_DASH_START_SPEED_MULTIPLIER);
            airKickDashInitialSpeed = Math.Max(inheritedLaunchSpeed, totalLaunchSpeed / K.AIR_KICK_DASH_START_SPEED_MULTIPLIER);
            // Homing is armed only if lock-on already finished during the charge.
            airKickDashSpeed = AirKickDashSpeedAtTime(0f); airKickDir = normalized.Copy(); airKickHomingValid = airKickLocked;
            inRocketPunchFlight = false; isRocketPunchAscending = false; rocketPunchHorizontalBoostActive = false;
            // The dash replaces all three velocity components, including vertical.
            vel = normalized.Mul(airKickDashSpeed);
            var e = EmitEvent(EventType.AirKickStart);
            e.strength = chargeValue; e.direction = normalized.Copy(); e.flag = airKickLocked;
        }

        public void StopAirKickDash()
        {
            if (!isAirKickDashing) return;
            isAirKickDashing = false; airKickHomingValid = false; airKickDashSpeed = 0f; Emit(EventType.AirKickStop);
        }

        /// <summary>
        /// Velocity is left as it was, and the carried-momentum flag keeps the walking controller
        /// from slowing it before landing.
        /// </summary>
        void CancelAirKickDashPreservingMomentum()
        {
            StopAirKickDash(); dashCancelMomentumActive = true;
        }
        public void SetAirKickHomingTarget(bool valid, Vec3 position)
        {
            if (!isAirKickDashing) return;
            // The &= means the host can switch homing off during a dash but never back on.
            airKickHomingValid &= valid; airKickHomingTarget = position.Copy();
        }

        /// <summary>
        /// The part of velocity into the surface is removed and the rest halved. Risk and knockdown
        /// grow with ramp progress: at the start 0.85 and 1.2 s, after the full ramp 1.4 and 2 s.
        /// The risk value becomes the limp duration, and the ragdoll emits no collision damage.
        /// </summary>
        void AirKickWhiff(Vec3 normal)
        {
            const float lightWhiffRisk = 0.85f;
            const float heavyWhiffRisk = 1.4f;
            const float lightKnockdownSeconds = 1.2f;
            const float heavyKnockdownSeconds = 2f;
            float dashTime = FMath.Smoothstep01(airKickDashTimer / K.AIR_KICK_DASH_RAMP_TIME);
            float whiffRiskMultiplier = FMath.Lerp(lightWhiffRisk, heavyWhiffRisk, dashTime);
            StopAirKickDash(); vel = vel.Sub(normal.Mul(vel.Dot(normal))); vel = vel.Mul(0.5f);
            var e = EmitEvent(EventType.AirKickWhiff);
            e.value = whiffRiskMultiplier; e.direction = normal.Copy();
            if (!whiffKnockdowns) return;
            EnterRagdoll(whiffRiskMultiplier, true, FMath.Lerp(lightKnockdownSeconds, heavyKnockdownSeconds, dashTime)); ragdollDamageSuppressed = true;
        }

        /// <summary>
        /// A landed kick bounces back opposite its horizontal direction at 4.5 + 3 × charge and up
        /// at 5.5 + 3.5 × charge, or 0.15 of the prior lift if that is higher; charge 1 gives 7.5
        /// back and 9 up. It restores the rocket, grants instant charge and enters momentum flight
        /// at the bounce speed.
        /// </summary>
        public void OnAirKickHit()
        {
            const float airKickLaunchBase = 4.5f;
            const float airKickLaunchPerCharge = 3f;
            const float airKickLiftBase = 5.5f;
            const float airKickLiftPerCharge = 3.5f;
            if (!isAirKickDashing) return;
            float strength = airKickDashCharge; var normal = airKickDir.Copy(); float preservedLift = vel.z; StopAirKickDash();
            float newSpeed = airKickLaunchBase + airKickLaunchPerCharge * strength;
            float horizontal = FMath.Hypot(normal.x, normal.y);
            if (horizontal > 0.001f) { vel.x = -normal.x / horizontal * newSpeed; vel.y = -normal.y / horizontal * newSpeed; } else { vel.x = vel.y = 0f; }
            vel.z = Math.Max(airKickLiftBase + airKickLiftPerCharge * strength, 0.15f * preservedLift);
            takeoffGraceTimer = 0.34f; StartFlip(); hasUsedRocketPunchInAir = false; GrantInstantPunchCharge();
            BeginMomentumFlight(newSpeed);
        }

        /// <summary>
        /// Dive speed ramps from the start multiple to the max multiple of the initial speed and
        /// keeps rising afterwards.
        /// </summary>
        float DiveSpeedAtTime(float time)
        {
            float startingSpeed = rocketPunchInitialSpeed * K.ROCKET_PUNCH_DIVE_START_SPEED_MULTIPLIER;
            float targetSpeed = rocketPunchInitialSpeed * K.ROCKET_PUNCH_DIVE_MAX_SPEED_MULTIPLIER;
            return UnboundedRampSpeedAtTime(time, startingSpeed, targetSpeed, K.ROCKET_PUNCH_DIVE_RAMP_TIME);
        }

        /// <summary>
        /// Adds charge (clamped to [0.75, 1]), up to 0.25 for speed above the start dive speed, and
        /// up to 0.1 for height dropped, full at 24 units, then clamps to [0.75,
        /// K.ROCKET_PUNCH_DIVE_MAX_IMPACT_INTENSITY]. Example: charge 1, top speed and a 24-unit
        /// drop give 1.35 before the final clamp.
        /// </summary>
        float DiveImpactIntensity(float impactZ, float impactSpeed)
        {
            const float speedIntensityGain = 0.25f;
            const float mapHeightIntensityGain = 0.1f;
            const float heightIntensityReferenceUnits = 24f;
            float startingSpeed = rocketPunchInitialSpeed * K.ROCKET_PUNCH_DIVE_START_SPEED_MULTIPLIER;
            float maximumSpeed = rocketPunchInitialSpeed * K.ROCKET_PUNCH_DIVE_MAX_SPEED_MULTIPLIER;
            float chargeIntensity = FMath.Clamp(rocketPunchCharge, 0.75f, 1f);
            float speedIntensity = FMath.Smoothstep01((impactSpeed - startingSpeed) / Math.Max(0.001f, maximumSpeed - startingSpeed)) * speedIntensityGain;
            float heightIntensity = FMath.Smoothstep01(Math.Max(0f, rocketPunchStartZ - impactZ) / heightIntensityReferenceUnits) * mapHeightIntensityGain;
            return FMath.Clamp(chargeIntensity + speedIntensity + heightIntensity, 0.75f, K.ROCKET_PUNCH_DIVE_MAX_IMPACT_INTENSITY);
        }

        /// <summary>
        /// Intensity uses the faster of actual and ramped dive speed. The dive ends with zero
        /// velocity and waits for the host to call ResolveDiveImpact.
        /// </summary>
        void FinishDive(Vec3 point, bool obstacle)
        {
            float intensity = DiveImpactIntensity(point.z, Math.Max(vel.Length(), rocketPunchDiveSpeed));
            isRocketPunchDiving = false; rocketPunchCharge = 0f; rocketPunchDiveTimer = 0f; rocketPunchDiveSpeed = 0f; rocketPunchHorizontalBoostActive = false; rocketPunchBoostVel = new Vec3();
            hasUsedRocketPunchInAir = false; vel = new Vec3(); awaitingDiveResolution = true;
            var e = EmitEvent(obstacle ? EventType.DiveObstacle : EventType.DiveImpact);
            e.value = intensity; e.position = point.Copy();
        }

        /// <summary>
        /// Acts once per finished dive; a dive that hit nobody ends in a hard-knockdown ragdoll
        /// when whiffKnockdowns is set.
        /// </summary>
        public void ResolveDiveImpact(bool hitAnyone)
        {
            if (!awaitingDiveResolution) return; awaitingDiveResolution = false;
            if (!hitAnyone && whiffKnockdowns) EnterRagdoll(K.DIVE_WHIFF_RAGDOLL_SECONDS, true);
        }

        /// <summary>
        /// Runs each active move in turn; a move ended by one block is skipped by the blocks after
        /// it.
        /// </summary>
        void UpdateSpecialMoves(float dt)
        {
            if (isRocketPunchAscending)
            {
                rocketPunchAscentTimer += dt;
                // Ascent ends once vertical speed stops being positive or after
                // K.ROCKET_PUNCH_ASCENT_MAX_TIME.
                if (vel.z <= 0f || rocketPunchAscentTimer >= K.ROCKET_PUNCH_ASCENT_MAX_TIME) { isRocketPunchAscending = false; rocketPunchAscentCharge = 0f; }
            }
            if (isRocketPunchDiving)
            {
                rocketPunchDiveTimer += dt;
                rocketPunchDiveSpeed = DiveSpeedAtTime(rocketPunchDiveTimer);
                const float groundNormalMinimum = 0.45f;
                // A landing is ground support or a contact whose normal is more than 0.45 up; any
                // other contact counts only after 0.15 s of diving, so a contact already touching
                // at the start does not end it.
                bool contactGround = env.contact && env.contactNormal.z > groundNormalMinimum;
                bool landed = env.groundSupport || contactGround;
                const float minimumAirborneSeconds = 0.15f;
                bool obstacle = !landed && env.contact && rocketPunchDiveTimer > minimumAirborneSeconds;
                if (landed || obstacle)
                {
                    Vec3 normal = landed ? (contactGround ? env.contactNormal : env.groundNormal) : env.contactNormal;
                    Vec3 point = env.contact ? env.contactPoint : env.position;
                    // An active surface parry turns the impact into a rebound; otherwise the dive
                    // finishes there.
                    if (!TrySurfaceParryRebound(normal, true)) FinishDive(point, obstacle);
                }
                else { if (rocketPunchHorizontalBoostActive) { vel.x = rocketPunchBoostVel.x; vel.y = rocketPunchBoostVel.y; } vel.z = -rocketPunchDiveSpeed; }
            }
            if (isPiledriving)
            {
                const float impactGraceSeconds = 0.05f;
                const float impactIntensityBaseline = 0.55f;
                const float impactReferenceSpeed = 32f;
                const float maximumImpactIntensity = 1.15f;
                const float downwardSteeringMinimumPitch = -0.35f;
                piledriverTimer += dt;
                // Piledriver speed ramps from min to max travel speed and keeps growing past the
                // ramp.
                float pileSpeed = UnboundedRampSpeedAtTime(piledriverTimer, K.PLAYER_GRAB_PILEDRIVER_TRAVEL_MIN_SPEED,
                    K.PLAYER_GRAB_PILEDRIVER_TRAVEL_MAX_SPEED, K.PLAYER_GRAB_PILEDRIVER_TRAVEL_RAMP_TIME);
                // After a 0.05 s grace, any support or contact ends it with intensity 0.55 + speed
                // / 32, capped at 1.15; speed 16 gives 1.05.
                if ((env.groundSupport || env.contact) && piledriverTimer > impactGraceSeconds)
                {
                    isPiledriving = false; vel = new Vec3(); grabCooldown = K.PLAYER_GRAB_COOLDOWN;
                    var e = EmitEvent(EventType.PiledriverImpact);
                    e.value = Math.Min(maximumImpactIntensity, impactIntensityBaseline + pileSpeed / impactReferenceSpeed);
                    e.position = (env.contact ? env.contactPoint : env.position).Copy();
                }
                else { var direction = FMath.AimDirection(input.yaw, input.pitch); if (direction.z > downwardSteeringMinimumPitch) { direction.z = downwardSteeringMinimumPitch; direction = direction.Normalized(); } vel = direction.Mul(pileSpeed); }
            }
            if (isAirKickDashing)
            {
                const float dashTimeoutSeconds = 10f;
                airKickDashTimer += dt;
                airKickDashSpeed = AirKickDashSpeedAtTime(airKickDashTimer);
                if (airKickHomingValid)
                {
                    // Homing turns the direction toward the target by about
                    // K.AIR_KICK_HOMING_TURN_RATE × dt radians per tick, using a blend of dt-rate
                    // over the remaining angle; a target beyond K.AIR_KICK_HOMING_MAX_OFF_AXIS
                    // drops homing for good.
                    var toward = airKickHomingTarget.Sub(env.position).Normalized();
                    float angle = FMath.Acos(FMath.Clamp(toward.Dot(airKickDir), -1f, 1f));
                    if (angle > K.AIR_KICK_HOMING_MAX_OFF_AXIS) airKickHomingValid = false;
                    else if (angle > 0.0001f)
                    {
                        float blend = Math.Min(1f, K.AIR_KICK_HOMING_TURN_RATE * dt / angle);
                        airKickDir = airKickDir.Mul(1f - blend).Add(toward.Mul(blend)).Normalized();
                    }
                }
                // Impacts sort by surface: walls need a minimum approach speed, slopes a separate
                // minimum, and floors both the arm time and their own minimum approach speed.
                bool ended = false; bool supportLost = airKickDashTimer >= K.AIR_KICK_DASH_LANDING_WHIFF_ARM_TIME && env.groundSupport;
                if (env.contact || supportLost)
                {
                    Vec3 normal = env.contact ? env.contactNormal : env.groundNormal; float normalSpeed = -vel.Dot(normal);
                    bool resolveImpact = normal.z <= K.AIR_KICK_DASH_WALL_WHIFF_MAX_NORMAL_UP
                        ? normalSpeed >= K.AIR_KICK_DASH_WALL_WHIFF_MIN_APPROACH_SPEED
                        : (normal.z < K.AIR_KICK_DASH_LANDING_MIN_NORMAL_UP
                            ? normalSpeed >= K.AIR_KICK_DASH_SLOPE_WHIFF_MIN_APPROACH_SPEED
                            : airKickDashTimer >= K.AIR_KICK_DASH_LANDING_WHIFF_ARM_TIME && normalSpeed >= K.AIR_KICK_DASH_LANDING_WHIFF_MIN_APPROACH_SPEED);
                    // A hard enough impact rebounds if a surface parry is active and otherwise
                    // whiffs.
                    if (resolveImpact) { if (!TrySurfaceParryRebound(normal, false)) AirKickWhiff(normal); ended = true; }
                    else if (supportLost && normal.z >= K.AIR_KICK_DASH_LANDING_MIN_NORMAL_UP) { StopAirKickDash(); ended = true; }
                }
                if (!ended && isAirKickDashing)
                {
                    // During the ramp the dash sets full 3D velocity; after it only horizontal
                    // speed is set, so gravity bends the path. It ends after 10 s or when speed
                    // reaches zero.
                    if (airKickDashTimer > dashTimeoutSeconds || airKickDashSpeed <= 0.01f) StopAirKickDash();
                    else if (airKickDashTimer <= K.AIR_KICK_DASH_RAMP_TIME) vel = airKickDir.Mul(airKickDashSpeed);
                    else { vel.x = airKickDir.x * airKickDashSpeed; vel.y = airKickDir.y * airKickDashSpeed; }
                }
            }
            if (isOverchargeDashing)
            {
                const float megaBoostSpeedMultiplier = 2f;
                // Holding parry alone for K.OVERCHARGE_DASH_MEGA_BOOST_HOLD seconds doubles the
                // dash speed once per dash; releasing parry restarts the hold.
                if (input.parrying && !input.charging && !input.grabbing && !overchargeDashMegaBoostInputConsumed)
                {
                    overchargeDashMegaBoostInputTime += dt;
                    if (overchargeDashMegaBoostInputTime >= K.OVERCHARGE_DASH_MEGA_BOOST_HOLD)
                    {
                        overchargeDashMegaBoostInputConsumed = true; overchargeDashMegaBoostActive = true; overchargeDashSpeed *= megaBoostSpeedMultiplier;
                        Emit(EventType.RailingMegaBoost, 0f, overchargeDashSpeed, false, 0);
                    }
                }
                else if (!input.parrying) overchargeDashMegaBoostInputTime = 0f;
                // A fresh parry press opens a wall-parry window as long as a surface parry window.
                if (input.parrying && !previousParryInput) overchargeDashImpactParryTimer = K.SURFACE_PARRY_WINDOW;
                if (!overchargeDashMegaBoostActive)
                {
                    // Directions are built as (sin yaw, cos yaw), so Atan2(x, y) gives back the
                    // yaw.
                    float currentYaw = FMath.Atan2(overchargeDashDir.x, overchargeDashDir.y);
                    float yawDelta = FMath.WrapAngle(input.yaw - currentYaw);
                    float speedSpan = Math.Max(0.001f, K.RAILING_MAX_TRAVEL_SPEED - K.RAILING_MIN_TRAVEL_SPEED);
                    float speedProgress = FMath.Clamp01((overchargeDashSpeed - K.RAILING_MIN_TRAVEL_SPEED) / speedSpan);
                    // Turning slows as speed rises, from the max turn rate at minimum travel speed
                    // to the min turn rate at maximum; a mega boost locks the heading.
                    float turnRate = FMath.Lerp(K.OVERCHARGE_DASH_MAX_TURN_RATE, K.OVERCHARGE_DASH_MIN_TURN_RATE, speedProgress);
                    float maxTurn = Math.Max(0f, turnRate * dt);
                    float newYaw = currentYaw + FMath.Clamp(yawDelta, -maxTurn, maxTurn);
                    overchargeDashDir = new Vec3(FMath.Sin(newYaw), FMath.Cos(newYaw), 0f);
                }
                // A wall hit needs a contact that is not floor-like and a heading into it beyond
                // −0.05.
                if (env.contact && env.contactNormal.z <= 0.7f && overchargeDashDir.Dot(env.contactNormal) < -0.05f)
                {
                    var wallNormal = new Vec3(env.contactNormal.x, env.contactNormal.y, 0f); wallNormal = wallNormal.Normalized();
                    // Inside the parry window the dash reverses and doubles its current speed,
                    // even if already boosted, and counts as a surface parry success.
                    if (overchargeDashImpactParryTimer > 0f)
                    {
                        overchargeDashImpactParryTimer = 0f;
                        overchargeDashDir = overchargeDashDir.Neg();
                        overchargeDashSpeed *= megaBoostSpeedMultiplier; overchargeDashMegaBoostActive = true; overchargeDashMegaBoostInputConsumed = true;
                        parryCooldown = 0f; GrantInstantPunchCharge(); Emit(EventType.ParrySuccess, 0f, 0f, false, Event.PARRY_SURFACE);
                        Emit(EventType.RailingMegaBoost, 0f, overchargeDashSpeed, false, 0);
                    }
                    else
                    {
                        bool wasMegaBoosted = overchargeDashMegaBoostActive;
                        var incoming = overchargeDashDir.Copy();
                        // Without a parry the heading is mirrored off the horizontal wall normal,
                        // speed is scaled and clamped to the bounce range, the dash ends with
                        // knockback and a RailingBounce event at the contact point.
                        var reflected = incoming.Sub(wallNormal.Mul(2f * incoming.Dot(wallNormal))).Normalized();
                        float reverseSpeed = FMath.Clamp(overchargeDashSpeed * K.OVERCHARGE_DASH_BOUNCE_SPEED_SCALE, K.OVERCHARGE_DASH_BOUNCE_MIN_SPEED, K.OVERCHARGE_DASH_BOUNCE_MAX_SPEED);
                        float bounceProgress = RailingTuningProgress(overchargeDashLaunchChargeTime);
                        StopOverchargeDash(false);
                        vel = new Vec3(reflected.x * reverseSpeed, reflected.y * reverseSpeed, 0f);
                        knockbackTimer = Math.Max(knockbackTimer, K.OVERCHARGE_DASH_BOUNCE_KNOCKBACK);
                        var e = EmitEvent(EventType.RailingBounce); e.value = reverseSpeed; e.flag = wasMegaBoosted; e.strength = bounceProgress;
                        e.position = env.contactPoint.Copy(); e.direction = wallNormal.Copy();
                    }
                }
                // Only a dash still running after the wall check sets its velocity, with vertical
                // speed clamped to ±K.OVERCHARGE_DASH_MAX_VERTICAL.
                if (isOverchargeDashing) { vel.x = overchargeDashDir.x * overchargeDashSpeed; vel.y = overchargeDashDir.y * overchargeDashSpeed; vel.z = FMath.Clamp(vel.z, -K.OVERCHARGE_DASH_MAX_VERTICAL, K.OVERCHARGE_DASH_MAX_VERTICAL); }
            }
        }

        bool CanStartStandingParry() { return parryCooldown <= 0f && !isParrying && !isLimp && !isGrabbing && !isHoldingGrabbed && !isPiledriving && !isOverchargeDashing; }
        /// <summary>
        /// Dives and air kicks always allow a surface parry; otherwise it needs height, no ground
        /// within 0.12 s, or vertical speed above 2.
        /// </summary>
        bool CanStartSurfaceParry()
        {
            const float airborneDurationMinimum = 0.12f;
            const float afterTakeoffVerticalSpeed = 2f;
            if (parryCooldown > 0f || isParrying || isLimp || isGrabbing || isHoldingGrabbed || isPiledriving || isOverchargeDashing) return false;
            if (isRocketPunchDiving || isAirKickDashing) return true;
            return IsAirborneForFullChargePunch() || !IsGroundedForAction(airborneDurationMinimum) || Math.Abs(vel.z) > afterTakeoffVerticalSpeed;
        }

        /// <summary>
        /// Public so the host can report hits it detects. It clears cooldown and endlag so another
        /// parry can start at once, closes the midair window and grants instant charge; success
        /// counts toward the window only while one is open.
        /// </summary>
        public void MarkParrySuccessful(int parryKind)
        {
            if (isParrying && parryTimer > 0f) parrySucceededThisWindow = true;
            parryCooldown = 0f; parryEndlag = 0f; midairParryWindowTimer = 0f; GrantInstantPunchCharge(); Emit(EventType.ParrySuccess, 0f, 0f, false, parryKind);
        }

        public bool LastSurfaceParryFloor() { return lastSurfaceParryFloor; }
        /// <summary>
        /// Scales velocity and the stored launch speed together so rocket steering keeps the scaled
        /// speed; a running dash scales as well.
        /// </summary>
        public void ScaleLaunch(float factor) { vel = vel.Mul(factor); rocketPunchLaunchSpeed *= factor; if (isOverchargeDashing) overchargeDashSpeed *= factor; }

        void BeginMomentumFlight(float horizontalSpeed) { inRocketPunchFlight = true; momentumOnlyFlight = true; rocketPunchLaunchSpeed = horizontalSpeed; }
        void BeginGroundPunchHop(float horizontalSpeed)
        {
            BeginMomentumFlight(horizontalSpeed); takeoffGraceTimer = K.GROUND_PUNCH_HOP_TAKEOFF_GRACE;
        }
        void StartFlip()
        {
            flipTimer = K.PLAYER_ACROBATIC_FLIP_DURATION; Emit(EventType.Flip);
        }

        /// <summary>
        /// Needs the view pitched down to K.GROUND_PARRY_LOOK_DOWN_PITCH or lower and floor-like
        /// ground under or near the body. Horizontal speed is scaled, vertical speed is raised to
        /// at least the hop launch velocity, and the body enters momentum flight at the resulting
        /// horizontal speed as a ground parry success.
        /// </summary>
        bool TryApplyStandingGroundSelfParryBounce()
        {
            if (input.pitch > K.GROUND_PARRY_LOOK_DOWN_PITCH || isRocketPunchDiving || isAirKickDashing || isLimp) return false;
            if (!(grounded || env.groundSupport || env.groundClearance <= K.GROUND_SUPPORT_CLEARANCE_EPSILON) || env.groundNormal.z < K.SURFACE_PARRY_FLOOR_MIN_NORMAL_UP) return false;
            vel.x *= K.SURFACE_PARRY_FLOOR_HORIZONTAL_SPEED_MULTIPLIER;
            vel.y *= K.SURFACE_PARRY_FLOOR_HORIZONTAL_SPEED_MULTIPLIER;
            vel.z = Math.Max(vel.z, K.GROUND_PUNCH_HOP_LAUNCH_VELOCITY); float launchSpeed = FMath.Hypot(vel.x, vel.y);
            StopLandingSlide(); hasUsedRocketPunchInAir = false; StartFlip(); BeginGroundPunchHop(launchSpeed); MarkParrySuccessful(Event.PARRY_GROUND);
            return true;
        }

        /// <summary>
        /// Turns a contact during an active surface parry into a rebound; returns false and changes
        /// nothing when no surface window is open or the approach is slower than
        /// K.SURFACE_PARRY_MIN_APPROACH_SPEED.
        /// </summary>
        bool TrySurfaceParryRebound(Vec3 normalIn, bool afterDive)
        {
            if (!isParrying || !parryIsSurface || parryTimer <= 0f) return false;
            // After a dive the approach uses at least the ramped dive speed downward, since
            // contact may already have cut vel.z.
            var normal = normalIn.Copy(); var startingVelocity = afterDive ? new Vec3(vel.x, vel.y, -Math.Max(rocketPunchDiveSpeed, -vel.z)) : vel.Copy();
            float approach = -startingVelocity.Dot(normal);
            if (approach < K.SURFACE_PARRY_MIN_APPROACH_SPEED) return false;
            bool reverseAirKick = isAirKickDashing;
            bool reverseSurface = reverseAirKick || afterDive;
            // Floors launch upward; other surfaces mirror the velocity.
            bool floorPropulsion = normal.z > K.SURFACE_PARRY_FLOOR_MIN_NORMAL_UP;
            Vec3 reboundVelocity = new Vec3();
            if (floorPropulsion)
            {
                reboundVelocity.x = startingVelocity.x * K.SURFACE_PARRY_FLOOR_HORIZONTAL_SPEED_MULTIPLIER;
                reboundVelocity.y = startingVelocity.y * K.SURFACE_PARRY_FLOOR_HORIZONTAL_SPEED_MULTIPLIER;
                reboundVelocity.z = K.SURFACE_PARRY_FLOOR_MIN_UPWARD_VELOCITY;
                if (afterDive)
                {
                    float fallDistance = Math.Max(0f, rocketPunchStartZ - env.position.z);
                    // After a dive the floor rebound rises at least half the speed of a free fall
                    // from the dive start height: with gravity −20 and a 10-unit drop, √(2 × 20 ×
                    // 10) = 20, so 10.
                    reboundVelocity.z = Math.Max(reboundVelocity.z, 0.5f * FMath.Sqrt(2f * Math.Abs(env.gravity) * fallDistance));
                }
            }
            else
            {
                float surfaceEntryScale = reverseAirKick ? K.AIR_KICK_SURFACE_PARRY_REBOUND_MULTIPLIER : K.SURFACE_PARRY_REBOUND_MULTIPLIER;
                // Walls mirror the velocity, scale it, cap its length, cap horizontal speed after
                // an air kick, and raise vertical speed to a minimum; after a dive or kick
                // vertical speed is also capped.
                reboundVelocity = startingVelocity.Sub(normal.Mul(2f * startingVelocity.Dot(normal))).Mul(surfaceEntryScale);
                float reboundSpeed = reboundVelocity.Length();
                if (reboundSpeed > K.SURFACE_PARRY_MAX_REBOUND_SPEED) reboundVelocity = reboundVelocity.Mul(K.SURFACE_PARRY_MAX_REBOUND_SPEED / reboundSpeed);
                if (reverseAirKick)
                {
                    float resultingHorizontalSpeed = FMath.Hypot(reboundVelocity.x, reboundVelocity.y);
                    if (resultingHorizontalSpeed > K.AIR_KICK_SURFACE_PARRY_MAX_HORIZONTAL_SPEED)
                    {
                        float reboundScale = K.AIR_KICK_SURFACE_PARRY_MAX_HORIZONTAL_SPEED / resultingHorizontalSpeed;
                        reboundVelocity.x *= reboundScale;
                        reboundVelocity.y *= reboundScale;
                    }
                }
                reboundVelocity.z = Math.Max(reboundVelocity.z, K.SURFACE_PARRY_MIN_UPWARD_VELOCITY);
                if (reverseSurface) reboundVelocity.z = Math.Min(reboundVelocity.z, K.SURFACE_PARRY_SPECIAL_WALL_MAX_UPWARD_VELOCITY);
            }
            if (isAirKickDashing) StopAirKickDash();
            if (isRocketPunchDiving) { isRocketPunchDiving = false; rocketPunchDiveTimer = 0f; rocketPunchDiveSpeed = 0f; rocketPunchHorizontalBoostActive = false; }
            isRocketPunchAscending = false; StopLandingSlide(); vel = reboundVelocity; knockbackTimer = Math.Max(knockbackTimer, K.SURFACE_PARRY_KNOCKBACK);
            // Every rebound restores the rocket, flips the body and enters momentum flight at the
            // rebound's horizontal speed.
            hasUsedRocketPunchInAir = false; takeoffGraceTimer = K.GROUND_PUNCH_HOP_TAKEOFF_GRACE; StartFlip(); BeginMomentumFlight(FMath.Hypot(reboundVelocity.x, reboundVelocity.y)); lastSurfaceParryFloor = floorPropulsion;
            MarkParrySuccessful(Event.PARRY_SURFACE);
            return true;
        }

        void UpdateParryInput(float dt)
        {
            bool pressed = input.parrying && !previousParryInput;
            // With a late window set, each airborne contact outside a parry records the velocity
            // and normal, so a press within parryLateWindow can still rebound.
            if (parryLateWindow > 0f && !isParrying && env.contact && !isLimp && !isOverchargeDashing && !grounded) { lateSurfaceTimer = parryLateWindow; lateSurfaceVel = vel.Copy(); lateSurfaceNormal = env.contactNormal.Copy(); }
            if (isParrying)
            {
                // An active surface parry checks every contact each tick except during dives and
                // kicks, which test it in their own impact code.
                if (parryIsSurface && env.contact && !isRocketPunchDiving && !isAirKickDashing)
                    TrySurfaceParryRebound(env.contactNormal, false);
                parryTimer -= dt;
                if (parryTimer <= 0f)
                {
                    isParrying = false; parryTimer = 0f;
                    // Only a standing parry that ended without success gets endlag.
                    if (!parrySucceededThisWindow && !parryIsSurface) { parryEndlag = K.PARRY_ENDLAG_DURATION; Emit(EventType.ParryEndlag); }
                }
            }
            if (!pressed || input.grabbing || isGrabbing || isOverchargeDashing) return;
            // A recent recorded contact allows a surface parry even when the usual surface
            // conditions fail, as long as cooldown and ragdoll allow.
            if (CanStartSurfaceParry() || (lateSurfaceTimer > 0f && parryCooldown <= 0f && !isParrying && !isLimp))
            {
                isParrying = true; parryIsSurface = true; parryTimer = surfaceParryWindow; parrySucceededThisWindow = false; parryCooldown = K.PARRY_COOLDOWN_DURATION; parryEndlag = 0f;
                Emit(EventType.ParryStart, 0f, 0f, false, Event.PARRY_SURFACE);
                if (lateSurfaceTimer > 0f)
                {
                    lateSurfaceTimer = 0f;
                    // The recorded velocity stands in for the rebound; if it fails the current
                    // velocity is put back.
                    var currentVel = vel;
                    vel = lateSurfaceVel.Copy();
                    if (!TrySurfaceParryRebound(lateSurfaceNormal, false)) vel = currentVel;
                }
            }
            else if (CanStartStandingParry())
            {
                isParrying = true; parryIsSurface = false; parryTimer = K.PARRY_WINDOW; parrySucceededThisWindow = false; parryCooldown = K.PARRY_COOLDOWN_DURATION;
                Emit(EventType.ParryStart, 0f, 0f, false, Event.PARRY_STANDING);
                // A standing parry looking down tries the ground bounce now, and if that fails
                // keeps retrying from UpdateTimers for the buffer time.
                if (input.pitch <= K.GROUND_PARRY_LOOK_DOWN_PITCH && !TryApplyStandingGroundSelfParryBounce()) standingGroundSelfParryBufferTimer = K.STANDING_GROUND_SELF_PARRY_BUFFER;
            }
        }

        /// <summary>
        /// Ends the ascent and adds a fixed push along the given direction; the current velocity is
        /// kept.
        /// </summary>
        public void OnRocketAscentParried(Vec3 away)
        {
            const float parriedAscentPushSpeed = 34.72222f;
            isRocketPunchAscending = false;
            vel.AddLocal(away.Mul(parriedAscentPushSpeed));
        }

        /// <summary>
        /// A grab started during a long enough charge is critical, and that charge is dropped. A
        /// ground lunge adds a small upward hop with 0.15 s of takeoff grace; an air lunge does
        /// not.
        /// </summary>
        void StartGrabLunge()
        {
            grabCritical = chargeTime >= K.CRITICAL_FIST_CHARGE_TIME; ClearNormalPunchCharge();
            isGrabbing = true; grabTimer = K.PLAYER_GRAB_SWIPE_DURATION; grabYaw = input.yaw; grabStartedAirborne = IsAirborneForFullChargePunch(); grabInputBufferTimer = 0f;
            isRocketPunchAscending = false; inRocketPunchFlight = false; StopLandingSlide();
            if (!grabStartedAirborne) { vel.z = Math.Max(vel.z, 0f) + K.PLAYER_GRAB_LUNGE_GROUND_UP; takeoffGraceTimer = 0.15f; }
            Emit(EventType.GrabStart, 0f, 0f, grabStartedAirborne, 0);
        }

        void EndGrab(bool cooldown)
        {
            isGrabbing = false; isHoldingGrabbed = false; grabTimer = 0f; grabHoldTimer = 0f; if (cooldown) grabCooldown = K.PLAYER_GRAB_COOLDOWN;
        }

        /// <summary>
        /// Only a running lunge can catch; a ground catch stops horizontal movement.
        /// </summary>
        public void OnGrabCaught()
        {
            if (!isGrabbing) return;
            isGrabbing = false; isHoldingGrabbed = true; grabHoldTimer = 0f;
            if (!grabStartedAirborne) { vel.x = vel.y = 0f; }
        }

        /// <summary>
        /// Breaking also ends a piledriver, even when no grab was active.
        /// </summary>
        public void OnGrabBroken()
        {
            if (isGrabbing || isHoldingGrabbed) EndGrab(true);
            isPiledriving = false;
        }

        /// <summary>
        /// Throw direction is the aim raised by 0.3 and normalized; critical grabs triple the
        /// speed. An air-started grab thrown while airborne with the pitch at or below the
        /// threshold starts a piledriver instead of a plain throw.
        /// </summary>
        void ThrowGrabbed()
        {
            const float pitchDownThreshold = -1.4707963f;
            const float grabThrowSteeringElevation = 0.3f;
            const float criticalThrowSpeedMultiplier = 3f;
            float launchSpeed = K.PLAYER_GRAB_THROW_FORCE * (grabCritical ? criticalThrowSpeedMultiplier : 1f);
            bool aerialPiledriver = grabStartedAirborne && input.pitch <= pitchDownThreshold && IsAirborneForFullChargePunch();
            isHoldingGrabbed = false; grabHoldTimer = 0f; throwTimer = K.PLAYER_GRAB_THROW_DURATION; grabCooldown = K.PLAYER_GRAB_COOLDOWN;
            var e = EmitEvent(EventType.GrabThrow);
            var throwDirection = FMath.AimDirection(input.yaw, input.pitch); throwDirection.z += grabThrowSteeringElevation;
            e.direction = throwDirection.Normalized();
            e.value = launchSpeed;
            e.critical = grabCritical;
            e.flag = aerialPiledriver;
            if (aerialPiledriver) { isPiledriving = true; piledriverTimer = 0f; }
        }

        /// <summary>
        /// Grab presses are buffered, so a press during cooldown or another move still lunges once
        /// they clear within K.PLAYER_GRAB_INPUT_BUFFER_DURATION.
        /// </summary>
        void UpdateGrab(float dt)
        {
            const float grabSteeringMinimumPitch = -0.6f;
            const float grabSteeringMaximumPitch = 0.9f;
            bool grabPressed = input.grabbing && !previousGrabInput; bool parryPressed = input.parrying && !previousParryInput && !input.grabbing;
            if (grabPressed) grabInputBufferTimer = K.PLAYER_GRAB_INPUT_BUFFER_DURATION;
            if (isPiledriving) return;
            if (isHoldingGrabbed)
            {
                // A hold pins the body on the ground and throws on its own after
                // K.PLAYER_GRAB_HOLD_DURATION.
                grabHoldTimer += dt; if (grounded) { vel.x = vel.y = 0f; }
                if (grabHoldTimer >= K.PLAYER_GRAB_HOLD_DURATION) ThrowGrabbed();
                return;
            }
            if (!isGrabbing && grabInputBufferTimer > 0f && grabCooldown <= 0f && grabSuppressTimer <= 0f && !isParrying && parryEndlag <= 0f && !isOverchargeDashing && !isRocketPunchDiving && !isAirKickDashing && knockbackTimer <= 0f) StartGrabLunge();
            if (isGrabbing)
            {
                // A parry press cancels the lunge, keeping 30 % of horizontal speed and starting
                // the grab cooldown.
                if (parryPressed)
                {
                    vel.x *= 0.3f; vel.y *= 0.3f; EndGrab(true); Emit(EventType.GrabCancel); return;
                }
                grabTimer -= dt;
                // An air lunge follows the aim pitch clamped to [−0.6, 0.9] at the locked yaw; a
                // ground lunge sets only horizontal velocity so its upward hop falls under
                // gravity.
                if (grabStartedAirborne) { var direction = FMath.AimDirection(grabYaw, FMath.Clamp(input.pitch, grabSteeringMinimumPitch, grabSteeringMaximumPitch)); vel = direction.Mul(K.PLAYER_GRAB_LUNGE_SPEED); }
                else { var forward = FMath.YawForward(grabYaw); vel.x = forward.x * K.PLAYER_GRAB_LUNGE_SPEED; vel.y = forward.y * K.PLAYER_GRAB_LUNGE_SPEED; }
                if (grabTimer <= 0f) { EndGrab(true); Emit(EventType.GrabMiss); }
            }
        }

        public void EnterRagdoll(float duration, bool hardKnockdown)
        {
            EnterRagdoll(duration, hardKnockdown, K.HARD_KNOCKDOWN_DURATION);
        }

        /// <summary>
        /// Cancels every move, charge and parry and starts a ragdoll. Getting knocked into a
        /// ragdoll again in the air after escaping a hard knockdown by air tech forces another hard
        /// knockdown. A hard knockdown lasts hardKnockdownSeconds and blocks air tech, midair parry
        /// and recovery.
        /// </summary>
        public void EnterRagdoll(float duration, bool hardKnockdown, float hardKnockdownSeconds)
        {
            bool landingSurvival = airTechFromHardKnockdown && !grounded;
            ClearNormalPunchCharge(); ClearSelfParryInstantCharge(); pendingTapPunchCount = 0;
            if (isAirKickDashing) StopAirKickDash();
            if (isOverchargeDashing) StopOverchargeDash(false);
            if (isGrabbing || isHoldingGrabbed) EndGrab(true);
            isPiledriving = false; isRocketPunchDiving = false; isRocketPunchAscending = false; inRocketPunchFlight = false; dashCancelMomentumActive = false; isParrying = false; parryTimer = 0f; StopLandingSlide();
            bool effectiveHard = hardKnockdown || landingSurvival;
            isLimp = true; limpTimer = duration; ragdollElapsed = 0f; airTechUsed = false; airTechInputLatched = false; midairParryUsedThisRagdoll = false; midairParryWindowTimer = 0f;
            hardKnockdownTimer = effectiveHard ? hardKnockdownSeconds : 0f;
            enteredHardKnockdown = effectiveHard; ragdollDamageSuppressed = false;
            Emit(EventType.Ragdoll, 0f, duration, effectiveHard, 0);
        }

        /// <summary>
        /// Keeps K.AIRTECH_MOMENTUM_RETENTION of velocity, adds a dash along the stick when there
        /// is one, lifts to at least K.AIRTECH_UPWARD_SPEED and ends the ragdoll with
        /// invulnerability, a short grab lockout and takeoff grace.
        /// </summary>
        void ExecuteAirTech(bool hasDirection, float dirX, float dirY)
        {
            vel = vel.Mul(K.AIRTECH_MOMENTUM_RETENTION);
            if (hasDirection) { vel.x += dirX * K.AIRTECH_DASH_SPEED; vel.y += dirY * K.AIRTECH_DASH_SPEED; }
            vel.z = Math.Max(K.AIRTECH_UPWARD_SPEED, vel.z);
            isLimp = false; airTechUsed = true; airTechInputLatched = false; airTechFromHardKnockdown = enteredHardKnockdown; airTechLaunchTimer = K.AIRTECH_LAUNCH_DURATION; airTechInvulnTimer = K.AIRTECH_INVINCIBILITY_DURATION; grabSuppressTimer = K.AIRTECH_GRAB_SUPPRESS_DURATION; takeoffGraceTimer = 0.34f; hardKnockdownTimer = 0f; StartFlip();
            Emit(EventType.AirTech); Emit(EventType.Recover);
        }

        /// <summary>
        /// Runs the ragdoll: midair parry and air tech inputs, collisions with optional damage and
        /// wall bounces, ground friction, gravity and recovery.
        /// </summary>
        void UpdateLimp(float dt)
        {
            ragdollElapsed += dt; limpTimer -= dt;
            bool hardKnockdown = hardKnockdownTimer > 0f;
            // A parry press opens a midair parry window once per ragdoll, not during a hard
            // knockdown. If a wall hit was recorded for a late parry, the body bounces off it at
            // once using the recorded velocity.
            if (input.parrying && !previousParryInput && !hardKnockdown && !midairParryUsedThisRagdoll) { midairParryWindowTimer = midairParryWindow; midairParryUsedThisRagdoll = true;
                if (lateWallTimer > 0f) { lateWallTimer = 0f; midairParryWindowTimer = 0f; vel = lateWallVel.Sub(lateWallNormal.Mul(2f * lateWallVel.Dot(lateWallNormal))); isLimp = false; hardKnockdownTimer = 0f; midairParryInvulnTimer = Math.Max(midairParryInvulnTimer, 0.12f); StartFlip(); BeginMomentumFlight(FMath.Hypot(vel.x, vel.y)); MarkParrySuccessful(Event.PARRY_RAGDOLL_WALL); Emit(EventType.Recover); return; } }
            if (!airTechUsed && !hardKnockdown)
            {
                // A grab press with the stick tilted past 0.1 air techs in that direction at once;
                // without a direction it latches and fires a neutral air tech when grab is
                // released.
                if (input.grabbing)
                {
                    var forward = FMath.YawForward(input.yaw); var right = FMath.YawRight(input.yaw);
                    float mx = input.moveX * right.x + input.moveY * forward.x; float my = input.moveX * right.y + input.moveY * forward.y; float len = FMath.Hypot(mx, my);
                    if (len > 0.1f) { ExecuteAirTech(true, mx / len, my / len); return; }
                    airTechInputLatched = true;
                }
                else if (airTechInputLatched) { ExecuteAirTech(false, 0f, 0f); return; }
            }
            bool groundedNow = env.groundSupport;
            if (env.contact || groundedNow)
            {
                var normal = (env.contact ? env.contactNormal : env.groundNormal).Copy();
                float normalSpeed = vel.Dot(normal);
                if (normalSpeed < 0f)
                {
                    float impact = -normalSpeed; bool backSideWall = normal.z <= 0.7f;
                    // Inside the midair window, a hard enough hit on a surface that is not
                    // floor-like mirrors the velocity and ends the ragdoll.
                    if (midairParryWindowTimer > 0f && backSideWall && impact >= K.MIDAIR_PARRY_MIN_VELOCITY) { vel = vel.Sub(normal.Mul(2f * normalSpeed)); isLimp = false; hardKnockdownTimer = 0f; midairParryInvulnTimer = Math.Max(midairParryInvulnTimer, 0.12f); StartFlip(); BeginMomentumFlight(FMath.Hypot(vel.x, vel.y)); MarkParrySuccessful(Event.PARRY_RAGDOLL_WALL); Emit(EventType.Recover); return; }
                    if (parryLateWindow > 0f && backSideWall && impact >= K.MIDAIR_PARRY_MIN_VELOCITY && !midairParryUsedThisRagdoll && !hardKnockdown) { lateWallTimer = parryLateWindow; lateWallVel = vel.Copy(); lateWallNormal = normal.Copy(); }
                    // Damage is (impact − K.COLLISION_DAMAGE_MIN_SPEED)^1.5 ×
                    // K.COLLISION_DAMAGE_SCALE, with a cooldown between hits; an impact 4 above
                    // the minimum gives 8 × scale.
                    if (impact > K.COLLISION_DAMAGE_MIN_SPEED && collisionDamageCooldown <= 0f && airTechInvulnTimer <= 0f && !ragdollDamageSuppressed)
                    {
                        collisionDamageCooldown = K.COLLISION_DAMAGE_COOLDOWN;
                        var e = EmitEvent(EventType.RagdollImpact);
                        e.value = FMath.Pow(impact - K.COLLISION_DAMAGE_MIN_SPEED, 1.5f) * K.COLLISION_DAMAGE_SCALE;
                        e.strength = impact;
                        e.position = (env.contact ? env.contactPoint : env.position).Copy();
                        e.direction = normal.Copy();
                    }
                    // Subtracting 1.1 times the inward speed leaves a 10 % bounce: −10 into the
                    // surface becomes +1 out of it.
                    vel = vel.Sub(normal.Mul(1.1f * normalSpeed));
                }
            }
            if (groundedNow)
            {
                float horizontalSpeed = FMath.Hypot(vel.x, vel.y);
                // Ground friction removes (0.3 × |gravity| + 0.1 × speed) per second, never past
                // zero; with gravity −20 and speed 10 that is 7 per second.
                if (horizontalSpeed > 0.0001f) { float frictionLoss = (0.3f * Math.Abs(env.gravity) + 0.1f * horizontalSpeed) * dt; float scale = Math.Max(0f, horizontalSpeed - frictionLoss) / horizontalSpeed; vel.x *= scale; vel.y *= scale; }
                if (vel.z < 0f) vel.z = 0f;
            }
            else vel.z += env.gravity * dt;
            float speed = vel.Length();
            // Recovery needs the limp time over, no hard knockdown and speed below
            // K.RAGDOLL_RECOVERY_SPEED, or any ragdoll past 12 s. Recovering in the air clamps
            // each horizontal axis to ±12; recovering on the ground clears the air-tech
            // hard-knockdown flag.
            if ((limpTimer <= 0f && !hardKnockdown && speed < K.RAGDOLL_RECOVERY_SPEED) || ragdollElapsed > 12f) { isLimp = false; if (!grounded) { vel.x = FMath.Clamp(vel.x, -12f, 12f); vel.y = FMath.Clamp(vel.y, -12f, 12f); } else airTechFromHardKnockdown = false; Emit(EventType.Recover); }
        }
    }
}
