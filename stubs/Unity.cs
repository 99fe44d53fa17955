// Stand-in for UnityEngine, which can't be had here: only the members that the plug-in, the example
// host and the tests call. Scene.Frame runs one frame; GUI draws each frame as text lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public Vector3 normalized { get { float m = magnitude; return m > 0f ? this * (1f / m) : this; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        public override string ToString() { return string.Format("({0:0.00}, {1:0.00}, {2:0.00})", x, y, z); }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Exp(float f) { return (float)Math.Exp(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }
    }

    public static class Time
    {
        public static float deltaTime;
        public static float unscaledDeltaTime;
    }

    public enum KeyCode { None, F6 }

    public static class Input
    {
        /// <summary>Stand-in only: the key pressed in the next frame, and the left mouse button held.</summary>
        public static KeyCode Pressed;
        public static bool MouseHeld;

        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == Pressed; }
        public static bool GetMouseButton(int button) { return button == 0 && MouseHeld; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
    }

    /// <summary>
    /// There is no == overload, so a destroyed object still compares unequal to null, unlike Unity,
    /// where it compares equal.
    /// </summary>
    public class Object
    {
        public string name;

        /// <summary>
        /// Destroys at once and calls OnDestroy right away, unlike Unity, which destroys at the end
        /// of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { obj.Remove(); }

        public static T[] FindObjectsOfType<T>() where T : Object { return Scene.Live.OfType<T>().ToArray(); }

        internal virtual void Remove() { }
    }

    public class GameObject : Object
    {
        public readonly Transform transform;
        readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { name = name, gameObject = this };
            components.Add(c);
            Scene.Live.Add(c);
            c.Send("Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }

        internal override void Remove() { foreach (Component c in components) c.Remove(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        internal bool destroyed;
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        /// <summary>Calls a message method (Update, OnGUI, ...) the way the engine does, public or not.</summary>
        internal void Send(string message, params object[] args)
        {
            MethodInfo m;
            string key = GetType().FullName + "." + message;
            if (!messages.TryGetValue(key, out m))
            {
                messages[key] = m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (m != null) m.Invoke(this, args);
        }

        internal override void Remove()
        {
            if (destroyed) return;
            destroyed = true;
            Scene.Live.Remove(this);
            Send("OnDestroy");
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        Vector3 facing = new Vector3(0f, 0f, 1f);
        public Vector3 forward { get { return facing; } set { facing = value.normalized; } }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Stand-in only: the engine's player loop.</summary>
    public static class Scene
    {
        internal static readonly List<Component> Live = new List<Component>();

        /// <summary>
        /// One frame of dt seconds: Update, then OnGUI, on every live behaviour. Returns false when a
        /// click or typed text that GUI was given found nothing to take it.
        /// </summary>
        public static bool Frame(float dt)
        {
            // Both are set to dt, unlike Unity, where deltaTime is scaled by Time.timeScale.
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Broadcast("Update");
            GUI.drawing = new List<string>();
            // OnGUI runs once per frame here, unlike Unity, which calls it for several events each
            // frame, such as layout and repaint.
            Broadcast("OnGUI");
            GUI.Drawn = GUI.drawing;
            Input.Pressed = KeyCode.None;
            return GUI.EndInput();
        }

        public static void Pause(bool paused) { Broadcast("OnApplicationPause", paused); }

        /// <summary>Destroys every live object, as when the game quits.</summary>
        public static void Clear() { foreach (Component c in Live.ToArray()) c.Remove(); }

        static void Broadcast(string message, params object[] args)
        {
            foreach (MonoBehaviour b in Live.OfType<MonoBehaviour>().ToArray())
            {
                if (!b.destroyed) b.Send(message, args);
            }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>Stand-in only: the last frame as drawn, one line per row.</summary>
        public static List<string> Drawn = new List<string>();
        internal static List<string> drawing;
        internal static string row;
        internal static string lastLabel;
        static string click;
        static int clickCount;
        internal static string typeLabel;
        internal static string typeText;

        /// <summary>Stand-in only: the next frame clicks the n-th button or toggle with this text.</summary>
        public static void Click(string text, int n = 1) { click = text; clickCount = n; }

        /// <summary>Stand-in only: the next frame types text into the field that follows this label.</summary>
        public static void Type(string label, string text) { typeLabel = label; typeText = text; }

        internal static bool EndInput()
        {
            bool taken = click == null && typeLabel == null;
            click = typeLabel = null;
            return taken;
        }

        internal static void Add(string item)
        {
            if (row != null) row += (row.Length > 0 ? "  " : "") + item;
            else drawing.Add(item);
        }

        internal static bool Clicked(string text)
        {
            if (click != text || --clickCount > 0) return false;
            click = null;
            return true;
        }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text)
        {
            GUI.Add("== " + text + " ==");
            func(id);
            // Returns rect unchanged, unlike Unity, where the returned rect follows the window as
            // the user drags it.
            return rect;
        }

        public static void BeginHorizontal() { GUI.row = ""; }

        public static void EndHorizontal()
        {
            GUI.drawing.Add(GUI.row);
            GUI.row = null;
        }

        public static void Label(string text)
        {
            GUI.Add(text);
            GUI.lastLabel = text;
        }

        public static string TextField(string text)
        {
            if (GUI.typeLabel != null && GUI.typeLabel == GUI.lastLabel)
            {
                text = GUI.typeText;
                GUI.typeLabel = null;
            }
            GUI.lastLabel = null;
            GUI.Add("<" + text + ">");
            return text;
        }

        public static bool Button(string text)
        {
            GUI.Add("[" + text + "]");
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text)
        {
            if (GUI.Clicked(text)) value = !value;
            GUI.Add((value ? "[x] " : "[ ] ") + text);
            return value;
        }
    }
}
