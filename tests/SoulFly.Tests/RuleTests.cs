/*
 * Drives scripted input steps against the flying camera and checks pitch clamping, movement
 * scaling and refused entry.
 */
using UnityEngine;
using Xunit;

namespace SoulFly.Tests
{
    public class RuleTests : GameTest
    {
        [Fact]
        public void Pitch_ReadFromEulerAnglesAndClamped()
        {
            // A pitch of -10 degrees reads back as 350, so the check covers how Euler angles wrap.
            CameraAim.Instance.transform.localRotation = Quaternion.Euler(-10f, 0f, 0f);
            Step("key=Z");
            Assert.Equal(350f, MainCamera.eulerAngles.x, 3);
            Step("mouse=0,100");
            // Mouse 100 from -10 would pass -89, so pitch stops at -89, which reads back as 271.
            Assert.Equal(271f, MainCamera.eulerAngles.x, 3);
            Step("mouse=0,-200");
            // From -89, mouse -200 overshoots +89 and is clamped there.
            Assert.Equal(89f, MainCamera.eulerAngles.x, 3);
        }

        [Fact]
        public void Movement_CapsLengthSprintsAndNeverGoesBackwards()
        {
            Step("key=Z");
            float Moved(string line)
            {
                Vector3 start = MainCamera.position;
                Step(line);
                return (float)System.Math.Sqrt((MainCamera.position - start).sqrMagnitude);
            }
            // Forward plus upward input is capped at unit length, giving 0.4 per step, and half
            // input gives half that.
            Assert.Equal(0.4f, Moved("move=0,1 hold=Jump"), 4);
            Assert.Equal(0.2f, Moved("move=0,0.5"), 4);
            // Jump and Crouch together cancel out.
            Assert.Equal(0f, Moved("hold=Jump,Crouch"));
            Assert.Equal(1f, Moved("move=0,1 hold=Sprint"), 4);
            // A negative sprint multiplier or fly speed gives no movement rather than reversing
            // it.
            SoulFlyPlugin.SprintMultiplier.Value = -1f;
            Assert.Equal(0f, Moved("move=0,1 hold=Sprint"));
            SoulFlyPlugin.FlySpeed.Value = -8f;
            Assert.Equal(0f, Moved("move=0,1"));
        }

        [Fact]
        public void Enter_RefusedWhenDeadSpectatingOrWithoutCameraChangesNothing()
        {
            foreach (string cause in new[] { "dead", "spectate" })
            {
                Step("level", cause + " key=Z");
                AssertBackUnderAim();
            }
            Step("level");
            // With the main camera gone, Z must leave the state unchanged and log a warning.
            Engine.Destroy(MainCamera.gameObject);
            Step("key=Z");
            AssertBackUnderAim();
            Assert.Contains("[Warning: SoulFly] 找不到主相机，无法进入灵魂出窍。", Log);
        }
    }
}
