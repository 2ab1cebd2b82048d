/*
 * Tests the core Sim by feeding it fixed Input and SimEnvironment values through SimDriver and
 * counting the events each run yields. Tick counts stand for time, so 30 ticks is half a second.
 * The cases cover tap and charged punches, charge thresholds and overcharge, and the special a
 * full release picks. They also cover parries, grabs, ragdoll wall impacts, landing slides and
 * dives, reading state through the Sim's query methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeltaLin.Core;
using Xunit;

namespace BeltaLin.Tests
{
    /// Drives a Sim the way FisterController does: one Tick per 60th of a second, events taken
    /// and cleared after each tick.
    internal static class SimDriver
    {
        /// <summary>
        /// Ground support on, all else left at its defaults.
        /// </summary>
        public static SimEnvironment Ground() { return new SimEnvironment { groundSupport = true }; }

        public static SimEnvironment Air()
        {
            // Used wherever a test needs the sim in the air: no ground support, five units of
            // clearance at height ten.
            return new SimEnvironment { groundClearance = 5f, position = new Vec3(0f, 0f, 10f) };
        }

        /// <summary>
        /// Charge held; pitch is the aim the special cases below choose by.
        /// </summary>
        public static Input Hold(float pitch = 0f) { return new Input { charging = true, pitch = pitch }; }

        public static List<Event> Run(Sim sim, Input input, SimEnvironment env, int ticks)
        {
            var seen = new List<Event>();
            for (int i = 0; i < ticks; i++)
            {
                sim.Tick(input, env);
                seen.AddRange(sim.Events());
                // Clears the list Events returns after copying it, so each event is counted by
                // exactly one tick.
                sim.Events().Clear();
            }
            return seen;
        }

        public static int Count(List<Event> events, EventType type) { return events.Count(e => e.type == type); }
    }

    public class CoreSimTests
    {
        private static List<Event> Run(Sim sim, Input input, SimEnvironment env, int ticks)
        {
            return SimDriver.Run(sim, input, env, ticks);
        }

        [Fact]
        public void ATapIsThrownAsATapPunch()
        {
            var sim = new Sim();
            // One tick with tapPunchSeq at 0 runs before the tick that raises it to 1.
            Run(sim, new Input(), SimDriver.Ground(), 1);
            var punch = Assert.Single(Run(sim, new Input { tapPunchSeq = 1 }, SimDriver.Ground(), 1),
                e => e.type == EventType.PunchThrown);
            Assert.Equal(Event.PUNCH_TAP, punch.kind);
            Assert.Equal(0.18f, punch.strength, 3);
        }

        [Fact]
        public void AChargedReleaseThrowsAPunchOfItsCharge()
        {
            var sim = new Sim();
            // 30 ticks of holding is 0.5 s and gives a charge of 0.5; the next tick, with an empty
            // Input, is the release.
            Run(sim, SimDriver.Hold(), SimDriver.Ground(), 30);
            var punch = Assert.Single(Run(sim, new Input(), SimDriver.Ground(), 1),
                e => e.type == EventType.PunchThrown);
            Assert.Equal(Event.PUNCH_NORMAL, punch.kind);
            Assert.Equal(0.5f, punch.strength, 2);
            Assert.Equal(0.5f, punch.value, 2);
            // With pitch 0 the punch points along +Y, the forward axis.
            Assert.Equal(1f, punch.direction.y, 3);
            Assert.Equal(0f, sim.Charge());
        }

        [Fact]
        public void ChargeReadyFiresOnceWhenTheChargeFills()
        {
            var sim = new Sim();
            // ChargeReady fires once between the 56th and 120th tick of holding, and not again for
            // the rest of the hold.
            Assert.Equal(0, SimDriver.Count(Run(sim, SimDriver.Hold(), SimDriver.Ground(), 55), EventType.ChargeReady));
            Assert.Equal(1, SimDriver.Count(Run(sim, SimDriver.Hold(), SimDriver.Ground(), 65), EventType.ChargeReady));
        }

        [Fact]
        public void HoldingTheChargeWarnsAtNineSecondsAndExplodesAtTen()
        {
            var sim = new Sim();
            // 535 ticks is about 8.92 s; the next 10 reach about 9.08 s, where the warning falls;
            // 60 more reach about 10.08 s, past the explosion.
            var early = Run(sim, SimDriver.Hold(), SimDriver.Ground(), 535);
            Assert.Equal(0, SimDriver.Count(early, EventType.OverchargeWarning));

            var warned = Run(sim, SimDriver.Hold(), SimDriver.Ground(), 10);
            Assert.Equal(1, SimDriver.Count(warned, EventType.OverchargeWarning));
            Assert.Equal(0, SimDriver.Count(warned, EventType.OverchargeExplode));

            var exploded = Run(sim, SimDriver.Hold(), SimDriver.Ground(), 60);
            Assert.Equal(0, SimDriver.Count(exploded, EventType.OverchargeWarning));
            Assert.Equal(1, SimDriver.Count(exploded, EventType.OverchargeExplode));
            // The charge stays blocked while the button is still held.
            Assert.Equal(0f, sim.Charge());
        }

        /// <summary>
        /// The release events a special can start; each case expects exactly one of these and none
        /// of the others.
        /// </summary>
        private static readonly EventType[] Specials =
        {
            EventType.RocketPunchLaunch, EventType.DiveStart, EventType.AirKickStart,
            EventType.GroundPunchHop, EventType.RailingStart
        };

        [Theory]
        [InlineData(0.8f, false, false, EventType.RocketPunchLaunch)]
        [InlineData(-1.0f, false, false, EventType.GroundPunchHop)]
        [InlineData(-1.5f, true, false, EventType.DiveStart)]
        [InlineData(0f, true, false, EventType.AirKickStart)]
        [InlineData(0f, false, true, EventType.RailingStart)]
        [InlineData(0.8f, false, true, EventType.RocketPunchLaunch)]
        public void AFullChargeReleaseStartsTheSpecialItsAimAndFootingChoose(float pitch, bool airborne,
            bool railing, EventType expected)
        {
            var sim = new Sim();
            var env = airborne ? SimDriver.Air() : SimDriver.Ground();
            var hold = SimDriver.Hold(pitch);
            hold.railingChargeIntent = railing;
            // 70 ticks, about 1.17 s, runs past the point where ChargeReady fires, so the release
            // is a full-charge one.
            Run(sim, hold, env, 70);
            var released = Run(sim, new Input { pitch = pitch }, env, 1);
            foreach (var special in Specials)
                Assert.Equal(special == expected ? 1 : 0, SimDriver.Count(released, special));
        }

        [Fact]
        public void AWhiffedStandingParryEndsInEndlagThatBlocksCharging()
        {
            var sim = new Sim();
            var parry = new Input { parrying = true };
            var start = Assert.Single(Run(sim, parry, SimDriver.Ground(), 10), e => e.type == EventType.ParryStart);
            Assert.Equal(Event.PARRY_STANDING, start.kind);
            Assert.True(sim.IsParrying());

            // Seven more ticks, 17 in all or about 0.28 s, end a parry that hit nothing and leave
            // endlag.
            var ended = Run(sim, parry, SimDriver.Ground(), 7);
            Assert.False(sim.IsParrying());
            Assert.Equal(1, SimDriver.Count(ended, EventType.ParryEndlag));
            Assert.True(sim.ParryEndlag() > 0f);

            // One tick of holding during endlag leaves the charge at 0; 12 more ticks see the
            // endlag over and charging under way.
            Run(sim, SimDriver.Hold(), SimDriver.Ground(), 1);
            Assert.Equal(0f, sim.Charge());
            Run(sim, SimDriver.Hold(), SimDriver.Ground(), 12);
            Assert.True(sim.Charge() > 0f);
        }

        [Fact]
        public void AParryLandedInsideTheWindowHasNoEndlagAndGrantsAnInstantCharge()
        {
            var sim = new Sim();
            var parry = new Input { parrying = true };
            Run(sim, parry, SimDriver.Ground(), 5);
            // Marked successful after 5 ticks, while the parry is still running.
            sim.MarkParrySuccessful(Event.PARRY_STANDING);
            var after = Run(sim, parry, SimDriver.Ground(), 20);
            Assert.Equal(1, SimDriver.Count(after, EventType.ParrySuccess));
            Assert.Equal(0, SimDriver.Count(after, EventType.ParryEndlag));
            Assert.Equal(0f, sim.ParryEndlag());
            Assert.True(sim.InstantChargeReady());
        }

        [Fact]
        public void AGrabLungesHoldsTheCatchThenThrowsIt()
        {
            var sim = new Sim();
            var grab = new Input { grabbing = true };
            var start = Assert.Single(Run(sim, grab, SimDriver.Ground(), 1), e => e.type == EventType.GrabStart);
            Assert.False(start.flag);
            Assert.True(sim.IsGrabbing());
            // The lunge sets 20 forward along Y and 5 up along Z.
            Assert.Equal(20f, sim.Velocity().y, 3);
            Assert.Equal(5f, sim.Velocity().z, 3);

            // Tells the sim the lunge caught something, so it holds the catch.
            sim.OnGrabCaught();
            Assert.True(sim.IsHoldingGrabbed());
            Assert.Equal(0, SimDriver.Count(Run(sim, grab, SimDriver.Ground(), 25), EventType.GrabThrow));

            // The throw comes between the 26th and 35th tick after the catch, about 0.43 to 0.58
            // s.
            var thrown = Assert.Single(Run(sim, grab, SimDriver.Ground(), 10), e => e.type == EventType.GrabThrow);
            Assert.Equal(27f, thrown.value);
            Assert.False(thrown.critical);
            Assert.False(thrown.flag);
            Assert.Equal(1f, thrown.direction.Length(), 3);
            Assert.True(sim.IsThrowing());
            // Right after the throw the cooldown is above 1.5 s.
            Assert.True(sim.GrabCooldown() > 1.5f);
        }

        [Theory]
        [InlineData(11f)]
        [InlineData(2.5f)]
        public void ARagdollSlammingIntoAWallTakesDamageAboveThreeUnitsOfImpact(float speed)
        {
            var sim = new Sim();
            // Two airborne ticks come first so the sim is off the ground before it goes limp.
            Run(sim, new Input(), SimDriver.Air(), 2);
            sim.EnterRagdoll(1f, false);
            sim.SetVelocity(new Vec3(-speed, 0f, 0f));
            var wall = SimDriver.Air();
            wall.contact = true;
            wall.contactNormal = new Vec3(1f, 0f, 0f);
            wall.contactPoint = new Vec3(-0.5f, 0f, 10f);
            var impacts = Run(sim, new Input(), wall, 1).Where(e => e.type == EventType.RagdollImpact).ToList();
            if (speed <= 3f)
            {
                Assert.Empty(impacts);
                return;
            }
            var impact = Assert.Single(impacts);
            // Damage is (speed − 3)^1.5 × 0.625: at 11, 8^1.5 ≈ 22.63 gives about 14.14; at 2.5 no
            // impact is raised.
            Assert.Equal(MathF.Pow(speed - 3f, 1.5f) * 0.625f, impact.value, 3);
            // The impact is placed at the contact point's x.
            Assert.Equal(-0.5f, impact.position.x);
        }

        [Theory]
        [InlineData(16f, true)]
        [InlineData(12f, false)]
        public void ALandingSlidesOnlyFromOneAndAHalfWalkSpeeds(float speed, bool slides)
        {
            var sim = new Sim();
            // Charging in the air for over 0.3 s keeps the horizontal speed set below.
            Run(sim, SimDriver.Hold(), SimDriver.Air(), 20);
            // Y is horizontal and Z vertical; 16 slides and 12 does not, so the threshold lies
            // between them.
            sim.SetVelocity(new Vec3(0f, speed, -3f));
            Run(sim, SimDriver.Hold(), SimDriver.Air(), 3);
            var landed = Run(sim, SimDriver.Hold(), SimDriver.Ground(), 1);
            Assert.Equal(slides ? 1 : 0, SimDriver.Count(landed, EventType.SlideStart));
            Assert.Equal(slides, sim.IsSliding());
        }

        [Theory]
        [InlineData(false, EventType.DiveImpact)]
        [InlineData(true, EventType.DiveObstacle)]
        public void ADiveEndsInAnImpactTheCombatCodeReadsAndAWhiffKnocksDown(bool wall, EventType expected)
        {
            var sim = new Sim();
            // A full charge held in the air at pitch −1.5 starts a dive on release; ten more ticks
            // keep it going.
            Run(sim, SimDriver.Hold(-1.5f), SimDriver.Air(), 70);
            Run(sim, new Input { pitch = -1.5f }, SimDriver.Air(), 10);
            Assert.True(sim.IsRocketPunchDiving());

            var end = SimDriver.Ground();
            if (wall)
            {
                // The wall case stays airborne and adds a contact with normal +X.
                end = SimDriver.Air();
                end.contact = true;
                end.contactNormal = new Vec3(1f, 0f, 0f);
            }
            var impact = Assert.Single(Run(sim, new Input { pitch = -1.5f }, end, 1),
                e => e.type == EventType.DiveImpact || e.type == EventType.DiveObstacle);
            Assert.Equal(expected, impact.type);
            // Only a range is checked for the impact value.
            Assert.InRange(impact.value, 0.75f, 1.35f);
            Assert.False(sim.IsLimp());

            // Answering false, as for a whiff, turns the sim limp in a hard knockdown.
            sim.ResolveDiveImpact(false);
            Assert.True(sim.IsLimp());
            Assert.True(sim.IsHardKnockdown());
        }
    }
}
