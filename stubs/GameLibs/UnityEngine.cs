// Stand-in for the Unity engine (UnityEngine core module), written from FarmHand's calls: objects and
// their hierarchy, components and the frame loop, maths, input, a small box physics and textures.
// Plain, but real where FarmHand computes with it. Engine.Step is the stand-in's own frame loop, which
// the start (stubs/GameHost) calls in place of the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public Object() { if (!(this is GameObject) && !(this is Component)) Engine.Assets.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        internal Object ShallowCopy() { var c = (Object)MemberwiseClone(); c.destroyed = false; return c; }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = Engine.Copy(original, out T result);
            copy.transform.SetPositionAndRotation(position, rotation);
            Engine.AwakenTree(copy);
            return result;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject copy = Engine.Copy(original, out T result);
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            Engine.AwakenTree(copy);
            return result;
        }

        /// Removed at the end of the frame, as Unity does.
        public static void Destroy(Object obj) { if (obj != null) Engine.Doomed.Add(obj); }
        public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
        /// <summary>
        /// Does nothing here, unlike Unity, which keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// Components of active objects only.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    [Flags]
    public enum HideFlags { None = 0, NotEditable = 8, HideAndDontSave = 61 }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.Assets.OfType<T>().Concat(Engine.Objects.SelectMany(g => g.components.OfType<T>())).Where(o => o != null).ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Engine.Objects.Add(this);
            foreach (Type t in types.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(t);
        }

        internal void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) Engine.AwakenTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b) Engine.Register(b);
            if (activeInHierarchy && c is MonoBehaviour mb) Engine.Awaken(mb);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.components.OfType<T>());
            foreach (Transform child in g.transform.children.ToList()) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => parentRef; set => SetParent(value, true); }
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            // Ignores scale, unlike Unity, where a parent's scale also stretches the local offset;
            // a Transform here carries no scale at all.
            get => parentRef == null ? localPosition : parentRef.position + parentRef.rotation * localPosition;
            set => localPosition = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * (value - parentRef.position);
        }

        public Quaternion rotation
        {
            get => parentRef == null ? localRotation : parentRef.rotation * localRotation;
            set => localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentRef?.children.Remove(this);
            parentRef = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
            Engine.AwakenTree(gameObject);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentRef)
                if (t == other) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    /// The stand-in's own loop: what the real engine does between frames, called by the start.
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Assets = new List<Object>();
        internal static readonly List<Object> Doomed = new List<Object>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// No FixedUpdate is ever sent, unlike Unity, which runs it on a fixed timestep beside
        /// Update.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.Advance(deltaTime);
            var live = Behaviours.ToArray();
            foreach (var b in live)
                if (Runs(b) && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in live) if (Runs(b)) Call(b, "Update");
            foreach (var b in live) if (Runs(b)) Call(b, "LateUpdate");
            // Unlike Unity, no Layout event comes before these, and a frame with key presses sends
            // no Repaint at all.
            var events = Input.DownThisFrame.Select(k => new Event { type = EventType.KeyDown, keyCode = k }).ToList();
            if (events.Count == 0) events.Add(new Event { type = EventType.Repaint });
            foreach (var e in events)
            {
                Event.current = e;
                foreach (var b in live) if (Runs(b)) Call(b, "OnGUI");
            }
            Event.current = null;
            while (Doomed.Count > 0)
            {
                var o = Doomed[0];
                Doomed.RemoveAt(0);
                Kill(o);
            }
            Input.EndFrame();
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Register(MonoBehaviour b) => Behaviours.Add(b);

        /// <summary>
        /// Only Awake is sent here; OnEnable and OnDisable are never called, unlike Unity, which
        /// sends them as objects and behaviours turn on and off.
        /// </summary>
        internal static void Awaken(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
        }

        internal static void AwakenTree(GameObject g)
        {
            if (g.activeInHierarchy)
                foreach (var b in g.GetComponentsInChildren<MonoBehaviour>()) Awaken(b);
        }

        private static void Call(MonoBehaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (Type t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[Error  :     Unity] {b.GetType().Name}.{method}: {e.InnerException}"); }
        }

        internal static void Kill(Object o)
        {
            if (o == null) return;
            // Passing a Transform destroys its whole GameObject here, unlike Unity, which refuses
            // to destroy a Transform component.
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToList()) Kill(child.gameObject);
                foreach (var c in g.components.Skip(1).ToList()) Kill(c);
                g.transform.parentRef?.children.Remove(g.transform);
                g.transform.parentRef = null;
                g.destroyed = g.transform.destroyed = true;
                Objects.Remove(g);
            }
            else if (o is Transform t) Kill(t.gameObject);
            else if (o is Component c)
            {
                if (c is MonoBehaviour b && b.awoken) Call(b, "OnDestroy");
                c.gameObject.components.Remove(c);
                c.destroyed = true;
                if (c is MonoBehaviour mb) Behaviours.Remove(mb);
            }
            else
            {
                o.destroyed = true;
                Assets.Remove(o);
            }
        }

        /// A deep copy of the object's hierarchy: references into the copied hierarchy point at the copy.
        internal static GameObject Copy<T>(T original, out T result) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            result = (T)map[original];
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                active = source.active,
                layer = source.layer
            };
            map[source] = copy;
            map[source.transform] = copy.transform;
            Transform t = copy.transform, s = source.transform;
            t.localPosition = s.localPosition; t.localRotation = s.localRotation;
            foreach (var c in source.components.Skip(1))
            {
                // MemberwiseClone copies every field, so lists and arrays end up shared between
                // the copy and the original, unlike Unity, which gives the clone its own copies of
                // serialized data and leaves unserialized fields at their initial values.
                var cc = (Component)c.ShallowCopy();
                copy.Attach(cc);
                map[c] = cc;
                if (cc is MonoBehaviour b) { b.awoken = b.started = false; Register(b); }
            }
            foreach (Transform child in s.children.ToList())
            {
                var cg = CopyTree(child.gameObject, map);
                cg.transform.parentRef = t;
                t.children.Add(cg.transform);
            }
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            Type type = c.GetType();
            if (!Fields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != typeof(Component) && t != null; t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                Fields[type] = fields = list.ToArray();
            }
            foreach (var f in fields)
            {
                object v = f.GetValue(c);
                // Only a field that holds an Object directly is redirected; references kept inside
                // lists or arrays still point into the original hierarchy, unlike Unity, which
                // remaps those too.
                if (v is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            }
        }
    }

    public static class Time
    {
        private static double _time;
        public static float time => (float)_time;
        /// <summary>
        /// Always equal to time here, unlike Unity, where the two drift apart whenever
        /// Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => (float)_time;
        public static int frameCount { get; internal set; }

        internal static void Advance(float dt) => _time += dt;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly List<KeyCode> DownThisFrame = new List<KeyCode>();
        private static float _wheel;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => DownThisFrame.Contains(key);
        public static Vector2 mouseScrollDelta => new Vector2(0f, _wheel);

        /// The start's way of typing: a key goes down (and counts as pressed this frame) or up.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && Held.Add(key)) DownThisFrame.Add(key);
            if (!down) Held.Remove(key);
        }

        public static void Scroll(float amount) => _wheel = amount;

        internal static void EndFrame()
        {
            DownThisFrame.Clear();
            _wheel = 0f;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, JoystickButton7 = 337
    }

    public enum EventType { KeyDown = 4, Repaint = 7, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        public void Use() => type = EventType.Used;
    }

    public static class Debug { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public override string ToString() => $"({x:0.0}, {y:0.0})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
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
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float xx = q.x * q.x * 2f, yy = q.y * q.y * 2f, zz = q.z * q.z * 2f;
            float xy = q.x * q.y * 2f, xz = q.x * q.z * 2f, yz = q.y * q.z * 2f;
            float wx = q.w * q.x * 2f, wy = q.w * q.y * 2f, wz = q.w * q.z * 2f;
            return new Vector3(
                (1f - yy - zz) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1f - xx - zz) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1f - xx - yy) * v.z);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        private static Quaternion Axis(float degrees, Vector3 axis)
        {
            float half = degrees * Mathf.Deg2Rad / 2f, s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// Turned about z, then x, then y, as Unity does.
        public static Quaternion Euler(float x, float y, float z) => Axis(y, Vector3.up) * Axis(x, Vector3.right) * Axis(z, Vector3.forward);

        public Vector3 eulerAngles
        {
            get
            {
                float ex = (float)Math.Asin(Mathf.Clamp(2f * (w * x - y * z), -1f, 1f));
                float ey = (float)Math.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                float ez = (float)Math.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        private static float Degrees(float radians) => (radians * Mathf.Rad2Deg % 360f + 360f) % 360f;

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized, r = Vector3.Cross(up, f).normalized, u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1e-44f);
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run, unlike Unity, whose generator
        /// starts from a different seed each time.
        /// </summary>
        private static readonly System.Random Source = new System.Random(1);
        public static int Range(int min, int max) => max <= min ? min : Source.Next(min, max);
        /// <summary>
        /// Never returns max exactly, unlike Unity, whose float Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
    }

    // ---- physics: box colliders, rays and spheres against the world's colliders

    public class Collider : Component
    {
        public bool enabled = true;
        internal virtual bool Box(out Vector3 min, out Vector3 max) { min = max = transform.position; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// Axis-aligned: boxes are enough for the stand-in.
        internal override bool Box(out Vector3 min, out Vector3 max)
        {
            // The box is not scaled by the object's scale, unlike Unity, which applies it to a
            // BoxCollider's size.
            Vector3 c = transform.position + center;
            min = c - size / 2f;
            max = c + size / 2f;
            return true;
        }
    }

    public class Rigidbody : Component { }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed table of layer names; Unity reads them from the project's layer settings, so any
        /// other name gives -1 here.
        /// </summary>
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "piece", 10 }, { "ghost", 13 }, { "static_solid", 15 }, { "piece_nonsolid", 16 }, { "Default_small", 20 }
        };

        public static int NameToLayer(string name) => Layers.TryGetValue(name, out int layer) ? layer : -1;
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        private static IEnumerable<(Collider, Vector3, Vector3)> Boxes(int layerMask)
        {
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && c.Box(out var min, out var max))
                    yield return (c, min, max);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        /// The nearest box the ray enters within maxDistance; a box the ray starts in is ignored.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            hitInfo.distance = float.MaxValue;
            Vector3 d = direction.normalized;
            foreach (var (c, min, max) in Boxes(layerMask))
            {
                float near = 0f, far = maxDistance;
                bool inside = true, miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = Get(origin, axis), v = Get(d, axis), lo = Get(min, axis), hi = Get(max, axis);
                    inside &= o > lo && o < hi;
                    if (Math.Abs(v) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (!miss && !inside && near < hitInfo.distance)
                    hitInfo = new RaycastHit { collider = c, distance = near };
            }
            return hitInfo.collider != null;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int n = 0;
            foreach (var (c, min, max) in Boxes(layerMask))
            {
                if (n >= results.Length) break;
                float sq = 0f;
                for (int axis = 0; axis < 3; axis++)
                {
                    float p = Get(position, axis), q = Mathf.Clamp(p, Get(min, axis), Get(max, axis));
                    sq += (p - q) * (p - q);
                }
                if (sq <= radius * radius) results[n++] = c;
            }
            return n;
        }

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    // ---- rendering: what FarmHand reads and writes, nothing drawn

    public class Renderer : Component
    {
        private MaterialPropertyBlock _block;
        public Material[] sharedMaterials = new Material[0];
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties;
        public bool HasPropertyBlock() => _block != null;
    }

    public class MeshRenderer : Renderer { }
    public class Mesh : Object { }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public struct LOD { public Renderer[] renderers; }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        /// The stand-in's own way to make a shader's material: the properties it has.
        public Material(string name, params string[] properties)
        {
            this.name = name;
            foreach (string p in properties) _properties[p] = 0f;
        }

        public Material(Material source)
        {
            name = source.name;
            foreach (var p in source._properties) _properties[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public void SetFloat(string name, float value) { if (HasProperty(name)) _properties[name] = value; }
        public void SetColor(string name, Color value) { if (HasProperty(name)) _properties[name] = value; }
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Sprite : Object { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        /// <summary>
        /// Starts as Point here, unlike Unity, whose new textures filter Bilinear by default.
        /// </summary>
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        /// <summary>
        /// An array of any length is taken, unlike Unity, which throws when it holds fewer than
        /// width times height colors.
        /// </summary>
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void Apply(bool updateMipmaps) { }
    }
}
