namespace RepoReplay;

using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

/// <summary>
/// Encodes captured RGBA32 pixels (engine row order, bottom row first) into PNG files on a
/// background thread, in queue order, and hands each result to its callback on that thread.
/// </summary>
internal sealed class ReplayPngQueue : IDisposable
{
    private sealed class Job { public byte[] Pixels; public int Width, Height; public Action<byte[]> Done; }

    private readonly object gate = new object();
    private readonly Queue<Job> queue = new Queue<Job>();
    private int pending;
    private bool running;
    private bool disposed;
    private Exception failure;

    /// <summary>
    /// Images queued or being encoded whose callback has not returned yet.
    /// </summary>
    internal int Pending { get { lock (gate) return pending; } }

    internal void Enqueue(byte[] rgba32, int width, int height, Action<byte[]> done)
    {
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(ReplayPngQueue));
            ThrowIfFailed();
            queue.Enqueue(new Job { Pixels = rgba32, Width = width, Height = height, Done = done });
            pending++;
            // The worker thread lives only while there is work, so an undisposed queue leaves
            // nothing running behind.
            if (!running)
            {
                running = true;
                new Thread(Work) { IsBackground = true, Name = "RepoReplay PNG encoder" }.Start();
            }
        }
    }

    private void Work()
    {
        while (true)
        {
            Job job;
            lock (gate)
            {
                if (disposed || queue.Count == 0) { running = false; Monitor.PulseAll(gate); return; }
                job = queue.Dequeue();
            }
            try
            {
                var png = ImageConversion.EncodeArrayToPNG(job.Pixels, GraphicsFormat.R8G8B8A8_UNorm, (uint)job.Width, (uint)job.Height);
                bool dropped; lock (gate) dropped = disposed;
                if (!dropped) job.Done(png);
            }
            catch (Exception ex)
            {
                // The first failure is kept. Queued images are dropped, because the archive cannot
                // be completed once one of its textures is missing.
                lock (gate)
                {
                    if (failure == null) failure = ex;
                    pending -= queue.Count;
                    queue.Clear();
                }
            }
            finally
            {
                lock (gate) { pending--; Monitor.PulseAll(gate); }
            }
        }
    }

    /// <summary>
    /// Rethrows the first encoding or callback failure with its original type and stack.
    /// </summary>
    internal void ThrowIfFailed()
    {
        Exception stored;
        lock (gate) stored = failure;
        if (stored != null) ExceptionDispatchInfo.Capture(stored).Throw();
    }

    /// <summary>
    /// Blocks until every queued image has been encoded and its callback has returned. It needs no
    /// main thread, so a thread-pool thread may call it.
    /// </summary>
    internal void Finish()
    {
        bool dropped;
        lock (gate)
        {
            while (pending > 0 && !disposed) Monitor.Wait(gate);
            dropped = disposed;
        }
        ThrowIfFailed();
        if (dropped) throw new ObjectDisposedException(nameof(ReplayPngQueue));
    }

    /// <summary>
    /// Drops queued images. An image being encoded finishes, but its callback is not called.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            pending -= queue.Count;
            queue.Clear();
            Monitor.PulseAll(gate);
        }
    }
}
