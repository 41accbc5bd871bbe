// Stand-in for the engine's object model: Object (with the engine's "== null" for destroyed
// objects), GameObject, Component, Transform, MonoBehaviour. Holds only what the plugin and the
// host's part call. Nothing is rendered; Awake runs when a component is added, Update when the
// host steps a frame (see Frame), OnDestroy when it is destroyed.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        internal bool m_destroyed;

        private static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Destroys at once (the engine waits for the end of the frame).</summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            // A Transform passed in is removed from its object and killed here, whereas Unity
            // refuses to destroy a Transform component and leaves it in place.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.gameObject.m_components.Remove(c); c.Kill(); }
            else obj.m_destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.m_gameObject = this;
            m_components.Add(c);
            // Only Awake runs when a component is added. Unlike Unity, this stub never calls
            // OnEnable or Start, and Update runs only from Frame.Step.
            Frame.Call(c, "Awake");
            if (c is MonoBehaviour mb) Frame.Live.Add(mb);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in m_components) if (c is T t) return t;
            return null;
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Every object here is active, so includeInactive changes nothing.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (var child in transform.m_children)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            var list = new List<T>();
            Collect(list);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list) where T : class
        {
            foreach (var c in m_components) if (c is T t) list.Add(t);
            foreach (var child in transform.m_children) child.gameObject.Collect(list);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, true);
            foreach (var c in m_components.ToArray()) c.Kill();
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => m_gameObject.GetComponentInChildren<T>(includeInactive);

        internal void Kill()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            if (this is MonoBehaviour mb)
            {
                Frame.Live.Remove(mb);
                Frame.Call(mb, "OnDestroy");
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Here enabled only gates Update in Frame.Step. In Unity, changing it also calls OnEnable
        /// or OnDisable, and OnDisable runs before OnDestroy.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent => _parent;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            _parent?.m_children.Remove(this);
            _parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    }

    /// <summary>
    /// The host's frame loop: each Step advances Time, runs Update on every live behaviour in the
    /// order they were added, then ends the frame for Input.
    /// </summary>
    public static class Frame
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            m?.Invoke(c, null);
        }

        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            foreach (var mb in Live.ToArray())
                if (!mb.m_destroyed && mb.enabled) Call(mb, "Update");
            Input.EndFrame();
        }

        /// <summary>Steps frames of <paramref name="dt"/> seconds until <paramref name="seconds"/> have passed.</summary>
        public static void Run(float seconds, float dt = 0.1f)
        {
            for (var t = 0f; t < seconds - 1e-4f; t += dt) Step(dt);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }
}
