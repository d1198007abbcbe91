// Stand-in for the Unity engine: UnityEngine.Object (identity, destroyed-equals-null, Destroy, Instantiate, Find).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeReference : Attribute { }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public partial class Object
    {
        static int s_lastId;
        // every object made and not destroyed (Resources.FindObjectsOfTypeAll); held weakly so unreferenced assets can go
        static readonly List<WeakReference<Object>> s_live = new List<WeakReference<Object>>();
        static int s_pruneAt = 1024;
        readonly int m_id;
        internal bool m_destroyed;
        string m_name = "";

        public Object()
        {
            m_id = Interlocked.Increment(ref s_lastId);
            lock (s_live)
            {
                s_live.Add(new WeakReference<Object>(this));
                if (s_live.Count >= s_pruneAt)
                {
                    s_live.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_destroyed);
                    s_pruneAt = Math.Max(1024, s_live.Count * 2);
                }
            }
        }

        internal static List<Object> LiveObjects()
        {
            var list = new List<Object>();
            lock (s_live)
                foreach (WeakReference<Object> w in s_live)
                    if (w.TryGetTarget(out Object o) && !o.m_destroyed) list.Add(o);
            return list;
        }

        // the engine's answer to a script using an object it has destroyed
        internal void ThrowIfDestroyed()
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.\nYour script should either check if it is null or you should not destroy the object.");
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_destroyed;
        public static implicit operator bool(Object exists) => IsAlive(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xa = IsAlive(x), ya = IsAlive(y);
            if (!xa || !ya) return !xa && !ya;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored and any live object is destroyed at once, whereas Unity
        /// refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            Engine.DestroyNow(obj);
        }
        /// <summary>
        /// Empty in this stub: the target stays where it is, while Unity moves a root object into
        /// its DontDestroyOnLoad scene so it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // what the engine does when an object goes away; GameObject and Component extend it
        internal virtual void OnEngineDestroy()
        {
            m_destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, true, null, null);

        static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                Object plain = (Object)Activator.CreateInstance(original.GetType());
                Cloning.CopyFields(original, plain, null);
                plain.name = original.name + "(Clone)";
                return plain;
            }
            GameObject copy = Cloning.CloneHierarchy(go, out Dictionary<Object, Object> map);
            copy.name = go.name + "(Clone)";
            Transform t = copy.transform;
            if (parent != null) t.SetParent(parent, worldPositionStays);
            if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
            Cloning.Awaken(copy);
            return original is GameObject ? copy : map[original];
        }

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Transform parent) where T : Object => new AsyncInstantiateOperation<T>(() => Instantiate(original, parent));
        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Transform parent, Vector3 position, Quaternion rotation) where T : Object => new AsyncInstantiateOperation<T>(() => Instantiate(original, position, rotation, parent));

        // scene objects: components (or game objects) of the game objects in the world, active only unless asked
        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!IsAlive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) { found.Add(go); continue; }
                foreach (Component c in go.m_components)
                    if (IsAlive(c) && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) found.Add(c);
            }
            return found;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = FindAll(typeof(T), false).Cast<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) list = list.OrderBy(o => o.GetInstanceID());
            return list.ToArray();
        }
    }
}
