// Stand-in for UnityEngine (the Unity engine is not on these machines): only what Clans calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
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

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);

        public Vector2 center
        {
            get => new Vector2(x + width / 2f, y + height / 2f);
            set
            {
                x = value.x - width / 2f;
                y = value.y - height / 2f;
            }
        }

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point);
            Vector3 hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>
        /// Unity's value can be exactly 1, but NextDouble here stays below 1. The float Range below
        /// likewise never returns max, though Unity's float Range includes it.
        /// </summary>
        public static float value => (float)s_random.NextDouble();

        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);

        // max is exclusive for integers.
        public static int Range(int min, int max) => max <= min ? min : s_random.Next(min, max);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = s_random.NextDouble() * Math.PI * 2;
                float r = (float)Math.Sqrt(s_random.NextDouble());
                return new Vector2((float)Math.Cos(angle) * r, (float)Math.Sin(angle) * r);
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 p;
                do
                {
                    p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                }
                while (p.sqrMagnitude > 1f);
                return p;
            }
        }
    }

    // Unity's log goes to standard output, in the same "[Level: Source] text" form as the BepInEx logs.
    public static class Debug
    {
        private static readonly object s_lock = new object();

        private static void Write(string level, object message)
        {
            lock (s_lock)
            {
                System.Console.Out.WriteLine("[" + level + ": Unity Log] " + (message ?? "Null"));
                System.Console.Out.Flush();
            }
        }

        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        Mouse0 = 323,
        Mouse1 = 324
    }

    // No key is ever pressed on the headless host.
    public static class Input
    {
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButtonDown(int button) => false;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is always Null here, whereas Unity reports the graphics API actually in use and
        /// gives Null only when nothing renders.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public struct LayerMask
    {
        private static readonly List<string> s_names = new List<string> { "Default" };

        // There is no project layer table: each name gets the next free layer the first time it is asked for.
        private static int NameToLayer(string layerName)
        {
            // Layer numbers follow the order in which names are first asked for, so only Default
            // at 0 matches Unity. Past 32 names the index is -1 and GetMask leaves that name out,
            // as Unity's GetMask does for an unknown name.
            int index = s_names.IndexOf(layerName);
            if (index < 0 && s_names.Count < 32)
            {
                s_names.Add(layerName);
                index = s_names.Count - 1;
            }
            return index;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    // There is no physics world on the host: nothing is ever hit.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask) => false;
    }

    public class Rigidbody : Component
    {
    }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // The outermost canvas above this one (itself if none).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }
                return root;
            }
        }

        /// <summary>
        /// This is empty here, whereas Unity forces pending canvas layout and geometry updates to
        /// run at once.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }

        private static Material s_default;

        public static Material GetDefaultCanvasMaterial() => s_default ??= new Material { name = "Default UI Material" };
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // cam is ignored and world corners are read as screen points. That agrees with Unity
            // only for overlay canvases, where null is passed; with a camera Unity projects the
            // corners to the screen first.
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y).Contains(screenPoint);
        }
    }

    // Asset bundles hold Unity's serialized assets, which cannot be read here: nothing is ever loaded into one.
    public class AssetBundle : Object
    {
        public T LoadAsset<T>(string name) where T : Object => null;

        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4
    }
}
