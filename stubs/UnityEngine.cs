// Stand-in for the Unity engine (UnityEngine, its SceneManagement and its Input System): a plain world of
// game objects with the members Lumod calls. No rendering and no physics simulation; Physics.Raycast only
// tests a ray against the enabled sphere colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public float magnitude => MathF.Sqrt(Dot(this, this));
    }

    public struct Quaternion
    {
        /// <summary>
        /// Unity's Quaternion stores x, y, z and w and derives eulerAngles from them; this stub
        /// keeps the Euler angles as given, so Euler(v).eulerAngles returns v exactly.
        /// </summary>
        public Vector3 eulerAngles;
        public static Quaternion Euler(Vector3 euler) => new Quaternion { eulerAngles = euler };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color cyan => new Color(0f, 1f, 1f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public class Object
    {
        bool destroyed;

        // Like Unity: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unity's Destroy waits until the end of the current frame, but this stub destroys at
        /// once: the object compares equal to null, and it leaves its GameObject or the world
        /// straight away, along with every child.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is Component c)
                c.gameObject.components.Remove(c);
            if (obj is GameObject go)
            {
                GameObject.all.Remove(go);
                foreach (var child in go.transform.children.ToList())
                    Destroy(child.gameObject);
                go.transform.parent = null;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : Component
            => GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        // By name, or by a path such as "a/b/c/".
        public static GameObject Find(string name)
        {
            var parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (var go in all.Where(g => g.name == parts[0]))
            {
                var found = go.transform.Find(string.Join("/", parts.Skip(1)));
                if (found != null) return found.gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<SphereCollider>();
            go.AddComponent<Renderer>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 localPosition;
        public Vector3 eulerAngles;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        // A child keeps its offset from its parent, so moving a parent moves its children.
        public Vector3 position
        {
            // Unity turns a child's local position by its parent's rotation and scale; this stub
            // only adds the parent's position, so a rotated or scaled parent does not move its
            // children as it would in Unity.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform root => parent == null ? this : parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                if ((t = t.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return t;
        }

        // Unity's rotation order: roll about z, then pitch about x, then yaw about y.
        public Vector3 forward => Rotate(0f, 0f, 1f);
        public Vector3 right => Rotate(1f, 0f, 0f);

        Vector3 Rotate(float x, float y, float z)
        {
            float rad = MathF.PI / 180f;
            float sx = MathF.Sin(eulerAngles.x * rad), cx = MathF.Cos(eulerAngles.x * rad);
            float sy = MathF.Sin(eulerAngles.y * rad), cy = MathF.Cos(eulerAngles.y * rad);
            float sz = MathF.Sin(eulerAngles.z * rad), cz = MathF.Cos(eulerAngles.z * rad);
            float x1 = x * cz - y * sz, y1 = x * sz + y * cz;
            float y2 = y1 * cx - z * sx, z2 = y1 * sx + z * cx;
            return new Vector3(x1 * cy + z2 * sy, y2, -x1 * sy + z2 * cy);
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class Shader
    {
        /// <summary>
        /// In Unity, Find gives null for a shader name it does not know; this stub gives a new
        /// Shader for any name.
        /// </summary>
        public static Shader Find(string name) => new Shader();
    }

    public class Material
    {
        public Color color = Color.white;
        /// <summary>
        /// This stub ignores the shader argument.
        /// </summary>
        public Material(Shader shader) { }
    }

    public class Renderer : Component
    {
        Material shared;
        public Material material
        {
            get => shared ??= new Material(null);
            set => shared = value;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public bool useWorldSpace;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Component
    {
        public int cullingMask = -1;
        public Color backgroundColor;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
    }

    public static class LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < builtIn.Length ? builtIn[layer] : "";
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
        public Vector3 normal;
    }

    public static class Physics
    {
        // The nearest enabled sphere collider on a layer in layerMask that the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var dir = direction * (1f / direction.magnitude);
            foreach (var go in GameObject.all)
            {
                var sphere = go.GetComponent<SphereCollider>();
                if (sphere == null || !sphere.enabled || (layerMask & (1 << go.layer)) == 0) continue;
                var scale = go.transform.localScale;
                float radius = sphere.radius * Math.Max(scale.x, Math.Max(scale.y, scale.z));
                var toOrigin = origin - go.transform.position;
                float b = Vector3.Dot(toOrigin, dir);
                float disc = b * b - Vector3.Dot(toOrigin, toOrigin) + radius * radius;
                if (disc < 0f) continue;
                float distance = -b - MathF.Sqrt(disc);
                if (distance < 0f || distance > maxDistance || (hitInfo.collider != null && distance >= hitInfo.distance)) continue;
                var point = origin + dir * distance;
                hitInfo = new RaycastHit { collider = sphere, distance = distance, point = point, normal = (point - go.transform.position) * (1f / radius) };
            }
            return hitInfo.collider != null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        static Scene active;

        // Raised when a scene has loaded; the host hands it on to the mod's OnSceneWasLoaded.
        public static event Action<Scene> sceneLoaded;

        /// <summary>
        /// Unity's LoadScene finishes the load on a later frame and raises sceneLoaded with a Scene
        /// and a LoadSceneMode; this stub sets the active scene and raises the event before it
        /// returns, with only the Scene.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(active);
        }

        public static Scene GetActiveScene() => active;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace, LeftShift, LeftCtrl, LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9
    }

    // The host presses a key for one frame by setting both flags, and clears them after the frame.
    public class KeyControl
    {
        public Key keyCode;
        public bool isPressed;
        public bool wasPressedThisFrame;
    }

    public class Keyboard
    {
        /// <summary>
        /// Unity's Keyboard.current is null when no keyboard is attached; here it is never null.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public IReadOnlyList<KeyControl> allKeys { get; }

        Keyboard()
        {
            allKeys = Enum.GetValues<Key>().Where(k => k != Key.None).Select(k => new KeyControl { keyCode = k }).ToList();
        }

        public KeyControl this[Key key] => allKeys.First(k => k.keyCode == key);
        public KeyControl lKey => this[Key.L];
    }

    public static class InputSystem
    {
        /// <summary>
        /// Unity enables the device here; this stub's body is empty.
        /// </summary>
        public static void EnableDevice(Keyboard device) { }
    }
}
