/*
 * Defines a flat set of float constants and one int constant on a sealed class whose private
 * constructor prevents instances. A few constants are defined in terms of others, so editing the
 * source value moves them too. C# const values are copied into each caller when it is compiled, so
 * code in another assembly keeps the old numbers until it is rebuilt.
 */
using System;

namespace BeltaLin.Core;

/// <summary>
/// Tunable gameplay constants.
/// </summary>
public sealed class K
{
    /// <summary>
    /// 1f / 60f is about 0.0167; a span of 0.25, such as PARRY_WINDOW, covers 15 of these steps.
    /// </summary>
    public const float SIMULATION_DT = 1f / 60f;

    /// <summary>
    /// This is one of only three negative constants here; the other two are the pitch values
    /// DIVE_STRAIGHT_DOWN_PITCH and GROUND_PARRY_LOOK_DOWN_PITCH.
    /// </summary>
    public const float DEFAULT_GRAVITY = -9.82f;
    public const float RAGDOLL_MASS = 72f;
    public const float BASE_WALK_SPEED = 10f;

    /// <summary>
    /// At 2×, a BASE_WALK_SPEED of 10 scales to 20.
    /// </summary>
    public const float CHARGE_SPRINT_MULTIPLIER = 2f;
    public const float NORMAL_BLEND_FACTOR = 0.7f;
    public const float SPRINT_RAMP_TIME = 3f;

    public const float WALL_CONTACT_BLEND = 0.25f;
    public const float WALL_CONTACT_TIMER = 0.1f;
    public const float PLAYER_ACROBATIC_FLIP_DURATION = 0.5f;
    public const float GROUND_SUPPORT_CLEARANCE_EPSILON = 0.25f;
    public const float AIR_KICK_MIN_GROUND_CLEARANCE = 0.7f;
    public const float LANDING_SLIDE_MIN_AIR_TIME = 0.08f;
    public const float LANDING_SLIDE_MIN_DESCENT_SPEED = 0.5f;
    public const float LANDING_SLIDE_START_SPEED_MULTIPLIER = 1.4f;
    public const float LANDING_SLIDE_CANDIDATE_BUFFER_SECONDS = 0.2f;
    /// <summary>
    /// LANDING_SLIDE_MAX_DURATION and LANDING_SLIDE_COAST_DURATION are both 0.75 but are separate
    /// constants, so editing one leaves the other unchanged.
    /// </summary>
    public const float LANDING_SLIDE_MAX_DURATION = 0.75f;
    public const float LANDING_SLIDE_COAST_DURATION = 0.75f;
    public const float LANDING_SLIDE_MIN_GROUND_NORMAL_UP = 0.45f;
    public const float LANDING_SLIDE_SUPPORT_GRACE = 0.05f;

    public const float BASE_HEALTH = 200f;

    /// <summary>
    /// MIN_RELEASE_CHARGE is 5% of this value (0.05 of 1).
    /// </summary>
    public const float MAX_CHARGE_TIME = 1f;
    public const float MIN_RELEASE_CHARGE = 0.05f;
    public const float PUNCH_COOLDOWN_DURATION = 0.4f;
    /// <summary>
    /// TAP_PUNCH_COOLDOWN_DURATION of 0.12 is under a third of PUNCH_COOLDOWN_DURATION's 0.4.
    /// </summary>
    public const float TAP_PUNCH_STRENGTH = 0.18f;
    public const float TAP_PUNCH_COOLDOWN_DURATION = 0.12f;
    /// <summary>
    /// This is the only int in the class; every other constant is a float.
    /// </summary>
    public const int MAX_BUFFERED_TAP_PUNCHES = 12;
    public const float SELF_PARRY_INSTANT_CHARGE_DURATION = 5f;

    /// <summary>
    /// This is one unit below OVERCHARGE_TIME, so the gap between warning and overcharge is 10 − 9
    /// = 1.
    /// </summary>
    public const float OVERCHARGE_WARNING_TIME = 9f;
    public const float OVERCHARGE_TIME = 10f;

