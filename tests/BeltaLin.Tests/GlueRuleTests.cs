/*
 * Tests the plug-in's glue by building the example scene, playing scripted frames and asserting on
 * Controller, the Sim, the bodies, health or started audio. Play takes strings such as "idle:30";
 * "f8:2" turns the mode off, as the ownership tests assert. Harmony spies put a prefix in front of
 * a method to count calls or keep an argument. Each test removes its spy in finally, so later
 * tests run the plain method. Time.fixedDeltaTime is changed through reflection and restored the
 * same way, because the test classes share it.
 */
using System.Linq;
using BeltaLin.Core;
using BeltaLin.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static BeltaLin.Tests.PluginScene;

namespace BeltaLin.Tests
{
    /// <summary>
    /// The rules the glue (src/*.cs outside Core) rests on, each through the plug-in as the loader
    /// starts it on the example's scene: build the scene, run frames, then call or observe.
    /// </summary>
    public class GlueRuleTests
    {
        /// <summary>
        /// The per-second gravity the sim is checked against; each 60 Hz tick adds Gravity / 60 to
        /// the vertical velocity.
        /// </summary>
        private const float Gravity = -9.82f;
        /// <summary>
        /// Step height before scaling by Controller.Scale.
        /// </summary>
        private const float StepHeight = 1.1f;

        /// <summary>
        /// A static box collider with no body.
        /// </summary>
        private static GameObject Box(string name, Vector3 centre, Vector3 size, Quaternion rotation)
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(centre, rotation);
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        private static Creature Fish(string name, Vector3 at, float radius, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = at;
            go.AddComponent<SphereCollider>().radius = radius;
            Creature fish = go.AddComponent<Creature>();
            // Owned by the local client.
            fish.Owner = new NetworkOwner { IsLocalClient = true };
            return fish;
        }

        /// <summary>
        /// Counts started sources whose clip is fister_ followed by the sound name.
        /// </summary>
        private static int Count(string sound) => AudioSource.Started.Count(s => s.clip == "fister_" + sound);

        private static void AssertSame(Vec3 expected, Vec3 actual)
        {
            // Exact equality, because these checks show a value was left untouched, not merely
            // close.
            Assert.Equal(expected.x, actual.x);
            Assert.Equal(expected.y, actual.y);
            Assert.Equal(expected.z, actual.z);
        }

        // Spies: Harmony prefixes that see what the glue hands on.
        private static int damageCalls;
        private static float lastStrength;
        private static void CountDamage() { damageCalls++; }
        private static void KeepStrength(float strength) { lastStrength = strength; }

        /// <summary>
        /// Patches the named method with a prefix from this class; the caller must UnpatchAll with
        /// the returned instance's Id.
        /// </summary>
        private static Harmony Spy(System.Type type, string method, string prefix)
        {
            var spy = new Harmony("BeltaLin.Tests.Spy");
            spy.Patch(AccessTools.Method(type, method), new HarmonyMethod(typeof(GlueRuleTests), prefix));
            return spy;
        }

        // ---- Ownership ----

        [Fact]
        public void Ownership_BoundMovementAndPlayerPartsOnly_NotForeignOffModeOrBoat()
        {
            ExampleScene scene = Start();
            var other = new GameObject("OtherMovement").AddComponent<PlayerMovement>();
            Assert.True(Controller.Owns(scene.Movement));
            // The cast picks the Component overload of Owns.
            Assert.True(Controller.Owns((Component)scene.PlayerCamera), "a component under the player");
            Assert.False(Controller.Owns(other), "a movement the controller is not bound to");
            Assert.False(Controller.Owns((Component)scene.Fish), "a component outside the player");

            scene.Movement.OnBoat = true;
            Assert.False(Controller.Owns(scene.Movement), "on a boat");
            scene.Movement.OnBoat = false;

            // With the mode off, neither the movement nor parts under the player are owned.
            scene.Play("f8:2");
            Assert.False(scene.ModeOn);
            Assert.False(Controller.Owns(scene.Movement));
            Assert.False(Controller.Owns((Component)scene.PlayerCamera));
        }

