// Stand-in for UnityEngine (the Unity engine is not on these machines): only what Clans calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Unity calls its messages (Awake, Update, ...) by name, private ones too; looked up once per type.
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_started;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();
        internal List<InvokeEntry> m_invokes = new List<InvokeEntry>();

        internal sealed class InvokeEntry
        {
            public string Method;
            public float Next;
            public float Rate;
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                    {
                        found = m;
                        break;
                    }
                }
            }
            s_messages[(type, name)] = found;
            return found;
        }

        // Runs a message method if this type has one; exceptions are logged as Unity does, not thrown.
        internal void StandInCall(string message)
        {
            // A message written as an iterator is only called to build the iterator, so none of
            // its body runs, while Unity runs a Start written that way as a coroutine.
            MethodInfo m = FindMessage(GetType(), message);
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal override void StandInAwake() => StandInCall("Awake");
        internal override void StandInOnEnable() => StandInCall("OnEnable");

        internal override void StandInOnDisable()
        {
            StandInCall("OnDisable");
            if (!m_gameObject.activeInHierarchy || m_gameObject.m_dying)
            {
                StopAllCoroutines();
            }
        }

        internal override void StandInOnDestroy() => StandInCall("OnDestroy");

        internal override Component StandInCloneFor(GameObject owner)
        {
            MonoBehaviour b = (MonoBehaviour)base.StandInCloneFor(owner);
            b.m_started = false;
            b.m_coroutines = new List<Coroutine>();
            b.m_invokes = new List<InvokeEntry>();
            return b;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            base.DestroyNow();
            StopAllCoroutines();
            m_invokes.Clear();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (m_destroyed || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_coroutines)
            {
                c.m_done = true;
            }
            m_coroutines.Clear();
        }

        internal void StandInStepCoroutines()
        {
            foreach (Coroutine c in m_coroutines.ToArray())
            {
                if (!c.m_done && !c.Step())
                {
                    m_coroutines.Remove(c);
                }
            }
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (!m_destroyed)
            {
                m_invokes.Add(new InvokeEntry { Method = methodName, Next = Time.time + Mathf.Max(0f, time), Rate = repeatRate });
            }
        }

        internal void StandInRunInvokes()
        {
            foreach (InvokeEntry e in m_invokes.ToArray())
            {
                if (m_destroyed || Time.time < e.Next)
                {
                    continue;
                }
                e.Next += e.Rate;
                // A name with no matching parameterless method is skipped silently here, whereas
                // Unity logs an error that the method couldn't be called.
                StandInCall(e.Method);
            }
        }
    }

    // Runs an IEnumerator a step a frame; a yielded IEnumerator runs nested, anything else waits a frame.
    public sealed class Coroutine
    {
        private readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        private int m_lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        // Runs the routine to its next yield; false once it has finished. Resumes at most once a frame.
        internal bool Step()
        {
            if (m_done)
            {
                return false;
            }
            if (m_lastFrame == Time.frameCount)
            {
                return true;
            }
            m_lastFrame = Time.frameCount;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (m_done)
                {
                    return false;
                }
                if (!moved)
                {
                    m_stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                }
                else
                {
                    // A yielded Coroutine is not an IEnumerator here, so yielding one waits a
                    // single frame rather than until that coroutine ends, as it would in Unity.
                    return true;
                }
            }
            m_done = true;
            m_owner.m_coroutines.Remove(this);
            return false;
        }
    }
}
