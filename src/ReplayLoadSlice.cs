/*
 * Supplies coroutine time slices and a per-thread context that carries cancellation and progress
 * reporting for recording loads.
 */
using System.Diagnostics;
using System.Threading;

namespace RepoReplay;

/// <summary>Bounded coroutine work slices for recording load synchronization.</summary>
internal sealed class ReplayLoadSlice
{
    private long start = Stopwatch.GetTimestamp();
    /// <summary>
    /// Expires once 8 ms have passed since construction or the last Reset.
    /// </summary>
    internal bool Expired => (Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency >= .008;
    internal void Reset() => start = Stopwatch.GetTimestamp();
}

public sealed class ReplayLoadContext
{
    /// <summary>
    /// Each thread has its own Current; when it is null, Check does nothing.
    /// </summary>
    [ThreadStatic] public static ReplayLoadContext Current;
    public readonly CancellationToken Token;
    public readonly Action<float> Progress;
    public ReplayLoadContext(CancellationToken token, Action<float> progress) { Token = token; Progress = progress; }
    /// <summary>
    /// Cancellation is checked before reporting, and progress is clamped, so 1.3 is reported as 1.
    /// </summary>
    public void Report(float progress) { Token.ThrowIfCancellationRequested(); Progress?.Invoke(Math.Max(0, Math.Min(1, progress))); }
    public static void Check() { ReplayLoadContext c = Current; if (c is not null) c.Token.ThrowIfCancellationRequested(); }
}
