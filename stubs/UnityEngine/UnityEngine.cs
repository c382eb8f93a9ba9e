// Stand-in for the engine's UnityEngine assembly, which can't run here: only the members that the
// plugin, the other stand-ins and the example call. The host drives frames with GameObject.RunFrame
// and clicks IMGUI controls by their labels with GUILayout.Click.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Calls OnDestroy of each component destroyed, which then gets no more frames.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.destroyed = true;
                foreach (Component component in GameObject.Live.ToArray())
                    if (component.gameObject == gameObject) Destroy(component);
            }
            else if (obj is Component component && GameObject.Live.Remove(component))
            {
                GameObject.Call(component, "OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<Component> Live = new List<Component>();
        internal bool destroyed;
        private bool _active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        public bool activeInHierarchy => _active && !destroyed;

        public void SetActive(bool value)
        {
            _active = value;
        }

        /// <summary>Creates the component and calls its Awake at once.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Live.Add(component);
            Call(component, "Awake");
            return component;
        }

        /// <summary>One frame: Update of each live component on an active object, then OnGUI.</summary>
        public static void RunFrame()
        {
            foreach (Component component in Live.ToArray())
                if (component.gameObject.activeInHierarchy) Call(component, "Update");
            GUILayout.BeginFrame();
            foreach (Component component in Live.ToArray())
                if (component.gameObject.activeInHierarchy) Call(component, "OnGUI");
            GUILayout.EndFrame();
        }

        internal static void Call(Component component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                // As the engine does, an exception in a message is logged and the frame goes on.
                Console.WriteLine("[Unity] " + ex.InnerException);
            }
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

        public static Vector2 zero => new Vector2(0f, 0f);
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
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static float Sqrt(float value) => (float)Math.Sqrt(value);

        /// <summary>
        /// 2-D gradient noise: a pseudo-random unit gradient at each integer lattice point, blended
        /// with a quintic fade. Values lie between 0 and 1, 0.5 on the lattice points.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            int x0 = FloorToInt(x), y0 = FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            float u = Fade(fx), v = Fade(fy);
            float bottom = Lerp(Gradient(x0, y0, fx, fy), Gradient(x0 + 1, y0, fx - 1f, fy), u);
            float top = Lerp(Gradient(x0, y0 + 1, fx, fy - 1f), Gradient(x0 + 1, y0 + 1, fx - 1f, fy - 1f), u);
            float value = 0.5f + Lerp(bottom, top, v) * 0.7071f;
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Gradient(int x, int y, float dx, float dy)
        {
            unchecked
            {
                uint hash = (uint)x * 0x8DA6B343u ^ (uint)y * 0xD8163841u;
                hash ^= hash >> 15;
                hash *= 0x2C1B3C6Du;
                hash ^= hash >> 12;
                double angle = (hash & 0xFFFF) * (2.0 * Math.PI / 65536.0);
                return (float)(Math.Cos(angle) * dx + Math.Sin(angle) * dy);
            }
        }
    }

    /// <summary>
    /// Immediate-mode controls. Each frame records what it drew, one line a control; a control whose
    /// label the host clicked before the frame answers as clicked in that frame.
    /// </summary>
    public static class GUILayout
    {
        private static readonly List<string> _drawing = new List<string>();
        private static string _click;

        public static IReadOnlyList<string> LastFrame { get; private set; } = new string[0];

        public static void Click(string label)
        {
            _click = label;
        }

        internal static void BeginFrame()
        {
            _drawing.Clear();
        }

        internal static void EndFrame()
        {
            if (_click != null) _drawing.Add("(no control labelled '" + _click + "')");
            _click = null;
            LastFrame = _drawing.ToArray();
        }

        public static void BeginArea(Rect area)
        {
        }

        public static void EndArea()
        {
        }

        public static void Label(string text)
        {
            _drawing.Add(text);
        }

        public static bool Button(string text)
        {
            _drawing.Add("[" + text + "]");
            return Clicked(text);
        }

        public static bool Toggle(bool value, string text)
        {
            bool result = Clicked(text) ? !value : value;
            _drawing.Add((result ? "[x] " : "[ ] ") + text);
            return result;
        }

        public static int Toolbar(int selected, string[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
                if (Clicked(texts[i])) selected = i;
            string[] shown = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++)
                shown[i] = i == selected ? "(" + texts[i] + ")" : texts[i];
            _drawing.Add(string.Join(" | ", shown));
            return selected;
        }

        private static bool Clicked(string text)
        {
            if (_click != text) return false;
            _click = null;
            return true;
        }
    }
}
