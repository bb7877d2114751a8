// Stand-in for the Unity engine, written for this project: UnityEngine.Object (instance ids, Unity-null, destroy, instantiate, find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int s_NextId;
        internal static readonly object Sync = new object();
        static readonly Dictionary<int, Object> s_Live = new Dictionary<int, Object>();
        int m_InstanceID;
        volatile bool m_Destroyed;
        string m_Name = "";

        public Object() { Register(); }
        void Register()
        {
            m_InstanceID = Interlocked.Increment(ref s_NextId);
            m_Destroyed = false;
            lock (Sync) s_Live[m_InstanceID] = this;
        }

        public int GetInstanceID() => m_InstanceID;
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";
        internal bool IsAlive => !m_Destroyed;
        internal virtual void OnEngineDestroyed() { }
        internal virtual void OnEngineCloned(Object original) { }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            lock (Sync) s_Live.Remove(m_InstanceID);
            try { OnEngineDestroyed(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static List<Object> LiveObjects() { lock (Sync) return new List<Object>(s_Live.Values); }

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null) return b.m_Destroyed;
            if (b is null) return a.m_Destroyed;
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.m_Destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            EnginePlayerLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, and DestroyNow runs for any object. Unity refuses to
        /// destroy an asset through DestroyImmediate unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                case Transform t: Debug.LogError("Destroying the transform component is not allowed. Destroy the GameObject instead."); break;
                case Component c: c.gameObject?.DestroyComponent(c); break;
                default: obj.MarkDestroyed(); break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            SceneRegistry.MoveRoot(go, SceneRegistry.DontDestroyHandle);
        }

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                // MemberwiseClone copies every field, including private and non-serialized ones,
                // and the loop after it only shallow-copies collections. Unity's Instantiate of
                // such an object copies only serialized data, so non-serialized fields start from
                // their defaults there.
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.m_Name = original.m_Name + "(Clone)";
                foreach (var f in InstanceFields(copy.GetType(), typeof(Object))) f.SetValue(copy, ObjectCloner.CopyCollection(f.GetValue(copy), null));
                copy.OnEngineCloned(original);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = ObjectCloner.CloneHierarchy(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            Transform ct = clone.transform;
            if (parent != null)
            {
                clone.AttachAsChildRaw(parent);
                if (position.HasValue) { ct.position = position.Value; ct.rotation = rotation.Value; }
                else if (worldStays) { ct.position = srcGo.transform.position; ct.rotation = srcGo.transform.rotation; }
            }
            else
            {
                clone.AttachToSceneRaw(SceneRegistry.ActiveHandle);
                if (position.HasValue) { ct.localPosition = position.Value; ct.localRotation = rotation.Value; }
            }
            ObjectCloner.FinishClone(clone, map);
            return original is GameObject ? clone : map[original];
        }

        internal static IEnumerable<FieldInfo> InstanceFields(Type type, Type stopAt)
        {
            for (Type t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        // ---- find ----
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindSceneObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => FindSceneObjects(type, findObjectsInactive == FindObjectsInactive.Include, sortMode).ToArray();

        internal static List<Object> FindSceneObjects(Type type, bool includeInactive, FindObjectsSortMode sortMode)
        {
            var result = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (var go in SceneRegistry.AllSceneGameObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) result.Add(go);
                    foreach (var c in go.ComponentList) if (type.IsInstanceOfType(c)) result.Add(c);
                }
            }
            else
            {
                foreach (var o in LiveObjects()) if (type.IsInstanceOfType(o) && !Resources.IsAsset(o)) result.Add(o);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return result;
        }
    }

    internal static class ObjectCloner
    {
        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, detached: true);
            go.CopyStateFrom(src);
            map[src] = go; map[src.transform] = go.transform;
            Transform st = src.transform, dt = go.transform;
            dt.SetLocalRaw(st.localPosition, st.localRotation, st.localScale);
            foreach (var c in src.ComponentList)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponentRaw(copy);
                map[c] = copy;
            }
            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CloneHierarchy(st.GetChild(i).gameObject, map);
                child.AttachAsChildRaw(dt);
            }
            return go;
        }

        internal static void FinishClone(GameObject root, Dictionary<Object, Object> map)
        {
            var pairs = map.Where(p => p.Key is Component && !(p.Key is Transform)).ToList();
            foreach (var p in pairs) CopyFields((Component)p.Key, (Component)p.Value, map);
            foreach (var p in pairs) try { ((Component)p.Value).OnEngineAdded(); } catch (Exception e) { Debug.LogException(e); }
            root.ActivateAfterCreation();
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).SetEnabledRaw(sb.enabled);
            bool script = src is MonoBehaviour;
            Type stop = script ? typeof(MonoBehaviour) : src is Behaviour ? typeof(Behaviour) : typeof(Component);
            foreach (var f in Object.InstanceFields(src.GetType(), stop))
            {
                bool userField = script && f.DeclaringType.Assembly != typeof(Object).Assembly;
                if (userField && !IsSerialized(f)) continue;
                object v = f.GetValue(src);
                f.SetValue(dst, userField ? CopySerialized(v, f.FieldType, map, 0) : CopyCollection(v, map));
            }
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return IsSerializableType(f.FieldType, 0);
        }

        static bool IsSerializableType(Type t, int depth)
        {
            if (depth > 7) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], depth + 1);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsGenericType || t.IsAbstract || t.IsInterface) return false;
            if (t.Namespace == "UnityEngine" && t.IsValueType) return true;
            return t.IsSerializable;
        }

        static object CopySerialized(object v, Type declared, Dictionary<Object, Object> map, int depth)
        {
            // A null class or array value stays null here. Outside SerializeReference, Unity's
            // serializer turns a null serializable class field into a new instance and a null
            // array or list into an empty one.
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            // The runtime type of v is used and declared is never read, so a derived instance in a
            // base-typed field is copied as the derived type. Unity serializes plain fields by
            // their declared type and would drop the derived part.
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopySerialized(arr.GetValue(i), t.GetElementType(), map, depth + 1), i);
                return copy;
            }
            if (v is IList list && t.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in list) copy.Add(CopySerialized(item, t.GetGenericArguments()[0], map, depth + 1));
                return copy;
            }
            if (depth > 7 || t.Namespace == "UnityEngine") return v;
            object inst = t.IsValueType ? v : Activator.CreateInstance(t, true);
            foreach (var f in Object.InstanceFields(t, typeof(object)))
                if (!f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && IsSerializableType(f.FieldType, depth + 1))
                    f.SetValue(inst, CopySerialized(f.GetValue(v), f.FieldType, map, depth + 1));
            return inst;
        }

        internal static object CopyCollection(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map != null && map.TryGetValue(o, out var m) ? m : o;
                case Array arr:
                    var a = (Array)arr.Clone();
                    if (map != null && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                        for (int i = 0; i < a.Length; i++) if (a.GetValue(i) is Object e && map.TryGetValue(e, out var me)) a.SetValue(me, i);
                    return a;
            }
            Type t = v.GetType();
            if (t.IsGenericType)
            {
                Type def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>) || def == typeof(HashSet<>) || def == typeof(Dictionary<,>) || def == typeof(Queue<>))
                {
                    var copy = Activator.CreateInstance(t, v);
                    if (map != null && copy is IList l)
                        for (int i = 0; i < l.Count; i++) if (l[i] is Object e && map.TryGetValue(e, out var me)) l[i] = me;
                    return copy;
                }
            }
            return v;
        }
    }
}
