// Stand-in for Unity's engine (UnityEngine), not Unity: only what Kerbal Together and the other stand-ins call.
// GameObjects and components live in memory; Engine.Frame runs the MonoBehaviour messages and advances Time;
// IMGUI records what a frame drew and takes clicks by label and typed text from the game stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        /// <summary>
        /// This stub destroys at once and sends OnDestroy immediately, whereas Unity destroys at
        /// the end of the current frame.
        /// </summary>
        public static void Destroy(Object target) { if (target is GameObject gameObject) gameObject.DestroyTree(); else if (target is Component component) component.gameObject.Remove(component); }
        public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target).transform.root.gameObject.keep = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        public int layer;
        /// <summary>
        /// This is only a flag in this stub: Engine.Frame still sends messages to inactive objects,
        /// which Unity does not.
        /// </summary>
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public GameObject(string name) { this.name = name; all.Add(this); transform = (Transform)AddComponent(typeof(Transform)); }
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this; components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform) child.gameObject.DestroyTree();
            foreach (var component in components.ToList()) Remove(component);
            transform.SetParent(null, false); destroyed = true; all.Remove(this);
        }
        internal void Remove(Component component) { Engine.Send(component, "OnDestroy"); component.destroyed = true; components.Remove(component); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        /// <summary>
        /// This stub ignores includeInactive; Unity, given false, skips components on inactive
        /// children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.Descendants().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    public sealed class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition, localScale = new Vector3(1, 1, 1);
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public Vector3 position { get => parent == null ? localPosition : parent.TransformPoint(localPosition); set => localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => parent == null ? localRotation : parent.rotation * localRotation; set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        public Vector3 TransformPoint(Vector3 point) { var local = localPosition + localRotation * Vector3.Scale(localScale, point); return parent == null ? local : parent.TransformPoint(local); }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(localRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        public void SetParent(Transform value, bool worldPositionStays)
        {
            var worldPosition = position; var worldRotation = rotation;
            parent?.children.Remove(this); parent = value; value?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }
        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation) { position = worldPosition; rotation = worldRotation; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Descendants() => new[] { this }.Concat(children.SelectMany(c => c.Descendants()));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float factor) => new Vector3(a.x * factor, a.y * factor, a.z * factor);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => FormattableString.Invariant($"({x:0.###}, {y:0.###}, {z:0.###})");
    }

    /// <summary>Unity's quaternion: a * b turns by b, then by a.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        Numerics.Quaternion Value => new Numerics.Quaternion(x, y, z, w);
        static Quaternion From(Numerics.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Value * b.Value);
        public static Vector3 operator *(Quaternion q, Vector3 v) { var turned = Numerics.Vector3.Transform(new Numerics.Vector3(v.x, v.y, v.z), q.Value); return new Vector3(turned.X, turned.Y, turned.Z); }
        public static Quaternion Inverse(Quaternion q) => From(Numerics.Quaternion.Inverse(q.Value));
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => From(Numerics.Quaternion.Slerp(a.Value, b.Value, Mathf.Clamp01(t)));
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Exp(float power) => MathF.Exp(power);
    }

    public static class Time
    {
        /// <summary>
        /// These move only when Engine.Frame runs, by the seconds it is given, whereas in Unity
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup, deltaTime, unscaledDeltaTime, fixedDeltaTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("WARNING " + message);
        public static void LogError(object message) => Console.WriteLine("ERROR " + message);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class Mesh : Object { }
    public sealed class Material : Object { }
    public struct Bounds { }

    /// <summary>The frame loop: Start once, then FixedUpdate, Update, LateUpdate and OnGUI on every live MonoBehaviour.</summary>
    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component component, string message)
        {
            var type = component.GetType();
            if (!messages.TryGetValue((type, message), out var method))
                for (var t = type; t != null && method == null; t = t.BaseType) messages[(type, message)] = method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try { method?.Invoke(component, null); }
            catch (TargetInvocationException exception) { Debug.LogError(type.Name + "." + message + ": " + exception.InnerException); }
        }

        public static void Frame(float seconds)
        {
            // FixedUpdate runs exactly once per frame, with fixedDeltaTime equal to the frame's
            // seconds. Unity runs it on its own fixed step, zero or more times a frame.
            Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime = seconds; Time.realtimeSinceStartup += seconds;
            var behaviours = GameObject.all.SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started)) { behaviour.started = true; Send(behaviour, "Start"); }
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate", "OnGUI" })
            {
                // This stub sends OnGUI once a frame; Unity sends it several times a frame, once
                // per GUI event such as layout and repaint.
                if (message == "OnGUI") { GUI.Screen.Clear(); GUI.fields = 0; }
                foreach (var behaviour in behaviours.Where(b => !b.destroyed)) Send(behaviour, message);
            }
        }

        /// <summary>Ends a scene: every object not kept by DontDestroyOnLoad goes, or every object at all.</summary>
        public static void ClearScene(bool everything)
        {
            foreach (var gameObject in GameObject.all.Where(g => g.transform.parent == null && (everything || !g.keep)).ToList()) gameObject.DestroyTree();
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        /// <summary>What the last frame drew, one line an element.</summary>
        public static readonly List<string> Screen = new List<string>();
        /// <summary>The label of the button the player clicks next; null once a button took it.</summary>
        public static string PendingClick;
        /// <summary>Text the player typed, by text field number (from 1, in drawing order).</summary>
        public static readonly Dictionary<int, string> Typed = new Dictionary<int, string>();
        internal static int fields;

        /// <summary>
        /// The position is ignored, and only the label decides a click.
        /// </summary>
        public static bool Button(Rect position, string text) => Press(text);
        public static void DragWindow() { }

        internal static bool Press(string text)
        {
            Screen.Add("[" + text + "]");
            if (PendingClick != text) return false;
            PendingClick = null;
            return true;
        }

        internal static string Field(string text, char? mask)
        {
            int number = ++fields;
            if (Typed.Remove(number, out var typed)) text = typed;
            Screen.Add("(" + number + ") " + (mask == null ? text : new string(mask.Value, text.Length)));
            return text;
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The window is drawn at once and its rectangle comes back unchanged, so it never moves or
        /// resizes as a Unity window can.
        /// </summary>
        public static Rect Window(int id, Rect rect, GUI.WindowFunction draw, string title) { GUI.Screen.Add("== " + title + " =="); draw(id); return rect; }
        public static void Label(string text) => GUI.Screen.Add(text);
        public static bool Button(string text) => GUI.Press(text);
        public static string TextField(string text) => GUI.Field(text, null);
        public static string PasswordField(string password, char mask) => GUI.Field(password, mask);
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
    }
}
