// Stand-in for UnityEngine (the Unity engine is not on these machines): only what Clans calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        internal bool m_dying;
        private Transform m_transform;

        public int layer { get; set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (!typeof(Transform).IsAssignableFrom(t))
                    {
                        AddComponent(t);
                    }
                }
            }
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public void SetActive(bool value)
        {
            if (value == m_activeSelf)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy)
            {
                StandInPropagateActive(!was);
            }
        }

        // Runs Awake/OnEnable (or OnDisable) down the part of the hierarchy whose activeInHierarchy changed.
        internal void StandInPropagateActive(bool now)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (!c.m_destroyed)
                {
                    c.StandInActiveChanged(now);
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf)
                {
                    child.gameObject.StandInPropagateActive(now);
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // Adding a plain Transform here hands back the one the object already has. Unity
            // refuses a second Transform, logs an error and returns null. Asking for a
            // RectTransform swaps it in place of the Transform, as Unity does.
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
                {
                    RectTransform rt = new RectTransform();
                    rt.StandInTakeOver(m_transform);
                    m_components[m_components.IndexOf(m_transform)] = rt;
                    rt.m_gameObject = this;
                    m_transform = rt;
                }
                return m_transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(req.m_Type0) == null)
                {
                    AddComponent(req.m_Type0);
                }
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb)
            {
                StandInLoop.Register(mb);
            }
            if (activeInHierarchy)
            {
                c.StandInActiveChanged(true);
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            Collect(list, false, true);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            Collect(list, true, includeInactive);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            Collect(list, true, includeInactive);
            return list.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                T found = includeInactive || t.gameObject.activeInHierarchy ? t.gameObject.GetComponent<T>() : default;
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        private void Collect<T>(List<T> list, bool children, bool includeInactive)
        {
            if (m_destroyed || (!includeInactive && !activeInHierarchy))
            {
                return;
            }
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    list.Add(t);
                }
            }
            if (children)
            {
                foreach (Transform child in m_transform.m_children)
                {
                    child.gameObject.Collect(list, true, includeInactive);
                }
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed || m_dying)
            {
                return;
            }
            m_dying = true;
            if (activeInHierarchy)
            {
                StandInPropagateActive(false);
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            foreach (Component c in m_components.ToArray())
            {
                c.DestroyNow();
            }
            m_transform.StandInDetach();
            base.DestroyNow();
        }

        // Instantiate: a copy of the hierarchy. As Unity copies a component's serialized data, arrays, lists and
        // [Serializable] classes get their own copies, and references to objects inside the copied hierarchy
        // point at their copies; anything else is shared.
        internal static GameObject StandInClone(GameObject source, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (Object copy in map.Values)
            {
                if (copy is Component c && !(c is Transform))
                {
                    CopyFields(c, map, 0);
                }
            }
            if (parent != null)
            {
                root.m_transform.SetParent(parent, worldPositionStays, false);
            }
            if (position.HasValue)
            {
                root.m_transform.position = position.Value;
                root.m_transform.rotation = rotation.Value;
            }
            if (root.activeInHierarchy)
            {
                root.StandInPropagateActive(true);
            }
            return root;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = (GameObject)source.MemberwiseClone();
            copy.StandInNewIdentity();
            copy.m_components = new List<Component>();
            map[source] = copy;
            copy.m_transform = null;
            foreach (Component c in source.m_components)
            {
                if (c.m_destroyed)
                {
                    continue;
                }
                // Each component starts as a MemberwiseClone, so every field carries over, private
                // or not and serialized or not. Unity's Instantiate copies only serialized fields
                // and leaves the rest at the new component's own initial values. Here, a private
                // counter keeps the source's value, and a Dictionary or HashSet is shared between
                // source and copy.
                Component cc = c.StandInCloneFor(copy);
                copy.m_components.Add(cc);
                map[c] = cc;
                if (c == source.m_transform)
                {
                    copy.m_transform = (Transform)cc;
                }
            }
            foreach (Transform child in source.m_transform.m_children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.m_transform.StandInAttach(copy.m_transform);
            }
            foreach (Component cc in copy.m_components)
            {
                if (cc is MonoBehaviour mb)
                {
                    StandInLoop.Register(mb);
                }
            }
            return copy;
        }

        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void StandInCopyFields(Object copy) => CopyFields(copy, new Dictionary<Object, Object>(), 0);

        private static void CopyFields(object target, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(target);
                    object copy = CopyValue(value, map, depth);
                    if (!ReferenceEquals(copy, value))
                    {
                        f.SetValue(target, copy);
                    }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            }
            if (value == null || depth > 10)
            {
                return value;
            }
            Type type = value.GetType();
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(CopyValue(copy.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, map, depth + 1));
                }
                return copy;
            }
            if (IsSerializableClass(type))
            {
                object copy = s_memberwiseClone.Invoke(value, null);
                CopyFields(copy, map, depth + 1);
                (copy as IStandInCopied)?.StandInCopied();
                return copy;
            }
            return value;
        }

        private static bool IsSerializableClass(Type t)
            => t.IsClass && (typeof(IStandInCopied).IsAssignableFrom(t) || (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t)
                && !(t.Namespace ?? "").StartsWith("System")));
    }

    // A serialized class that must adjust itself after Instantiate copied it (a UnityEvent drops its runtime listeners).
    internal interface IStandInCopied
    {
        void StandInCopied();
    }
}
