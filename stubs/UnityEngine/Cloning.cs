// Stand-in for the Unity engine: Instantiate's copy of a game object hierarchy (serialized fields, references inside the copy remapped).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static partial class Cloning
    {
        internal static bool s_building;

        internal static GameObject CloneHierarchy(GameObject original, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            bool outer = s_building;
            s_building = true;
            try
            {
                GameObject copy = Build(original, null, map, pairs);
                foreach (KeyValuePair<Component, Component> p in pairs) { CopyEngineState(p.Key, p.Value, map); CopyFields(p.Key, p.Value, map); }
                return copy;
            }
            finally { s_building = outer; }
        }

        static GameObject Build(GameObject src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name);
            go.layer = src.layer; go.hideFlags = src.hideFlags;
            if (!src.activeSelf) go.SetActive(false);
            if (src.transform is RectTransform) go.AddComponent<RectTransform>();
            Transform t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            map[src] = go;
            map[src.transform] = t;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || !Object.IsAlive(c)) continue;
                Component cc = go.AddComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)cc).enabled = b.enabled;
                map[c] = cc;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (Transform child in src.transform.m_children.ToArray()) Build(child.gameObject, t, map, pairs);
            return go;
        }

        // the engine's own components (renderers, mesh filters, ...) keep their state in the fields of their classes below Component / Behaviour
        static void CopyEngineState(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t.Assembly == typeof(Object).Assembly; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        // serialized fields (public or [SerializeField]) of the script classes, as a copy does
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.GetCustomAttribute<NonSerializedAttribute>() != null) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            // A null value stays null here, even in a serialized field of a [Serializable] class,
            // where a Unity copy gets a new default instance.
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < c.Length; i++) c.SetValue(CopyValue(c.GetValue(i), map), i);
                return c;
            }
            Type vt = v.GetType();
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (object e in (IList)v) list.Add(CopyValue(e, map));
                return list;
            }
            // a [Serializable] class of the scripts (not the framework's own, such as string): the copy gets its own, member by member
            if (vt.IsClass && (vt.Attributes & TypeAttributes.Serializable) != 0 && vt.Assembly != typeof(object).Assembly && !vt.Assembly.FullName.StartsWith("System.", StringComparison.Ordinal))
            {
                object own = Activator.CreateInstance(vt, true);
                CopyFields(v, own, map);
                return own;
            }
            // Any other reference, such as a Dictionary or a class without [Serializable], comes
            // back as the same instance, so the original and the copy share it. Unity does not
            // serialize such fields, so its copy keeps what the new component's own field
            // initializers made.
            return v;
        }

        // Awake (and OnEnable) for the copy's behaviours once the whole copy stands, active ones only
        internal static void Awaken(GameObject copy)
        {
            foreach (GameObject g in copy.SelfAndDescendants(false))
                foreach (Component c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb && Object.IsAlive(mb) && g.activeInHierarchy) Engine.Awaken(mb);
        }
    }
}
