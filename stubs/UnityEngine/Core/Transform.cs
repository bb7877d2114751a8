// Stand-in for the Unity engine, written for this project: Transform (hierarchy, local/world maths, matrices, hasChanged).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{

    public class Transform : Component, IEnumerable
    {
        internal Transform ParentRaw;
        internal readonly List<Transform> ChildrenRaw = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;
        bool m_HasChanged = true;

        internal Transform() { }
        public bool hasChanged { get => m_HasChanged; set => m_HasChanged = value; }
        void Changed()
        {
            m_HasChanged = true;
            for (int i = 0; i < ChildrenRaw.Count; i++) ChildrenRaw[i].Changed();
        }
        internal void SetLocalRaw(Vector3 p, Quaternion r, Vector3 s) { m_LocalPosition = p; m_LocalRotation = r; m_LocalScale = s; }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; Changed(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); Changed(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; Changed(); } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => ParentRaw == null ? m_LocalPosition : ParentRaw.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set { m_LocalPosition = ParentRaw == null ? value : ParentRaw.worldToLocalMatrix.MultiplyPoint3x4(value); Changed(); }
        }
        public Quaternion rotation
        {
            get { Quaternion q = m_LocalRotation; for (Transform p = ParentRaw; p != null; p = p.ParentRaw) q = p.m_LocalRotation * q; return q; }
            set { m_LocalRotation = Quaternion.Normalize(ParentRaw == null ? value : Quaternion.Inverse(ParentRaw.rotation) * value); Changed(); }
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => ParentRaw == null ? m_LocalScale : localToWorldMatrix.lossyScale;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return ParentRaw == null ? m : ParentRaw.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward => rotation * Vector3.forward;
        /// <summary>
        /// Unity's Transform also has an up direction, lets forward, right and up be set, and
        /// offers Translate and Rotate; this stub has only these two read-only direction
        /// properties.
        /// </summary>
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }
        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation) { localPosition = m_LocalPosition; localRotation = m_LocalRotation; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent { get => ParentRaw; set => SetParent(value, true); }
        public int childCount => ChildrenRaw.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= ChildrenRaw.Count) throw new UnityException("Transform child out of bounds");
            return ChildrenRaw[index];
        }
        public IEnumerator GetEnumerator() => new List<Transform>(ChildrenRaw).GetEnumerator();
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.ParentRaw) if (t == parent) return true; return false; }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.ChildrenRaw) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null;
            if (ReferenceEquals(p, ParentRaw)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot set the parent of the GameObject '" + name + "' to one of its children."); return; }
            GameObject go = gameObject;
            Vector3 wp = default, ws = default; Quaternion wr = default;
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            bool wasActive = go.activeInHierarchy;
            int oldScene = go.SceneHandle;
            if (ParentRaw != null) ParentRaw.ChildrenRaw.Remove(this);
            else SceneManagement.SceneRegistry.Get(oldScene)?.Roots.Remove(go);
            ParentRaw = null;
            if (p != null) go.AttachAsChildRaw(p);
            else go.AttachToSceneRaw(oldScene);
            if (worldPositionStays)
            {
                if (p == null) { m_LocalPosition = wp; m_LocalRotation = wr; m_LocalScale = ws; }
                else
                {
                    m_LocalPosition = p.worldToLocalMatrix.MultiplyPoint3x4(wp);
                    m_LocalRotation = Quaternion.Normalize(Quaternion.Inverse(p.rotation) * wr);
                    Vector3 ps = p.lossyScale;
                    m_LocalScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
                }
            }
            Changed();
            bool isActive = go.activeInHierarchy;
            if (wasActive != isActive) go.PropagateActivation(isActive);
        }

        List<Transform> Siblings => ParentRaw != null ? ParentRaw.ChildrenRaw : SiblingRootsAsTransforms();
        List<Transform> SiblingRootsAsTransforms()
        {
            var roots = SceneManagement.SceneRegistry.Get(gameObject.SceneHandle)?.Roots;
            var list = new List<Transform>();
            if (roots != null) foreach (var g in roots) list.Add(g.transform);
            return list;
        }
        public int GetSiblingIndex() => Siblings.IndexOf(this);
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
}
