// Stand-in for the Unity engine's core: objects and components, the transform hierarchy with its
// rectangles, the math types, the screen, the clock, scenes, and a frame loop that the host steps
// and that starts components and runs coroutines. Nothing is drawn: Application.isBatchMode is
// true, and every scale is one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name;
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        // The stand-in has no end of frame to wait for, so Destroy removes the object at once.
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.m_destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? ((Component)target).gameObject;
            g.transform.root.gameObject.m_scene = "DontDestroyOnLoad";
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Unlike Unity, whose Equals treats a destroyed object as equal to null just as == does,
        /// this stub compares references only, so a destroyed object's Equals(null) gives false
        /// while == null gives true.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        // Holds every live object, for scene unloading and Resources.FindObjectsOfTypeAll.
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal string m_scene = SceneManagement.SceneManager.s_active;

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(t => t != typeof(RectTransform)))
                AddComponent(type);
        }

        public bool activeInHierarchy =>
            activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public SceneManagement.Scene scene => new SceneManagement.Scene(transform.root.gameObject.m_scene);

        /// <summary>
        /// Only the flag changes here; unlike Unity, no OnEnable or OnDisable is sent to the
        /// object's behaviours, and no Start runs at this call. A behaviour still waiting in
        /// FrameLoop.s_starting gets its Start at the next Step once it is active.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once; Start waits for the next frame in which the object is active.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Unity runs Awake only once the object is active in the hierarchy, so a component
            // added under an inactive object waits; this stub calls Awake at once in every case.
            // For example, a DT_CharacterCheats added to an inactive panel has had Awake before
            // its panel is ever shown.
            Call(component, "Awake");
            if (component is MonoBehaviour behaviour) FrameLoop.s_starting.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        // Calls a message method such as Awake or Start, declared in the class or a base class.
        internal static void Call(Component component, string message)
        {
            for (Type t = component.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform) DestroyImmediate(child.gameObject);
            foreach (Component component in m_components.ToList()) DestroyImmediate(component);
            transform.SetParent(null);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();

        // Searches this object first, then its parents.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Searches this object first, then its children depth first; inactive objects only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t) Collect(child, includeInactive, found);
        }

        internal override void OnDestroyed() => m_gameObject.m_components.Remove(this);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub: unlike Unity, setting it sends no OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) => FrameLoop.Start(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();

        // Holds the position relative to the parent's; there is no rotation and no scale.
        public Vector3 localPosition { get; set; }

        public Transform parent { get => m_parent; set => SetParent(value); }
        public Transform root => m_parent is null ? this : m_parent.root;
        public Vector3 lossyScale => Vector3.one;

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent is null ? value : value - m_parent.position;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// Unity's Transform.Find also follows a path such as "a/b" down through the children; this
        /// stub matches only the name of a direct child, so a name containing a slash finds
        /// nothing.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    // The anchors of every rectangle meet in one point, so its size is sizeDelta and its
    // anchored position is measured from that point of the parent's rectangle.
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint;
            set => localPosition = value + AnchorPoint;
        }

        private Vector2 AnchorPoint
        {
            get
            {
                if (!(parent is RectTransform p)) return Vector2.zero;
                Rect r = p.rect;
                return new Vector2(r.x + anchorMin.x * r.width, r.y + anchorMin.y * r.height);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

        // Gives the corners lower left, upper left, upper right, lower right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = p + new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = p + new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = p + new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public struct Vector2 : IFormattable
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public override string ToString() => ToString("F2", null);

        public string ToString(string format, IFormatProvider provider) =>
            "(" + x.ToString(format ?? "F2", CultureInfo.InvariantCulture) + ", "
            + y.ToString(format ?? "F2", CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector3 : IFormattable
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public override string ToString() => ToString("F2", null);

        public string ToString(string format) => ToString(format, null);

        public string ToString(string format, IFormatProvider provider) =>
            "(" + string.Join(", ", new[] { x, y, z }.Select(v => v.ToString(format ?? "F2", CultureInfo.InvariantCulture))) + ")";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) =>
            new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
        public Vector2 size => new Vector2(width, height);

        public bool Contains(Vector2 point) =>
            point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Unlike Unity, where this follows the real clock, only FrameLoop.Step moves it, by 0.05 s
        /// a frame. A wait of 1.5 s therefore ends after 30 Steps, however long they take in real
        /// time.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Application
    {
        public static bool isBatchMode => true;
    }

    public enum KeyCode { LeftControl, F12 }

    public enum TextAnchor { UpperLeft }

    public enum RenderMode { ScreenSpaceOverlay }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class WaitForEndOfFrame { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
    }

    // This is not reached: with isBatchMode true nothing is drawn, so there is no screen to capture.
    public class Texture2D : Object
    {
        public byte[] EncodeToPNG() => throw new NotSupportedException("the stand-in has no renderer");
    }

    // This is not reached either, as Texture2D.EncodeToPNG.
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => throw new NotSupportedException("the stand-in has no renderer");
    }

    public static class Resources
    {
        // Finds live objects and components, inactive ones too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.s_all.Cast<Object>().Concat(GameObject.s_all.SelectMany(g => g.m_components)).OfType<T>().ToArray();
    }

    public static class JsonUtility
    {
        // Writes the public fields and those marked [SerializeField], base classes first, of the
        // types that this stand-in serializes: strings, numbers and booleans.
        public static string ToJson(object obj)
        {
            var types = new List<Type>();
            for (Type t = obj.GetType(); t != null; t = t.BaseType) types.Insert(0, t);
            var parts = new List<string>();
            foreach (FieldInfo f in types.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public
                         | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
            {
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                object v = f.GetValue(obj);
                if (f.FieldType == typeof(string))
                    parts.Add($"\"{f.Name}\":\"{((string)v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")}\"");
                else if (f.FieldType == typeof(bool))
                    parts.Add($"\"{f.Name}\":{((bool)v ? "true" : "false")}");
                else if (f.FieldType.IsPrimitive)
                    parts.Add($"\"{f.Name}\":{Convert.ToString(v, CultureInfo.InvariantCulture)}");
            }
            return "{" + string.Join(",", parts) + "}";
        }
    }

    // The stand-in's player loop: the host calls Step once a frame. Each frame advances the clock
    // by a fixed step, starts the components that are new and active, and runs every coroutine up
    // to its next yield.
    public static class FrameLoop
    {
        public const float FrameSeconds = 0.05f;

        internal static readonly List<MonoBehaviour> s_starting = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<MonoBehaviour, Stack<IEnumerator>>> s_routines =
            new List<KeyValuePair<MonoBehaviour, Stack<IEnumerator>>>();

        // Tells whether any coroutine is still running.
        public static bool Busy => s_routines.Count > 0;

        public static void Step()
        {
            Time.realtimeSinceStartup += FrameSeconds;
            foreach (MonoBehaviour m in s_starting.Where(m => m.m_destroyed || m.isActiveAndEnabled).ToList())
            {
                s_starting.Remove(m);
                if (!m.m_destroyed) GameObject.Call(m, "Start");
            }
            // The list is copied first because a coroutine that ends is removed from it inside the
            // loop. A coroutine started during this loop waits for the next Step before it
            // advances again.
            foreach (var routine in s_routines.ToList())
            {
                if (routine.Key.m_destroyed || !Advance(routine.Value)) s_routines.Remove(routine);
            }
        }

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (Advance(stack)) s_routines.Add(new KeyValuePair<MonoBehaviour, Stack<IEnumerator>>(owner, stack));
        }

        // Runs a coroutine up to its next yield. A yielded IEnumerator runs nested, at once; null,
        // WaitForEndOfFrame and anything else wait for the next frame. False once it has ended.
        private static bool Advance(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                    stack.Pop();
                else if (top.Current is IEnumerator nested)
                    stack.Push(nested);
                else
                    return true;
            }
            return false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }

        public Scene(string name)
        {
            this.name = name;
        }
    }

    public static class SceneManager
    {
        internal static string s_active = "";

        public static Scene GetActiveScene() => new Scene(s_active);
    }
}