    public const float KNOCKBACK_DURATION = 0.4f;
    public const float RAGDOLL_PUNCH_THRESHOLD = 0.6f;
    /// <summary>
    /// Together with PUNCH_MAX_VELOCITY, this gives a span of 15 to 40, a 25-unit range.
    /// </summary>
    public const float PUNCH_BASE_VELOCITY = 15f;
    public const float PUNCH_MAX_VELOCITY = 40f;
    public const float PLAYER_PUNCH_RANGE = 5f;
    /// <summary>
    /// 0.75π is about 2.356 radians.
    /// </summary>
    public const float PLAYER_PUNCH_ARC = MathF.PI * 0.75f;
    public const float PLAYER_PUNCH_HIT_RADIUS = 0.5f;
    public const float PLAYER_PUNCH_SWEEP_RADIUS = 0.55f;
    public const float PLAYER_PUNCH_SWEEP_REAR_ALLOWANCE = 0.2f;
    public const float PLAYER_PUNCH_PROFILE_RADIUS = 0.78f;
    public const float WALL_PUNCH_RECOIL_IMPULSE = 400f;

    /// <summary>
    /// Above MAX_CHARGE_TIME and short of the 9 s OVERCHARGE_WARNING_TIME.
    /// </summary>
    public const float CRITICAL_FIST_CHARGE_TIME = 7f;
    public const float CRITICAL_IMPULSE_MULTIPLIER = 10f;
    public const float CRITICAL_DASH_SPEED = 46f;
    public const float CRITICAL_DASH_DURATION = 0.28f;
    /// <summary>
    /// CRITICAL_DASH_SPEED times CRITICAL_DASH_DURATION is 46 × 0.28 = 12.88, which is shorter than
    /// this range of 18.
    /// </summary>
    public const float CRITICAL_DASH_RANGE = 18f;
    /// <summary>
    /// 0.3π is about 0.942 radians, narrower than PLAYER_PUNCH_ARC.
    /// </summary>
    public const float CRITICAL_DASH_ARC = MathF.PI * 0.3f;
    public const float CRITICAL_DASH_LANE_RADIUS = 2.2f;
    public const float CRITICAL_DASH_MAX_VERTICAL = 2.5f;

    /// <summary>
    /// This equals RAGDOLL_PUNCH_THRESHOLD at 0.6, but the two are independent constants.
    /// </summary>
    public const float PLAYER_UPPERCUT_MIN_CHARGE = 0.6f;
    public const float PLAYER_UPPERCUT_MIN_PITCH = 0.42f;
    public const float PLAYER_UPPERCUT_RANGE = 4.25f;
    public const float PLAYER_UPPERCUT_LATERAL_RADIUS = 0.95f;
    public const float PLAYER_UPPERCUT_MIN_VERTICAL = 0.05f;
    /// <summary>
    /// With PLAYER_UPPERCUT_MIN_VERTICAL, this bounds a band from 0.05 to 2.85.
    /// </summary>
    public const float PLAYER_UPPERCUT_MAX_VERTICAL = 2.85f;
    public const float PLAYER_UPPERCUT_AIRBORNE_MIN_CLEARANCE = 0.45f;
    public const float UPPERCUT_KILL_IMPULSE = 8000f;

    /// <summary>
    /// π/6 is about 0.524 radians.
    /// </summary>
    public const float ROCKET_PUNCH_LOOK_UP_PITCH = MathF.PI / 6f;
    public const float ROCKET_PUNCH_BASE_LAUNCH = 15f;
    public const float ROCKET_PUNCH_CHARGE_LAUNCH = 20f;
    public const float ROCKET_PUNCH_ASCENT_MAX_TIME = 2f;
    public const float ROCKET_PUNCH_ASCENT_HIT_RADIUS = 1.5f;
    public const float ROCKET_PUNCH_ASCENT_ARM_TIME = 0.05f;
    public const float ROCKET_FLIGHT_STEER_BLEND = 0.35f;
    public const float MOMENTUM_FLIGHT_STEER_BLEND = 0.18f;
    /// <summary>
    /// -1.45 is just short of -π/2, which is about -1.571.
    /// </summary>
    public const float DIVE_STRAIGHT_DOWN_PITCH = -1.45f;
    public const float DIVE_MIN_INITIAL_SPEED = 40f;
    /// <summary>
    /// Against DIVE_MIN_INITIAL_SPEED of 40, the start and max multipliers give 40 × 0.86 = 34.4
    /// and 40 × 1.55 = 62.
    /// </summary>
    public const float ROCKET_PUNCH_DIVE_START_SPEED_MULTIPLIER = 0.86f;
    public const float ROCKET_PUNCH_DIVE_MAX_SPEED_MULTIPLIER = 1.55f;
    public const float ROCKET_PUNCH_DIVE_RAMP_TIME = 0.78f;
    public const float ROCKET_PUNCH_DIVE_MAX_IMPACT_INTENSITY = 1.35f;
    public const float DIVE_DIRECT_HIT_RADIUS = 1f;
    public const float DIVE_LANDING_KILL_RADIUS = 2f;
    public const float DIVE_WHIFF_RAGDOLL_SECONDS = 3f;
    public const float SHOCKWAVE_KILL_RADIUS = 0.75f;
    public const float SHOCKWAVE_BASE_VELOCITY = 16.25f;
    public const float SHOCKWAVE_HEIGHT_BAND = 4f;

