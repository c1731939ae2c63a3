/*
 * Stand-in for the Unity engine, which cannot be had here: a plain object model with only what the
 * plug-in calls, plus the host's entries MonoBehaviour.RunFrame and Input.Press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Compares equal to null once destroyed; a game object takes its parts with it.
    /// </summary>
    public class Object
    {
        private bool m_destroyed;
        public string name { get; set; }

        /// <summary>
        /// Takes effect at once here, while Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.m_destroyed = true;
            if (obj is GameObject go)
            {
                go.m_components.ForEach(Destroy);
                go.transform.m_children.ForEach(child => Destroy(child.gameObject));
            }
        }

        public static bool operator ==(Object a, Object b) =>
            a is null || a.m_destroyed ? b is null || b.m_destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    /// <summary>
    /// Wakes a component when it is added while active, or when it is activated.
    /// </summary>
    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public Transform transform { get; }
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            m_components.Add(component);
            if (m_active)
                MonoBehaviour.Wake(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)m_components.FirstOrDefault(c => c is T && c != null);

        /// <summary>
        /// Deactivating here does not stop Update, unlike Unity, which skips behaviours on inactive
        /// objects.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            if (value)
                m_components.ForEach(MonoBehaviour.Wake);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform =>
            this != null ? gameObject.transform : throw new InvalidOperationException(name + " has been destroyed.");

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : Component => GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>();

        /// <summary>
        /// Inactive children are included here, whereas Unity's default call leaves them out.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : Component =>
            gameObject.m_components.OfType<T>().Where(c => c != null)
                .Concat(transform.m_children.SelectMany(child => child.GetComponentsInChildren<T>())).ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 position;
        public Transform parent { get; private set; }

        /// <summary>
        /// Reparenting leaves the transform in its old parent's children, where Unity moves it.
        /// </summary>
        public void SetParent(Transform parent)
        {
            this.parent = parent;
            parent.m_children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private bool m_awake;

        internal static void Wake(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.m_awake)
            {
                behaviour.m_awake = true;
                s_live.Add(behaviour);
                behaviour.Send("Awake");
            }
        }

        private void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        /// <summary>
        /// The host's entry: calls each live behaviour's Update, then releases the keys pressed.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            s_live.RemoveAll(b => b == null);
            // Only Awake and Update are ever sent here; Start, OnEnable and OnDestroy, which Unity
            // also calls, never run.
            s_live.ToList().ForEach(b => b.Send("Update"));
            Input.s_down.Clear();
        }
    }

    public class Light : Component
    {
        public Color color;
    }

    public class Renderer : Component
    {
        public Material material = new Material();
    }

    public class Material : Object
    {
        public Color color;
    }

    public class Sprite : Object
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color black => new Color(0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>
        /// The host's entry: the key is down for the next frame.
        /// </summary>
        public static void Press(KeyCode key) => s_down.Add(key);
    }
}
