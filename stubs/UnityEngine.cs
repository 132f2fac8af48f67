/*
 * Plain stand-in for the Unity engine (UnityEngine, UnityEngine.UI). Unity can't be had here: this
 * file holds only the members the plug-in and the game stand-in call, with no rendering, physics
 * or frame loop. Object keeps Unity's null semantics (a destroyed object equals null and is false),
 * AddComponent runs a MonoBehaviour's Awake and Object.Destroy runs its OnDestroy. Time and Random
 * are set by the host (the example or a test), so rolls and clocks are certain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        /// <summary>Marks the object gone; a GameObject takes its components with it, and each
        /// MonoBehaviour's OnDestroy runs.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once and OnDestroy runs inside this call, whereas Unity
            // defers destroying the object until the end of the current frame.
            if (!obj) return;
            if (obj is GameObject go) { foreach (var c in go.components.ToArray()) Destroy(c); }
            else if (obj is Component c && c.gameObject) c.gameObject.components.Remove(c);
            obj.destroyed = true;
            if (obj is MonoBehaviour m && m.awoken) Call(obj, "OnDestroy");
        }

        /// <summary>
        /// instantiateInWorldSpace is ignored, and the copy keeps the original's position as it is.
        /// Unity, given false, would treat the original's values as local to the new parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var copy = original.CloneTree();
            copy.transform.SetParent(parent);
            copy.WakeTree();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = original.CloneTree();
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.WakeTree();
            return copy;
        }

        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        /// <summary>Activating an object runs the Awake its behaviours have not run yet.</summary>
        public void SetActive(bool value) { activeSelf = value; if (value) Wake(); }
        /// <summary>
        /// Only the object's own activeSelf is checked, not its parents'. Unity runs Awake only
        /// when the object is active in the hierarchy, and it also calls OnEnable and Start, which
        /// this stub never does.
        /// </summary>
        private void Wake() { foreach (var b in components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToArray()) { b.awoken = true; Call(b, "Awake"); } }
        internal void WakeTree() { if (activeSelf) Wake(); foreach (var child in transform.children) child.gameObject.WakeTree(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeSelf) Wake();
            return component;
        }
        private void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// <summary>
        /// Inactive children are searched too, unlike Unity's GetComponentInChildren without
        /// includeInactive, which skips them.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponent<T>() is T own && own != null ? own
            : transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        /// <summary>A copy of this object with shallow copies of its components and copies of its
        /// children, as Instantiate gives.</summary>
        internal GameObject CloneTree()
        {
            // The copy keeps the original's name, while Unity's Instantiate appends "(Clone)" to
            // it.
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { activeSelf = activeSelf };
            copy.transform.CopyFrom(transform);
            foreach (var c in components)
            {
                if (c is Transform) continue;
                // This is a shallow copy, so fields that refer to objects in the original
                // hierarchy still point at the original. Unity remaps such references to the new
                // copies and copies serialized collections.
                var clone = (Component)MemberwiseCloneOf(c);
                clone.gameObject = copy;
                if (clone is MonoBehaviour b) b.awoken = false;
                copy.components.Add(clone);
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.CloneTree().transform.SetParent(copy.transform);
            return copy;
        }
        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCloneOf(object o) => memberwiseClone.Invoke(o, null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component { }
    /// <summary>Awake runs once, when the behaviour is added to an active object or the object is
    /// activated; a prefab made inactive stays asleep, as an asset does.</summary>
    public class MonoBehaviour : Behaviour { internal bool awoken; }
    public class Collider : Component { }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }
    public class SkinnedMeshRenderer : Renderer { }

    /// <summary>Keeps the values set on it, so a look can be read back.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material(string name) { this.name = name; }
        public Material(Material source)
        {
            name = source.name;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
        }
        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out var v) ? v : 0f;
        public void SetColor(string property, Color value) => colors[property] = value;
        public Color GetColor(string property) => colors.TryGetValue(property, out var v) ? v : default;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// forward is stored on its own and does not follow rotation. In Unity it is derived from
        /// rotation, and setting it turns the transform.
        /// </summary>
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);
        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Matches direct children by exact name only. Unity's Find also accepts a slash-separated
        /// path into deeper children.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
        internal virtual void CopyFrom(Transform t) { position = t.position; localScale = t.localScale; rotation = t.rotation; forward = t.forward; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition; }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    /// <summary>The host sets the clock; nothing advances it on its own.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }

    /// <summary>Rolls come from Roll, which the host can replace so a roll is certain.</summary>
    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same rolls on every run, while Unity seeds its generator afresh
        /// at each start.
        /// </summary>
        private static readonly System.Random source = new System.Random(1);
        public static Func<float> Roll = () => (float)source.NextDouble();
        public static float value => Roll();
        public static float Range(float min, float max) => min + (max - min) * Roll();
        public static int Range(int min, int max) => max <= min ? min : min + Math.Min(max - min - 1, (int)((max - min) * Roll()));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { public bool raycastTarget { get; set; } = true; }
}
