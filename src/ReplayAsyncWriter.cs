/*
 * Moves replay writing off the caller's thread: AddEntity and WriteFrame enqueue closures under
 * one lock, and a below-normal-priority background thread runs them in order against a single
 * ReplayWriter. Frames are dropped and counted once 64 actions are pending, but entities are never
 * dropped. The first exception from a queued action stops the worker, clears the queue and makes
 * later calls throw. Complete or Dispose stops intake, waits for the queue to drain, then
 * completes or disposes the writer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RepoReplay;

internal sealed class ReplayAsyncWriter : IDisposable
{
    private readonly ReplayWriter writer;
    private readonly Queue<Action> queue = new();
    private readonly object gate = new();
    private readonly Thread thread;
    private Exception failure;
    private bool stopping;
    private bool disposed;
    internal int DroppedFrames { get; private set; }
    internal ReplayAsyncWriter(string path, ReplayHeader header)
    {
        writer = new ReplayWriter(path, header);
        thread = new Thread(Work) { IsBackground = true, Name = "Replay frames", Priority = ThreadPriority.BelowNormal };
        thread.Start();
    }
    internal void AddEntity(EntityDefinition value)
    {
        lock (gate)
        {
            Check();
            queue.Enqueue(() => writer.AddEntity(value));
            Monitor.Pulse(gate);
        }
    }
    internal bool WriteFrame(ReplayFrame value)
    {
        lock (gate)
        {
            Check();
            // The limit counts all pending actions, entities included. For example, with 64 queued
            // the frame is rejected and DroppedFrames rises, while AddEntity would still enqueue.
            if (queue.Count >= 64)
            {
                DroppedFrames++;
                return false;
            }
            queue.Enqueue(() => writer.WriteFrame(value));
            Monitor.Pulse(gate);
            return true;
        }
    }
    private void Check()
    {
        if (failure != null) throw new InvalidOperationException("Replay writer failed", failure);
        if (stopping) throw new ObjectDisposedException(nameof(ReplayAsyncWriter));
    }
    private void Work()
    {
        try
        {
            while (true)
            {
                Action work;
                lock (gate)
                {
                    while (queue.Count == 0 && !stopping) Monitor.Wait(gate);
                    // An empty queue here means stopping was set, so remaining work is drained
                    // before the thread exits.
                    if (queue.Count == 0) return;
                    work = queue.Dequeue();
                }
                work();
            }
        }
        catch (Exception e)
        {
            lock (gate)
            {
                failure = e;
                queue.Clear();
            }
        }
    }
    internal void Complete()
    {
        Finish();
        // A ReplayLimitException is tolerated, so the writer is still completed with whatever was
        // written before it.
        if (failure != null && failure is not ReplayLimitException)
            throw new InvalidOperationException("Replay writer failed", failure);
        writer.Complete();
    }
    private void Finish()
    {
        lock (gate)
        {
            stopping = true;
            Monitor.PulseAll(gate);
        }
        thread.Join();
    }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Finish();
        writer.Dispose();
    }
}
