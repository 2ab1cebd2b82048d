/*
 * Sets looping and one-shot sounds each frame from the simulation's state, keeping static timers
 * between calls. The two loops are silenced by the same call with 0 and 1 as arguments. Reset
 * clears the timers and stops the loops.
 */
using UnityEngine;
namespace BeltaLin
{
    internal static class FisterSounds
    {
        private static float screamTime;
        private static float airTime;
        private static float footstepTimer;
        private static bool wasGrounded;

        internal static void Reset()
        {
            screamTime = 0f; airTime = 0f; footstepTimer = 0f; wasGrounded = false;
            FisterAudio.StopLoops();
        }

        internal static void Stop()
        {
            Reset();
        }

        internal static void Update(BeltaLin.Core.Sim sim, FisterController owner)
        {
            bool charging = sim.IsOverchargeDashCharging();
            bool dashing = sim.IsOverchargeDashing();
            if (charging || dashing)
            {
                // Dashing uses the charge time captured at launch, not the live charge time; for
                // example, load 0.5 gives 0.70 and 1.12 for the two loop arguments.
                float load = BeltaLin.Core.Sim.RailingTuningProgress(
                    dashing ? sim.OverchargeDashLaunchChargeTime() : sim.ChargeTime());
                FisterAudio.Loop("overcharge-dash-loop",
                    Mathf.Lerp(0.22f, 1.18f, load), Mathf.Lerp(0.78f, 1.46f, load));
            }
            else FisterAudio.Loop("overcharge-dash-loop", 0f, 1f);
            if (sim.IsRocketPunchDiving() || sim.IsAirKickDashing())
            {
                screamTime += Time.deltaTime;
                // The second argument climbs with time in the dive, from 0.92 to 1.85 at 2.2 s; at
                // 1.1 s it is 1.385.
                FisterAudio.Loop("groundpoundscream", 1f,
                    Mathf.Lerp(0.92f, 1.85f, Mathf.Clamp01(screamTime / 2.2f)));
            }
            else { screamTime = 0f; FisterAudio.Loop("groundpoundscream", 0f, 1f); }
            bool grounded = sim.IsGrounded();
            if (!grounded) { airTime += Time.deltaTime; footstepTimer = 0f; }
            else
            {
                var simVelocity = sim.Velocity();
                Vector2 horizontal = new Vector2(simVelocity.x, simVelocity.y);
                // A step sounds on landing after at least 0.28 s in the air, or when moving faster
                // than 2 once the 0.42 s timer has run out. The simulation's Z is up, so x and y
                // are the horizontal axes.
                if ((!wasGrounded && airTime >= 0.28f) ||
                    (horizontal.magnitude > 2f && footstepTimer <= 0f))
                {
                    FisterAudio.Play("footstep", owner.Feet, 0.65f, 1f);
                    footstepTimer = 0.42f;
                }
                footstepTimer = Mathf.Max(0f, footstepTimer - Time.deltaTime);
                airTime = 0f;
            }
            wasGrounded = grounded;
        }
    }
}
