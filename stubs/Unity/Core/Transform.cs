// Stand-in for UnityEngine (Unity 6): Transform, the hierarchy with real local and world transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        private static int s_Stamp;

        private Transform m_Parent;
        private readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        private bool m_Dirty = true;
        private int m_StampValue;
        private Matrix4x4 m_LocalToWorld;
        private Matrix4x4 m_WorldToLocal;
        private Quaternion m_Rotation;
        private Vector3 m_LossyScale;

        protected internal Transform()
        {
        }

        internal List<Transform> ChildList => m_Children;

        // Changes whenever this transform's world placement may have changed.
        internal int Stamp
        {
            get
            {
                Refresh();
                return m_StampValue;
            }
        }

        // all: the whole subtree, also the parts already dirty (a new parent can bring colliders into a scene).
        private void MarkDirty(bool all = false)
        {
            if (m_Dirty && !all) return;
            m_Dirty = true;
            Physics.Moved(gameObject);
            foreach (Transform c in m_Children) c.MarkDirty(all);
        }

        private void Refresh()
        {
            if (!m_Dirty) return;
            Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            if (m_Parent == null)
            {
                m_LocalToWorld = local;
                m_Rotation = m_LocalRotation;
                m_LossyScale = m_LocalScale;
            }
            else
            {
                m_Parent.Refresh();
                m_LocalToWorld = m_Parent.m_LocalToWorld * local;
                m_Rotation = m_Parent.m_Rotation * m_LocalRotation;
                m_LossyScale = Vector3.Scale(m_Parent.m_LossyScale, m_LocalScale);
            }
            m_WorldToLocal = m_LocalToWorld.inverse;
            m_StampValue = ++s_Stamp;
            m_Dirty = false;
        }

        // ---- local ----

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set
            {
                m_LocalPosition = value;
                MarkDirty();
            }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set
            {
                m_LocalRotation = Normalized(value);
                MarkDirty();
            }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set
            {
                m_LocalScale = value;
                MarkDirty();
            }
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        private static Quaternion Normalized(Quaternion q)
        {
            float m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-12f) return Quaternion.identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        // ---- world ----

        public Vector3 position
        {
            get
            {
                if (m_Parent == null) return m_LocalPosition;
                return m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            }
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get
            {
                Refresh();
                return m_Rotation;
            }
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        /// <summary>
        /// The product of parent and local scale, component by component, with rotation ignored.
        /// Unity derives lossy scale from the world matrix, so the two differ under a rotated
        /// parent that is not scaled evenly.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Refresh();
                return m_LossyScale;
            }
        }

        internal void SetLossyScale(Vector3 lossy)
        {
            Vector3 p = m_Parent == null ? Vector3.one : m_Parent.lossyScale;
            localScale = new Vector3(Div(lossy.x, p.x), Div(lossy.y, p.y), Div(lossy.z, p.z));
        }

        private static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? 0f : a / b;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Refresh();
                return m_LocalToWorld;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Refresh();
                return m_WorldToLocal;
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Vector3 worldAxis = relativeTo == Space.Self ? TransformDirection(axis) : axis;
            rotation = Quaternion.AngleAxis(angle, worldAxis) * rotation;
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        /// <summary>
        /// Walks a copy of the child list, so reparenting inside the loop doesn't change which
        /// children are visited. Unity's enumerator reads the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make a transform a child of itself or of one of its children.");
                return;
            }
            GameObject go = gameObject;
            bool was = go.activeInHierarchy;
            SetParentInternal(parent, worldPositionStays);
            bool now = go.activeInHierarchy;
            if (was != now) Engine.HierarchyActivity(go, now);
        }

        internal void SetParentInternal(Transform parent, bool worldPositionStays)
        {
            Vector3 wp = default, ws = default;
            Quaternion wr = default;
            if (worldPositionStays)
            {
                wp = position;
                wr = rotation;
                ws = lossyScale;
            }
            GameObject go = gameObject;
            SceneData scene = go.SceneData;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            else scene?.Roots.Remove(go);
            m_Parent = parent;
            if (parent != null)
            {
                parent.m_Children.Add(this);
                go.m_Scene = null;
            }
            else
            {
                go.m_Scene = scene;
                scene?.Roots.Add(go);
            }
            MarkDirty(true);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                SetLossyScale(ws);
            }
        }

        // Detaches the transform for destruction.
        internal void Unlink()
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            else gameObject?.m_Scene?.Roots.Remove(gameObject);
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..")
                {
                    t = t.m_Parent;
                    if (t == null) return null;
                    continue;
                }
                Transform next = null;
                foreach (Transform c in t.m_Children)
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        public int GetSiblingIndex()
        {
            if (m_Parent != null) return m_Parent.m_Children.IndexOf(this);
            return gameObject.m_Scene?.Roots.IndexOf(gameObject) ?? 0;
        }

        public void SetSiblingIndex(int index)
        {
            if (m_Parent != null) Move(m_Parent.m_Children, this, index);
            else if (gameObject.m_Scene != null) Move(gameObject.m_Scene.Roots, gameObject, index);
        }

        private static void Move<T>(List<T> list, T item, int index)
        {
            list.Remove(item);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
        }

        internal void CopyLocalFrom(Transform src)
        {
            m_LocalPosition = src.m_LocalPosition;
            m_LocalRotation = src.m_LocalRotation;
            m_LocalScale = src.m_LocalScale;
            MarkDirty();
            if (this is RectTransform dst && src is RectTransform r)
            {
                dst.anchorMin = r.anchorMin;
                dst.anchorMax = r.anchorMax;
                dst.anchoredPosition = r.anchoredPosition;
                dst.sizeDelta = r.sizeDelta;
                dst.pivot = r.pivot;
            }
        }

        // Puts this transform in the place of another on the same GameObject (Transform to RectTransform).
        internal void TakeOver(Transform old)
        {
            CopyLocalFrom(old);
            m_Parent = old.m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            m_Children.AddRange(old.m_Children);
            foreach (Transform c in m_Children) c.m_Parent = this;
            old.m_Children.Clear();
            old.m_Parent = null;
            MarkDirty(true);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
