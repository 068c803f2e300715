// Stand-in for the game (REPO.exe) with its mod loader: builds a level, loads SoulFly.dll as the mod
// loader does, then runs one frame for each line typed on standard input and prints the frame's state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

/// <summary>
/// Start builds the level, loads SoulFly.dll from the program's folder, caches its private static
/// SoulActive field, and passes the assembly to PluginLoader.Load. Each Step starts from new input
/// with DisableInput cleared, applies the line's words in order, and runs one 0.05-second frame. It
/// then reports the camera, body, aim, visuals and SoulActive. A level word rebuilds the level, so
/// it replaces the director and player that earlier words on the same line set. Main repeats Step
/// for each input line.
/// </summary>
public static class Program
{
    public const float FrameTime = 0.05f;
    private static int frame;
    private static FieldInfo soulActive;

    public static void Start()
    {
        Engine.LoadLevel(Level.Build);
        Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SoulFly.dll"));
        soulActive = plugin.GetType("SoulFly.SoulFlyController").GetField("SoulActive", BindingFlags.NonPublic | BindingFlags.Static);
        PluginLoader.Load(plugin);
    }

    /// <summary>Sets the frame's input and the game's state from the words of a line, then runs one frame.</summary>
    public static string Step(string line)
    {
        InputManager input = InputManager.instance = new InputManager();
        List<KeyCode> keys = new List<KeyCode>();
        GameDirector.instance.DisableInput = false;
        foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = word.Split('=');
            string value = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "key": keys.Add(Enum.Parse<KeyCode>(value, true)); break;
                case "move": input.movement = Vector(value); break;
                case "mouse": input.mouseDelta = Vector(value); break;
                case "pad": input.gamepadAim = true; input.gamepadAimDelta = Vector(value); break;
                case "hold": foreach (string k in value.Split(',')) input.held.Add(Enum.Parse<InputKey>(k, true)); break;
                case "invert": input.invertVertical = true; break;
                case "typing": input.textInputActive = true; break;
                case "disable": GameDirector.instance.DisableInput = true; break;
                case "dead": PlayerController.instance.playerAvatarScript.deadSet = true; break;
                case "spectate": PlayerController.instance.playerAvatarScript.spectating = true; break;
                case "state": GameDirector.instance.currentState = Enum.Parse<GameDirector.gameState>(value, true); break;
                case "level": Engine.LoadLevel(Level.Build); break;
            }
        }
        Engine.Frame(FrameTime, keys.ToArray());
        Transform cam = GameDirector.instance.MainCamera.transform;
        PlayerAvatarVisuals visuals = PlayerController.instance.playerAvatarScript.playerAvatarVisuals;
        return string.Format(CultureInfo.InvariantCulture, "#{0} flying={1} camera={2} {3} parent={4} body={5} aim={6} animator={7} model={8}",
            ++frame, soulActive.GetValue(null), Text(cam.position), Text(cam.eulerAngles), cam.parent == null ? "none" : cam.parent.gameObject.name,
            Text(PlayerController.instance.transform.position), Text(CameraAim.Instance.transform.localRotation.eulerAngles),
            visuals.animator.speed, visuals.visibility);
    }

    private static Vector2 Vector(string text)
    {
        string[] xy = text.Split(',');
        return new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
    }

    private static string Text(Vector3 v)
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.x, v.y, v.z);
    }

    private static void Main()
    {
        Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine(Step(line));
        }
        Engine.Quit();
        Console.WriteLine("The game quit: every object destroyed.");
    }
}
