/*
 * Queues audio blocks from callback threads into a fixed ring and has one background thread write
 * them into 16-bit PCM WAV files, one per Sink. Push copies each block into a preallocated slot
 * under the lock. Work takes blocks out in order and passes them to Write, which places each block
 * at a frame position derived from its end timestamp relative to the origin ticks. Write fills
 * gaps with zeros and either skips or mixes overlapping frames. Each file is written as
 * ".partial"; when the worker exits it rewrites every header with the final length and renames
 * error-free files to their real path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace RepoReplay;

/// <summary>
/// Bounded writer for AudioListener callback blocks. Every block carries its callback
/// time, so AudioSource pauses and teleports keep their real timeline silent instead of
/// being stitched together as if every audible block were contiguous.
/// </summary>
internal sealed class ReplayPcmArchive : IDisposable
{
    /// <summary>
    /// Capacity is the ring length in blocks, and MaxSamples bounds one block's interleaved samples
    /// and sizes every scratch buffer. HeaderBytes is the size of what Header writes, so audio
    /// frame f starts at byte 80 + f * channels * 2.
    /// </summary>
    const int Capacity = 192, MaxSamples = 16384, HeaderBytes = 80;
    /// <summary>
    /// Per-output state, shared between threads: Push increments Dropped from the callback thread,
    /// the worker updates Frames, and Peak is published with Volatile.Write.
    /// </summary>
    internal sealed class Sink
    {
        internal readonly string Path;
        internal readonly bool MixOverlaps;
        internal long Frames, Dropped;
        internal float Peak; internal string Error; internal bool Published;
        internal FileStream Stream; internal int Rate, Channels;
        /// <summary>
        /// LengthFrames is the furthest frame written so far. BaseFrame is the timeline frame of
        /// the first block, which becomes file frame 0.
        /// </summary>
        internal long LengthFrames, BaseFrame;
        /// <summary>
        /// For example, a BaseFrame of 96000 at 48000 Hz gives 2 seconds. The value stays 0 until
        /// the first block sets Rate.
        /// </summary>
        internal double StartSeconds { get { return Rate <= 0 ? 0d : BaseFrame / (double)Rate; } }
        internal Sink(string path, bool mix) { Path = path; MixOverlaps = mix; }
    }
    /// <summary>
    /// Ring slot, reused for every block; its fixed-size Data array means Push never allocates.
    /// </summary>
    sealed class Block
    {
        internal Sink Target;
        internal readonly float[] Data = new float[MaxSamples];
        internal int Count, Channels, Rate;
        internal long End;
    }

    internal string Error { get; private set; }
    readonly Thread worker;
    readonly object gate = new object();
    readonly Block[] ring = new Block[Capacity];
    readonly List<Sink> sinks = new List<Sink>();
    readonly AutoResetEvent signal = new AutoResetEvent(false);
    /// <summary>
    /// Origin in Stopwatch ticks; Write divides tick differences by Stopwatch.Frequency.
    /// </summary>
    readonly long origin;
    volatile bool stopping;
    bool disposed;
    /// <summary>
    /// Ring indices, guarded by gate. The count field tells a full ring from an empty one when read
    /// equals write.
    /// </summary>
    int read, write, count;

    internal ReplayPcmArchive(long originTicks)
    {
        origin = originTicks;
        for (int i = 0; i < ring.Length; i++) ring[i] = new Block();
        worker = new Thread(Work) { IsBackground = true, Name = "RepoReplay spatial PCM" };
        worker.Start();
    }
    /// <summary>
    /// Refuses a path whose final file or ".partial" already exists, because Write opens with
    /// CreateNew and shutdown renames onto the final path. The file itself is not opened until the
    /// sink's first block arrives.
    /// </summary>
    internal Sink Add(string path, bool mixOverlaps = false)
    { if (File.Exists(path) || File.Exists(path + ".partial")) throw new IOException("Audio track already exists: " + path); Sink sink = new Sink(path, mixOverlaps); lock (gate) { if (stopping) throw new ObjectDisposedException("ReplayPcmArchive"); sinks.Add(sink); } return sink; }
    internal void Push(Sink sink, float[] samples, int channels, int rate, long endTicks, int countOverride = -1)
    {
        // A non-negative countOverride pushes only a prefix of a larger buffer; a negative one
        // uses the whole array.
        int n = countOverride < 0 ? (samples == null ? 0 : samples.Length) : countOverride;
        if (sink == null || stopping || samples == null || n <= 0) return;
        // Invalid blocks are counted as dropped rather than thrown, so the audio callback never
        // fails. The sample count must also be a whole number of frames.
        if (n > MaxSamples || n > samples.Length || channels < 1 || channels > 8 || n % channels != 0 || rate < 8000 || rate > 192000) { Interlocked.Increment(ref sink.Dropped); return; }
        lock (gate)
        {
            // When the ring is full, the new block is dropped instead of blocking the callback.
            if (stopping || count == Capacity) { Interlocked.Increment(ref sink.Dropped); return; }
            Block block = ring[write]; Array.Copy(samples, block.Data, n); block.Target = sink;
            block.Count = n; block.Channels = channels; block.Rate = rate; block.End = endTicks;
            write = (write + 1) % Capacity; count++;
        }
        Signal();
    }
    /// <summary>
    /// Set can race with Dispose disposing the event; that exception is ignored.
    /// </summary>
    void Signal() { try { signal.Set(); } catch (ObjectDisposedException) { } }
    void Work()
    {
        // Scratch buffers are allocated once per worker: bytes holds two bytes per sample, and
        // zeros is one page of silence used for gap filling.
        float[] converted = new float[MaxSamples * 8];
        float[] block = new float[MaxSamples];
        byte[] bytes = new byte[MaxSamples * 2]; byte[] previous = new byte[MaxSamples * 2]; byte[] zeros = new byte[MaxSamples];
        try
        {
            while (true)
            {
                Sink sink = null; int n = 0, rate = 0, channels = 0; long end = 0;
                lock (gate)
                {
                    // The loop breaks only when the ring is empty and stopping is set, so queued
                    // blocks are written out first. The exception is after a limit error, which
                    // clears count.
                    if (count > 0)
                    {
                        Block item = ring[read]; sink = item.Target; n = item.Count; channels = item.Channels; rate = item.Rate; end = item.End;
                        // The data is copied out under the lock so Push can reuse the slot
                        // immediately.
                        Array.Copy(item.Data, block, n); item.Target = null; read = (read + 1) % Capacity; count--;
                    }
                    else if (stopping) break;
                }
                // The 25 ms timeout lets the loop notice stopping even if no signal arrives.
                if (sink == null) { signal.WaitOne(25); continue; }
                // Blocks for a sink that has already failed are discarded.
                if (sink.Error != null) continue;
                // A ReplayLimitException stops the whole archive and drops every queued block; any
                // other exception fails only that sink.
                try { Write(sink, block, n, channels, rate, end, bytes, previous, zeros, converted); }
                catch (ReplayLimitException caught) { Error = caught.Message; lock (gate) { stopping = true; count = 0; } break; }
                catch (Exception caught) { sink.Error = caught.GetType().Name + ": " + caught.Message; Error = sink.Error; }
            }
        }
        catch (Exception caught) { Error = caught.GetType().Name + ": " + caught.Message; return; }
        finally
        {
            // Runs after a normal break or an outer exception. The sink list is copied under the
            // lock before the files are closed.
            Sink[] outputs; lock (gate) outputs = sinks.ToArray();
            foreach (Sink sink in outputs)
            {
                try
                {
                    if (sink.Stream == null) continue;
                    // Rewrites the header with the real payload size; until this point the header
                    // says 0.
                    Header(sink.Stream, sink.Rate, sink.Channels, sink.LengthFrames * sink.Channels * 2L);
                    sink.Stream.Flush(); sink.Stream.Dispose(); sink.Stream = null;
                    // Only sinks without an error are renamed and marked Published; a failed
                    // sink's ".partial" stays on disk.
                    if (sink.Error == null) { File.Move(sink.Path + ".partial", sink.Path); sink.Published = true; }
                }
                catch (Exception caught) { sink.Error = caught.Message; Error = caught.Message; sink.Stream?.Dispose(); sink.Stream = null; }
            }
        }
    }
    /// <summary>
    /// Converts the block if needed, works out its file position from its timestamp, pads gaps with
    /// silence, resolves overlap with data already written, then encodes the block to 16-bit PCM.
    /// </summary>
    void Write(Sink sink, float[] samples, int n, int channels, int rate, long end, byte[] bytes, byte[] previous, byte[] zeros, float[] converted)
    {
        // Only mixing sinks resample to the format of their first block; non-mixing sinks drop
        // mismatched blocks further down.
        if (sink.MixOverlaps && sink.Rate > 0 && (sink.Rate != rate || sink.Channels != channels))
        {
            // For example, 1024 frames going from 44100 to 48000 Hz gives round(1024 * 48000 /
            // 44100) = 1115 output frames.
            int frames = n / channels, outputFrames = (int)Math.Round(frames * (double)sink.Rate / rate);
            if (outputFrames <= 0 || outputFrames * sink.Channels > MaxSamples) { Interlocked.Increment(ref sink.Dropped); return; }
            for (int frame = 0; frame < outputFrames; frame++)
            {
                double sourcePosition = frame * (double)rate / sink.Rate;
                // Linear interpolation between neighbouring source frames, with both indices
                // clamped to the last frame.
                int lower = Math.Min(frames - 1, (int)sourcePosition), upper = Math.Min(frames - 1, lower + 1);
                float fraction = (float)(sourcePosition - lower);
                for (int channel = 0; channel < sink.Channels; channel++)
                {
                    float first = 0f, second = 0f;
                    // A mono output averages all source channels. Otherwise each output channel
                    // takes the same source index or the last source channel, and a mono source is
                    // copied to every channel.
                    if (sink.Channels == 1) { for (int source = 0; source < channels; source++) { first += samples[lower * channels + source]; second += samples[upper * channels + source]; } first /= channels; second /= channels; }
                    else { int select = channels == 1 ? 0 : Math.Min(channel, channels - 1); first = samples[lower * channels + select]; second = samples[upper * channels + select]; }
                    converted[frame * sink.Channels + channel] = first + (second - first) * fraction;
                }
            }
            samples = converted; n = outputFrames * sink.Channels; channels = sink.Channels; rate = sink.Rate;
        }
        int blockFrames = n / channels;
        // The timestamp marks the block's end, so its length is subtracted. For example, 2 s after
        // origin at 48000 Hz with 1024 frames gives 96000 - 1024 = 94976, clamped at 0.
        long ideal = Math.Max(0L, (long)Math.Round((double)(end - origin) / Stopwatch.Frequency * rate) - blockFrames);
        if (sink.Stream == null)
        {
            // The first block fixes the sink's rate, channel count and BaseFrame.
            sink.Rate = rate; sink.Channels = channels; sink.BaseFrame = ideal;
            sink.Stream = new FileStream(sink.Path + ".partial", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 65536);
            Header(sink.Stream, rate, channels, 0);
        }
        if (rate != sink.Rate || channels != sink.Channels) { Interlocked.Increment(ref sink.Dropped); return; }
        // Position in the file, measured from BaseFrame.
        long target = Math.Max(0L, ideal - sink.BaseFrame);
        ReplayResources.CheckDisk(sink.Path);
        // Stale is the number of leading frames that land on frames already written, capped at the
        // block length. For example, LengthFrames 1000, target 990 and block 512 give 10.
        long stale = Math.Min(blockFrames, Math.Max(0L, sink.LengthFrames - target));
        if (!sink.MixOverlaps && stale > 0)
        {
            // Overlap up to rate/500 frames (96 at 48000 Hz) is treated as jitter and the block is
            // appended after existing data. A fully stale block is skipped, and a partial overlap
            // skips only its stale leading frames.
            if (stale <= rate / 500) { target = sink.LengthFrames; stale = 0; }
            else if (stale >= blockFrames) return;
        }
        // checked makes an overflowing offset throw instead of wrapping.
        long targetOffset = checked(HeaderBytes + target * channels * 2L);
        // Zero-filling the gap keeps pauses as silence on the real timeline.
        if (target > sink.LengthFrames)
        {
            sink.Stream.Position = HeaderBytes + sink.LengthFrames * channels * 2L;
            for (long remaining = (target - sink.LengthFrames) * channels * 2; remaining > 0;)
            { int page = (int)Math.Min(remaining, zeros.Length); sink.Stream.Write(zeros, 0, page); remaining -= page; }
        }
        // Non-mixing sinks skip the stale samples; mixing sinks keep them all and add existing
        // audio under the first overlap samples.
        int start = sink.MixOverlaps ? 0 : (int)stale * channels;
        int overlap = sink.MixOverlaps ? (int)stale * channels : 0;
        if (overlap > 0)
        {
            sink.Stream.Position = targetOffset;
            int required = overlap * 2;
            int offset = 0;
            // Reads the existing samples under the overlap; a short read is padded with zeros.
            for (; offset < required;) { int page = sink.Stream.Read(previous, offset, required - offset); if (page == 0) break; offset += page; }
            if (offset < required) Array.Clear(previous, offset, required - offset);
        }
        float peak = sink.Peak;
        for (int i = start; i < n; i++)
        {
            // NaN and infinity become 0. Peak is taken before clipping, so it can exceed 1.
            float value = samples[i]; if (float.IsNaN(value) || float.IsInfinity(value)) value = 0f;
            // Decodes the existing little-endian signed 16-bit sample and adds it.
            if (i < overlap) value += (short)(previous[i * 2] | previous[i * 2 + 1] << 8) / 32768f;
            peak = Math.Max(peak, Math.Abs(value));
            // Clipped to [-1, 1] and scaled. For example, 0.5 gives 16383.5, which Math.Round
            // rounds to 16384.
            int pcm = (int)Math.Round(Math.Max(-1f, Math.Min(1f, value)) * 32767f);
            int byteIndex = ((i - start) * 2); bytes[byteIndex] = (byte)pcm; bytes[byteIndex + 1] = unchecked((byte)(pcm >> 8));
        }
        // The bytes buffer starts at sample start, so only the written tail is sent to disk.
        sink.Stream.Position = targetOffset + start * 2L; sink.Stream.Write(bytes, 0, (n - start) * 2);
        // Uses Max so that writing into the middle of the file never shrinks its recorded length.
        sink.LengthFrames = Math.Max(sink.LengthFrames, target + blockFrames);
        // Counts only frames this block contributed, excluding skipped stale frames.
        Interlocked.Add(ref sink.Frames, blockFrames - start / channels);
        Volatile.Write(ref sink.Peak, peak);
    }
    /// <summary>
    /// Writes an 80-byte RF64-style header. Its 64-bit size fields hold payload + 72 (file length
    /// minus 8), the payload bytes and the frame count. These are followed by 16-bit PCM format
    /// fields and a 32-bit data size of all ones, which is the form ReplayPcmReadBank.Reader
    /// expects.
    /// </summary>
    static void Header(Stream stream, int rate, int channels, long payload)
    {
        // Called once with payload 0 when the file is created and again at shutdown, so the
        // position is reset and the stream is left open.
        stream.Position = 0;
        BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII, true);
        writer.Write(0x34364652u); writer.Write(0xffffffff); writer.Write(0x45564157u); writer.Write(0x34367364u); writer.Write(28);
        writer.Write((ulong)(payload + 72)); writer.Write((ulong)payload); writer.Write((ulong)(payload / (channels * 2))); writer.Write(0);
        writer.Write(0x20746d66); writer.Write(16); writer.Write((ushort)1); writer.Write((ushort)channels); writer.Write(rate);
        writer.Write(rate * channels * 2); writer.Write((ushort)(channels * 2)); writer.Write((ushort)16); writer.Write(0x61746164); writer.Write(0xffffffff); writer.Flush();
    }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        stopping = true; Signal();
        // If the worker is still running after 15 seconds, the event is not disposed, because the
        // worker may still use it, and the files stay ".partial".
        if (!worker.Join(15000)) { Error = "Spatial audio writer is still finishing; .partial retained"; return; }
        signal.Dispose();
    }
}
