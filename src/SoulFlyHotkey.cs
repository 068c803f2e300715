/*
 * Reads the configured toggle key through Unity's legacy Input API. The key name from the config
 * is parsed to a KeyCode and cached until the config string changes. Whether the legacy API works
 * is probed once and remembered. HotkeyDown combines both checks and reports false instead of
 * throwing.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace SoulFly
{
    /// <summary>
    /// 热键读取。热键经 Unity 旧输入系统 UnityEngine.Input.GetKeyDown 直接读取。
    /// </summary>
    internal static class SoulFlyHotkey
    {
        /// <summary>
        /// probed and legacyAvailable are set together on the first probe; parsedName starts as
        /// null, which matches an unset config entry.
        /// </summary>
        private static bool probed;
        private static bool legacyAvailable = true;
        private static KeyCode parsedKey = KeyCode.None;
        private static string parsedName;

        /// <summary>旧输入接口是否可用。</summary>
        internal static bool LegacyInputAvailable()
        {
            if (probed)
            {
                return legacyAvailable;
            }
            probed = true;
            try
            {
                // 调用一次以确认该类型与方法在本程序集中可见
                UnityEngine.Input.GetKeyDown(KeyCode.None);
                legacyAvailable = true;
            }
            catch (Exception)
            {
                legacyAvailable = false;
                SoulFlyPlugin.Warn("旧输入接口不可用，热键功能将无法响应。");
            }
            return legacyAvailable;
        }

        /// <summary>当前配置的热键键名映射的 KeyCode。</summary>
        internal static KeyCode GetHotkey()
        {
            string name = SoulFlyPlugin.HotkeyName != null ? SoulFlyPlugin.HotkeyName.Value : null;
            // Compares by string, so a name is parsed, and any warning about it logged, only when
            // the config value changes.
            if (name == parsedName)
            {
                return parsedKey;
            }
            parsedName = name;
            parsedKey = ParseKeyCode(name);
            return parsedKey;
        }

        private static KeyCode ParseKeyCode(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return KeyCode.None;
            }
            try
            {
                // Case-insensitive and trimmed, so " f2 " parses as F2; anything unparseable
                // disables the hotkey.
                return (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);
            }
            catch (Exception)
            {
                SoulFlyPlugin.Warn("无法解析热键名 " + name + "，热键已禁用。");
                return KeyCode.None;
            }
        }

        /// <summary>当前帧是否按下热键。</summary>
        internal static bool HotkeyDown()
        {
            // A disabled key returns before the legacy input probe runs.
            if (GetHotkey() == KeyCode.None)
            {
                return false;
            }
            if (!LegacyInputAvailable())
            {
                return false;
            }
            try
            {
                return UnityEngine.Input.GetKeyDown(GetHotkey());
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
