/*
 * Exercises grabbing with the right hand. A crate from Host.Body lies straight ahead of the hand's
 * default +z aim, and the host's presses drive it. Tests check through useGravity, velocity, the
 * ignored-collision pair and log counts. They cover the analog trigger threshold, toggle and hold
 * modes, range and movability, the pull while held, the loss of pose or controller, the throw, a
 * missing player rig and shutdown.
 */
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace UltimateTelekinesis.Tests
{
    public class TelekinesisTests
    {
        [Fact]
        public void TriggerPressGrabsAndTheNextPressReleases()
        {
            using Host host = new Host();
            Rigidbody crate = Host.Body();

            // A trigger value of 0.44 does not grab and 0.45 does, so the threshold lies between
            // them.
            host.Hand.SetFeatureValue(CommonUsages.trigger, 0.44f);
            host.Frames();
            Assert.True(crate.useGravity);

            host.Hand.SetFeatureValue(CommonUsages.trigger, 0.45f);
            host.Frames();
            host.Hand.SetFeatureValue(CommonUsages.trigger, 0f);
            host.Frames();
            // The grab took place on the rising edge, and dropping the trigger to 0 keeps the
            // crate held, with gravity off.
            Assert.False(crate.useGravity);
            Assert.Contains("Grabbed: Crate", host.Log);

            // In the default toggle mode the next full press releases.
            host.Press(CommonUsages.triggerButton);
            Assert.True(crate.useGravity);
            Assert.Contains("Released.", host.Log);
        }

        [Fact]
        public void HoldTriggerModeReleasesWhenTheTriggerIsLetGo()
        {
            using Host host = new Host("HoldToGrab = True\nGravityWhileHolding = True\n");
            Rigidbody crate = Host.Body();

            host.Hand.SetFeatureValue(CommonUsages.triggerButton, true);
            host.Frames(3);
            Assert.Contains("Grabbed: Crate", host.Log);
            Assert.True(crate.useGravity);

            host.Hand.SetFeatureValue(CommonUsages.triggerButton, false);
            host.Frames();
            Assert.Contains("Released.", host.Log);
        }

        [Fact]
        public void GrabNeedsAMovableBodyInRange()
        {
            using Host host = new Host();
            // At z 11 the crate is 10.8 m from the hand, beyond the grab range, so one "No object
            // hit." appears.
            Host.Body(z: 11f);
            host.Press(CommonUsages.triggerButton);
            Assert.Equal(1, host.Count("No object hit."));

            // The nearer kinematic crate is hit first. After its Rigidbody is destroyed the
            // collider remains, so both presses report the same message.
            Rigidbody kinematic = Host.Body();
            kinematic.isKinematic = true;
            host.Press(CommonUsages.triggerButton);
            UnityEngine.Object.Destroy(kinematic);
            host.Press(CommonUsages.triggerButton);
            Assert.Equal(2, host.Count("The closest target is not a movable Rigidbody."));
        }

        [Fact]
        public void HeldBodyIsPulledTowardTheHoldPointUntilThePoseIsLost()
        {
            using Host host = new Host();
            Rigidbody crate = Host.Body();
            host.Press(CommonUsages.triggerButton);
            crate.angularVelocity = new Vector3(0f, 5f, 0f);

            // After 100 frames the crate moves straight back toward the hand at 8 m/s along -z
            // with no sideways drift, and its spin of 5 has been damped below 0.01.
            host.Frames(100);
            Assert.Equal(0f, crate.velocity.x, 3);
            Assert.Equal(-8f, crate.velocity.z, 3);
            Assert.True(crate.angularVelocity.magnitude < 0.01f);

            // Losing the head pose keeps the crate held for at least 20 frames and releases it by
            // frame 30.
            InputDevices.Disconnect(XRNode.Head);
            host.Frames(20);
            Assert.False(crate.useGravity);
            host.Frames(10);
            Assert.True(crate.useGravity);
        }

        [Fact]
        public void GripThrowsAlongTheControllerAndLeavesThePlayerRigCollidable()
        {
            using Host host = new Host();
            Rigidbody crate = Host.Body();
            // An object named PhysicsRig is what BoneLib.Player.GetPhysicsRig finds.
            GameObject rig = new GameObject("PhysicsRig");
            rig.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            Collider rigCollider = rig.AddComponent<SphereCollider>();
            Collider crateCollider = crate.gameObject.GetComponent<SphereCollider>();

            host.Press(CommonUsages.triggerButton);
            // While held, collisions between the crate and the rig are ignored; the throw turns
            // them back on.
            Assert.True(Physics.GetIgnoreCollision(crateCollider, rigCollider));

            host.Press(CommonUsages.gripButton);
            // Grip throws the crate at 10 m/s along the controller's +z and restores gravity.
            Assert.Equal(10f, crate.velocity.z, 3);
            Assert.True(crate.useGravity);
            Assert.False(Physics.GetIgnoreCollision(crateCollider, rigCollider));
            Assert.Contains("Thrown Crate.", host.Log);
        }

        [Fact]
        public void WithoutAPlayerRigGrabbingWarnsOnceAndStillWorks()
        {
            using Host host = new Host();
            Rigidbody crate = Host.Body();
            host.Press(CommonUsages.triggerButton);
            host.Press(CommonUsages.triggerButton);
            // The three presses grab, release and grab again; the missing-rig warning is logged
            // once, and the crate ends up held.
            host.Press(CommonUsages.triggerButton);

            Assert.Equal(1, host.Count("player collision protection is unavailable"));
            Assert.False(crate.useGravity);
        }

        [Fact]
        public void MissingControllerWarnsOnceUntilItReturnsAndReleases()
        {
            using Host host = new Host();
            Rigidbody crate = Host.Body();
            host.Press(CommonUsages.triggerButton);

            // Losing the controller releases the crate within three frames and warns once,
            // although the frames repeat.
            InputDevices.Disconnect(XRNode.RightHand);
            host.Frames(3);
            Assert.True(crate.useGravity);
            Assert.Equal(1, host.Count("RightHand XR controller not detected."));

            // A reconnect followed by another loss gives a second warning, so the warning is given
            // again each time the controller goes missing.
            host.Hand = Host.Connect(XRNode.RightHand, Host.HandPosition);
            host.Frames();
            InputDevices.Disconnect(XRNode.RightHand);
            host.Frames();
            Assert.Equal(2, host.Count("RightHand XR controller not detected."));
        }

        [Fact]
        public void ShutdownLetsGoOfTheHeldBody()
        {
            using Host host = new Host();
            Rigidbody crate = Host.Body();
            host.Press(CommonUsages.triggerButton);

            // Deinitializing while holding restores gravity to the crate.
            host.Mod.OnDeinitializeMelon();
            Assert.True(crate.useGravity);
        }
    }
}
