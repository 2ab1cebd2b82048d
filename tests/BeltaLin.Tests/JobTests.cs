/*
 * Each test runs one job of the plug-in on the example scene. A test builds the scene either
 * through PluginScene.Start, which builds it, plays ten idle steps and clears the
 * AudioSource.Started record, or through ExampleScene.Build when it must act before that warm-up.
 * It then drives the scene with Play strings: inputs joined by '+', some carrying '=' values,
 * followed by a count after ':'. Sounds, GUI labels and game input calls are read back through
 * static records, and Controller goes through FisterPlugin.Instance, so it is only usable while
 * the plug-in is loaded.
 */
using System.Linq;
using System.Reflection;
using BeltaLin.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static BeltaLin.Tests.PluginScene;

namespace BeltaLin.Tests
{
    /// <summary>
    /// One test a job (shared/PLAN.md's list), through the plug-in as the loader starts it on the
    /// example's scene, driven by the example's own steps.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Matches clips by the "fister_" prefix plus the name. Because Start clears the record,
        /// this reports only sounds started after the warm-up.
        /// </summary>
        private static bool Started(string sound) => AudioSource.Started.Any(s => s.clip == "fister_" + sound);

        [Fact]
        public void LoadPatchesAndUnloadUnpatches()
        {
            ExampleScene scene = Start();
            MethodBase fixedUpdate = AccessTools.Method(typeof(PlayerMovement), "FixedUpdate");
            // The plug-in's Guid among the patch owners of PlayerMovement.FixedUpdate shows that
            // loading applied its Harmony patches.
            Assert.Contains(FisterPlugin.Guid, Harmony.GetPatchInfo(fixedUpdate).Owners);
            Assert.NotNull(GameObject.Find("BeltaLinHost").GetComponent<FisterController>());
            Assert.True(scene.ModeOn);

            // Destroying the plug-in's GameObject stands in for unloading it. The asserts that
            // follow require the patches removed, Instance cleared, the mode off and gravity given
            // back.
            Object.Destroy(scene.Plugin.gameObject);
            Assert.DoesNotContain(FisterPlugin.Guid, Harmony.GetPatchInfo(fixedUpdate).Owners);
            Assert.Null(FisterPlugin.Instance);
            Assert.False(scene.ModeOn);
            Assert.True(scene.Player.Rigidbody.useGravity);
        }

        [Fact]
        public void ModeFollowsF8AndPlayerReadiness()
        {
            // Built without Start, so these steps act on the scene before any idle warm-up.
            ExampleScene scene = ExampleScene.Build();
            scene.Play("f8:1");
            scene.Play("crouch:5");
            // The crouched height is recorded before the mode comes on, so the test can later
            // check that it is restored.
            float crouched = scene.Capsule.height;
            scene.Play("crouch+f8:1");
            Assert.True(scene.ModeOn);
            Assert.False(scene.Player.Rigidbody.useGravity);
            // With the mode on, the capsule is held at height 2 even though crouch is still held.
            Assert.Equal(2f, scene.Capsule.height, 3);
            // View bobbing is a private field, so it is read by reflection.
            Assert.False((bool)AccessTools.Field(typeof(PlayerCamera), "_viewBobbingEnabled").GetValue(scene.PlayerCamera));
            Assert.Contains(GUI.Labels, l => l.Contains("F8 toggle"));

            // Setting boat to 1 drops the mode even with crouch still held, and every change made
            // by the mode is undone, including the label.
            scene.Play("crouch+boat=1:2");
            Assert.False(scene.ModeOn);
            Assert.True(scene.Player.Rigidbody.useGravity);
            Assert.Equal(crouched, scene.Capsule.height, 3);
            Assert.True((bool)AccessTools.Field(typeof(PlayerCamera), "_viewBobbingEnabled").GetValue(scene.PlayerCamera));
            Assert.Empty(GUI.Labels);
            scene.Play("boat=0:2");
            Assert.True(scene.ModeOn);
        }

