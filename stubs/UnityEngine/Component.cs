// Stand-in for UnityEngine (the Unity engine is not on these machines): only what Clans calls.

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

        // Called when the owner's activeInHierarchy turns on (also right after AddComponent on an active object) or off.
        internal virtual void StandInActiveChanged(bool now)
        {
        }

        internal virtual Component StandInCloneFor(GameObject owner)
        {
            Component c = (Component)MemberwiseClone();
            c.StandInNewIdentity();
            c.m_gameObject = owner;
            return c;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            // Destroying a Transform here takes down its whole GameObject, with its components and
            // children. Unity refuses to destroy a Transform, logs an error and leaves the object
            // as it was.
            if (this is Transform && !m_gameObject.m_dying)
            {
                m_gameObject.DestroyNow();
                return;
            }
            m_gameObject.m_components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awake;
        internal bool m_live;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (m_awake && !m_destroyed && m_gameObject.activeInHierarchy)
                {
                    SetLive(value);
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_live;

        private void SetLive(bool live)
        {
            if (live == m_live)
            {
                return;
            }
            m_live = live;
            if (live)
            {
                StandInOnEnable();
            }
            else
            {
                StandInOnDisable();
            }
        }

        internal override void StandInActiveChanged(bool now)
        {
            if (now && !m_awake)
            {
                m_awake = true;
                StandInAwake();
                if (m_destroyed || !m_gameObject.activeInHierarchy)
                {
                    return;
                }
            }
            SetLive(now && m_enabled);
        }

        internal override Component StandInCloneFor(GameObject owner)
        {
            Behaviour b = (Behaviour)base.StandInCloneFor(owner);
            b.m_awake = false;
            b.m_live = false;
            return b;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
            {
                return;
            }
            SetLive(false);
            if (m_awake)
            {
                StandInOnDestroy();
            }
            base.DestroyNow();
        }

        internal virtual void StandInAwake()
        {
        }

        internal virtual void StandInOnEnable()
        {
        }

        internal virtual void StandInOnDisable()
        {
        }

        internal virtual void StandInOnDestroy()
        {
        }
    }
}