    public const float GROUND_PARRY_LOOK_DOWN_PITCH = -0.5f;
    public const float GROUND_PUNCH_HOP_LAUNCH_VELOCITY = 13.5f;
    public const float GROUND_PUNCH_HOP_PUNCH_LAUNCH = 12f;
    public const float GROUND_PUNCH_HOP_RADIUS = 3.5f;
    public const float GROUND_PUNCH_HOP_KNOCKBACK = 0.22f;
    public const float GROUND_PUNCH_HOP_TAKEOFF_GRACE = 0.34f;
    public const float STANDING_GROUND_SELF_PARRY_BUFFER = 0.12f;
    public const float SURFACE_PARRY_FLOOR_HORIZONTAL_SPEED_MULTIPLIER = 1.1f;

    /// <summary>
    /// Against this base, the start and max multipliers give 78 × 0.84 = 65.52 and 78 × 1.32 =
    /// 102.96.
    /// </summary>
    public const float AIR_KICK_DASH_BASE_SPEED = 78f;
    public const float AIR_KICK_DASH_START_SPEED_MULTIPLIER = 0.84f;
    public const float AIR_KICK_DASH_MAX_SPEED_MULTIPLIER = 1.32f;
    public const float AIR_KICK_DASH_RAMP_TIME = 1.15f;
    /// <summary>
    /// Ramp and coast are both 1.15, together 2.3, which stays under AIR_KICK_DASH_STOP_TIME of 3.
    /// </summary>
    public const float AIR_KICK_DASH_COAST_TIME = 1.15f;
    public const float AIR_KICK_DASH_STOP_TIME = 3f;
    public const float AIR_KICK_DASH_MIN_IMPACT_SCALE = 0.1f;
    public const float AIR_KICK_DASH_MAX_IMPACT_SCALE = 1.35f;
    /// <summary>
    /// MIN 8 and FULL 42 leave a 34-unit spread between them.
    /// </summary>
    public const float AIR_KICK_DASH_MOMENTUM_MIN_SPEED = 8f;
    public const float AIR_KICK_DASH_MOMENTUM_FULL_SPEED = 42f;
    public const float AIR_KICK_DASH_MOMENTUM_SPEED_BONUS = 18f;
    public const float AIR_KICK_DASH_MOMENTUM_IMPACT_BONUS = 0.18f;
    public const float AIR_KICK_DASH_HIT_RADIUS = 2.25f;
    public const float AIR_KICK_DASH_TARGET_HALF_HEIGHT = 0.65f;
    public const float AIR_KICK_DASH_LANDING_WHIFF_ARM_TIME = 0.14f;
    /// <summary>
    /// The wall threshold of 0.35 and the landing threshold of 0.7 leave values between 0.35 and
    /// 0.7 matched by neither bound.
    /// </summary>
    public const float AIR_KICK_DASH_WALL_WHIFF_MAX_NORMAL_UP = 0.35f;
    public const float AIR_KICK_DASH_LANDING_MIN_NORMAL_UP = 0.7f;
    public const float AIR_KICK_DASH_WALL_WHIFF_MIN_APPROACH_SPEED = 6f;
    public const float AIR_KICK_DASH_SLOPE_WHIFF_MIN_APPROACH_SPEED = 7.5f;
    public const float AIR_KICK_DASH_LANDING_WHIFF_MIN_APPROACH_SPEED = 3f;
    public const float AIR_KICK_IMPULSE = 28800f;
    public const float AIR_KICK_PARRY_COUNTER_IMPULSE = 7500f;
    public const float AIR_KICK_TARGET_LOCK_SECONDS = 3f;
    public const float AIR_KICK_HOMING_TURN_RATE = 0.38397247f;
    /// <summary>
    /// π/3 is about 1.047 radians.
    /// </summary>
    public const float AIR_KICK_HOMING_MAX_OFF_AXIS = MathF.PI / 3f;

