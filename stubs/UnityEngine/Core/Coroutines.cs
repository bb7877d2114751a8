// Stand-in for the Unity engine, written for this project: coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() => m_WaitUntil = -1f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum WaitKind { NextFrame, EndOfFrame, Coroutine, Operation }
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool Done;
        internal WaitKind Kind;
        internal int ReadyFrame;
        internal AsyncOperation Operation;
        readonly List<Coroutine> m_Waiters = new List<Coroutine>();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Root = routine; m_Stack.Push(routine); }

        internal bool Ready(bool endOfFrame)
        {
            if (Done) return false;
            switch (Kind)
            {
                case WaitKind.EndOfFrame: return endOfFrame;
                case WaitKind.NextFrame: return !endOfFrame && Time.frameCount >= ReadyFrame;
                case WaitKind.Operation: return !endOfFrame && (Operation == null || Operation.isDone);
                default: return false;
            }
        }

        internal void Step()
        {
            while (!Done)
            {
                if (m_Stack.Count == 0) { Finish(); return; }
                IEnumerator e = m_Stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, Owner); Stop(); return; }
                if (!more) { m_Stack.Pop(); if (!ReferenceEquals(e, Root)) (e as IDisposable)?.Dispose(); continue; }
                object y = e.Current;
                switch (y)
                {
                    case IEnumerator nested: m_Stack.Push(nested); continue;
                    case WaitForEndOfFrame _: Kind = WaitKind.EndOfFrame; return;
                    case Coroutine c when c != this:
                        if (c.Done) break;
                        Kind = WaitKind.Coroutine; c.m_Waiters.Add(this); return;
                    case AsyncOperation op: Kind = WaitKind.Operation; Operation = op; return;
                }
                Kind = WaitKind.NextFrame; ReadyFrame = Time.frameCount + 1;
                return;
            }
        }

        void Finish()
        {
            if (Done) return;
            Done = true;
            Owner.Coroutines.Remove(this);
            foreach (var w in m_Waiters.ToArray()) if (!w.Done && w.Owner.IsAlive) w.Step();
            m_Waiters.Clear();
        }

        internal void Stop()
        {
            if (Done) return;
            while (m_Stack.Count > 0)
            {
                try { (m_Stack.Pop() as IDisposable)?.Dispose(); } catch (Exception ex) { Debug.LogException(ex, Owner); }
            }
            Done = true;
            Owner.Coroutines.Remove(this);
            m_Waiters.Clear();
        }
    }
}