        [Fact]
        public void MovementRunsThroughTheSimulation()
        {
            ExampleScene scene = ExampleScene.Build();
            scene.Player.transform.position = new Vector3(-3f, 3f, 0f);
            scene.Play("idle:60");
            // Starting 3 units up, 60 idle steps must leave the feet resting at y=0 within ±0.05.
            Assert.InRange(scene.Feet.y, -0.05f, 0.05f);
            Assert.True(scene.Movement.Grounded);

            // Walking forward is stopped by the wall ahead.
            scene.Play("w:30");
            Assert.True(scene.Feet.z > 2f);
            Assert.True(scene.Movement.Velocity.z > 5f, "the vanilla velocity field follows the simulation");
            scene.Play("w:120");
            // The wall caps the feet between z 7.5 and 8.5, however long the walk continues.
            Assert.InRange(scene.Feet.z, 7.5f, 8.5f);
        }

        [Fact]
        public void PunchLaunchesTheCrateAndHurtsTheFish()
        {
            ExampleScene scene = Start();
            scene.Play("lmb:3");
            // The idle steps give the crate time to fly after the three punch steps.
            scene.Play("idle:10");
            Assert.True(scene.Crate.linearVelocity.z > 3f);
            Assert.True(Started("punch"));
            Assert.True(Started("crack"));

            // Turning the yaw by 90 brings the fish in front of the fist for the second punch.
            scene.Play("yaw=90+idle:5");
            scene.Play("lmb:3");
            scene.Play("idle:10");
            Assert.True(scene.Fish.Health < 100);
        }

        [Fact]
        public void RocketPunchRisesAndOverchargeExplodes()
        {
            ExampleScene scene = Start();
            // Holding the left button for 75 steps at pitch 60 charges a rocket punch that lifts
            // the feet above y=3.
            scene.Play("pitch=60+lmb:75");
            scene.Play("idle:20");
            Assert.True(scene.Feet.y > 3f);
            Assert.True(Controller.Sim.Velocity().z > 0f);

            // A fresh Start clears the earlier sounds, so the explode check below can only come
            // from this run.
            scene = Start();
            scene.Play("lmb:620");
            Assert.True(Started("explode"));
            Assert.True(scene.Player.Vitals.Health < 100, "the explosion damages its maker");
            Assert.True(scene.Crate.position.z > 3f);
        }

        [Fact]
        public void ParrySwallowsTheGamesDamage()
        {
            ExampleScene scene = Start();
            scene.Play("rmb:4");
            // The parry is raised first and held while 30 damage arrives, so health must stay at
            // 100.
            scene.Play("rmb+hurt=30:5");
            Assert.Equal(100, scene.Player.Vitals.Health);
            Assert.True(Started("parry-success"));

            // After 60 idle steps the parry has lapsed, so the same 30 damage takes health from
            // 100 to 70.
            scene.Play("idle:60");
            scene.Play("hurt=30:1");
            Assert.Equal(70, scene.Player.Vitals.Health);
        }

        [Fact]
        public void GrabHoldsTheCrateThenThrowsIt()
        {
            ExampleScene scene = Start();
            scene.Play("g:2");
            scene.Play("idle:10");
            Assert.True(Controller.Sim.IsHoldingGrabbed());
            // The hold point lies ahead of the body centre along the camera. At Scale 1 it is 0.9
            // units ahead.
            Vector3 held = Controller.BodyCentre + Controller.CameraForward * (Controller.Scale * 0.9f);
            Assert.True(Vector3.Distance(scene.Crate.position, held) < 0.3f);

            // The hold ends in a throw.
            scene.Play("idle:30");
            Assert.False(Controller.Sim.IsHoldingGrabbed());
            Assert.True(scene.Crate.linearVelocity.z > 10f);
        }

