// Stand-in for the Unity engine, written for this project: the player loop (frame order, pacing, destroy queue) and its public host API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static volatile bool s_QuitRequested;
        static bool s_Quit;
        public static bool QuitRequested { get => s_QuitRequested; set => s_QuitRequested = value; }
        public static void Configure(string persistentDataPath) => Application.Configure(persistentDataPath);
        public static void RunFrame() => EnginePlayerLoop.RunFrame();
        public static void RunSeconds(double seconds)
        {
            double end = Time.Realtime + seconds;
            do EnginePlayerLoop.RunFrame(); while (Time.Realtime < end && !s_QuitRequested);
        }
        public static void Quit()
        {
            if (s_Quit) return;
            s_Quit = true;
            s_QuitRequested = true;
            foreach (var mb in EnginePlayerLoop.Snapshot())
                if (mb.IsAlive && mb.isActiveAndEnabled) mb.Send(mb.Messages.OnApplicationQuit);
            SceneRegistry.UnloadAllNow();
            EnginePlayerLoop.FlushDestroys();
            EngineHooks.Quit();
        }
    }

    internal static class EnginePlayerLoop
    {
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> s_Destroys = new List<(Object, double)>();
        static double s_LastFrameStart = -1;
        static Thread s_MainThread;
        internal static bool IsMainThread => s_MainThread == null || Thread.CurrentThread == s_MainThread;
        /// <summary>
        /// Frames are paced to a fixed 60 per second of real time, whereas Unity's frame rate
        /// follows vSync and Application.targetFrameRate.
        /// </summary>
        const double FrameSeconds = 1.0 / 60.0;

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            mb.ExecutionOrder = mb.Messages.ExecutionOrder;
            int i = s_Behaviours.Count;
            while (i > 0 && s_Behaviours[i - 1].ExecutionOrder > mb.ExecutionOrder) i--;
            s_Behaviours.Insert(i, mb);
        }
        internal static void UnregisterBehaviour(MonoBehaviour mb) => s_Behaviours.Remove(mb);
        internal static MonoBehaviour[] Snapshot() => s_Behaviours.ToArray();
        internal static void AddCoroutine(Coroutine c) => s_Coroutines.Add(c);

        internal static void QueueDestroy(Object obj, float delay)
        {
            lock (s_Destroys) s_Destroys.Add((obj, delay > 0f ? Time.timeAsDouble + delay : double.NegativeInfinity));
        }

        internal static void FlushDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                List<Object> due;
                lock (s_Destroys)
                {
                    due = s_Destroys.Where(d => d.at <= Time.timeAsDouble).Select(d => d.obj).ToList();
                    s_Destroys.RemoveAll(d => d.at <= Time.timeAsDouble || !d.obj.IsAlive);
                }
                if (due.Count == 0) return;
                foreach (var o in due) Object.DestroyNow(o);
            }
        }

        static void Pace()
        {
            double now = Time.Realtime;
            if (s_LastFrameStart >= 0)
            {
                double target = s_LastFrameStart + FrameSeconds;
                if (now < target)
                {
                    double wait = target - now;
                    if (wait > 0.002) Thread.Sleep(TimeSpan.FromSeconds(wait - 0.001));
                    while (Time.Realtime < target) Thread.SpinWait(50);
                    now = target;
                }
                else if (now - target > 0.25) now = Time.Realtime;
                else now = target;
            }
            s_LastFrameStart = now;
        }

        internal static void RunFrame()
        {
            s_MainThread ??= Thread.CurrentThread;
            Pace();
            Time.AdvanceFrame();
            EngineHooks.FrameStart();
            SceneRegistry.ProcessUnloads();
            var behaviours = Snapshot();
            foreach (var mb in behaviours)
                if (!mb.Started && mb.IsAlive && mb.isActiveAndEnabled && mb.Awoken) { mb.Started = true; mb.Send(mb.Messages.Start); }
            // The frame has no FixedUpdate step, unlike Unity, which runs FixedUpdate and physics
            // before Update.
            foreach (var mb in behaviours)
                if (mb.Started && mb.IsAlive && mb.isActiveAndEnabled) mb.Send(mb.Messages.Update);
            RunCoroutines(false);
            foreach (var mb in behaviours)
                if (mb.Started && mb.IsAlive && mb.isActiveAndEnabled) mb.Send(mb.Messages.LateUpdate);
            EngineHooks.FrameAfterUpdate();
            EngineHooks.GuiPass(InvokeAllOnGUI);
            RunCoroutines(true);
            EngineHooks.FrameEnd();
            // A destroy with no delay waits until here, after the GUI pass and the end-of-frame
            // coroutines, whereas Unity destroys such objects after the Update loop and before
            // rendering.
            FlushDestroys();
        }

        static void InvokeAllOnGUI()
        {
            foreach (var mb in Snapshot())
                if (mb.Messages.OnGUI != null && mb.IsAlive && mb.isActiveAndEnabled) mb.Send(mb.Messages.OnGUI);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            s_Coroutines.RemoveAll(c => c.Done);
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.Done) continue;
                if (!c.Owner.IsAlive) { c.Stop(); continue; }
                if (c.Ready(endOfFrame)) c.Step();
            }
        }
    }
}
