/*
 * Streams a replay to a ".partial" file and renames it to the requested path only after Complete
 * succeeds. After an envelope marker, a gzip stream carries tagged records: 1 for the header, 2
 * for each entity, 3 for each frame, and 255 for a trailer. Entities must be added before frames
 * that use them, because frames are validated against the recorded node counts. Each frame is
 * encoded against the previous states of its entities, and a running sample count is held under a
 * fixed budget. Disposing without Complete leaves the ".partial" file on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RepoReplay
{
    /// <summary>
    /// Derives from IOException, so callers catching IO errors also catch frame and memory-budget
    /// limits.
    /// </summary>
    public sealed class ReplayLimitException : IOException { public ReplayLimitException(string message) : base(message) { } }

    public sealed class ReplayWriter : IDisposable
    {
        private readonly string destination, partial;
        private readonly FileStream file;
        private readonly System.IO.Compression.GZipStream gzip;
        private readonly BinaryWriter writer;
        /// <summary>
        /// Maps each added entity id to its node count; its size is the entity count written in the
        /// trailer.
        /// </summary>
        private readonly Dictionary<int, int> nodeCounts = new Dictionary<int, int>();
        /// <summary>
        /// Last written state per entity id, used to count and encode only changes in the next
        /// frame.
        /// </summary>
        private readonly Dictionary<int, EntityState> previousStates = new Dictionary<int, EntityState>();
        /// <summary>
        /// lastTime starts at -1 before any frame and is passed to frame validation; writeFaulted
        /// blocks Complete after any failed write.
        /// </summary>
        private int frames; private long samples; private float lastTime = -1f; private bool disposed, writeFaulted;
        public string PartialPath { get { return partial; } }

        public ReplayWriter(string path, ReplayHeader header)
        {
            // For "/r/a.replay" the bytes go to "/r/a.replay.partial" until Complete renames the
            // file.
            ReplayFile.ValidateHeader(header); destination = Path.GetFullPath(path); partial = destination + ".partial";
            if (File.Exists(destination)) throw new IOException("Replay already exists: " + destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // CreateNew throws if a ".partial" file is already present rather than overwriting it.
            file = new FileStream(partial, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
            try
            {
                ReplayFile.WriteEnvelope(file, ReplayFile.ReplayMagic);
                // leaveOpen is true so disposing the gzip stream in Complete keeps the file open
                // for CommitEnvelope.
                gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionLevel.Fastest, true);
                writer = new BinaryWriter(gzip, ReplayFile.Utf8, true);
                writer.Write((byte)1); ReplayFile.WriteHeader(writer, header);
            }
            catch { file.Dispose(); throw; }
        }

        public void AddEntity(EntityDefinition entity)
        {
            EnsureOpen(); ReplayFile.ValidateEntity(entity);
            // The duplicate check runs before any byte is written, so a rejected id leaves the
            // stream unchanged.
            if (nodeCounts.Count >= int.MaxValue || nodeCounts.ContainsKey(entity.Id)) throw new InvalidDataException("Duplicate entity ID or entity limit exceeded.");
            try { writer.Write((byte)2); ReplayFile.WriteEntity(writer, entity); nodeCounts.Add(entity.Id, entity.Nodes.Count); }
            catch { writeFaulted = true; throw; }
        }

        public void WriteFrame(ReplayFrame frame)
        {
            EnsureOpen(); if (frames == int.MaxValue) throw new ReplayLimitException("Frame limit exceeded.");
            ReplayResources.EnsureMemory(0L); ReplayFile.ValidateFrame(frame, nodeCounts, lastTime); long addition = ReplayFile.CountChangedSamples(frame, previousStates);
            // The check subtracts instead of adding, so samples plus addition cannot overflow;
            // with a budget of 1000 and 990 used, an addition of 11 is rejected.
            if (addition > ReplayFile.MaxNodeSamples - samples) throw new ReplayLimitException("Recording reached replay memory budget; finish this segment and start a new recording.");
            // Counters advance only after the record is written, so a failed write does not count
            // the frame.
            try { writer.Write((byte)3); ReplayFile.WriteFrame(writer, frame, previousStates); samples += addition; frames++; lastTime = frame.Time; }
            catch { writeFaulted = true; throw; }
        }

        public void Complete()
        {
            EnsureOpen(); if (writeFaulted) throw new InvalidOperationException("A failed stream write cannot be published as a complete replay."); if (frames == 0) throw new InvalidDataException("Cannot complete an empty replay.");
            // The trailer stores the frame count, entity count and last time. Writer and gzip are
            // disposed first so all compressed bytes reach the file before the envelope is
            // committed.
            // A failed write or flush marks the writer faulted, so a retry cannot publish it.
            try { writer.Write((byte)255); writer.Write(frames); writer.Write(nodeCounts.Count); writer.Write(lastTime); writer.Flush(); writer.Dispose(); gzip.Dispose();
            ReplayFile.CommitEnvelope(file); file.Flush(true); } catch { writeFaulted = true; throw; }
            // disposed is set before the move, so a failed rename leaves the writer closed and the
            // ".partial" file in place; File.Move also throws if the destination has appeared
            // since construction.
            file.Dispose(); disposed = true; File.Move(partial, destination);
        }

        private void EnsureOpen() { if (disposed) throw new ObjectDisposedException("ReplayWriter"); }
        /// <summary>
        /// Nested finally blocks dispose the writer, then the gzip stream, then the file, so each
        /// is still disposed when an earlier dispose throws.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; try { if (writer != null) writer.Dispose(); } finally { try { if (gzip != null) gzip.Dispose(); } finally { if (file != null) file.Dispose(); } } }
    }
}
