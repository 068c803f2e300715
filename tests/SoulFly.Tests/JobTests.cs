using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoulFly.Tests
{
    /// <summary>Each test starts the game as the start command does; what the last one left is quit first.</summary>
    public abstract class GameTest
    {
        protected const string ConfigPath = "BepInEx/config/com.garranex.soulfly.cfg";
        private readonly StringWriter console = new StringWriter();

        /// <summary>
        /// xUnit builds one instance per test, but engine state is static. Quit therefore destroys
        /// what the last test left, including the kept plug-in object. Output is captured before
        /// Start so that the load line is caught.
        /// </summary>
        protected GameTest()
        {
            Engine.Quit();
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }
            Console.SetOut(console);
            Program.Start();
        }

        protected string Log => console.ToString();
        protected static bool Flying => SoulFlyController.SoulActive;
        protected static Transform MainCamera => GameDirector.instance.MainCamera.transform;
        protected static PlayerAvatarVisuals Visuals => PlayerController.instance.playerAvatarScript.playerAvatarVisuals;

        protected static void Step(params string[] lines)
        {
            foreach (string line in lines)
            {
                Program.Step(line);
            }
        }

        protected static int PatchedMethods()
        {
            return Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("com.garranex.soulfly"));
        }

        protected void AssertBackUnderAim()
        {
            Assert.False(Flying);
            Assert.Equal("CameraAim", MainCamera.parent.gameObject.name);
            Assert.Equal(1f, Visuals.animator.speed);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, Visuals.visibility);
        }
    }

    public class JobTests : GameTest
    {
        [Fact]
        public void Load_BindsSettingsPatchesAndCreatesController()
        {
            string settings = File.ReadAllText(ConfigPath);
            foreach (string line in new[] { "[General]", "Hotkey = Z", "FlySpeed = 8", "SprintMultiplier = 2.5", "Sensitivity = 1",
                "[Debug]", "Verbose = False", "## 灵魂视角的移动速度，单位米/秒。" })
            {
                Assert.Contains(line, settings);
            }
            Assert.Equal(3, PatchedMethods());
            Assert.False(SoulFlyController.Instance == null);
            Assert.Contains("[Info   : SoulFly] SoulFly 已加载，热键：Z", Log);

            File.WriteAllText(ConfigPath, settings.Replace("Hotkey = Z", "Hotkey = F2"));
            Engine.Quit();
            Program.Start();
            Assert.Contains("SoulFly 已加载，热键：F2", Log);
        }

        [Fact]
        public void Enter_DetachesCameraAtItsPoseAndShowsFrozenModel()
        {
            // Mouse (20, -4) × aim speed 1.5 gives yaw 30 and pitch 6, so the pose kept on entry
            // is not the identity.
            Step("mouse=20,-4");
            Vector3 position = MainCamera.position;
            Vector3 angles = MainCamera.eulerAngles;
            Step("key=Z");
            Assert.True(Flying);
            Assert.True(MainCamera.parent == null);
            Assert.Equal(position, MainCamera.position);
            Assert.Equal(angles.x, MainCamera.eulerAngles.x, 3);
            Assert.Equal(angles.y, MainCamera.eulerAngles.y, 3);
            Assert.Equal(0f, Visuals.animator.speed);
            Assert.True(Visuals.meshParent.activeSelf);
            Assert.Equal(ShadowCastingMode.On, Visuals.visibility);
            Assert.Contains("进入灵魂出窍。", Log);
        }

        [Fact]
        public void Fly_TurnsAndMovesTheViewWhileTheBodyIsHeld()
        {
            PlayerController body = PlayerController.instance;
            // In flight the camera itself turns: 20 × 1.5 × sensitivity 1 gives yaw 30, and −10 ×
            // 1.5 gives pitch −15, which reads as 345.
            Step("key=Z", "mouse=20,10");
            Assert.Equal(30f, MainCamera.eulerAngles.y, 3);
            Assert.Equal(345f, MainCamera.eulerAngles.x, 3);
            // The new value applies from the next frame. Pad aim replaces the mouse's 99s: yaw 2 ×
            // 1.5 × 2 = 6 gives 36. Pitch 5 × 1.5 × 2 = 15, with its sign flipped by invert, gives
            // 345 − 15 = 330.
            SoulFlyPlugin.Sensitivity.Value = 2f;
            Step("pad=2,-5 invert mouse=99,99");
            Assert.Equal(36f, MainCamera.eulerAngles.y, 3);
            Assert.Equal(330f, MainCamera.eulerAngles.x, 3);

            Vector3 start = MainCamera.position;
            // The body and the aim are turned 90° directly; one frame later both read 0 again,
            // which is their yaw on entry.
            body.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            CameraAim.Instance.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // Fly speed 8 × sprint 2.5 × 0.05 s = 1 unit along the view. The view is pitched up
            // 30° (x = 330), so the rise is sin 30° = 0.5.
            Step("move=0,1 hold=Sprint");
            Vector3 moved = MainCamera.position - start;
            Assert.Equal(1f, moved.sqrMagnitude, 3);
            Assert.Equal(0.5f, moved.y, 3);
            Assert.Equal(Vector3.zero, body.transform.position);
            Assert.Equal(0f, body.transform.eulerAngles.y, 3);
            Assert.Equal(0f, CameraAim.Instance.transform.localRotation.eulerAngles.y, 3);
            Assert.True(body.inputDisableTimer > 0f && body.kinematicTimer > 0f);
        }

        [Fact]
        public void Exit_PutsCameraBackAndReturnsControlWithinAQuarterSecond()
        {
            // Aim yaw 30 comes from the first frame; in flight the camera moves and turns 15 more.
            // It returns to zero offset and yaw 30, so the turn made in flight is dropped.
            Step("mouse=20,0", "key=Z", "move=0,1 mouse=10,0", "key=Z");
            AssertBackUnderAim();
            Assert.Equal(Vector3.zero, MainCamera.localPosition);
            Assert.Equal(30f, MainCamera.eulerAngles.y, 3);
            Assert.Contains("退出灵魂出窍。", Log);
            // Math.Round(0.25 / 0.05) gives 5 frames. The body must have walked by then, so the
            // input lock left by the exit ends within about a quarter second.
            Step(Enumerable.Repeat("move=0,1", (int)Math.Round(0.25 / Program.FrameTime)).ToArray());
            Assert.True(PlayerController.instance.transform.position.z > 0f);
        }

        [Fact]
        public void AutoExit_OnDeathSpectatingLeavingMainNewLevelOrLostCamera()
        {
            // Loading a level first gives each round a living player. It also gives a director
            // back in Main after the state=Load round.
            foreach (string cause in new[] { "dead", "spectate", "state=Load" })
            {
                Step("level", "key=Z");
                Assert.True(Flying);
                Step(cause);
                AssertBackUnderAim();
            }
            // A level load mid-flight is the fourth exit. Destroying the detached camera and then
            // running an empty frame is the fifth, matching the count at the end.
            Step("level", "key=Z", "level");
            Assert.False(Flying);
            Step("key=Z");
            Engine.Destroy(MainCamera.gameObject);
            Step("");
            Assert.False(Flying);
            Assert.Equal(5, Log.Split("退出灵魂出窍。").Length - 1);
        }

        [Fact]
        public void Patches_FreezeOnlyTheLocalAvatarAndAimWhileFlying()
        {
            PlayerLocalCamera local = PlayerController.instance.playerAvatarScript.localCamera;
            // This is a second avatar, not the local player's; the patches must leave its
            // animator, its camera override and its aim alone.
            PlayerAvatarVisuals otherVisuals = new GameObject("Other").AddComponent<PlayerAvatarVisuals>();
            otherVisuals.animator = otherVisuals.gameObject.AddComponent<Animator>();
            PlayerLocalCamera otherCamera = otherVisuals.gameObject.AddComponent<PlayerLocalCamera>();
            CameraAim otherAim = otherVisuals.gameObject.AddComponent<CameraAim>();

            Visuals.animator.speed = 0.5f;
            Step("mouse=10,0");
            Assert.Equal(1f, Visuals.animator.speed);
            Assert.Equal(15f, otherAim.transform.localRotation.eulerAngles.y, 3);
            Assert.Same(local.transform, local.GetOverrideTransform());

            Step("key=Z");
            Visuals.animator.speed = 0.5f;
            otherVisuals.animator.speed = 0.5f;
            Step("mouse=10,0");
            // In flight the local animator keeps 0.5 while the other one returns to 1. The other
            // aim stays at 15, and only the local override becomes the aim's transform.
            Assert.Equal(0.5f, Visuals.animator.speed);
            Assert.Equal(1f, otherVisuals.animator.speed);
            Assert.Equal(15f, otherAim.transform.localRotation.eulerAngles.y, 3);
            Assert.Same(CameraAim.Instance.transform, local.GetOverrideTransform());
            Assert.Same(otherCamera.transform, otherCamera.GetOverrideTransform());
        }

        [Fact]
        public void Hotkey_TakesAnyKeyNameAndBlankOrUnknownTurnsItOff()
        {
            SoulFlyPlugin.HotkeyName.Value = " f2 ";
            Step("key=Z");
            Assert.False(Flying);
            Step("key=F2");
            Assert.True(Flying);
            Step("key=F2");
            Assert.False(Flying);

            SoulFlyPlugin.HotkeyName.Value = "";
            Step("key=None");
            Assert.False(Flying);
            SoulFlyPlugin.HotkeyName.Value = "Nope";
            Step("key=Z", "key=Z");
            Assert.False(Flying);
            // Splitting into 2 parts means one warning across two frames with the unknown name,
            // not one warning per frame.
            Assert.Equal(2, Log.Split("[Warning: SoulFly] 无法解析热键名 Nope，热键已禁用。").Length);
        }

        [Fact]
        public void Toggle_BlockedOutsideMainWhileInputDisabledOrTyping()
        {
            // Presses are blocked outside Main, while DisableInput is set (Step clears it on each
            // line, so it lasts one frame) and while a text input is active.
            Step("key=Z state=Load", "key=Z state=Main disable", "key=Z typing");
            Assert.False(Flying);
            Step("key=Z");
            Vector3 position = MainCamera.position;
            Step("key=Z typing move=0,1 mouse=10,0");
            Assert.True(Flying);
            Assert.Equal(position, MainCamera.position);
            Assert.Equal(0f, MainCamera.eulerAngles.y, 3);
            Assert.Equal(0.25f, PlayerController.instance.inputDisableTimer);
        }

        [Fact]
        public void Unload_EndsFlightAndRemovesPatches()
        {
            Step("key=Z");
            Assert.True(Flying);
            // Engine.Destroy calls OnDestroy on the plug-in's components, which must end flight
            // and remove every patch.
            Engine.Destroy(SoulFlyPlugin.Instance.gameObject);
            AssertBackUnderAim();
            Assert.Equal(0, PatchedMethods());
        }
    }
}
