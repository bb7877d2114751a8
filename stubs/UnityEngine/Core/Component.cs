// Stand-in for the Unity engine, written for this project: Component, Behaviour, MonoBehaviour (messages, coroutines) and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject GameObjectRaw;
        public GameObject gameObject => GameObjectRaw;
        public Transform transform => GameObjectRaw?.transform;
        public string tag { get => GameObjectRaw.tag; set => GameObjectRaw.tag = value; }
        internal override string GetName() => GameObjectRaw != null ? GameObjectRaw.name : base.GetName();
        internal override void SetName(string value) { if (GameObjectRaw != null) GameObjectRaw.name = value; else base.SetName(value); }
        internal virtual void OnEngineAdded() { }

        public T GetComponent<T>() => GameObjectRaw.GetComponent<T>();
        public Component GetComponent(Type type) => GameObjectRaw.GetComponent(type);
        public T[] GetComponents<T>() => GameObjectRaw.GetComponents<T>();
        public T GetComponentInChildren<T>() => GameObjectRaw.GetComponentInChildren<T>(false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => GameObjectRaw.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GameObjectRaw.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => GameObjectRaw.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => GameObjectRaw.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => GameObjectRaw.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => GameObjectRaw.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool EnableCalled;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!IsAlive || GameObjectRaw == null || !GameObjectRaw.activeInHierarchy || !IsAwake) return;
                if (value) CallEnable(); else CallDisable();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && IsAlive && GameObjectRaw != null && GameObjectRaw.activeInHierarchy;
        internal void SetEnabledRaw(bool value) => m_Enabled = value;
        internal virtual bool IsAwake => true;
        internal virtual void HierarchyActivated() { if (m_Enabled) CallEnable(); }
        internal virtual void HierarchyDeactivated() => CallDisable();
        internal virtual void ComponentDestroyed() => CallDisable();
        internal void CallEnable() { if (EnableCalled) return; EnableCalled = true; OnEngineEnabled(); }
        internal void CallDisable() { if (!EnableCalled) return; EnableCalled = false; OnEngineDisabled(); }
        internal virtual void OnEngineEnabled() { }
        internal virtual void OnEngineDisabled() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        internal int ExecutionOrder;
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();
        MessageCache m_Messages;
        internal MessageCache Messages => m_Messages ??= MessageCache.For(GetType());

        internal override bool IsAwake => Awoken;
        internal override void HierarchyActivated()
        {
            if (!Awoken)
            {
                Awoken = true;
                Send(Messages.Awake);
                if (!IsAlive || GameObjectRaw == null || !GameObjectRaw.activeInHierarchy) return;
            }
            if (enabled) CallEnable();
        }
        internal override void HierarchyDeactivated() { CallDisable(); StopAllCoroutines(); }
        internal override void ComponentDestroyed()
        {
            CallDisable();
            StopAllCoroutines();
            if (Awoken) Send(Messages.OnDestroy);
            EnginePlayerLoop.UnregisterBehaviour(this);
        }
        internal override void OnEngineEnabled() => Send(Messages.OnEnable);
        internal override void OnEngineDisabled() => Send(Messages.OnDisable);

        internal void Send(MethodInfo method)
        {
            if (method == null) return;
            try
            {
                object r = method.Invoke(this, null);
                // A message method that returns an IEnumerator is started as a coroutine here, so
                // in this stub an IEnumerator Awake runs as a coroutine, unlike Unity, where Awake
                // cannot act as one.
                if (r is IEnumerator routine && IsAlive) StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
            catch (Exception e) { Debug.LogException(e, this); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!IsAlive || GameObjectRaw == null || !GameObjectRaw.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            Coroutines.Add(c);
            EnginePlayerLoop.AddCoroutine(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in Coroutines.ToArray()) c.Stop(); }
    }

    internal sealed class MessageCache
    {
        static readonly Dictionary<Type, MessageCache> s_Cache = new Dictionary<Type, MessageCache>();
        internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
        internal int ExecutionOrder;
        internal static MessageCache For(Type t)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(t, out var m)) return m;
                m = new MessageCache
                {
                    Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"), Update = Find(t, "Update"),
                    LateUpdate = Find(t, "LateUpdate"), OnGUI = Find(t, "OnGUI"), OnDisable = Find(t, "OnDisable"),
                    OnDestroy = Find(t, "OnDestroy"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
                    ExecutionOrder = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                };
                s_Cache[t] = m;
                return m;
            }
        }
        internal static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            }
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
