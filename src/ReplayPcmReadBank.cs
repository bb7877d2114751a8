/*
 * Opens 16-bit PCM WAV or RF64 files and keeps decoded blocks around the position each reader last
 * requested. Consumers call Request to set Wanted. The background thread calls Prefetch on every
 * reader each 20 ms, or sooner on Wake, and publishes a new block dictionary by reference. Sample,
 * Covers and Copy therefore read a snapshot without locking, and any block not loaded reads as
 * silence. When stopping, the worker ends its loop and disposes every reader's stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace RepoReplay;

/// <summary>Background prefetcher shared by per-source spatial WAV readers.</summary>
internal sealed class ReplayPcmReadBank : IDisposable
{
    readonly Thread worker;
    volatile bool stopping;
    readonly List<Reader> readers = new List<Reader>();
    readonly object gate = new object();
    readonly AutoResetEvent signal = new AutoResetEvent(false);
    /// <summary>
    /// Replaced wholesale on each Add, so the worker iterates it without taking the lock.
    /// </summary>
    Reader[] snapshot = Array.Empty<Reader>();

    internal ReplayPcmReadBank()
    {
        worker = new Thread(Work) { IsBackground = true, Name = "RepoReplay spatial prefetch" };
        worker.Start();
    }
    internal Reader Add(string path)
    {
        Reader reader = new Reader(path);
        // The first window is loaded synchronously, before the reader is visible to the worker, so
        // the two never prefetch it concurrently.
        reader.Prefetch();
        lock (gate) { readers.Add(reader); Volatile.Write(ref snapshot, readers.ToArray()); }
        Signal();
        return reader;
    }
    void Signal() { try { signal.Set(); } catch (ObjectDisposedException) { } }
    internal void Wake() { Signal(); }
    void Work()
    {
        while (!stopping)
        {
            foreach (Reader reader in Volatile.Read(ref snapshot))
            {
                if (reader.Error != null) continue;
                // A reader that fails is no longer prefetched, but it keeps serving the blocks it
                // already has.
                try { reader.Prefetch(); } catch (Exception ex) { reader.Error = ex.Message; }
            }
            signal.WaitOne(20);
        }
        lock (gate) foreach (Reader reader in readers) reader.Input.Dispose();
    }
    public void Dispose()
    {
        if (stopping) return;
        // If the worker does not exit within 5 seconds, the event is left undisposed for it.
        stopping = true; Signal(); if (worker.Join(5000)) signal.Dispose();
    }

    internal sealed class Reader
    {
        internal const int BlockFrames = 4096;
        internal readonly FileStream Input;
        internal readonly int Rate, Channels;
        internal readonly long Frames, DataOffset;
        /// <summary>
        /// Target frame, written with Interlocked.Exchange and read with Interlocked.Read across
        /// threads.
        /// </summary>
        internal long Wanted;
        internal string Error;
        /// <summary>
        /// Block index the current window was built for; -1 forces the first build.
        /// </summary>
        long prefetched = -1;
        /// <summary>
        /// Each dictionary is never changed after it is published; Prefetch builds a fresh one.
        /// </summary>
        internal Dictionary<long, Block> Blocks = new Dictionary<long, Block>();
        internal sealed class Block { internal float[] Values; }
        internal Reader(string path)
        {
            Input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            try
            {
                BinaryReader reader = new BinaryReader(Input, Encoding.ASCII, true);
                uint riff = reader.ReadUInt32(), declared = reader.ReadUInt32();
                if ((riff != 0x46464952u && riff != 0x34364652u) || reader.ReadUInt32() != 0x45564157) throw new InvalidDataException("Invalid spatial WAV header");
                long riff64Bytes = -1;
                if (riff == 0x34364652u)
                {
                    // In RF64 form the 32-bit size must be all ones and a 28-byte size chunk must
                    // follow. The frame count it holds is read and ignored.
                    if (declared != 0xffffffff || reader.ReadUInt32() != 0x34367364u || reader.ReadUInt32() != 28) throw new InvalidDataException("Invalid RF64 size chunk");
                    ulong outerBytes = reader.ReadUInt64(), dataBytes = reader.ReadUInt64(), frames = reader.ReadUInt64();
                    // The 64-bit outer size must equal the file length minus 8, so truncated or
                    // unfinalised files are rejected.
                    if (reader.ReadUInt32() != 0 || (long)outerBytes != Input.Length - 8 || dataBytes > long.MaxValue) throw new InvalidDataException("Invalid RF64 length");
                    _ = frames; riff64Bytes = (long)dataBytes;
                }
                else if ((long)declared + 8 != Input.Length) throw new InvalidDataException("Invalid WAV length");
                if (reader.ReadUInt32() != 0x20746d66 || reader.ReadInt32() != 16 || reader.ReadUInt16() != 1) throw new InvalidDataException("Unsupported PCM header");
                Channels = reader.ReadUInt16(); Rate = reader.ReadInt32();
                int byteRate = reader.ReadInt32(); ushort blockAlign = reader.ReadUInt16(); ushort bits = reader.ReadUInt16();
                // The same channel and rate limits that ReplayPcmArchive.Push enforces.
                if (Channels < 1 || Channels > 8 || Rate < 8000 || Rate > 192000 || bits != 16 || blockAlign != Channels * 2 || byteRate != Rate * Channels * 2 || reader.ReadUInt32() != 0x61746164) throw new InvalidDataException("Unsupported spatial WAV format");
                uint bytes = reader.ReadUInt32(); DataOffset = Input.Position;
                long actual = riff64Bytes < 0 ? bytes : riff64Bytes;
                if (riff64Bytes >= 0 && bytes != uint.MaxValue) throw new InvalidDataException("Invalid RF64 payload marker");
                // The payload must run exactly to the end of the file and hold whole frames, so a
                // trailing chunk fails validation.
                if (actual != Input.Length - DataOffset || actual % (Channels * 2) != 0) throw new InvalidDataException("Invalid spatial WAV payload");
                Frames = actual / (Channels * 2);
            }
            catch { Input.Dispose(); throw; }
        }
        /// <summary>
        /// Clamped to [0, Frames]; for example, 1.5 s at 48000 Hz requests frame 72000.
        /// </summary>
        internal void Request(double time) { Interlocked.Exchange(ref Wanted, Math.Max(0, Math.Min(Frames, (long)(Math.Max(0d, time) * Rate)))); }
        internal float Sample(double time, int channel)
        {
            if (time < 0) return 0f;
            // Returns 0 before the start, past the end, or when the block is not loaded.
            double source = time * Rate; long frame = (long)source; if (frame >= Frames) return 0f;
            Dictionary<long, Block> blocks = Volatile.Read(ref Blocks);
            Block block; if (!blocks.TryGetValue(frame / BlockFrames, out block)) return 0f;
            // Channels wrap modulo the file's channel count, and a mono file serves every channel.
            int local = Channels == 1 ? 0 : channel % Channels;
            int offset = (int)(frame % BlockFrames) * Channels + local; if (offset >= block.Values.Length) return 0f;
            float first = block.Values[offset]; long next = frame + 1; Block nextBlock;
            // Interpolates toward the next frame, even across a block boundary, and falls back to
            // the current frame if the next one is not loaded.
            if (next >= Frames || !blocks.TryGetValue(next / BlockFrames, out nextBlock)) return first;
            int nextOffset = (int)(next % BlockFrames) * Channels + local; return nextOffset >= nextBlock.Values.Length ? first : first + (nextBlock.Values[nextOffset] - first) * (float)(source - frame);
        }
        internal bool Covers(double first, double last)
        {
            if (last < 0 || first >= (double)Frames / Rate) return true;
            // Checks every block from the first frame through one frame past the last. For
            // example, 1.0 to 1.1 s at 48000 Hz covers frames 48000 to 52801, which is blocks 11
            // to 12. Ranges wholly outside the file count as covered.
            long firstBlock = Math.Max(0, (long)(first * Rate)) / BlockFrames, lastBlock = Math.Min(Math.Max(0, Frames - 1), (long)Math.Ceiling(last * Rate) + 1) / BlockFrames;
            Dictionary<long, Block> blocks = Volatile.Read(ref Blocks);
            for (long block = firstBlock; block <= lastBlock; block++) if (!blocks.ContainsKey(block)) return false;
            return true;
        }
        internal void Copy(double time, float speed, int outputRate, float[] target)
        {
            // Fast path for the same rate, speed 1 and non-negative time: whole block spans are
            // copied directly, and any missing block is zero-filled.
            if (Rate == outputRate && Math.Abs(speed - 1f) < 0.00001f && time >= 0)
            {
                long frame = (long)Math.Round(time * Rate);
                int offset = 0, count = target.Length / Channels;
                var blocks = Volatile.Read(ref Blocks);
                while (count > 0)
                {
                    int blockOffset = (int)(frame % BlockFrames), frames = Math.Min(count, BlockFrames - blockOffset), values = frames * Channels;
                    // Everything past the end of the file is cleared.
                    if (frame >= Frames) { Array.Clear(target, offset, count * Channels); return; }
                    int available = (int)Math.Min(frames, Frames - frame) * Channels; Block block;
                    if (blocks.TryGetValue(frame / BlockFrames, out block) && blockOffset * Channels + available <= block.Values.Length) Array.Copy(block.Values, blockOffset * Channels, target, offset, available);
                    else Array.Clear(target, offset, available);
                    // Clears the part of a span beyond the file's last frame.
                    if (available < values) Array.Clear(target, offset + available, values - available);
                    offset += values; frame += frames; count -= frames;
                }
                return;
            }
            // Otherwise each output frame advances speed / outputRate seconds through Sample; at
            // speed 2 and 48000 Hz that is about 41.7 µs.
            double step = (double)speed / outputRate, sample = time;
            for (int i = 0; i < target.Length; i += Channels) { for (int c = 0; c < Channels; c++) target[i + c] = Sample(sample, c); sample += step; }
        }
        internal void Prefetch()
        {
            // The window is rebuilt only when the wanted block index changes.
            long wanted = Interlocked.Read(ref Wanted) / BlockFrames; if (wanted == prefetched) return;
            var old = Volatile.Read(ref Blocks); var next = new Dictionary<long, Block>(); bool added = false;
            // At least 31 blocks, or about 2.3 s of audio. For example, 48000 Hz needs 27 blocks,
            // so 31 applies; 192000 Hz needs 108.
            int window = Math.Max(31, (int)Math.Ceiling(Rate * 2.3 / BlockFrames));
            // Keeps one block behind and the window ahead; blocks outside it drop out of the new
            // dictionary.
            for (long block = Math.Max(0, wanted - 1); block <= wanted + window && block * BlockFrames < Frames; block++)
            {
                Block existing;
                // Reuses blocks that are already decoded.
                if (old.TryGetValue(block, out existing)) { next.Add(block, existing); continue; }
                int frames = (int)Math.Min(BlockFrames, Frames - block * BlockFrames), samples = frames * Channels;
                // Six bytes per sample: two raw bytes plus four for the float.
                ReplayResources.EnsureMemory((long)samples * 6);
                byte[] raw = new byte[samples * 2];
                Input.Position = DataOffset + block * BlockFrames * Channels * 2L;
                // A short read throws, which marks the reader's Error in Work.
                for (int offset = 0; offset < raw.Length;) { int read = Input.Read(raw, offset, raw.Length - offset); if (read == 0) throw new EndOfStreamException("Spatial audio truncated"); offset += read; }
                float[] values = new float[samples];
                for (int i = 0; i < samples; i++) values[i] = (short)(raw[i * 2] | raw[i * 2 + 1] << 8) / 32768f;
                next.Add(block, new Block { Values = values }); added = true;
            }
            // Publishes only when the set of blocks changed. The prefetched index still advances,
            // so an unchanged request is skipped next time.
            if (added || old.Count != next.Count) Volatile.Write(ref Blocks, next);
            prefetched = wanted;
        }
    }
}
