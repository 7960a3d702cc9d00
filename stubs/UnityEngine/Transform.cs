// Stand-in for UnityEngine (the Unity engine is not on these machines): only what Clans calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Transform parent => m_parent;

        public int childCount => m_children.Count;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix => m_parent == null
            ? Matrix4x4.TRS(localPosition, localRotation, localScale)
            : m_parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix => m_parent == null
            ? Matrix4x4.InverseTRS(localPosition, localRotation, localScale)
            : Matrix4x4.InverseTRS(localPosition, localRotation, localScale) * m_parent.worldToLocalMatrix;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p, bool worldPositionStays) => SetParent(p, worldPositionStays, true);

        internal void SetParent(Transform p, bool worldPositionStays, bool propagate)
        {
            if (p == m_parent)
            {
                return;
            }
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            StandInDetach();
            if (p != null)
            {
                StandInAttach(p);
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = m_parent == null ? Vector3.one : m_parent.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (propagate && was != gameObject.activeInHierarchy)
            {
                gameObject.StandInPropagateActive(!was);
            }
        }

        internal void StandInDetach()
        {
            m_parent?.m_children.Remove(this);
            m_parent = null;
        }

        internal void StandInAttach(Transform p)
        {
            m_parent = p;
            p.m_children.Add(this);
        }

        internal override Component StandInCloneFor(GameObject owner)
        {
            Transform t = (Transform)base.StandInCloneFor(owner);
            t.m_parent = null;
            t.m_children = new List<Transform>();
            return t;
        }

        // A RectTransform added to an object replaces its Transform and keeps its place in the hierarchy.
        internal void StandInTakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            Transform p = old.m_parent;
            if (p != null)
            {
                p.m_children[p.m_children.IndexOf(old)] = this;
                m_parent = p;
            }
            m_children = old.m_children;
            foreach (Transform child in m_children)
            {
                child.m_parent = this;
            }
            old.m_children = new List<Transform>();
            old.m_parent = null;
            old.m_destroyed = true;
        }

        public Transform GetChild(int index) => m_children[index];

        // "a/b" walks down by child names.
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == p)
                {
                    return true;
                }
            }
            return false;
        }

        public void SetAsLastSibling()
        {
            // This does nothing for a root transform, because roots keep no order here; Unity also
            // reorders root objects within the scene.
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
                m_parent.m_children.Add(this);
            }
        }
    }
}