        [Fact]
        public void KnockbackEntersTheSimulation()
        {
            ExampleScene scene = Start();
            scene.Play("knock=0,8,-30:1");
            scene.Play("idle:10");
            Assert.True(scene.Feet.z < -0.5f);
            // The knockback must show up either as a running knockback timer or as the limp state.
            Assert.True(Controller.Sim.KnockbackTimer() > 0f || Controller.Sim.IsLimp());
        }

        [Fact]
        public void BodyIsDrawnAtTheFeetBehindTheCamera()
        {
            ExampleScene scene = Start();
            scene.Play("d:20");
            GameObject body = scene.Body;
            // Passing true to GetComponentInChildren finds the renderer even when its object is
            // inactive, so enabled is what is being checked.
            Assert.True(body.GetComponentInChildren<Renderer>(true).enabled);
            Assert.True(Vector3.Distance(body.transform.position, scene.Feet) < 0.2f);
            Vector3 camera = scene.PlayerCamera.CamTransform.position;
            // At Scale 1, the camera is expected 1.45 above the feet and 6 behind them along -z.
            Vector3 expected = scene.Feet + Vector3.up * (1.45f * Controller.Scale) - Vector3.forward * (6f * Controller.Scale);
            Assert.True(Vector3.Distance(camera, expected) < 0.2f);

            scene.Play("f8:1");
            Assert.False(body.GetComponentInChildren<Renderer>(true).enabled);
        }

        [Fact]
        public void SoundsLoadAndPlay()
        {
            ExampleScene scene = Start();
            scene.Play("a:30");
            Assert.Contains(AudioSource.Started, s => s.clip == "fister_footstep" && !s.loop);
            // Railing: a double tap, then held.
            scene.Play("lmb:2");
            scene.Play("idle:4");
            scene.Play("lmb:30");
            Assert.Contains(AudioSource.Started, s => s.clip == "fister_overcharge-dash-loop" && s.loop);
            AudioSource source = GameObject.Find("BeltaLinAudio").GetComponent<AudioSource>();
            // The audio host's source must route to the mixer group named FX.
            Assert.Equal("FX", source.outputAudioMixerGroup.name);
        }

        [Fact]
        public void ItemScansRunFromTheFist()
        {
            ExampleScene scene = Start();
            scene.Play("w:10");
            PlayerHolding holding = scene.Player.GetComponent<PlayerHolding>();
            // The game's item scan must start from the plug-in's interaction origin, while the
            // camera object keeps its default local position.
            Assert.True(Vector3.Distance(holding.LastScanOrigin, Controller.InteractionOrigin) < 0.05f);
            Assert.Equal(new Vector3(0f, 1.6f, 0f), scene.Player.CamObject.localPosition);
        }

        [Fact]
        public void UnderwaterIsCheckedAtThePhysicalHead()
        {
            ExampleScene scene = Start();
            // A lowered head (as when the game crouches the view) under water, the physical head above it.
            scene.Player.CamObject.localPosition = new Vector3(0f, 0.2f, 0f);
            scene.Play("water=1:3");
            // With the mode on, the water check uses the physical head, so the lowered camera does
            // not count as under water and is not moved.
            Assert.False(scene.Movement.UnderWater);
            Assert.Equal(new Vector3(0f, 0.2f, 0f), scene.Player.CamObject.localPosition);

            scene.Play("f8:3");
            // With the mode off, the game's own check at the lowered camera reports under water.
            Assert.True(scene.Movement.UnderWater);
        }

        [Fact]
        public void GameInputHandlersAreSkippedOnlyWhileOwned()
        {
            ExampleScene scene = Start();
            scene.Play("lmb:2");
            scene.Movement.JumpInput();
            // While the mode owns input, neither the punch nor the jump handler is recorded as
            // called.
            Assert.Empty(GameInputTrace.Calls);

            scene.Play("f8:1");
            scene.Play("lmb:2");
            scene.Movement.JumpInput();
            Assert.Equal(1, GameInputTrace.Calls["PlayerPunching.PunchInput"]);
            Assert.Equal(1, GameInputTrace.Calls["PlayerMovement.JumpInput"]);
        }
    }
}
