// Stand-in for the Unity engine (UnityEngine), which no registry serves: only the members that the
// plugin and stubs/Host call. Layout maths, pixels and frame time are real; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Object
    {
        private string _name;
        private bool _destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        // Only components are cloned: a copy of the component on a new object under parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unity clones the whole GameObject with every component and child and calls Awake on
            // the copies. This stub copies only the one component, shallowly, so reference fields
            // are shared, children are left behind and no Awake runs.
            var source = (Component)(Object)original;
            var go = new GameObject(source.name + "(Clone)", source.transform.GetType());
            go.transform.SetParent(parent, false);
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            var copy = (Component)source.MemberwiseClone();
            go.Attach(copy);
            return (T)(Object)copy;
        }

        /// <summary>
        /// Destruction happens at once here, while Unity defers it to the end of the frame. Unity
        /// also refuses to destroy a Transform, which this stub allows by destroying its children
        /// and detaching it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components.ToArray())
                {
                    Destroy(c);
                }
            }
            else if (obj is Transform t)
            {
                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    Destroy(t.GetChild(i).gameObject);
                }
                t.SetParent(null, false);
            }
            else if (obj is MonoBehaviour b)
            {
                StubWorld.Stop(b);
            }
            obj._destroyed = true;
        }

        // Unity's null check: a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => o is null || o._destroyed;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => t == typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, whereas Unity calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b)
            {
                // Awake runs at once even on an inactive object, and OnEnable and Start are never
                // called. Unity waits to call Awake until the object is active, then calls
                // OnEnable and Start before the first Update.
                StubWorld.Start(b);
            }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in Components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return null;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // Not a Unity name: the engine's part. Adding a behaviour calls its Awake; a frame calls Update on
    // each live behaviour whose object is active, in the order they were added.
    public static class StubWorld
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (b != null && b.gameObject.activeInHierarchy)
                {
                    // Unlike Unity, no enabled flag is checked and LateUpdate is never called.
                    Call(b, "Update");
                }
            }
        }

        public static void Reset()
        {
            Behaviours.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        internal static void Start(MonoBehaviour b)
        {
            Behaviours.Add(b);
            Call(b, "Awake");
        }

        internal static void Stop(MonoBehaviour b)
        {
            if (Behaviours.Remove(b))
            {
                Call(b, "OnDestroy");
            }
        }

        // Unity finds these messages in any class of the behaviour, private ones too.
        private static void Call(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;

        public Transform parent { get; private set; }
        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles
        {
            get => new Vector3(0f, 0f, localRotation.EulerZ);
            set => localRotation = Quaternion.Euler(0f, 0f, value.z);
        }
        public int childCount => _children.Count;

        // Local values are kept; the plugin always passes false for worldPositionStays.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// Only a direct child's name matches, whereas Unity also takes a slash-separated path to
        /// search deeper.
        /// </summary>
        public Transform Find(string childName) => _children.Find(c => c.name == childName);

        public int GetSiblingIndex() => parent == null ? 0 : parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // On a root transform the parent is null and this throws, whereas Unity reorders root
            // objects within the scene.
            List<Transform> siblings = parent._children;
            siblings.Remove(this);
            siblings.Insert(Math.Min(index, siblings.Count), this);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? p : parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    // By Unity's rules: the pivot sits at anchoredPosition from the anchor point in the parent's rect.
    public sealed class RectTransform : Transform
    {
        private float _z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentRect.size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 p = AnchorPoint + anchoredPosition;
                return new Vector3(p.x, p.y, _z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint;
                _z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        private Vector2 AnchorPoint
        {
            get
            {
                Rect p = ParentRect;
                return p.position + Vector2.Scale(anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot), p.size);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    // Rotations about z only, which is all a 2D HUD has.
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        internal float EulerZ
        {
            get
            {
                float degrees = (float)(2.0 * Math.Atan2(z, w) * 180.0 / Math.PI);
                return (degrees % 360f + 360f) % 360f;
            }
        }

        /// <summary>
        /// The x and y angles are ignored, unlike Unity.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            double half = z * Math.PI / 360.0;
            return new Quaternion(0f, 0f, (float)Math.Sin(half), (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(0f, 0f, -q.z, q.w);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float cos = q.w * q.w - q.z * q.z;
            float sin = 2f * q.w * q.z;
            return new Vector3(v.x * cos - v.y * sin, v.x * sin + v.y * cos, v.z);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b));
            float delta = max - Math.Min(c.r, Math.Min(c.g, c.b));
            v = max;
            s = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
            {
                h = 0f;
                return;
            }
            float sector = max == c.r ? (c.g - c.b) / delta : max == c.g ? 2f + (c.b - c.r) / delta : 4f + (c.r - c.g) / delta;
            h = (sector / 6f + 1f) % 1f;
        }

        public static Color HSVToRGB(float h, float s, float v)
        {
            float sector = (h % 1f) * 6f;
            int i = (int)Math.Floor(sector);
            float f = sector - i;
            float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
            switch (i % 6)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        private static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        // Gradient noise: a pseudo-random gradient at each lattice point, blended with a smooth fade.
        public static float PerlinNoise(float x, float y)
        {
            // Values differ from Unity's PerlinNoise for the same input, and they are clamped to
            // 0..1, where Unity's can fall slightly outside that range.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float dx = x - xi, dy = y - yi;
            float u = Fade(dx), v = Fade(dy);
            float bottom = Lerp(Gradient(xi, yi, dx, dy), Gradient(xi + 1, yi, dx - 1f, dy), u);
            float top = Lerp(Gradient(xi, yi + 1, dx, dy - 1f), Gradient(xi + 1, yi + 1, dx - 1f, dy - 1f), u);
            return Clamp01(Lerp(bottom, top, v) * 0.7f + 0.5f);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Gradient(int xi, int yi, float dx, float dy)
        {
            unchecked
            {
                int h = xi * 374761393 + yi * 668265263;
                h = (h ^ (h >> 13)) * 1274126177;
                switch ((h >> 16) & 3)
                {
                    case 0: return dx + dy;
                    case 1: return -dx + dy;
                    case 2: return dx - dy;
                    default: return -dx - dy;
                }
            }
        }
    }

    public static class ColorUtility
    {
        // #RGB, #RRGGBB, #RGBA and #RRGGBBAA.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Unity also accepts named colours such as "red" without a hash, but here any string
            // without a leading # fails.
            if (htmlString == null || !htmlString.StartsWith("#"))
            {
                return false;
            }
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                hex = string.Concat(Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
            }
            if ((hex.Length != 6 && hex.Length != 8)
                || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
            {
                return false;
            }
            if (hex.Length == 6)
            {
                v = v << 8 | 0xFF;
            }
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;

        public float GetAlpha() => _alpha;
        public void SetAlpha(float alpha) => _alpha = alpha;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The format and mipChain arguments are ignored, and pixels are kept as Color whatever
            // the format.
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// Out-of-range coordinates throw here, whereas Unity clamps or wraps them according to the
        /// texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];

        // Uploads to the graphics card in Unity; there is none here.
        public void Apply()
        {
        }
    }

    public sealed class Shader : Object
    {
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
    }
}
