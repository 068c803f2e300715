// Stand-in for the BepInEx 5 mod loader (assembly BepInEx): a plain replacement with only the members
// that SoulFly calls, plus the loader's part that adds each plug-in to a new GameObject (PluginLoader).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx keeps it as the plug-in's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// ProcessName is ignored here, so the plug-in loads in any process, while BepInEx skips a
        /// plug-in whose listed processes do not include the running one.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    /// <summary>The mod loader's part: each [BepInPlugin] class goes on a new GameObject kept across levels.</summary>
    public static class PluginLoader
    {
        public static void Load(Assembly plugin)
        {
            foreach (Type type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                // Each plug-in gets its own GameObject in this stub, while BepInEx adds every
                // plug-in to one shared manager object.
                GameObject go = new GameObject(type.FullName);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   : " + source + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning: " + source + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plain settings file: [Section], then "## description" and "Key = value" for each entry.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> entries =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>Uses the value already in the file, if any, and writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (stored.TryGetValue(section + "." + key, out string text))
            {
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            entries.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var e in group)
                {
                    text.AppendLine("## " + e.Description)
                        .AppendLine(e.Key + " = " + Convert.ToString(e.Value(), CultureInfo.InvariantCulture)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither saves the file nor raises SettingChanged, unlike BepInEx's
        /// ConfigEntry, which by default does both.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which the mod loader ships and Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
