/*
 * Three Harmony patches connect game classes to the controller's static state. Each prefix returns
 * false to skip the original method, and the postfix replaces the override transform only when the
 * controller supplies one.
 */
using HarmonyLib;
using UnityEngine;

namespace SoulFly
{
    /// <summary>
    /// 冻结玩家模型：激活期间跳过 PlayerAvatarVisuals.Update。
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatarVisuals), "Update")]
    internal static class PlayerAvatarVisualsUpdatePatch
    {
        /// <summary>
        /// Skips Update only for the local avatar's visuals captured by the controller.
        /// </summary>
        private static bool Prefix(PlayerAvatarVisuals __instance)
        {
            return !SoulFlyController.ShouldFreezeVisuals(__instance);
        }
    }

    /// <summary>
    /// 冻结玩家瞄准方向：激活期间跳过 CameraAim.Update，
    /// 阻止其把玩家瞄准方向扭转到视线方向。
    /// </summary>
    [HarmonyPatch(typeof(CameraAim), "Update")]
    internal static class CameraAimUpdatePatch
    {
        private static bool Prefix()
        {
            // Skips every CameraAim.Update, whatever the instance, whenever the soul view is
            // active.
            return !SoulFlyController.SoulActive;
        }
    }

    /// <summary>
    /// 激活期间 GetOverrideTransform 返回瞄准节点，
    /// 防止相机被强行拉回 cameraLocation。
    /// </summary>
    [HarmonyPatch(typeof(PlayerLocalCamera), "GetOverrideTransform")]
    internal static class PlayerLocalCameraOverrideTransformPatch
    {
        private static void Postfix(PlayerLocalCamera __instance, ref Transform __result)
        {
            // A null result leaves the original return value untouched.
            Transform pinned = SoulFlyController.PinnedOverrideTransform(__instance);
            if (pinned != null)
            {
                __result = pinned;
            }
        }
    }
}
