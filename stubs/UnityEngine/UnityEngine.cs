// Stand-in for the Unity engine (assembly UnityEngine): a plain replacement with only the members that
// SoulFly and the other stand-ins call, and the engine's part between frames (Engine). No rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>Keeps the object through level loads (Engine.LoadLevel).</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).keep = true;
        }

        private static bool Alive(Object o)
        {
            return !(o is null) && !o.destroyed;
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            return Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        internal bool keep;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes here: Engine.Frame still updates behaviours on an inactive object,
        /// and no OnEnable or OnDisable is called, unlike Unity, where an inactive object's scripts
        /// stop getting Update.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Creates the component and calls its Awake, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            // Only Awake is called: OnEnable and Start never run in this stub, while Unity calls
            // OnEnable at once and Start before the first Update.
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour { }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public class Transform : Component
    {
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent => parentTransform;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
            set => localPosition = parentTransform == null ? value
                : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 oldPosition = position;
            Quaternion oldRotation = rotation;
            parentTransform = newParent;
            if (worldPositionStays)
            {
                SetPositionAndRotation(oldPosition, oldRotation);
            }
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        /// <summary>
        /// A zero vector gives NaN components here, while Unity's Normalize sets a vector that is
        /// too short to zero.
        /// </summary>
        public void Normalize()
        {
            this = this * (1f / MathF.Sqrt(sqrMagnitude));
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 v, float d)
        {
            return new Vector3(v.x * d, v.y * d, v.z * d);
        }
    }

    /// <summary>A rotation; the math is System.Numerics'.</summary>
    public struct Quaternion
    {
        private const float Rad = MathF.PI / 180f;
        private readonly N.Quaternion q;

        private Quaternion(N.Quaternion q)
        {
            this.q = q;
        }

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        /// <summary>Degrees, applied as the engine does: z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Rad, x * Rad, z * Rad));
        }

        public static Quaternion Inverse(Quaternion r)
        {
            return new Quaternion(N.Quaternion.Inverse(r.q));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.q * b.q);
        }

        public static Vector3 operator *(Quaternion r, Vector3 v)
        {
            N.Vector3 t = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), r.q);
            return new Vector3(t.X, t.Y, t.Z);
        }

        /// <summary>Degrees in 0..360, the inverse of Euler.</summary>
        public Vector3 eulerAngles => new Vector3(
            Degrees(MathF.Asin(Math.Clamp(2f * (q.W * q.X - q.Y * q.Z), -1f, 1f))),
            Degrees(MathF.Atan2(2f * (q.X * q.Z + q.W * q.Y), 1f - 2f * (q.X * q.X + q.Y * q.Y))),
            Degrees(MathF.Atan2(2f * (q.X * q.Y + q.W * q.Z), 1f - 2f * (q.X * q.X + q.Z * q.Z))));

        private static float Degrees(float radians)
        {
            return (radians / Rad % 360f + 360f) % 360f;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return Math.Clamp(value, min, max);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static KeyCode[] down = new KeyCode[0];

        /// <summary>Whether the key was pressed this frame.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return Array.IndexOf(down, key) >= 0;
        }
    }

    /// <summary>
    /// Only these names parse here; Unity's KeyCode has many more, such as Space or Escape, which
    /// Enum.Parse rejects in this stub.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>What the engine does between frames, for the game stand-in and the tests.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();

        /// <summary>One frame: Update on every live behaviour, then LateUpdate.</summary>
        public static void Frame(float deltaTime, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            Input.down = keysDown;
            List<MonoBehaviour> behaviours = objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
            behaviours.ForEach(b => Call(b, "Update"));
            behaviours.ForEach(b => Call(b, "LateUpdate"));
            Input.down = new KeyCode[0];
        }

        /// <summary>Calls OnDestroy on each component, after which the object reads as null.</summary>
        public static void Destroy(GameObject target)
        {
            if (target == null)
            {
                return;
            }
            // Destruction happens at once and leaves child objects alone, unlike Unity's
            // Object.Destroy, which finishes after the current frame's update and also destroys
            // the children.
            objects.Remove(target);
            target.components.ForEach(c => Call(c, "OnDestroy"));
            target.destroyed = true;
            target.components.ForEach(c => c.destroyed = true);
        }

        /// <summary>Destroys all but what DontDestroyOnLoad kept, then builds the new scene.</summary>
        public static void LoadLevel(Action scene)
        {
            objects.Where(o => !o.keep).ToList().ForEach(Destroy);
            scene();
        }

        /// <summary>The game quits: every object is destroyed.</summary>
        public static void Quit()
        {
            objects.ToList().ForEach(Destroy);
        }

        internal static void Call(Component component, string method)
        {
            if (component != null)
            {
                component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, null);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}
