// Stand-in for the game's own classes (assembly Assembly-CSharp): a plain replacement with only the
// members that SoulFly calls, plus the scene's part that builds a level (Level.Build).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Imitates a few game classes. Level.Build creates a director, a player body with visuals, an
/// animator, a hidden mesh, a camera location, and an aim object at height 1.5 that holds the main
/// camera, and stores each one in its static instance field. SemiFunc reads input only from
/// InputManager.instance. PlayerController moves the body by movement times walkSpeed once
/// inputDisableTimer is at or below zero. CameraAim turns by mouse delta times aimSpeed.
/// PlayerAvatarVisuals resets animator speed to 1 every frame.
/// </summary>
public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Main
    }

    public static GameDirector instance;
    public bool DisableInput;
    public gameState currentState = gameState.Main;
    public Camera MainCamera;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public float walkSpeed = 4f;
    public float inputDisableTimer;
    public float kinematicTimer;

    public void InputDisable(float time)
    {
        inputDisableTimer = time;
    }

    public void Kinematic(float time)
    {
        kinematicTimer = time;
    }

    private void Update()
    {
        inputDisableTimer -= Time.deltaTime;
        kinematicTimer -= Time.deltaTime;
        if (inputDisableTimer <= 0f)
        {
            Vector2 move = SemiFunc.InputMovement();
            transform.position += transform.rotation * new Vector3(move.x, 0f, move.y) * (walkSpeed * Time.deltaTime);
        }
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerLocalCamera localCamera;
    public bool deadSet;
    public bool spectating;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Animator animator;
    public GameObject meshParent;
    public ShadowCastingMode visibility = ShadowCastingMode.ShadowsOnly;

    public void ApplyLocalVisibility(ShadowCastingMode mode)
    {
        visibility = mode;
    }

    private void Update()
    {
        animator.speed = 1f;
    }
}

public class PlayerLocalCamera : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform GetOverrideTransform()
    {
        return transform;
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public float aimSpeed = 1.5f;

    public float AimSpeedGet()
    {
        return aimSpeed;
    }

    public void SetPlayerAim(Quaternion rotation, bool instant)
    {
        transform.localRotation = rotation;
    }

    private void Update()
    {
        transform.localRotation = Quaternion.Euler(0f, SemiFunc.InputMouseX() * aimSpeed, 0f) * transform.localRotation
            * Quaternion.Euler(-SemiFunc.InputMouseY() * aimSpeed, 0f, 0f);
    }
}

public enum InputKey
{
    Jump,
    Crouch,
    Sprint
}

/// <summary>The frame's input, set by the game stand-in each frame.</summary>
public class InputManager
{
    public static InputManager instance = new InputManager();
    public Vector2 mouseDelta;
    public Vector2 movement;
    public bool gamepadAim;
    public Vector2 gamepadAimDelta;
    public bool invertVertical;
    public bool textInputActive;
    public readonly HashSet<InputKey> held = new HashSet<InputKey>();

    public bool AimIsGamepad()
    {
        return gamepadAim;
    }

    public Vector2 GamepadAimDeltaGet()
    {
        return gamepadAimDelta;
    }

    public bool AimInvertVerticalGet()
    {
        return invertVertical;
    }
}

public static class SemiFunc
{
    public static bool NoTextInputsActive()
    {
        return !InputManager.instance.textInputActive;
    }

    public static float InputMouseX()
    {
        return InputManager.instance.mouseDelta.x;
    }

    public static float InputMouseY()
    {
        return InputManager.instance.mouseDelta.y;
    }

    public static Vector2 InputMovement()
    {
        return InputManager.instance.movement;
    }

    public static bool InputHold(InputKey key)
    {
        return InputManager.instance.held.Contains(key);
    }
}

/// <summary>The scene's part: a level in state Main with the local player and its camera rig.</summary>
public static class Level
{
    public static void Build()
    {
        GameDirector director = GameDirector.instance = new GameObject("GameDirector").AddComponent<GameDirector>();
        GameObject body = new GameObject("Player");
        PlayerController controller = PlayerController.instance = body.AddComponent<PlayerController>();
        PlayerAvatar avatar = controller.playerAvatarScript = body.AddComponent<PlayerAvatar>();
        PlayerAvatarVisuals visuals = avatar.playerAvatarVisuals = Child("Visuals", body.transform, 0f).AddComponent<PlayerAvatarVisuals>();
        visuals.animator = visuals.gameObject.AddComponent<Animator>();
        visuals.meshParent = Child("Mesh", visuals.transform, 0f);
        visuals.meshParent.SetActive(false);
        avatar.localCamera = Child("CameraLocation", body.transform, 1.5f).AddComponent<PlayerLocalCamera>();
        CameraAim aim = CameraAim.Instance = Child("CameraAim", body.transform, 1.5f).AddComponent<CameraAim>();
        director.MainCamera = Child("Main Camera", aim.transform, 0f).AddComponent<Camera>();
    }

    private static GameObject Child(string name, Transform parent, float height)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, height, 0f);
        return go;
    }
}
