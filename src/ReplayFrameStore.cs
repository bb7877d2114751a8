/*
 * Stores replay frames as separately gzip-compressed records appended to a private temporary file,
 * and keeps only each record's offset and time in memory. Add always writes at the end of the file
 * and then records the offset. The indexer seeks to that offset and decodes one frame, holding at
 * most three decoded frames in a small window. Add is the only list mutation; the other mutating
 * members throw. The file is deleted when the stream closes through Dispose or the finalizer.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace RepoReplay
{
    // Exact frames for currently playing or scrubbed time. Reading through the
    // small cache avoids keeping tens of thousands of decompressed frame object
    // graphs reachable on low-memory devices.
    public sealed class ReplayFrameStore : IList<ReplayFrame>, IDisposable
    {
        private FileStream cache; private readonly Dictionary<int, int> counts;
        private readonly List<long> offsets = new List<long>(); private readonly List<float> times = new List<float>();
        private readonly Dictionary<int, ReplayFrame> window = new Dictionary<int, ReplayFrame>();
        private readonly string path;
        public ReplayFrameStore(Dictionary<int, int> nodeCounts)
        {
            counts = nodeCounts;
            // The random GUID keeps concurrent stores apart, and FileMode.CreateNew fails instead
            // of reusing an existing file.
            path = Path.Combine(Path.GetTempPath(), "EvdeBex-motion-" + Guid.NewGuid().ToString("N") + ".tmp");
            // The buffer is 64 KiB (64 << 10). DeleteOnClose removes the file as soon as the
            // stream is closed.
            cache = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 << 10, FileOptions.DeleteOnClose);
        }
        public int Count { get { return times.Count; } }
        public bool IsReadOnly { get { return false; } }
        public float TimeAt(int index) { return times[index]; }
        public ReplayFrame this[int index]
        {
            get
            {
                ReplayFrame frame; if (window.TryGetValue(index, out frame)) return frame;
                ReplayResources.EnsureMemory(0);
                // A read always seeks, because Add leaves the position at the end of the file.
                cache.Position = offsets[index];
                // Each record is its own gzip stream, so it can be decoded starting at its offset.
                // leaveOpen keeps the shared cache stream open when the gzip stream is disposed.
                using (GZipStream gzip = new GZipStream(cache, CompressionMode.Decompress, true))
                using (BinaryReader r = new BinaryReader(gzip, ReplayFile.Utf8, true))
                {
                    // A new, empty dictionary is passed on every read, as on every write, so no
                    // dictionary is shared between records. The ref counter's result is discarded.
                    long ignored = 0; frame = ReplayFile.ReadFrame(r, counts, new Dictionary<int, EntityState>(), -1, ref ignored);
                }
                // The window is cleared completely rather than evicting one frame. For example,
                // after reading indices 0, 1 and 2, reading 3 leaves only 3 cached.
                if (window.Count >= 3) window.Clear(); window[index] = frame;
                return frame;
            }
            set { throw new NotSupportedException(); }
        }
        public void Add(ReplayFrame frame)
        {
            ReplayResources.EnsureMemory(0); ReplayResources.CheckDisk(path);
            // An earlier read may have left the position in the middle of the file.
            cache.Position = cache.Length;
            long offset = cache.Position;
            using (GZipStream gzip = new GZipStream(cache, CompressionLevel.Fastest, true))
            using (BinaryWriter w = new BinaryWriter(gzip, ReplayFile.Utf8, true))
                ReplayFile.WriteFrame(w, frame, new Dictionary<int, EntityState>());
            // Times are kept uncompressed, so TimeAt never touches the file.
            offsets.Add(offset); times.Add(frame.Time);
        }
        public void Dispose() { cache.Dispose(); GC.SuppressFinalize(this); }
        /// <summary>
        /// The finalizer still closes the stream, and so deletes the file, if Dispose was never
        /// called. Errors are swallowed.
        /// </summary>
        ~ReplayFrameStore() { try { cache.Dispose(); } catch { } }
        /// <summary>
        /// Enumeration reads each frame through the indexer, so a full pass decompresses every
        /// record and keeps cycling the window.
        /// </summary>
        public IEnumerator<ReplayFrame> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Clear() { throw new NotSupportedException(); }
        public bool Contains(ReplayFrame f) { return IndexOf(f) >= 0; }
        /// <summary>
        /// Uses reference equality, so only a frame still held in the window can be found. Only the
        /// window is searched, so nothing is decompressed or evicted.
        /// </summary>
        public int IndexOf(ReplayFrame f) { foreach (KeyValuePair<int, ReplayFrame> held in window) if (ReferenceEquals(held.Value, f)) return held.Key; return -1; }
        /// <summary>
        /// Decompresses every frame into the array. An array that is too short fails with an index
        /// exception partway through.
        /// </summary>
        public void CopyTo(ReplayFrame[] array, int index) { foreach (ReplayFrame f in this) array[index++] = f; }
        public void Insert(int i, ReplayFrame f) { throw new NotSupportedException(); }
        public bool Remove(ReplayFrame f) { throw new NotSupportedException(); }
        public void RemoveAt(int i) { throw new NotSupportedException(); }
    }
}
