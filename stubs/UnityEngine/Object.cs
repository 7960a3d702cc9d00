// Stand-in for UnityEngine (the Unity engine is not on these machines): only what Clans calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only runs the constructor, while Unity also calls Awake and OnEnable on the new
        /// instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        // Every live object, assets and inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            // The table holds its keys weakly, so an object no longer referenced from managed code
            // can be collected and drop out of the list, unlike Unity, whose native objects stay
            // listed until destroyed.
            foreach (KeyValuePair<Object, object> entry in Object.s_live)
            {
                if (entry.Key is T t && !t.m_destroyed)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    public class Object
    {
        internal static readonly ConditionalWeakTable<Object, object> s_live = new ConditionalWeakTable<Object, object>();
        private static int s_nextId;
        private int m_id;
        private string m_name = "";
        internal bool m_destroyed;
        internal bool m_destroyQueued;

        public Object()
        {
            StandInNewIdentity();
        }

        public HideFlags hideFlags { get; set; }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public int GetInstanceID() => m_id;

        // A new object, or a copy made by Instantiate (which runs no constructor).
        internal void StandInNewIdentity()
        {
            m_id = Interlocked.Increment(ref s_nextId);
            m_destroyQueued = false;
            s_live.AddOrUpdate(this, null);
        }

        public override int GetHashCode() => m_id;

        /// <summary>
        /// This is a reference comparison only, so a destroyed object's Equals(null) is false here,
        /// while Unity's Equals, like ==, counts a destroyed object as equal to null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        private static bool IsDead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool deadA = IsDead(a), deadB = IsDead(b);
            if (deadA || deadB)
            {
                return deadA && deadB;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsDead(o);

        // Destroy happens at the end of the current frame (StandInLoop.RunFrame).
        public static void Destroy(Object obj)
        {
            if (!IsDead(obj) && !obj.m_destroyQueued)
            {
                obj.m_destroyQueued = true;
                StandInLoop.QueueDestroy(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsDead(obj))
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // One scene only here: nothing is unloaded.
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneObject(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, null, false, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position = null, Quaternion? rotation = null)
        {
            if (IsDead(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object plain = (Object)original.MemberwiseClone();
                plain.m_name = original.m_name + "(Clone)";
                plain.StandInNewIdentity();
                GameObject.StandInCopyFields(plain);
                return plain;
            }
            GameObject clone = GameObject.StandInClone(source, parent, worldPositionStays, position, rotation);
            if (original is GameObject)
            {
                return clone;
            }
            int index = source.m_components.IndexOf((Component)original);
            return clone.m_components[index];
        }
    }
}
