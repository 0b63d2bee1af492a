// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): objects, components and a frame loop,
// with only the members that the plugin, ServerSync, the game stand-in and the example call.
// Awake runs on AddComponent (or when an inactive object is activated), Update every frame,
// coroutines resume once a frame, Destroy takes effect at the end of the frame and runs OnDestroy,
// and a destroyed object equals null. Inactive objects stand for prefab assets outside the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name;
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (Alive(obj)) Engine.s_destroyQueue.Add(obj);
        }

        /// <summary>
        /// Components are copied with MemberwiseClone, so fields holding lists or other objects are
        /// shared with the original, where Unity copies serialized ones. Children are not copied,
        /// and the clone is always activated, where Unity keeps the clone of an inactive original
        /// inactive.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.transform.position = position;
            foreach (Component c in original.m_components)
            {
                var copy = (Component)c.MemberwiseClone();
                copy.m_gameObject = clone;
                copy.m_awake = false;
                clone.m_components.Add(copy);
            }
            clone.SetActive(true);
            return clone;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Engine.s_objects
                .Where(go => go && (go.activeSelf || findObjectsInactive == FindObjectsInactive.Include))
                .SelectMany(go => go.m_components.Cast<Object>().Prepend(go))
                .OfType<T>().Where(Alive).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform(this);
            Engine.s_objects.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeSelf) Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() => m_components.Where(c => c).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            m_components.Where(c => c).OfType<T>()
                .Concat(transform.m_children.Where(g => g && (includeInactive || g.activeSelf))
                    .SelectMany(g => g.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (var c in m_components.ToList()) Engine.Awake(c);
        }
    }

    public class Transform
    {
        internal readonly List<GameObject> m_children = new List<GameObject>();

        public GameObject gameObject { get; }
        public Vector3 position;

        internal Transform(GameObject gameObject) { this.gameObject = gameObject; }

        /// <summary>
        /// Only appends to the new parent's list, and the object stays listed under any previous
        /// parent, where Unity moves it to the new one.
        /// </summary>
        public void SetParent(Transform parent) => parent.m_children.Add(gameObject);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awake;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeSelf;
    }

    public class Coroutine
    {
        internal IEnumerator m_routine;
        internal MonoBehaviour m_owner;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // What the routine yields is ignored, so every yield waits exactly one frame, where
            // Unity honours instructions such as WaitForSeconds or a nested routine.
            var co = new Coroutine { m_routine = routine, m_owner = this };
            // As in Unity, the routine runs at once up to its first yield.
            if (routine.MoveNext()) Engine.s_coroutines.Add(co);
            return co;
        }
    }

    // The player loop: the host calls RunFrame once a frame.
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            foreach (var b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var co in s_coroutines.ToList())
                if (!co.m_owner || !co.m_routine.MoveNext()) s_coroutines.Remove(co);
            Input.s_down.Clear();
            while (s_destroyQueue.Count > 0)
            {
                var obj = s_destroyQueue[0];
                s_destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            obj.m_destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var c in go.m_components) DestroyNow(c);
                foreach (var child in go.transform.m_children) DestroyNow(child);
                s_objects.Remove(go);
            }
            else if (obj is Component c && c.m_awake)
            {
                Send(c, "OnDestroy");
            }
        }

        internal static void Awake(Component c)
        {
            if (c.m_awake) return;
            c.m_awake = true;
            Send(c, "Awake");
        }

        private static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!s_messages.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Equal to the unscaled time, as this stub has no timeScale; Unity scales deltaTime by
        /// Time.timeScale.
        /// </summary>
        public static float deltaTime => unscaledDeltaTime;
    }

    public enum KeyCode { RightAlt = 307, LeftAlt = 308 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        // The host's keyboard: the key counts as pressed during the next frame.
        public static void PressKey(KeyCode key) => s_down.Add(key);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public static class Random
    {
        private static System.Random s_random = new System.Random();

        public static void InitState(int seed) => s_random = new System.Random(seed);
        public static float value => (float)s_random.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public virtual string text { get; set; }
    }
}
