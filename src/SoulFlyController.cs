/*
 * Detaches the main camera from the local player and flies it freely while the player's body, aim
 * and animation stay frozen; the mode is toggled by a hotkey during the main game state. Each
 * frame, Update checks whether toggling is allowed, calls Enter or Exit, and while active runs
 * Validate, HoldPlayer, UpdateLook and UpdateMovement to accumulate flyPosition, flyYaw and
 * flyPitch. LateUpdate then writes that pose onto the camera. Enter captures the references and
 * the pose it later restores, and Exit puts the camera, visuals and aim back and clears most of
 * those references. The static SoulActive flag and Instance are read by the Harmony patches
 * through PinnedOverrideTransform and ShouldFreezeVisuals.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace SoulFly
{
    /// <summary>
    /// 灵魂出窍控制器。挂在常驻的 DontDestroyOnLoad 对象上，跨关卡存活。
    /// </summary>
    internal class SoulFlyController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static helpers read the controller's fields through it, so a second
        /// component would replace the first as the one they see.
        /// </summary>
        internal static SoulFlyController Instance;

        /// <summary>灵魂视角是否处于激活状态（供 Harmony 补丁读取）。</summary>
        internal static bool SoulActive;

        /// <summary>
        /// These reflection handles are resolved once, when the type is initialised, and any of
        /// them may be null if the member is not found; every use checks for null first.
        /// </summary>
        private static readonly FieldInfo FieldAnimator =
            HarmonyLib.AccessTools.Field(typeof(PlayerAvatarVisuals), "animator");
        private static readonly MethodInfo MethodApplyLocalVisibility =
            HarmonyLib.AccessTools.Method(typeof(PlayerAvatarVisuals), "ApplyLocalVisibility",
                new Type[] { typeof(UnityEngine.Rendering.ShadowCastingMode) });
        private static readonly FieldInfo FieldDeadSet =
            HarmonyLib.AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo FieldSpectating =
            HarmonyLib.AccessTools.Field(typeof(PlayerAvatar), "spectating");

        /// <summary>
        /// Most of these references are filled in Enter and cleared in Exit; cameraParent,
        /// aimTransform and animatorSpeed keep their last values after Exit.
        /// </summary>
        private PlayerController playerController;
        private PlayerAvatar playerAvatar;
        private PlayerAvatarVisuals visuals;
        private PlayerLocalCamera localCamera;
        private Camera mainCamera;
        private Transform cameraParent;
        private Transform aimTransform;
        private Animator animator;
        private float animatorSpeed = 1f;
        private bool animatorSpeedCaptured;

        /// <summary>
        /// World-space soul pose in degrees; pitch is kept within -89..89 by UpdateLook and
        /// NormalizePitch.
        /// </summary>
        private Vector3 flyPosition;
        private float flyYaw;
        private float flyPitch;
        /// <summary>
        /// Captured in Enter, reasserted by HoldPlayer on every active frame, and the aim rotation
        /// is handed back to CameraAim in RestoreAim.
        /// </summary>
        private Quaternion frozenBodyRotation = Quaternion.identity;
        private Quaternion frozenAimRotation = Quaternion.identity;

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (GameDirector.instance == null)
            {
                return;
            }

            // Computed once per frame and used both to gate the hotkey and to gate look and
            // movement input below.
            bool allowed = CanToggle();
            if (allowed && SoulFlyHotkey.HotkeyDown())
            {
                if (SoulActive)
                {
                    Exit();
                }
                else
                {
                    Enter();
                }
            }

            if (!SoulActive)
            {
                return;
            }

            // Any loss of the player, the avatar, the camera or the Main state, or the player's
            // death, ends the soul view.
            if (!Validate())
            {
                Exit();
                return;
            }

            // 激活期间冻结玩家本体，防止旋转、移动
            HoldPlayer();

            // When input is blocked, the pose stops changing but HoldPlayer has still run, so the
            // body stays frozen.
            if (allowed && SemiFunc.NoTextInputsActive())
            {
                UpdateLook();
                UpdateMovement();
            }
        }

        /// <summary>
        /// Runs after Update, so the pose used here already includes this frame's look and
        /// movement.
        /// </summary>
        private void LateUpdate()
        {
            if (!SoulActive || mainCamera == null)
            {
                return;
            }
            // 最后一步覆盖相机变换，避免被游戏其他 LateUpdate 顺序抢走
            mainCamera.transform.SetPositionAndRotation(flyPosition, Quaternion.Euler(flyPitch, flyYaw, 0f));
        }

        /// <summary>只在 GameState.Main（局内）且无输入阻塞、无打字时才允许切换。</summary>
        private bool CanToggle()
        {
            if (GameDirector.instance == null)
            {
                return false;
            }
            if (GameDirector.instance.DisableInput)
            {
                return false;
            }
            if (!SemiFunc.NoTextInputsActive())
            {
                return false;
            }
            // Only the Main state allows toggling; menus and other states return false.
            return GameDirector.instance.currentState == GameDirector.gameState.Main;
        }

        /// <summary>进入灵魂出窍：把相机从父级解绑并冻结玩家本体。</summary>
        private void Enter()
        {
            PlayerController pc = PlayerController.instance;
            if (pc == null || pc.playerAvatarScript == null)
            {
                return;
            }
            // A missing camera is logged as a warning; a missing player controller or avatar
            // returns silently.
            Camera cam = GameDirector.instance != null ? GameDirector.instance.MainCamera : null;
            if (cam == null)
            {
                SoulFlyPlugin.Warn("找不到主相机，无法进入灵魂出窍。");
                return;
            }

            PlayerAvatar avatar = pc.playerAvatarScript;
            // Dead or spectating players cannot enter.
            if (IsDead(avatar))
            {
                return;
            }

            playerController = pc;
            playerAvatar = avatar;
            visuals = avatar.playerAvatarVisuals;
            localCamera = avatar.localCamera;
            mainCamera = cam;
            // The parent is recorded before the camera is detached so that RestoreCamera can
            // reattach it; aimTransform falls back to this parent when there is no CameraAim.
            cameraParent = cam.transform.parent;
            aimTransform = CameraAim.Instance != null ? CameraAim.Instance.transform : cameraParent;

            // 以相机当前世界位姿作为初始灵魂视角，保证进入瞬间没有画面跳变
            flyPosition = cam.transform.position;
            Vector3 euler = cam.transform.eulerAngles;
            flyYaw = euler.y;
            // Unity reports pitch as 0..360, so for example 350 becomes -10 and 80 stays 80.
            flyPitch = NormalizePitch(euler.x);

            frozenBodyRotation = avatar.transform.rotation;
            frozenAimRotation = aimTransform != null ? aimTransform.localRotation : Quaternion.identity;

            // Set before the camera is detached and the visuals are frozen; the patches read this
            // flag from now on.
            SoulActive = true;

            // 解绑相机，使其不再跟随玩家
            cam.transform.SetParent(null, true);

            // Runs after visuals is assigned above, because FreezeVisuals returns early when
            // visuals is null.
            FreezeVisuals();

            SoulFlyPlugin.LogInfo("进入灵魂出窍。");
        }

        /// <summary>退出灵魂出窍：把相机接回原处，角色恢复由游戏本体控制。</summary>
        private void Exit()
        {
            if (!SoulActive)
            {
                return;
            }
            // Cleared first, so a repeated call returns at the guard above.
            SoulActive = false;

            // Reattaches the camera first, then restores the model's visibility and animator
            // speed, then hands the captured aim back to CameraAim.
            RestoreCamera();
            RestoreVisuals();
            RestoreAim();

            playerController = null;
            playerAvatar = null;
            visuals = null;
            localCamera = null;
            animator = null;
            // Resetting this flag stops a stale speed from being reapplied; animatorSpeed itself
            // is not reset.
            animatorSpeedCaptured = false;
            mainCamera = null;

            SoulFlyPlugin.LogInfo("退出灵魂出窍。");
        }

        /// <summary>
        /// Called by the plugin's OnDestroy; it only exits when the soul view is active.
        /// </summary>
        internal void ForceExit()
        {
            if (SoulActive)
            {
                Exit();
            }
        }

        /// <summary>把相机接回原来的父级（CameraAim 或 CameraNoise 那级）。</summary>
        private void RestoreCamera()
        {
            if (mainCamera == null)
            {
                return;
            }
            Transform parent = cameraParent != null ? cameraParent : aimTransform;
            if (parent == null)
            {
                return;
            }
            // With worldPositionStays set to false and a zero local pose, the camera snaps onto
            // the parent's origin rather than staying where it flew.
            mainCamera.transform.SetParent(parent, false);
            mainCamera.transform.localPosition = Vector3.zero;
            mainCamera.transform.localRotation = Quaternion.identity;
        }

        /// <summary>恢复进入前的瞄准方向，避免视角发生跳变。</summary>
        private void RestoreAim()
        {
            if (CameraAim.Instance != null)
            {
                // Passes the aim rotation captured at Enter.
                CameraAim.Instance.SetPlayerAim(frozenAimRotation, true);
            }
        }

        /// <summary>冻结玩家模型动画，并让模型正常可见，保持进入时的姿势。</summary>
        private void FreezeVisuals()
        {
            if (visuals == null)
            {
                return;
            }
            if (FieldAnimator != null)
            {
                // The as cast yields null if the field holds something that is not an Animator,
                // and the block below is then skipped.
                animator = FieldAnimator.GetValue(visuals) as Animator;
            }
            if (animator != null)
            {
                // The prior speed is saved for RestoreVisuals; a speed of 0 pauses the animator on
                // its current pose.
                animatorSpeed = animator.speed;
                animatorSpeedCaptured = true;
                animator.speed = 0f;
            }
            if (visuals.meshParent != null)
            {
                // 强制激活模型物体，使灵魂视角能看到自己的身体
                visuals.meshParent.SetActive(true);
            }
            // On renders the mesh in full so the body can be seen from the soul camera;
            // RestoreVisuals switches it back to ShadowsOnly.
            SetVisibility(UnityEngine.Rendering.ShadowCastingMode.On);
        }

        /// <summary>恢复模型动画与本地仅投射阴影的显示模式。</summary>
        private void RestoreVisuals()
        {
            if (animator != null && animatorSpeedCaptured)
            {
                animator.speed = animatorSpeed;
            }
            if (visuals != null)
            {
                SetVisibility(UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly);
            }
        }

        /// <summary>通过反射调用 PlayerAvatarVisuals.ApplyLocalVisibility(ShadowCastingMode)。</summary>
        private void SetVisibility(UnityEngine.Rendering.ShadowCastingMode mode)
        {
            if (visuals == null || MethodApplyLocalVisibility == null)
            {
                return;
            }
            try
            {
                // Reflection failures are logged as warnings instead of propagating into Update or
                // Exit.
                MethodApplyLocalVisibility.Invoke(visuals, new object[] { mode });
            }
            catch (Exception ex)
            {
                SoulFlyPlugin.Warn("设置模型可见性失败：" + ex.Message);
            }
        }

        /// <summary>激活期间每帧冻结玩家本体，防止旋转与移动。</summary>
        private void HoldPlayer()
        {
            if (playerController == null)
            {
                return;
            }
            // Both calls are re-issued on every active frame with a 0.25 argument rather than once
            // in Enter, and Exit does not call them.
            playerController.InputDisable(0.25f);
            playerController.Kinematic(0.25f);
            // Forced back each frame, so any rotation the game applies in between is undone.
            playerController.transform.rotation = frozenBodyRotation;
            if (aimTransform != null)
            {
                aimTransform.localRotation = frozenAimRotation;
            }
        }

        private void UpdateLook()
        {
            if (InputManager.instance == null)
            {
                return;
            }
            // 复用游戏瞄准系统的 aimSpeed 倍率与配置项 Sensitivity
            float aimSpeed = CameraAim.Instance != null ? CameraAim.Instance.AimSpeedGet() : 1f;
            float sens = SoulFlyPlugin.Sensitivity != null ? SoulFlyPlugin.Sensitivity.Value : 1f;

            float dx = SemiFunc.InputMouseX();
            float dy = SemiFunc.InputMouseY();
            // Gamepad aim replaces the mouse delta entirely rather than adding to it.
            if (InputManager.instance.AimIsGamepad())
            {
                Vector2 pad = InputManager.instance.GamepadAimDeltaGet();
                dx = pad.x;
                dy = pad.y;
            }
            if (InputManager.instance.AimInvertVerticalGet())
            {
                dy = -dy;
            }

            // Example: dx 2, aimSpeed 1 and sens 1.5 turn the yaw by 3 degrees; pitch subtracts
            // dy, and the clamp stops the view from flipping past straight up or down.
            flyYaw += dx * aimSpeed * sens;
            flyPitch -= dy * aimSpeed * sens;
            flyPitch = Mathf.Clamp(flyPitch, -89f, 89f);
        }

        private void UpdateMovement()
        {
            // x strafes and y moves forward; Jump and Crouch add world up and down, and holding
            // both cancels out.
            Vector2 move = SemiFunc.InputMovement();
            float vertical = 0f;
            if (SemiFunc.InputHold(InputKey.Jump))
            {
                vertical += 1f;
            }
            if (SemiFunc.InputHold(InputKey.Crouch))
            {
                vertical -= 1f;
            }

            Quaternion rot = Quaternion.Euler(flyPitch, flyYaw, 0f);
            // The flat input is rotated by both pitch and yaw, so forward follows the look
            // direction up and down as well.
            Vector3 dir = rot * new Vector3(move.x, 0f, move.y);
            dir += Vector3.up * vertical;
            // Only lengths above 1 are scaled down: forward plus strafe plus up at pitch 0 gives
            // (1,1,1), whose length of about 1.73 becomes 1, while a half stick stays at 0.5.
            if (dir.sqrMagnitude > 1f)
            {
                dir.Normalize();
            }

            // Defaults to 8 m/s; holding Sprint with the default 2.5 multiplier gives 20 m/s, and
            // a negative result is clamped to 0.
            float speed = SoulFlyPlugin.FlySpeed != null ? SoulFlyPlugin.FlySpeed.Value : 8f;
            if (SemiFunc.InputHold(InputKey.Sprint) && SoulFlyPlugin.SprintMultiplier != null)
            {
                speed *= SoulFlyPlugin.SprintMultiplier.Value;
            }
            if (speed < 0f)
            {
                speed = 0f;
            }
            // Scaled by deltaTime, so the distance moved per second does not depend on frame rate.
            flyPosition += dir * (speed * Time.deltaTime);
        }

        /// <summary>检查角色、相机、局内状态是否仍然有效。</summary>
        private bool Validate()
        {
            if (playerController == null || playerAvatar == null)
            {
                return false;
            }
            // If the game replaces the controller or the avatar while active, the captured
            // references no longer match and the soul view ends.
            if (PlayerController.instance != playerController)
            {
                return false;
            }
            if (playerController.playerAvatarScript != playerAvatar)
            {
                return false;
            }
            if (mainCamera == null)
            {
                return false;
            }
            if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main)
            {
                return false;
            }
            if (IsDead(playerAvatar))
            {
                return false;
            }
            return true;
        }

        /// <summary>判断角色是否已经死亡或旁观。</summary>
        private static bool IsDead(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return true;
            }
            // Either flag being true counts as dead; a missing field or a non-bool value is
            // ignored, and a null avatar counts as dead.
            if (FieldDeadSet != null)
            {
                object value = FieldDeadSet.GetValue(avatar);
                if (value is bool && (bool)value)
                {
                    return true;
                }
            }
            if (FieldSpectating != null)
            {
                object value = FieldSpectating.GetValue(avatar);
                if (value is bool && (bool)value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 供 PlayerLocalCamera.GetOverrideTransform 补丁调用：
        /// 激活期间让相机不再覆盖到模型 cameraLocation，防止视角被强行压回。
        /// </summary>
        internal static Transform PinnedOverrideTransform(PlayerLocalCamera candidate)
        {
            // Returning null lets the postfix keep the game's own result.
            if (!SoulActive || candidate == null)
            {
                return null;
            }
            SoulFlyController c = Instance;
            if (c == null || c.localCamera == null || candidate != c.localCamera)
            {
                return null;
            }
            // Prefers the aim node and falls back to the recorded camera parent.
            return c.aimTransform != null ? c.aimTransform : c.cameraParent;
        }

        /// <summary>供 PlayerAvatarVisuals.Update 补丁调用：激活期间跳过 Update 以冻结模型。</summary>
        internal static bool ShouldFreezeVisuals(PlayerAvatarVisuals target)
        {
            if (!SoulActive || target == null)
            {
                return false;
            }
            SoulFlyController c = Instance;
            if (c == null || c.visuals == null)
            {
                return false;
            }
            // Only the visuals captured at Enter are frozen, so other avatars' visuals keep
            // updating.
            return target == c.visuals;
        }

        /// <summary>
        /// Converts Unity's 0..360 Euler pitch to a signed angle and clamps it to the same limits
        /// that UpdateLook uses.
        /// </summary>
        private static float NormalizePitch(float angle)
        {
            if (angle > 180f)
            {
                angle -= 360f;
            }
            return Mathf.Clamp(angle, -89f, 89f);
        }
    }
}
