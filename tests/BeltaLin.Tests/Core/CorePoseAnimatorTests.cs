/*
 * Checks the pose side of the core code. A limp Sim makes PoseAnimator run its Ragdoll, place
 * every pose part from it and tint the parts. An update with a fresh Sim turns the ragdoll off
 * again. A ragdoll stepped on its own over flat ground settles onto the floor without any point
 * going below the floor margin.
 */
using BeltaLin.Core;
using Xunit;

namespace BeltaLin.Tests
{
    public class CorePoseAnimatorTests
    {
        [Fact]
        public void ALimpBodyIsPosedFromTheRagdollUntilItRecovers()
        {
            var sim = new Sim();
            sim.EnterRagdoll(2f, true);
            var animator = new PoseAnimator();
            var inp = new PoseInput { dt = 1f / 60f, position = new Vec3(0f, 0f, 0.8f), hasGround = true };
            Pose pose = null;
            // Thirty 60 Hz frames, half a second, for the animator to start and run the ragdoll.
            for (int i = 0; i < 30; i++)
            {
                inp.time += inp.dt;
                pose = animator.Update(sim, inp);
            }

            var ragdoll = animator.GetRagdoll();
            Assert.True(ragdoll.IsActive());
            Assert.All(pose.parts, part => Assert.True(part.hasMatrix));
            // Yaw 0: right is +X, forward +Y; the pose frame is (-right, up, forward) from 0.2
            // above the centre.
            var mid = ragdoll.Position(Ragdoll.PELVIS).Add(ragdoll.Position(Ragdoll.NECK)).Mul(0.5f);
            var torso = pose.parts[Pose.TORSO].position;
            Assert.Equal(-mid.x, torso.x, 4);
            // Centre z 0.8 plus 0.2 puts the frame origin at z 1, hence mid.z − 1; pose forward is
            // world +Y, so pose z equals world y.
            Assert.Equal(mid.z - 1f, torso.y, 4);
            Assert.Equal(mid.y, torso.z, 4);
            // A hard knockdown glows orange.
            Assert.Equal(1f, pose.tints[Pose.HEAD].emissive);
            Assert.Equal(0.4f, pose.tints[Pose.HEAD].g, 3);

            // A fresh Sim is not limp, so one update turns the ragdoll off.
            animator.Update(new Sim(), inp);
            Assert.False(ragdoll.IsActive());
        }

        [Fact]
        public void TheRagdollNeverSinksThroughTheFloor()
        {
            var ragdoll = new Ragdoll();
            ragdoll.Start(new Vec3(0f, 0f, 1.5f), 0f, new Vec3(3f, 0f, -25f));
            var surroundings = new Ragdoll.Surroundings
            {
                centre = new Vec3(0f, 0f, 0.8f), airborne = false, hasGround = true, groundZ = 0f
            };
            float lowest = float.MaxValue;
            // Two seconds of 60 Hz steps; every point is checked against 0.18, less 1e-4 of slack,
            // on every frame.
            for (int frame = 0; frame < 120; frame++)
            {
                ragdoll.Step(1f / 60f, surroundings);
                for (int i = 0; i < Ragdoll.POINT_COUNT; i++)
                {
                    float z = ragdoll.Position(i).z;
                    Assert.True(z >= 0.18f - 1e-4f, "point " + i + " at " + z);
                    lowest = System.Math.Min(lowest, z);
                }
            }
            // The body did come down onto the floor.
            Assert.True(lowest < 0.2f);
        }
    }
}
