// Stand-in for the Unity engine, written for this project: scenes (Scene, SceneHandle, SceneManager, AsyncOperation, UnityAction).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        bool m_Done;
        /// <summary>
        /// Only isDone exists on this stub; Unity's AsyncOperation also has progress, priority,
        /// allowSceneActivation and a completed event, and none of them is offered here.
        /// </summary>
        public bool isDone => m_Done;
        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly int m_Value;
        SceneHandle(int value) { m_Value = value; }
        public static implicit operator SceneHandle(int value) => new SceneHandle(value);
        public static implicit operator int(SceneHandle handle) => handle.m_Value;
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.m_Value == b.m_Value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.m_Value != b.m_Value;
        public bool Equals(SceneHandle other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is SceneHandle h && h.m_Value == m_Value;
        public override int GetHashCode() => m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        SceneData Data => SceneRegistry.Get(m_Handle);
        public SceneHandle handle => m_Handle;
        public bool IsValid() => Data != null;
        public string name { get => Data?.Name; set { if (Data != null) Data.Name = value; } }
        public bool isLoaded => Data != null && Data.Loaded;
        public GameObject[] GetRootGameObjects()
        {
            if (Data == null) throw new ArgumentException("The scene is invalid.");
            return Data.Roots.Where(g => g.IsAlive).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    internal sealed class SceneData
    {
        internal int Handle;
        internal string Name;
        internal bool Loaded = true, Unloading;
        internal readonly List<GameObject> Roots = new List<GameObject>();
    }

    internal static class SceneRegistry
    {
        static readonly object s_Lock = new object();
        static readonly List<SceneData> s_Scenes = new List<SceneData>();
        static int s_NextHandle;
        internal static int ActiveHandle, DontDestroyHandle;
        static readonly List<(SceneData scene, AsyncOperation op)> s_PendingUnloads = new List<(SceneData, AsyncOperation)>();

        static SceneRegistry()
        {
            DontDestroyHandle = Create("DontDestroyOnLoad").Handle;
            ActiveHandle = Create("Untitled").Handle;
        }
        internal static SceneData Create(string name)
        {
            var d = new SceneData { Handle = Interlocked(), Name = name };
            lock (s_Lock) s_Scenes.Add(d);
            return d;
        }
        static int Interlocked() => System.Threading.Interlocked.Increment(ref s_NextHandle) * 2 + 100;
        internal static SceneData Get(int handle)
        {
            if (handle == 0) return null;
            lock (s_Lock) foreach (var s in s_Scenes) if (s.Handle == handle) return s;
            return null;
        }
        internal static List<SceneData> Loaded(bool includeDontDestroy)
        {
            lock (s_Lock) return s_Scenes.Where(s => includeDontDestroy || s.Handle != DontDestroyHandle).ToList();
        }
        internal static IEnumerable<GameObject> AllSceneGameObjects()
        {
            foreach (var s in Loaded(true))
                foreach (var root in s.Roots.ToArray())
                    if (root.IsAlive)
                        foreach (var go in root.SubtreePreOrder()) yield return go;
        }
        internal static void MoveRoot(GameObject go, int handle)
        {
            if (go.SceneHandle == handle) return;
            Get(go.SceneHandle)?.Roots.Remove(go);
            go.AttachToSceneRaw(handle);
        }
        internal static AsyncOperation QueueUnload(SceneData d)
        {
            var op = new AsyncOperation();
            lock (s_Lock) s_PendingUnloads.Add((d, op));
            d.Unloading = true;
            return op;
        }
        internal static void ProcessUnloads()
        {
            List<(SceneData scene, AsyncOperation op)> work;
            lock (s_Lock) { work = s_PendingUnloads.ToList(); s_PendingUnloads.Clear(); }
            foreach (var (d, op) in work)
            {
                foreach (var root in d.Roots.ToArray()) Object.DestroyNow(root);
                var scene = new Scene(d.Handle);
                lock (s_Lock) s_Scenes.Remove(d);
                d.Loaded = false;
                if (ActiveHandle == d.Handle) ActiveHandle = Loaded(false).FirstOrDefault()?.Handle ?? 0;
                SceneManager.RaiseUnloaded(scene);
                op.Complete();
            }
        }
        internal static void UnloadAllNow()
        {
            foreach (var d in Loaded(true)) foreach (var root in d.Roots.ToArray()) Object.DestroyNow(root);
        }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene> sceneUnloaded;
        public static Scene GetActiveScene() => new Scene(SceneRegistry.ActiveHandle);
        public static bool SetActiveScene(Scene scene)
        {
            var d = SceneRegistry.Get(scene.handle);
            if (d == null || d.Unloading || d.Handle == SceneRegistry.DontDestroyHandle) throw new ArgumentException("SceneManager.SetActiveScene failed; scene '" + scene.name + "' is not loaded and therefore cannot be set active");
            // Unity raises SceneManager.activeSceneChanged when the active scene changes; this
            // stub has no such event and only swaps the stored handle.
            SceneRegistry.ActiveHandle = d.Handle;
            return true;
        }
        public static Scene CreateScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) throw new ArgumentException("sceneName is empty");
            if (SceneRegistry.Loaded(true).Any(s => s.Name == sceneName)) throw new ArgumentException("A scene named '" + sceneName + "' already exists.");
            var scene = new Scene(SceneRegistry.Create(sceneName).Handle);
            return scene;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("gameObject is null");
            var d = SceneRegistry.Get(scene.handle);
            if (d == null || d.Unloading) throw new ArgumentException("Scene to move to is invalid or not loaded.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            SceneRegistry.MoveRoot(go, d.Handle);
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var d = SceneRegistry.Get(scene.handle);
            if (d == null || d.Unloading || d.Handle == SceneRegistry.DontDestroyHandle) return null;
            return SceneRegistry.QueueUnload(d);
        }
        internal static void RaiseUnloaded(Scene scene) { try { sceneUnloaded?.Invoke(scene); } catch (Exception e) { Debug.LogException(e); } }
    }
}
