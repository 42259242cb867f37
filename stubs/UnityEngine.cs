// Stand-in for the Unity engine (UnityEngine), the host the game runs in: not Unity's code, only the types and members
// that the mod and the game's stand-in call, with plain behaviour. GameObjects hold components; AddComponent and
// Instantiate run Awake on live objects (not under an inactive parent, where prefabs stay templates); Instantiate copies
// serialized fields by value and points references to the original's parts at the copy's parts. No rendering, no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private string m_name;
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        public static implicit operator bool(Object obj) => obj is not null && !(obj is Component c ? c.gameObject : obj).m_destroyed;

        internal static void Track(GameObject go) => s_objects.Add(go);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = Clone(original as GameObject, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)(Object)Wake(copy);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)(Object)Wake(Clone(original as GameObject, parent));

        /// <summary>
        /// Destruction is immediate here and only GameObjects are handled, so a component passed in
        /// is ignored; Unity destroys a component on its own and defers destruction until the end
        /// of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go && !go.m_destroyed)
            {
                go.m_destroyed = true;
                s_objects.Remove(go);
                go.m_components.ForEach(c => SendMessage(c, "OnDestroy"));
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            s_objects.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<T>()).ToArray();

        /// <summary>
        /// Only the object's own components are copied; objects parented under it are not, whereas
        /// Unity clones the whole hierarchy.
        /// </summary>
        private static GameObject Clone(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.parent = parent;
            var map = new Dictionary<object, object> { [original] = copy, [original.transform] = copy.transform };
            foreach (Component c in original.m_components.Skip(1))
            {
                var n = (Component)Activator.CreateInstance(c.GetType());
                n.gameObject = copy;
                copy.m_components.Add(n);
                map[c] = n;
            }
            foreach (Component c in original.m_components)
            {
                CopyFields(c, map[c], map);
            }
            return copy;
        }

        private static GameObject Wake(GameObject go)
        {
            if (go.activeInHierarchy) go.m_components.ToList().ForEach(c => SendMessage(c, "Awake"));
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = f.GetValue(from);
                if (!f.IsNotSerialized && !f.IsInitOnly && (value == null || value is string || value is Object || value is IList
                    || value.GetType().IsValueType || value.GetType().IsSerializable))
                {
                    f.SetValue(to, Copy(value, map));
                }
            }
        }

        // Serialized values are copied as Unity copies them: engine objects by reference (the original's parts become the copy's),
        // lists, arrays and [Serializable] classes by value.
        private static object Copy(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: case string: return value;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < a.Length; i++) array.SetValue(Copy(a.GetValue(i), map), i);
                    return array;
                case IList list:
                    var copy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (object e in list) copy.Add(Copy(e, map));
                    return copy;
            }
            if (value.GetType().IsValueType) return value;
            object clone = RuntimeHelpers.GetUninitializedObject(value.GetType());
            CopyFields(value, clone, map);
            return clone;
        }

        // Unity's messages (Awake, OnDestroy): found on the component's class or its bases, private ones too.
        internal static void SendMessage(object target, string message)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null)
                {
                    m.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            m_components.Add(new Transform { gameObject = this });
            Track(this);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: turning an object on does not run Awake on components that missed
        /// it, as Unity does.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            m_components.Add(c);
            if (activeInHierarchy) SendMessage(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        private Transform m_parent;

        public Transform parent { get => m_parent; set => m_parent = value; }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    }

    public class Collider : Component { }
    public class CapsuleCollider : Collider { }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 0f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector2
    {
        public float x, y;
        public static Vector2 zero => default;
    }

    // A rotation kept as Euler angles in degrees, applied as Unity applies them: around z, then x, then y.
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            (float sx, float cx) = MathF.SinCos(q.eulerAngles.x * Mathf.Deg2Rad);
            (float sy, float cy) = MathF.SinCos(q.eulerAngles.y * Mathf.Deg2Rad);
            (float sz, float cz) = MathF.SinCos(q.eulerAngles.z * Mathf.Deg2Rad);
            v = new Vector3(v.x * cz - v.y * sz, v.x * sz + v.y * cz, v.z);
            v = new Vector3(v.x, v.y * cx - v.z * sx, v.y * sx + v.z * cx);
            return new Vector3(v.x * cy + v.z * sy, v.y, v.z * cy - v.x * sy);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public class Texture2D : Object
    {
        public int width, height;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        // Reads the image's size from its PNG header; the pixels are not kept.
        public bool LoadImage(byte[] data)
        {
            // Unity decodes the pixels and returns false for data it can't read; this always
            // returns true, and data shorter than 24 bytes throws.
            width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;

        /// <summary>
        /// The pivot is dropped here; Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public static class Physics
    {
        /// <summary>
        /// Empty here; Unity makes the two colliders ignore each other.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2) { }
    }

    public static class Time
    {
        /// <summary>
        /// A fixed, writable step here; Unity's deltaTime is read-only and varies with each frame.
        /// </summary>
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Input
    {
        // The keys the host holds down.
        public static readonly HashSet<string> heldKeys = new HashSet<string>();
        private static readonly string[] s_keyNames = { "left shift", "right shift", "left ctrl", "right ctrl", "left alt", "right alt", "space", "return", "escape", "tab" };

        public static bool GetKey(string name) =>
            (name.Length == 1 && char.IsLetterOrDigit(name[0])) || s_keyNames.Contains(name)
                ? heldKeys.Contains(name)
                : throw new ArgumentException($"Input Key named: {name} is unknown");
    }
}
