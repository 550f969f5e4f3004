// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform): a plain stand-in that lets the plug-in run, not a rebuild of the engine.
// MonoBehaviour messages follow Unity's order: Awake when added to an active object (else when it
// is first activated), Start before the first Update, Update, LateUpdate, OnDisable, OnDestroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy sent during the call,
        /// whereas Unity destroys the object at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
        }

        /// <summary>
        /// The sort mode is ignored, so results come in object creation order, then component
        /// order, even for InstanceID, which Unity sorts by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.s_all.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<T>()).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object =>
            FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public int layer;
        public Transform transform { get; }

        /// <summary>
        /// Unity's parameterless constructor names the object "New Game Object", while this stub
        /// names it "GameObject".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            s_all.Add(this);
        }

        public bool activeInHierarchy =>
            !m_destroyed && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            c.Added();
            // OnEnable is never sent in this stub, unlike Unity, which calls it after Awake
            // whenever a behaviour becomes active and enabled.
            if (c is MonoBehaviour mb && activeInHierarchy) mb.EnsureAwake();
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();

        public void SetActive(bool value)
        {
            if (value == m_activeSelf) return;
            List<MonoBehaviour> behaviours = Tree().SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList();
            var wasActive = behaviours.Where(b => b.isActiveAndEnabled).ToList();
            m_activeSelf = value;
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.gameObject.activeInHierarchy) b.EnsureAwake();
                else if (wasActive.Contains(b)) b.Send("OnDisable");
            }
        }

        // This object and every object below it, parents first.
        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.m_children.ToArray())
                foreach (GameObject g in child.gameObject.Tree()) yield return g;
        }

        internal void DestroyTree()
        {
            foreach (GameObject g in Tree().Reverse().ToList())
                foreach (Component c in g.m_components.ToArray())
                    g.RemoveComponent(c);
            transform.parent = null;
            foreach (GameObject g in Tree().ToList())
            {
                g.m_destroyed = true;
                s_all.Remove(g);
            }
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.isActiveAndEnabled) mb.Send("OnDisable");
                if (mb.m_awoken) mb.Send("OnDestroy");
            }
            c.m_destroyed = true;
            m_components.Remove(c);
            c.Removed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too, whereas Unity's GetComponentInParent without
            // includeInactive skips inactive objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal virtual void Added() { }
        internal virtual void Removed() { }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (value == m_enabled) return;
                bool was = isActiveAndEnabled;
                m_enabled = value;
                if (was && this is MonoBehaviour mb) mb.Send("OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_enabled && gameObject.activeInHierarchy && !m_destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool m_awoken;
        internal bool m_started;

        internal void EnsureAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Send("Awake");
        }

        // Calls the message method of that name, public or private, declared here or in a base class.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        /// <summary>
        /// The position is a stored value with no link to the parent, so moving a parent does not
        /// move its children, unlike Unity's world-space position.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
            }
        }

        public Transform root => m_parent == null ? this : m_parent.root;

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == other) return true;
            return false;
        }
    }
}
