// Stand-in for UnityEngine.Events (the Unity engine is not on these machines): only what Clans calls.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    // Runtime listeners are not part of what Instantiate copies.
    public class UnityEvent : IStandInCopied
    {
        private List<UnityAction> m_listeners = new List<UnityAction>();

        void IStandInCopied.StandInCopied() => m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        /// <summary>
        /// Only calls added with AddListener run here. Unity's Invoke also calls the persistent
        /// listeners set up in the editor, which this class never holds.
        /// </summary>
        public void Invoke()
        {
            foreach (UnityAction call in m_listeners.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0> : IStandInCopied
    {
        private List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        void IStandInCopied.StandInCopied() => m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_listeners.ToArray())
            {
                call(arg0);
            }
        }
    }
}
