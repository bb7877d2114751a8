// Stand-in for the Unity engine, written for this project: GameObject (activation, layers, tags, components, scenes).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        readonly Transform m_Transform;
        bool m_ActiveSelf = true;
        int m_Layer;
        string m_Tag = "Untagged";
        internal int SceneHandle;

        public GameObject(string name) : this(name, detached: true) { AttachToSceneRaw(SceneRegistry.ActiveHandle); }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool detached)
        {
            this.name = name;
            m_Transform = new Transform();
            AttachComponentRaw(m_Transform);
        }

        public Transform transform => m_Transform;
        public Scene scene => new Scene(SceneHandle);
        public int layer { get => m_Layer; set { if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; } m_Layer = value; } }
        /// <summary>
        /// This stub stores any non-empty string as the tag and turns null or empty into
        /// "Untagged", whereas Unity rejects a tag that is not defined in the project with an
        /// error.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (!IsAlive || SceneHandle == 0) return false;
                for (Transform t = m_Transform; t != null; t = t.ParentRaw) if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed object this stub returns silently, whereas Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (m_ActiveSelf == value || !IsAlive) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after) PropagateActivation(after);
        }

        internal void PropagateActivation(bool nowActive)
        {
            foreach (var go in SubtreePreOrder().ToList())
            {
                if (!go.IsAlive || (nowActive && !go.activeInHierarchy)) continue;
                foreach (var c in go.ComponentList.ToArray())
                    if (c is Behaviour b && c.IsAlive) { if (nowActive) b.HierarchyActivated(); else b.HierarchyDeactivated(); }
            }
        }

        internal IEnumerable<GameObject> SubtreePreOrder()
        {
            var stack = new Stack<Transform>();
            stack.Push(m_Transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                yield return t.gameObject;
                for (int i = t.ChildrenRaw.Count - 1; i >= 0; i--) stack.Push(t.ChildrenRaw[i]);
            }
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (!IsAlive) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (componentType == typeof(Transform)) return null;
            // Unlike Unity, this stub ignores the RequireComponent and DisallowMultipleComponent
            // attributes, so it adds no required components and never refuses a duplicate.
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponentRaw(c);
            try { c.OnEngineAdded(); } catch (Exception e) { Debug.LogException(e); }
            if (c is Behaviour b && activeInHierarchy) b.HierarchyActivated();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in ComponentList) if (c is T t && c.IsAlive) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in ComponentList) if (type.IsInstanceOfType(c) && c.IsAlive) return c; return null; }
        public T[] GetComponents<T>() => ComponentList.Where(c => c.IsAlive).OfType<T>().ToArray();

        internal IEnumerable<Component> ChildComponents(Type type, bool includeInactive)
        {
            foreach (var go in SubtreePreOrder())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.ComponentList) if (c.IsAlive && type.IsInstanceOfType(c)) yield return c;
            }
        }
        internal IEnumerable<Component> ParentComponents(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.ParentRaw)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.ComponentList) if (c.IsAlive && type.IsInstanceOfType(c)) yield return c;
            }
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => ChildComponents(typeof(T), includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive) => ChildComponents(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ChildComponents(typeof(T), includeInactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => ChildComponents(type, includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => ParentComponents(typeof(T), includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => ParentComponents(type, includeInactive).FirstOrDefault();


        // ---- engine internals ----
        internal void AttachComponentRaw(Component c)
        {
            c.GameObjectRaw = this;
            ComponentList.Add(c);
            if (c is MonoBehaviour mb) EnginePlayerLoop.RegisterBehaviour(mb);
        }
        internal void CopyStateFrom(GameObject src)
        {
            m_ActiveSelf = src.m_ActiveSelf; m_Layer = src.m_Layer; m_Tag = src.m_Tag;
        }
        internal void AttachToSceneRaw(int handle)
        {
            SetSceneRecursive(handle);
            SceneRegistry.Get(handle)?.Roots.Add(this);
        }
        internal void AttachAsChildRaw(Transform parent)
        {
            m_Transform.ParentRaw = parent;
            parent.ChildrenRaw.Add(m_Transform);
            SetSceneRecursive(parent.gameObject.SceneHandle);
        }
        internal void SetSceneRecursive(int handle) { foreach (var go in SubtreePreOrder()) go.SceneHandle = handle; }
        internal void ActivateAfterCreation() { if (activeInHierarchy) PropagateActivation(true); }

        internal void DestroyComponent(Component c)
        {
            if (!c.IsAlive) return;
            if (c is Behaviour b) b.ComponentDestroyed();
            ComponentList.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyHierarchy()
        {
            if (!IsAlive) return;
            var all = SubtreePreOrder().ToList();
            if (activeInHierarchy)
                foreach (var go in all)
                    if (go.activeInHierarchy)
                        foreach (var c in go.ComponentList.ToArray()) if (c is Behaviour b && c.IsAlive) b.HierarchyDeactivated();
            foreach (var go in all)
                foreach (var c in go.ComponentList.ToArray())
                    if (c.IsAlive) { if (c is Behaviour b) b.ComponentDestroyed(); c.MarkDestroyed(); }
            Transform parent = m_Transform.ParentRaw;
            if (parent != null) parent.ChildrenRaw.Remove(m_Transform);
            else SceneRegistry.Get(SceneHandle)?.Roots.Remove(this);
            m_Transform.ParentRaw = null;
            foreach (var go in all) go.MarkDestroyed();
        }

        internal void MakeAsset()
        {
            if (SceneHandle == 0) return;
            bool wasActive = activeInHierarchy;
            if (m_Transform.ParentRaw != null) { m_Transform.ParentRaw.ChildrenRaw.Remove(m_Transform); m_Transform.ParentRaw = null; }
            else SceneRegistry.Get(SceneHandle)?.Roots.Remove(this);
            if (wasActive) PropagateActivation(false);
            SetSceneRecursive(0);
        }
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
}
