/*
 * Plugin entry point: binds the configuration entries, applies the Harmony patches, and creates a
 * persistent object that hosts the controller. OnDestroy exits the soul view before removing the
 * patches. The static logging helpers do nothing while Log is unset.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SoulFly
{
    [BepInPlugin("com.garranex.soulfly", "SoulFly", "1.0.1")]
    [BepInProcess("REPO.exe")]
    public class SoulFlyPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so that the controller, the hotkey reader and the patches can reach the logger
        /// and the config without holding a plugin reference.
        /// </summary>
        internal static ManualLogSource Log;
        internal static SoulFlyPlugin Instance;

        internal static ConfigEntry<string> HotkeyName;
        internal static ConfigEntry<float> FlySpeed;
        internal static ConfigEntry<float> SprintMultiplier;
        internal static ConfigEntry<float> Sensitivity;
        internal static ConfigEntry<bool> Verbose;

        private Harmony harmony;
        private SoulFlyController controller;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // An empty value makes ParseKeyCode return KeyCode.None, which disables the hotkey.
            HotkeyName = Config.Bind("General", "Hotkey", "Z",
                "灵魂出窍切换热键键名，取值同 KeyCode 名称，例如 Z、V、F2、LeftAlt、Mouse3；留空表示关闭热键。");
            FlySpeed = Config.Bind("General", "FlySpeed", 8f,
                "灵魂视角的移动速度，单位米/秒。");
            SprintMultiplier = Config.Bind("General", "SprintMultiplier", 2.5f,
                "按住冲刺键时灵魂视角的速度倍率。");
            Sensitivity = Config.Bind("General", "Sensitivity", 1.0f,
                "灵魂视角鼠标灵敏度倍率，1 表示与游戏本体一致。");
            Verbose = Config.Bind("Debug", "Verbose", false,
                "输出详细调试日志。");

            // 先挂补丁再建控制器，确保控制器一出现就已受补丁保护
            harmony = new Harmony("com.garranex.soulfly");
            // PatchAll applies every [HarmonyPatch] class in this assembly.
            harmony.PatchAll();

            GameObject go = new GameObject("SoulFlyController");
            // Keeps the controller alive across scene loads, so Instance stays valid between
            // levels.
            UnityEngine.Object.DontDestroyOnLoad(go);
            controller = go.AddComponent<SoulFlyController>();

            Log.LogInfo("SoulFly 已加载，热键：" + HotkeyName.Value);
        }

        private void OnDestroy()
        {
            if (controller != null)
            {
                // Exits first so the camera and visuals are restored while the patches are still
                // applied; UnpatchSelf then removes only this Harmony id's patches.
                controller.ForceExit();
            }
            if (harmony != null)
            {
                harmony.UnpatchSelf();
            }
        }

        /// <summary>输出信息级日志。</summary>
        internal static void LogInfo(string message)
        {
            if (Log != null)
            {
                Log.LogInfo(message);
            }
        }

        /// <summary>输出详细调试级日志（受 Verbose 配置控制）。</summary>
        internal static void Debug(string message)
        {
            // Verbose messages go to the info level and are dropped unless the Verbose config is
            // true.
            if (Log != null && Verbose != null && Verbose.Value)
            {
                Log.LogInfo(message);
            }
        }

        /// <summary>输出警告级日志。</summary>
        internal static void Warn(string message)
        {
            if (Log != null)
            {
                Log.LogWarning(message);
            }
        }
    }
}
