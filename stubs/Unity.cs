// Stand-in for the host engine (Unity), which is not served here: vector and rotation math,
// objects with components, time, and no-op graphics; the host says whether it has a graphics
// device. Not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Plain math structs, a component tree whose Instantiate copies objects and calls Awake by
    /// reflection, a settable clock, and graphics types that keep what is set on them but draw
    /// nothing; a destroyed object compares equal to null.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector2i
    {
        public int x, y;
        public Vector2i(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Rotation by Z, then X, then Y degrees.
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            double r = Math.PI / 360.0;
            Quaternion qx = new Quaternion((float)Math.Sin(ex * r), 0f, 0f, (float)Math.Cos(ex * r));
            Quaternion qy = new Quaternion(0f, (float)Math.Sin(ey * r), 0f, (float)Math.Cos(ey * r));
            Quaternion qz = new Quaternion(0f, 0f, (float)Math.Sin(ez * r), (float)Math.Cos(ez * r));
            return qy * qx * qz;
        }

        public Vector3 eulerAngles
        {
            get
            {
                double sinX = 2.0 * (w * x - y * z);
                double ex = Math.Abs(sinX) >= 1.0 ? Math.PI / 2 * Math.Sign(sinX) : Math.Asin(sinX);
                double ey = Math.Atan2(2.0 * (w * y + x * z), 1.0 - 2.0 * (x * x + y * y));
                double ez = Math.Atan2(2.0 * (w * z + x * y), 1.0 - 2.0 * (x * x + z * z));
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        private static float Degrees(double rad)
        {
            double d = rad * 180.0 / Math.PI % 360.0;
            return (float)(d < 0 ? d + 360.0 : d);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        // Seconds the host added on top of the wall clock, so a start can run time forward.
        public static double Skipped;
        public static float realtimeSinceStartup => (float)(Clock.Elapsed.TotalSeconds + Skipped);
        /// <summary>
        /// Time.time equals real time plus Skipped here; in Unity it is the scaled time at the
        /// start of the current frame.
        /// </summary>
        public static float time => realtimeSinceStartup;
        /// <summary>
        /// A settable fixed value here, while Unity's deltaTime is read-only and measured each
        /// frame.
        /// </summary>
        public static float deltaTime = 0.02f;
    }

    public static class Application
    {
        // The host says which it is: a headless server, or a player's machine with graphics.
        public static bool isBatchMode = true;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("[Error] " + message); }
    }

    public class Object
    {
        public string name { get; set; } = "";
        internal bool Destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, null) || a.Destroyed ? ReferenceEquals(b, null) || b.Destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        /// <summary>
        /// worldStays is ignored: the copy keeps the source's local position and its rotation under
        /// the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject go = (GameObject)Clone(original, null, position, rotation);
            return original is GameObject ? (T)(Object)go : (T)(Object)go.GetComponent(original.GetType());
        }

        private static Object Clone(Object original, Transform parent, Vector3? at = null, Quaternion? turn = null)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            GameObject copy = source.Copy(parent);
            if (at.HasValue) { copy.transform.position = at.Value; copy.transform.rotation = turn.Value; }
            // Only Awake runs on the copy; Unity also calls OnEnable and, later, Start.
            copy.Wake();
            return original is GameObject ? copy : copy.GetComponent(original.GetType());
        }

        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// Destroy acts at once here; Unity defers destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object target) { DestroyImmediate(target); }

        public static void DestroyImmediate(Object target)
        {
            if (!target) return;
            GameObject go = target as GameObject;
            // A destroyed component is only flagged and its OnDestroy is not called, unlike Unity,
            // which calls it on a MonoBehaviour that has been active.
            if (go == null) { target.Destroyed = true; return; }
            foreach (Component c in go.Components.ToList()) { c.Call("OnDestroy"); c.Destroyed = true; }
            // Child objects are not flagged here; Unity destroys a GameObject's children along
            // with it.
            go.Destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public void SetActive(bool value) { activeSelf = value; }

        private void Attach(Component c) { c.gameObject = this; Components.Add(c); }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            if (activeInHierarchy) c.Call("Awake");
            return c;
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        /// <summary>
        /// Passes includeInactive as true, so inactive children are searched; Unity's overload
        /// without the argument skips them.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(true).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored and destroyed components are not filtered out, unlike
            // GetComponent here and unlike Unity.
            IEnumerable<T> own = Components.OfType<T>();
            return own.Concat(transform.Children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        // Copies this object, its components (field by field) and its children.
        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(name);
            copy.transform.SetParent(parent);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.rotation = transform.rotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in Components)
                if (!(c is Transform)) copy.Attach(c.Copy());
            foreach (Transform child in transform.Children.ToList())
                child.gameObject.Copy(copy.transform);
            return copy;
        }

        // Calls Awake on every component of an active object, as the engine does when one appears.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in Components.ToList()) c.Call("Awake");
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component Copy()
        {
            // A shallow copy: fields that point at other components still point at the original's,
            // whereas Unity's Instantiate remaps references inside the copied hierarchy.
            Component c = (Component)MemberwiseClone();
            c.gameObject = null;
            return c;
        }

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        private Quaternion _rotation = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        /// <summary>
        /// Stored as a world rotation that ignores the parent; Unity composes a local rotation with
        /// the parent's.
        /// </summary>
        public Quaternion rotation { get => _rotation; set => _rotation = value; }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        /// <summary>
        /// Keeps localPosition, so the world position moves with the new parent; Unity's SetParent
        /// keeps the world position by default.
        /// </summary>
        public void SetParent(Transform value)
        {
            parent?.Children.Remove(this);
            parent = value;
            value?.Children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(local, lossyScale);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 s = lossyScale, v = Quaternion.Inverse(rotation) * (world - position);
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    // Graphics: the batch host draws nothing, so these only hold what is set on them.
    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public Material(Material source) { name = source.name; _colors = new Dictionary<string, Color>(source._colors); }
        public bool HasProperty(string property) => _colors.ContainsKey(property);
        public Color GetColor(string property) => _colors[property];
        public void SetColor(string property, Color value) { _colors[property] = value; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public class Texture2D : Object
    {
        public int width, height;
        private Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; _pixels = new Color32[width * height];
        }
        /// <summary>
        /// Does nothing, so the pixels stay as they were; Unity copies them from the active
        /// RenderTexture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) { _pixels = (Color32[])colors.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Object
    {
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture();
        public static void ReleaseTemporary(RenderTexture texture) { }
    }

    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }

    public static class Graphics
    {
        public static void Blit(Texture2D source, RenderTexture dest) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect, rect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A settable field here; in Unity it is a read-only property.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}