        [Fact]
        public void Ownership_FixedStepIfOwnedReturnsFalseAndLeavesVanillaWhenNotOwned()
        {
            ExampleScene scene = Start();
            var go = new GameObject("OtherPlayer");
            go.transform.position = new Vector3(-4f, 0f, 0f);
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.radius = 0.4f;
            Rigidbody body = go.AddComponent<Rigidbody>();
            PlayerMovement other = go.AddComponent<PlayerMovement>();
            // Straight-ahead walk input for the game's own movement code.
            other.Input = new Vector2(0f, 1f);
            scene.Play("idle:30");

            // The game's own walking ran on the foreign movement: 4 m/s forward for half a second.
            Assert.InRange(go.transform.position.z, 1.5f, 2.1f);
            Assert.True(other.Grounded);

            body.linearVelocity = new Vector3(0f, 0f, 1f);
            // Not owned, so it returns false and leaves the velocity just set alone.
            Assert.False(Controller.FixedStepIfOwned(other));
            Assert.Equal(1f, body.linearVelocity.z);

            scene.Play("f8:2");
            // The sim's velocity is kept to show the sim is not stepped while the mode is off.
            Vec3 before = Controller.Sim.Velocity();
            scene.Player.Rigidbody.linearVelocity = new Vector3(0f, 0f, 2f);
            Assert.False(Controller.FixedStepIfOwned(scene.Movement), "mode off");
            Assert.Equal(2f, scene.Player.Rigidbody.linearVelocity.z);
            AssertSame(before, Controller.Sim.Velocity());
        }

        // ---- ApplySelfDamage ----

        [Fact]
        public void SelfDamage_ScalesByMaxHealthOver200AndRounds()
        {
            ExampleScene scene = Start();
            // _maxHealth is set through reflection to 150 so the scaling shows.
            AccessTools.Field(typeof(PlayerVitals), "_maxHealth").SetValue(scene.Player.Vitals, 150);
            Controller.ApplySelfDamage(9f, scene.Feet);
            // 9 × 150 / 200 = 6.75, rounded to 7.
            Assert.Equal(93, scene.Player.Vitals.Health);
        }

        [Fact]
        public void SelfDamage_DropsNonPositiveAmountsAndThoseRoundingToZero()
        {
            ExampleScene scene = Start();
            damageCalls = 0;
            Harmony spy = Spy(typeof(PlayerVitals), nameof(PlayerVitals.TakeDamage), nameof(CountDamage));
            try
            {
                Controller.ApplySelfDamage(0f, scene.Feet);
                Controller.ApplySelfDamage(-40f, scene.Feet);
                Controller.ApplySelfDamage(0.9f, scene.Feet); // 0.45 at maxHealth 100
            }
            finally
            {
                // Removed in finally so a failed assertion cannot leave the spy on TakeDamage for
                // later tests.
                spy.UnpatchAll(spy.Id);
            }
            // None of the three amounts reached TakeDamage, and health stays at 100.
            Assert.Equal(0, damageCalls);
            Assert.Equal(100, scene.Player.Vitals.Health);
        }

        // ---- ResolveKnockback ----

        [Fact]
        public void Knockback_StrengthIsForceOver20ScaleClamped()
        {
            ExampleScene scene = Start();
            float scale = Controller.Scale;
            Vec3 before = Controller.Sim.Velocity();
            Harmony spy = Spy(typeof(Sim), nameof(Sim.OnHitByAttack), nameof(KeepStrength));
            try
            {
                Assert.True(Controller.ResolveKnockback(new Vector3(3f, 0f, 4f)));
                // Force (3, 0, 4) has length 5; strength is 5 / max(1, 20 × scale).
                Assert.Equal(5f / Mathf.Max(1f, 20f * scale), lastStrength, 4);
                Vec3 after = Controller.Sim.Velocity();
                // Game x goes to sim x and game z to sim y, each divided by scale.
                Assert.Equal(3f / scale, after.x - before.x, 3);
                Assert.Equal(4f / scale, after.y - before.y, 3);

                Controller.ResolveKnockback(new Vector3(0f, 0f, 200f));
                // A force of 200 gives a strength clamped to 1.
                Assert.Equal(1f, lastStrength);
            }
            finally
            {
                spy.UnpatchAll(spy.Id);
            }
        }

        [Fact]
        public void Knockback_ParrySwallowsIt()
        {
            ExampleScene scene = Start();
            scene.Play("rmb:2");
            Assert.True(Controller.Sim.IsParrying());
            Vec3 before = Controller.Sim.Velocity();
            // Still returns true: the knockback counts as handled, but velocity and the knockback
            // timer stay as they were.
            Assert.True(Controller.ResolveKnockback(new Vector3(0f, 5f, -30f)));
            AssertSame(before, Controller.Sim.Velocity());
            Assert.Equal(0f, Controller.Sim.KnockbackTimer());
        }

        // ---- Ground support and step-up ----