    public const float OVERCHARGE_DASH_RELEASE_MIN_CHARGE_TIME = 1f;
    /// <summary>
    /// These two alias OVERCHARGE_TIME, so editing OVERCHARGE_TIME moves both, while
    /// OVERCHARGE_DASH_RELEASE_MIN_CHARGE_TIME stays at 1.
    /// </summary>
    public const float OVERCHARGE_DASH_MAX_CHARGE_TIME = OVERCHARGE_TIME;
    public const float OVERCHARGE_DASH_READY_TIME = OVERCHARGE_TIME;
    /// <summary>
    /// Railing travel spans 68 to 240; the minimum matches PLAYER_GRAB_PILEDRIVER_TRAVEL_MIN_SPEED,
    /// but the two are separate constants.
    /// </summary>
    public const float RAILING_MIN_TRAVEL_SPEED = 68f;
    public const float RAILING_MAX_TRAVEL_SPEED = 240f;
    public const float RAILING_PLAYER_HIT_RADIUS = 2.4f;
    public const float RAILING_PLAYER_HIT_MOMENTUM_RETENTION = 0.65f;
    public const float RAILING_HARD_KNOCKDOWN_MIN_CHARGE = 3f;
    public const float OVERCHARGE_DASH_STATIONARY_MOVE_EPSILON = 0.3f;
    public const float OVERCHARGE_DASH_STATIONARY_SPEED = 3.5f;
    public const float OVERCHARGE_DASH_MOVE_INTENT_DISQUALIFY_TIME = 0.18f;
    public const float OVERCHARGE_DASH_SUPPORT_GRACE_TIME = 0.3f;
    /// <summary>
    /// The turn rate bounds span 0.24 to 4.25.
    /// </summary>
    public const float OVERCHARGE_DASH_MIN_TURN_RATE = 0.24f;
    public const float OVERCHARGE_DASH_MAX_TURN_RATE = 4.25f;
    public const float OVERCHARGE_DASH_TARGET_HALF_HEIGHT = 0.85f;
    public const float OVERCHARGE_DASH_BOUNCE_SPEED_SCALE = 1.1f;
    /// <summary>
    /// The bounce speed bounds span 42 to 280.
    /// </summary>
    public const float OVERCHARGE_DASH_BOUNCE_MIN_SPEED = 42f;
    public const float OVERCHARGE_DASH_BOUNCE_MAX_SPEED = 280f;
    public const float OVERCHARGE_DASH_BOUNCE_KNOCKBACK = 0.34f;
    public const float OVERCHARGE_DASH_MEGA_BOOST_HOLD = 1f;
    public const float OVERCHARGE_DASH_MAX_VERTICAL = 4f;

    /// <summary>
    /// MIDAIR_PARRY_WINDOW repeats 0.25 as its own constant, and SURFACE_PARRY_WINDOW is shorter at
    /// 0.16.
    /// </summary>
    public const float PARRY_WINDOW = 0.25f;
    /// <summary>
    /// At 3, this is twelve times PARRY_WINDOW.
    /// </summary>
    public const float PARRY_COOLDOWN_DURATION = 3f;
    public const float PARRY_ENDLAG_DURATION = 0.15f;
    public const float PARRY_COUNTER_IMPULSE_MULTIPLIER = 2.5f;
    public const float PARRY_HIT_FREEZE = 0.15f;
    public const float SURFACE_PARRY_WINDOW = 0.16f;
    public const float SURFACE_PARRY_MIN_APPROACH_SPEED = 4.5f;
    /// <summary>
    /// The air-kick multiplier of 0.775 is below 1, while this one is above 1.
    /// </summary>
    public const float SURFACE_PARRY_REBOUND_MULTIPLIER = 1.175f;
    public const float AIR_KICK_SURFACE_PARRY_REBOUND_MULTIPLIER = 0.775f;
    public const float SURFACE_PARRY_MAX_REBOUND_SPEED = 90f;
    public const float AIR_KICK_SURFACE_PARRY_MAX_HORIZONTAL_SPEED = 42f;
    /// <summary>
    /// The floor minimum of 8.1 is above the general SURFACE_PARRY_MIN_UPWARD_VELOCITY of 3.5.
    /// </summary>
    public const float SURFACE_PARRY_FLOOR_MIN_UPWARD_VELOCITY = 8.1f;
    public const float SURFACE_PARRY_MIN_UPWARD_VELOCITY = 3.5f;
    public const float SURFACE_PARRY_SPECIAL_WALL_MAX_UPWARD_VELOCITY = 5f;
    /// <summary>
    /// This equals LANDING_SLIDE_MIN_GROUND_NORMAL_UP at 0.45 but is an independent value.
    /// </summary>
    public const float SURFACE_PARRY_FLOOR_MIN_NORMAL_UP = 0.45f;
    public const float SURFACE_PARRY_KNOCKBACK = 0.16f;
    public const float MIDAIR_PARRY_MIN_VELOCITY = 5f;
    public const float MIDAIR_PARRY_WINDOW = 0.25f;
    public const float HARD_KNOCKDOWN_DURATION = 2f;

