// Stand-in for the Unity engine: GameObject and Component (components, activity, hierarchy search).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        // every game object not yet destroyed (the scene)
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        bool m_activeSelf = true;
        internal Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool withTransform)
        {
            this.name = name;
            lock (s_all) s_all.Add(this);
            if (withTransform) AttachTransform(new Transform());
        }
        internal void AttachTransform(Transform t)
        {
            t.m_gameObject = this;
            m_transform = t;
            m_components.Insert(0, t);
        }

        public Transform transform { get { ThrowIfDestroyed(); return m_transform; } }
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept here, whereas Unity accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.HierarchyActivityChanged(this, now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            ThrowIfDestroyed();
            if (componentType == typeof(Transform) || componentType.IsSubclassOf(typeof(Transform)))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
                {
                    var rt = new RectTransform();
                    rt.CopyPlacementFrom(m_transform);
                    m_components.Remove(m_transform);
                    m_transform.m_destroyed = true;
                    AttachTransform(rt);
                }
                return m_transform;
            }
            // Attributes such as [RequireComponent] or [DisallowMultipleComponent] are not
            // consulted here, while Unity's AddComponent adds the required components and refuses
            // a second component that is disallowed.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.ComponentAdded(c);
            return c;
        }

        internal IEnumerable<Component> Live { get { ThrowIfDestroyed(); return m_components.Where(IsAlive).ToArray(); } }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => Live.Where(type.IsInstanceOfType).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Live.OfType<T>()); }

        // this object and its descendants, depth first
        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in m_transform.m_children.ToArray())
                foreach (GameObject g in child.m_gameObject.SelfAndDescendants(includeInactive))
                    yield return g;
        }
        internal IEnumerable<Component> InChildren(Type type, bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(g => g.Live).Where(type.IsInstanceOfType);

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => InChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => InChildren(type, includeInactive).ToArray();

        internal IEnumerable<GameObject> SelfAndAncestors()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent) yield return t.m_gameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) =>
            SelfAndAncestors().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Live).FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// This matches the whole name only, while Unity's Find also takes a path with '/'
        /// separators and searches down the hierarchy from there.
        /// </summary>
        public static GameObject Find(string name) => s_all.ToArray().FirstOrDefault(g => IsAlive(g) && g.activeInHierarchy && g.name == name);

        internal override void OnEngineDestroy()
        {
            base.OnEngineDestroy();
            lock (s_all) s_all.Remove(this);
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { ThrowIfDestroyed(); return m_gameObject; } }
        public Transform transform { get { ThrowIfDestroyed(); return m_gameObject?.transform; } }
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public Component[] GetComponentsInChildren(Type type) => m_gameObject.GetComponentsInChildren(type);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal override void OnEngineDestroy()
        {
            base.OnEngineDestroy();
            m_gameObject?.m_components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                Engine.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled => m_enabled && IsAlive(this) && m_gameObject != null && m_gameObject.activeInHierarchy;
    }
}