        [Fact]
        public void Ground_SupportOnlyWithin012ScaleOfTheFeet()
        {
            ExampleScene scene = Start();
            // The limit is 0.12 × scale: feet at 0.8 of it are supported, at 1.25 of it they are
            // not.
            float limit = 0.12f * Controller.Scale;
            scene.Player.transform.position = new Vector3(0f, 0.8f * limit, 0f);
            // One fixed step recomputes Grounded.
            Controller.FixedStepIfOwned(scene.Movement);
            Assert.True(scene.Movement.Grounded);

            scene.Player.transform.position = new Vector3(0f, 1.25f * limit, 0f);
            Controller.FixedStepIfOwned(scene.Movement);
            Assert.False(scene.Movement.Grounded);
        }

        [Fact]
        public void Ground_SupportNeedsAnUpwardNormal()
        {
            foreach (var (degrees, supported) in new[] { (30f, true), (70f, false) })
            {
                ExampleScene scene = Start();
                scene.Player.transform.position = new Vector3(0f, 3f, 0f);
                // A slope whose face the probe (radius 0.9 × 0.4, from 0.45 above the feet) meets
                // 0.03 below the feet, well within the distance that counts.
                Quaternion tilt = Quaternion.Euler(0f, 0f, degrees);
                Vector3 normal = tilt * Vector3.up;
                Vector3 sphere = scene.Feet + Vector3.up * (0.45f - 0.12f);
                Vector3 touch = sphere - normal * 0.36f;
                // The box centre sits 0.1 behind the touch point along the normal, so its
                // 0.2-thick face passes through that point.
                Box("Slope", touch - normal * 0.1f, new Vector3(4f, 0.2f, 4f), tilt);
                Controller.FixedStepIfOwned(scene.Movement);
                // 30° supports and 70° does not, so the upward-normal limit lies between.
                Assert.Equal(supported, scene.Movement.Grounded);
            }
        }

        [Fact]
        public void StepUp_ABlockAboveStepHeightIsAWallACurbUpToItIsClimbed()
        {
            foreach (var (factor, climbed) in new[] { (1.3f, false), (0.8f, true) })
            {
                ExampleScene scene = Start();
                // The crate is removed so only the curb is in the walking path.
                Object.Destroy(scene.Crate.gameObject);
                float height = factor * StepHeight * Controller.Scale;
                // Centred at half its height so its top is at height; its near face is at z 1.5.
                Box("Curb", new Vector3(0f, height * 0.5f, 3.5f), new Vector3(4f, height, 4f), Quaternion.identity);
                scene.Play("w:40");
                if (climbed)
                {
                    Assert.True(scene.Feet.z > 1.8f, "walked onto the curb");
                    Assert.InRange(scene.Feet.y, height - 0.05f, height + 0.1f);
                }
                else
                {
                    Assert.True(scene.Feet.z < 1.5f, "stopped at the block");
                    Assert.InRange(scene.Feet.y, -0.05f, 0.1f);
                }
            }
        }

        // ---- The four-tick accumulator cap ----

        [Fact]
        public void FixedStep_RunsAtMostFourTicksAndDropsTheRest()
        {
            ExampleScene scene = Start();
            scene.Player.transform.position = new Vector3(0f, 20f, 0f);
            // The property is set through reflection and restored in finally, because Time is
            // shared.
            var fixedStep = typeof(Time).GetProperty(nameof(Time.fixedDeltaTime));
            float v0 = Controller.Sim.Velocity().z, previous = Time.fixedDeltaTime;
            fixedStep.SetValue(null, 0.1f);
            try
            {
                // 0.1 s is six ticks' worth: four run (four gravity steps while airborne).
                Assert.True(Controller.FixedStepIfOwned(scene.Movement));
            }
            finally
            {
                fixedStep.SetValue(null, previous);
            }
            float v1 = Controller.Sim.Velocity().z;
            // Four ticks of gravity: 4 × −9.82 / 60 ≈ −0.655.
            Assert.Equal(4f * Gravity / 60f, v1 - v0, 3);

            // The two ticks over the cap were dropped: the next 0.02 s step runs one tick, not three.
            Controller.FixedStepIfOwned(scene.Movement);
            // One tick of gravity: −9.82 / 60 ≈ −0.164.
            Assert.Equal(Gravity / 60f, Controller.Sim.Velocity().z - v1, 3);
        }

        // ---- Target selection ----