    public const float PLAYER_GRAB_RANGE = 4f;
    /// <summary>
    /// π/2 is about 1.571 radians; PLAYER_GRAB_AIR_ANGLE, at about 2.007, is wider.
    /// </summary>
    public const float PLAYER_GRAB_ANGLE = MathF.PI / 2f;
    public const float PLAYER_GRAB_VERTICAL = 3f;
    public const float PLAYER_GRAB_AIR_RANGE = 4.75f;
    public const float PLAYER_GRAB_AIR_ANGLE = 2.0071287f;
    public const float PLAYER_GRAB_AIR_VERTICAL = 6f;
    public const float PLAYER_GRAB_SWIPE_DURATION = 0.5f;
    public const float PLAYER_GRAB_HOLD_DURATION = 0.5f;
    public const float PLAYER_GRAB_THROW_DURATION = 0.2f;
    public const float PLAYER_GRAB_THROW_FORCE = 27f;
    public const float PLAYER_GRAB_COOLDOWN = 2f;
    public const float PLAYER_GRAB_LUNGE_SPEED = 20f;
    public const float PLAYER_GRAB_LUNGE_GROUND_UP = 5f;
    public const float PLAYER_GRAB_INPUT_BUFFER_DURATION = 0.2f;
    public const float PLAYER_GRAB_THROWN_RAGDOLL_SECONDS = 2f;
    public const float PLAYER_GRAB_THROWN_HARD_KNOCKDOWN = 2.2f;
    public const float PLAYER_GRAB_HOLD_HEIGHT = 1.5f;
    public const float PLAYER_GRAB_HOLD_FORWARD = 0.8f;
    /// <summary>
    /// Piledriver travel speed spans 68 to 118.
    /// </summary>
    public const float PLAYER_GRAB_PILEDRIVER_TRAVEL_RAMP_TIME = 0.52f;
    public const float PLAYER_GRAB_PILEDRIVER_TRAVEL_MIN_SPEED = 68f;
    public const float PLAYER_GRAB_PILEDRIVER_TRAVEL_MAX_SPEED = 118f;

    public const float RAGDOLL_RECOVERY_SPEED = 4f;
    public const float COLLISION_DAMAGE_MIN_SPEED = 3f;
    public const float COLLISION_DAMAGE_SCALE = 0.625f;
    public const float COLLISION_DAMAGE_COOLDOWN = 0.15f;

    public const float AIRTECH_DASH_SPEED = 18f;
    public const float AIRTECH_UPWARD_SPEED = 8f;
    public const float AIRTECH_MOMENTUM_RETENTION = 0.5f;
    public const float AIRTECH_INVINCIBILITY_DURATION = 0.25f;
    public const float AIRTECH_GRAB_SUPPRESS_DURATION = 1f;
    public const float AIRTECH_LAUNCH_DURATION = 0.3f;

    public const float FINISHER_MIN_STRENGTH = 0.95f;
    /// <summary>
    /// 40 is 20% of a BASE_HEALTH of 200.
    /// </summary>
    public const float FINISHER_HEALTH = 40f;
    /// <summary>
    /// Half of a BASE_HEALTH of 200 is 100.
    /// </summary>
    public const float FINISHER_KNOCKDOWN_HEALTH_FRACTION = 0.5f;

    /// <summary>
    /// The private constructor on a sealed class leaves the constants as the only members to use.
    /// </summary>
    private K() { }
}