        [Fact]
        public void Targets_NearestWinsOwnAndOtherPlayersSkipped()
        {
            ExampleScene scene = Start();
            // The nearest valid target sits at z 2.2; the far crate at 3.4.
            scene.Crate.position = new Vector3(0f, 0.2f, 2.2f);
            var far = Box("FarCrate", new Vector3(0f, 0.2f, 3.4f), Vector3.one * 0.4f, Quaternion.identity).AddComponent<Rigidbody>();
            // A fish the player holds (under the player) and another player, both nearer.
            Creature held = Fish("HeldFish", new Vector3(0f, 0.66f, 0.8f), 0.2f, scene.Player.transform);
            // The other player, at z 1.3, is nearer than the crate but must be skipped.
            GameObject otherPlayer = Box("OtherPlayer", new Vector3(0f, 0.3f, 1.3f), Vector3.one * 0.6f, Quaternion.identity);
            otherPlayer.AddComponent<Player>();
            Rigidbody otherBody = otherPlayer.AddComponent<Rigidbody>();
            scene.Play("idle:5");

            scene.Play("lmb:3");
            // Waits up to 30 idle frames for the crate to pass 1 along z, as the launch may land a
            // few frames later.
            for (int i = 0; i < 30 && scene.Crate.linearVelocity.z < 1f; i++) scene.Play("idle:1");
            Assert.True(scene.Crate.linearVelocity.z > 1f, "the nearest target is launched");
            Assert.True(far.linearVelocity.magnitude < 0.1f, "the farther one is not");
            Assert.True(otherBody.linearVelocity.magnitude < 0.1f, "another player's collider is skipped");
            // Health still at 100 shows the held fish was not hit.
            Assert.Equal(100, held.Health);
        }

        // ---- Shockwave falloff ----

        [Fact]
        public void Shockwave_DamageFallsFromFullAtTheCentreToAboutHalfAtTheEdge()
        {
            ExampleScene scene = Start();
            Creature near = Fish("NearFish", new Vector3(0f, 0.54f, -0.95f), 0.4f);
            Creature far = Fish("FarFish", new Vector3(-4.6f, 0.54f, -1f), 0.4f);
            // The left button is held for 580 frames, then up to 120 more until the near fish
            // takes damage; the explosion sound must play once.
            scene.Play("lmb:580");
            for (int i = 0; i < 120 && near.Health == 100; i++) scene.Play("lmb:1");
            Assert.Equal(1, Count("explode"));

            // Damage = punch damage 10 × the explosion's 4 × (0.55 + 0.45 × (1 − distance / radius)).
            Vector3 centre = Controller.BodyCentre;
            float radius = 7.5f * Controller.Scale;
            foreach (Creature fish in new[] { near, far })
            {
                float distance = Vector3.Distance(fish.GetComponent<Collider>().ClosestPoint(centre), centre);
                Assert.True(distance < radius);
                // At distance 0 the loss is 40 × 1 = 40; at the radius it is 40 × 0.55 = 22.
                int expected = Mathf.RoundToInt(40f * (0.55f + 0.45f * (1f - distance / radius)));
                Assert.InRange(100 - fish.Health, expected - 1, expected + 1);
            }
            // The near fish loses at least 9 more health than the far one.
            Assert.True(near.Health < far.Health - 8);
        }

        // ---- FisterAudio ----

        [Fact]
        public void Audio_SoundsAskedBeforeLoadingPlayOnceLoaded_AtMost32Kept()
        {
            // Built but not yet run, so the sounds are asked for before loading.
            ExampleScene scene = ExampleScene.Build();
            // 31 requests for a sound that does not exist fill the queue up to the 32nd place.
            for (int i = 0; i < 31; i++) FisterAudio.Play("no-such-sound", Vector3.zero);
            FisterAudio.Play("crack", Vector3.zero, 1f, 1.3f); // the 32nd: kept
            FisterAudio.Play("punch", Vector3.zero); // the 33rd: dropped
            // Nothing starts before the scene runs.
            Assert.Empty(AudioSource.Started);

            // Five frames let the clips load and the queued crack play at its pitch of 1.3.
            scene.Run(5);
            Assert.Equal(1, Count("crack"));
            Assert.Equal(1.3f, AudioSource.Started.First(s => s.clip == "fister_crack").pitch, 3);
            Assert.Equal(0, Count("punch"));
            // Thirty more frames do not replay it: a queued sound plays once.
            scene.Run(30);
            Assert.Equal(1, Count("crack"));
        }

        [Fact]
        public void Audio_AtMost24OneShotSources_MoreDroppedWhileAllPlay()
        {
            ExampleScene scene = Start();
            // Thirty requests at once: only 24 start while all sources are busy.
            for (int i = 0; i < 30; i++) FisterAudio.Play("crack", scene.Feet);
            Assert.Equal(24, Count("crack"));

            // After 120 frames a source is free again and a new request plays.
            scene.Run(120);
            AudioSource.Started.Clear();
            FisterAudio.Play("crack", scene.Feet);
            Assert.Equal(1, Count("crack"));
        }
    }
}
